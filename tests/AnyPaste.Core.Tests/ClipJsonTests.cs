/*
 * Checks three things. Every kind of paste item round-trips through its stored JSON form. A
 * PasteData built from a list of items takes its type, hash, size and search text from them. The
 * wire codec round-trips a clip but takes the sender id from the decode call rather than from the
 * encoded bytes.
 */
using System.Text;
using System.Text.Json;
using AnyPaste.Core.Sync;
using Xunit;

namespace AnyPaste.Core.Tests;

public sealed class ClipJsonTests
{
    /// <summary>
    /// An image item whose single tree entry is a folder of two files, sized 3 and 4, which add up
    /// to the item size of 7.
    /// </summary>
    private static readonly PasteItem Files = PasteItem.MakeFiles(PasteType.Image, "fh", 7,
        new()
        {
            ["pics"] = FileInfoTree.Dir(new() { ["a.png"] = FileInfoTree.File(3, "x"), ["b.png"] = FileInfoTree.File(4, "y") }, 7, ""),
        },
        ["clip/pics"], ["public.file-url"]);

    private static readonly PasteItem[] Items =
    [
        PasteItem.MakeText("héllo", ["public.utf8-plain-text"]),
        PasteItem.MakeUrl("https://example.org", "Example"),
        PasteItem.MakeHtml("<p>Hi <b>there</b></p>"),
        PasteItem.MakeRtf(@"{\rtf1 hi}"),
        PasteItem.MakeColor(unchecked((int)0xFF112233)),
        Files,
    ];

    [Fact]
    public void StoredJsonRoundTripsEveryType()
    {
        foreach (var item in Items)
            Assert.Equal(item, PasteItem.FromStoredJson(item.ToStoredJson()));

        // Size counts UTF-8 bytes: "héllo" has five characters, but é takes two bytes, giving 6.
        Assert.Equal(6, Items[0].Size);
        Assert.Equal(2, Files.Count);
        // FromStoredJson returns null rather than throwing for an unknown type number, for type 0
        // and for text that is not JSON.
        Assert.Null(PasteItem.FromStoredJson("""{"type":42,"hash":"h"}"""));
        Assert.Null(PasteItem.FromStoredJson("""{"type":0,"hash":"h"}"""));
        Assert.Null(PasteItem.FromStoredJson("not json"));
    }

    [Fact]
    public void ClipTypeHashAndSearchTextComeFromItsItems()
    {
        // The items are given as HTML, color, URL and text, yet the clip takes Text as its type
        // and the text item's hash, although that item is listed last.
        var data = PasteData.From([Items[2], Items[4], Items[1], Items[0]], "device-a")!;

        Assert.Equal(PasteType.Text, data.Type);
        Assert.Equal(Items[0].Hash, data.Hash);
        // The size sums the text, URL and HTML items and adds 8 for the color item.
        Assert.Equal(Items.Take(3).Sum(i => i.Size) + 8, data.Size);
        // The search text is lowercase and follows a fixed order that differs from the input
        // order. The HTML is reduced to its words, and the color appears as #rrggbb.
        Assert.Equal("héllo https://example.org example hi there #ff112233", data.SearchContent);
        Assert.Null(PasteData.From([], "device-a"));
    }

    [Fact]
    public void WireJsonRoundTripsAndTakesTheSenderFromTheCaller()
    {
        var data = PasteData.From(Items, "device-a")! with { Id = 41, Favorite = true, Source = "editor" };

        var decoded = PasteWireCodec.DecodeWithRemoteId(PasteWireCodec.Encode(data), "device-b");

        Assert.Equal(41, decoded.RemoteId);
        Assert.Equal(data.AllItems, decoded.Data.AllItems);
        // After decoding, the clip is marked remote and names device-b as its sender, while type,
        // hash, size, favourite and source survive the trip.
        Assert.Equal((data.Type, data.Hash, data.Size, "device-b", true, true, "editor"),
            (decoded.Data.Type, decoded.Data.Hash, decoded.Data.Size, decoded.Data.AppInstanceId, decoded.Data.Remote, decoded.Data.Favorite, decoded.Data.Source));
        // Decode throws JsonException for an object holding only a pasteType of 9 and for a JSON
        // array.
        Assert.Throws<JsonException>(() => PasteWireCodec.Decode(Encoding.UTF8.GetBytes("""{"pasteType":9}"""), "device-b"));
        Assert.Throws<JsonException>(() => PasteWireCodec.Decode(Encoding.UTF8.GetBytes("[]"), "device-b"));
    }
}
