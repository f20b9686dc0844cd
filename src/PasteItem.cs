/*
 * Models one clipboard entry as an immutable record and converts it to and from a stored JSON
 * form. Which fields are filled depends on its PasteType. The factory methods compute hash and
 * byte size for text-like content, while file and image items take a caller-supplied hash and size
 * and derive their count from the file trees. ToStoredJson writes the common fields plus only the
 * fields of the item's type, and FromStoredJson reverses this. FromStoredJson returns null on
 * unparsable JSON, an unknown type or a missing required field. Equality compares contents,
 * including nested file trees.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AnyPaste.Core;

public sealed record PasteItem
{
    public required PasteType Type { get; init; }
    public List<string> Identifiers { get; init; } = new();
    /// <summary>Content hash; decimal ARGB value for colors.</summary>
    public required string Hash { get; init; }
    /// <summary>
    /// Byte size: UTF-8 byte count for the text-like types, a fixed 8 for colors, and the caller's
    /// value for files and images.
    /// </summary>
    public required long Size { get; init; }
    // PasteType.Text
    public string? Text { get; init; }
    // PasteType.Url
    public string? Url { get; init; }
    public string? UrlTitle { get; init; }
    // PasteType.Html
    public string? Html { get; init; }
    // PasteType.Rtf
    public string? Rtf { get; init; }
    // PasteType.Color (argb)
    public int Color { get; init; }
    // PasteType.File / Image
    public long Count { get; init; }
    /// <summary>
    /// Count is derived from these trees, so the map and Count must stay consistent; MakeFiles
    /// enforces that.
    /// </summary>
    public Dictionary<string, FileInfoTree> FileInfoTreeMap { get; init; } = new();
    public List<string> RelativePathList { get; init; } = new();

    /// <summary>
    /// Size counts UTF-8 bytes, not characters: "héllo" has 5 characters but Size 6.
    /// </summary>
    public static PasteItem MakeText(string text, List<string>? identifiers = null) => new()
    {
        Type = PasteType.Text, Identifiers = identifiers ?? new(),
        Hash = ContentHasher.Hash(text),
        Size = Encoding.UTF8.GetByteCount(text),
        Text = text,
    };

    public static PasteItem MakeUrl(string url, string? title = null, List<string>? identifiers = null) => new()
    {
        Type = PasteType.Url, Identifiers = identifiers ?? new(),
        Hash = ContentHasher.Hash(url),
        Size = Encoding.UTF8.GetByteCount(url),
        Url = url, UrlTitle = title,
    };

    public static PasteItem MakeHtml(string html, List<string>? identifiers = null) => new()
    {
        Type = PasteType.Html, Identifiers = identifiers ?? new(),
        Hash = ContentHasher.Hash(html),
        Size = Encoding.UTF8.GetByteCount(html),
        Html = html,
    };

    public static PasteItem MakeRtf(string rtf, List<string>? identifiers = null) => new()
    {
        Type = PasteType.Rtf, Identifiers = identifiers ?? new(),
        Hash = ContentHasher.Hash(rtf),
        Size = Encoding.UTF8.GetByteCount(rtf),
        Rtf = rtf,
    };

    /// <summary>
    /// The hash is the decimal form of the signed ARGB int, so opaque white (0xFFFFFFFF) hashes as
    /// "-1"; no content hasher is involved.
    /// </summary>
    public static PasteItem MakeColor(int argb, List<string>? identifiers = null) => new()
    {
        Type = PasteType.Color, Identifiers = identifiers ?? new(),
        Hash = argb.ToString(), // decimal
        Size = 8,
        Color = argb,
    };

    public static PasteItem MakeFiles(PasteType type, string hash, long size,
        Dictionary<string, FileInfoTree> fileInfoTreeMap, List<string> relativePathList,
        List<string>? identifiers = null)
    {
        // Guards the only factory that takes the type as an argument, since the file fields are
        // meaningless for other types.
        if (type is not (PasteType.File or PasteType.Image))
            throw new ArgumentException("files item must be file or image typed", nameof(type));
        // Count is the sum of every top-level tree's Count; an empty map yields 0.
        return new()
        {
            Type = type, Identifiers = identifiers ?? new(),
            Hash = hash, Size = size,
            Count = fileInfoTreeMap.Values.Sum(t => t.Count),
            FileInfoTreeMap = fileInfoTreeMap, RelativePathList = relativePathList,
        };
    }

    /// <summary>
    /// Structural equality: the synthesized record equality would compare lists and
    /// dictionaries by reference. Compares by content instead, including file trees.
    /// </summary>
    public bool Equals(PasteItem? other)
    {
        if (ReferenceEquals(null, other)) return false;
        // List comparisons are order-sensitive, so the same identifiers in another order are
        // unequal. The dictionary check pairs a size match with a lookup of every key, which
        // requires identical key sets.
        return Type == other.Type
            && Identifiers.SequenceEqual(other.Identifiers)
            && Hash == other.Hash && Size == other.Size
            && Text == other.Text && Url == other.Url && UrlTitle == other.UrlTitle
            && Html == other.Html && Rtf == other.Rtf && Color == other.Color
            && Count == other.Count
            && FileInfoTreeMap.Count == other.FileInfoTreeMap.Count
                && FileInfoTreeMap.All(kv => other.FileInfoTreeMap.TryGetValue(kv.Key, out var o) && TreeEquals(kv.Value, o))
            && RelativePathList.SequenceEqual(other.RelativePathList);
    }

    private static bool TreeEquals(FileInfoTree a, FileInfoTree b)
    {
        // Compares the node's own fields first, then recurses into children by key; the node's
        // Count is not part of the comparison.
        if (a.IsDir != b.IsDir || a.Size != b.Size || a.Hash != b.Hash) return false;
        // A null child map and an empty one both count as 0, so a leaf with no children equals a
        // directory with an empty map.
        int ca = a.Tree?.Count ?? 0, cb = b.Tree?.Count ?? 0;
        if (ca != cb) return false;
        // The null-forgiving b.Tree is sound: if a.Tree has entries, cb equals ca and is above 0,
        // so b.Tree is non-null; if a.Tree is empty, All never calls the lambda.
        return a.Tree is null || a.Tree.All(kv => b.Tree!.TryGetValue(kv.Key, out var o) && TreeEquals(kv.Value, o));
    }

    /// <summary>
    /// Uses only fields that Equals also compares, so equal items always produce equal hash codes.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Type, Hash, Size);

    /// <summary>
    /// Text to index for search. File and image items index their relative paths;
    /// RTF items have no search text.
    /// </summary>
    public string? SearchText => Type switch
    {
        PasteType.Text => Text,
        PasteType.Url => UrlTitle is null ? Url : $"{Url} {UrlTitle}",
        PasteType.Html => StripHtmlTags(Html ?? ""),
        PasteType.Rtf => null,
        PasteType.Color => HexString,
        PasteType.File or PasteType.Image => string.Join(" ", RelativePathList),
        _ => null,
    };

    /// <summary>
    /// The uint cast keeps negative ARGB values as eight hex digits: -1 gives "#FFFFFFFF" instead
    /// of a signed form.
    /// </summary>
    public string HexString => $"#{unchecked((uint)Color):X8}";

    /// <summary>
    /// Tags become spaces so adjacent elements don't merge, and whitespace runs are then collapsed:
    /// "&lt;b&gt;a&lt;/b&gt;&lt;i&gt;b&lt;/i&gt;" becomes "a b".
    /// </summary>
    public static string StripHtmlTags(string html) =>
        Regex.Replace(Regex.Replace(html, "<[^>]+>", " "), @"\s+", " ").Trim();

    public string ToStoredJson()
    {
        // Identifiers are stored as one comma-joined string, which FromStoredJson splits on commas
        // and drops empty pieces. The type is stored as its enum integer, not its serial name.
        var obj = new JsonObject
        {
            ["type"] = (int)Type,
            ["identifiers"] = string.Join(",", Identifiers),
            ["hash"] = Hash,
            ["size"] = Size,
        };
        switch (Type)
        {
            case PasteType.Text:
                obj["text"] = Text;
                break;
            case PasteType.Url:
                obj["url"] = Url;
                // extraInfo is written only when there is a title, and the reader treats it as
                // optional.
                if (UrlTitle is not null)
                    obj["extraInfo"] = new JsonObject { ["title"] = UrlTitle };
                break;
            case PasteType.Html:
                obj["html"] = Html;
                break;
            case PasteType.Rtf:
                obj["rtf"] = Rtf;
                break;
            case PasteType.Color:
                obj["color"] = Color;
                break;
            case PasteType.File:
            case PasteType.Image:
                // Count is written for completeness, but FromStoredJson ignores it and recomputes
                // it from the trees.
                obj["count"] = Count;
                var paths = new JsonArray();
                foreach (var path in RelativePathList)
                    paths.Add(path);
                obj["relativePathList"] = paths;
                var trees = new JsonObject();
                foreach (var (key, tree) in FileInfoTreeMap)
                    trees[key] = tree.ToJson();
                obj["fileInfoTreeMap"] = trees;
                break;
        }
        return obj.ToJsonString();
    }

    public static PasteItem? FromStoredJson(string json)
    {
        JsonObject? obj;
        try
        {
            // Malformed text throws JsonException. Valid JSON whose root is not an object becomes
            // null through the as-cast.
            obj = JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
        if (obj is null) return null;

        var typeValue = GetInt(obj["type"]);
        // Rejects integers that name no enum member, so a stored 42 yields null instead of an
        // undefined PasteType.
        if (typeValue is null || !Enum.IsDefined(typeof(PasteType), typeValue.Value)) return null;
        var type = (PasteType)typeValue.Value;
        // Missing common fields fall back to defaults: no identifiers, an empty hash and size 0.
        var identifiers = (GetString(obj["identifiers"]) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        var hash = GetString(obj["hash"]) ?? "";
        var size = GetLong(obj["size"]) ?? 0;

        switch (type)
        {
            case PasteType.Text:
            {
                var text = GetString(obj["text"]);
                // Each content type requires its own field to be present as a string; without it
                // the whole record is rejected.
                if (text is null) return null;
                return new PasteItem { Type = type, Identifiers = identifiers, Hash = hash, Size = size, Text = text };
            }
            case PasteType.Url:
            {
                var url = GetString(obj["url"]);
                if (url is null) return null;
                var title = GetString((obj["extraInfo"] as JsonObject)?["title"]);
                return new PasteItem { Type = type, Identifiers = identifiers, Hash = hash, Size = size, Url = url, UrlTitle = title };
            }
            case PasteType.Html:
            {
                var html = GetString(obj["html"]);
                if (html is null) return null;
                return new PasteItem { Type = type, Identifiers = identifiers, Hash = hash, Size = size, Html = html };
            }
            case PasteType.Rtf:
            {
                var rtf = GetString(obj["rtf"]);
                if (rtf is null) return null;
                return new PasteItem { Type = type, Identifiers = identifiers, Hash = hash, Size = size, Rtf = rtf };
            }
            case PasteType.Color:
            {
                var color = GetInt(obj["color"]);
                if (color is null) return null;
                // Rebuilt through MakeColor, so Size is always 8 whatever was stored. A non-empty
                // stored hash replaces the computed one, and an empty or missing hash keeps the
                // decimal ARGB hash.
                var item = MakeColor(color.Value, identifiers);
                return hash.Length > 0 ? item with { Hash = hash } : item;
            }
            case PasteType.File:
            case PasteType.Image:
            {
                if (obj["fileInfoTreeMap"] is not JsonObject treeObj) return null;
                if (obj["relativePathList"] is not JsonArray pathArray) return null;
                var trees = new Dictionary<string, FileInfoTree>();
                foreach (var (key, node) in treeObj)
                {
                    // Tree entries that are not objects are skipped silently instead of failing
                    // the record.
                    if (node is JsonObject treeNode)
                        trees[key] = FileInfoTree.FromJson(treeNode);
                }
                // Non-string and empty path entries are dropped.
                var paths = pathArray.Select(n => GetString(n) ?? "").Where(s => s.Length > 0).ToList();
                return MakeFiles(type, hash, size, trees, paths, identifiers);
            }
            default:
                return null;
        }
    }

    internal static string? GetString(JsonNode? node)
    {
        // Accepts only JSON strings; a number such as 5 gives null rather than "5".
        if (node is not JsonValue value || !value.TryGetValue<string>(out var s)) return null;
        return s;
    }

    internal static int? GetInt(JsonNode? node)
    {
        if (node is not JsonValue value) return null;
        // Accepts numbers and numeric strings alike, so both 42 and "42" yield 42.
        if (value.TryGetValue<int>(out var i)) return i;
        if (value.TryGetValue<long>(out var l)) return (int)l;
        if (value.TryGetValue<string>(out var s) && int.TryParse(s, out var parsed)) return parsed;
        return null;
    }

    internal static long? GetLong(JsonNode? node)
    {
        if (node is not JsonValue value) return null;
        // Same leniency as GetInt but for 64-bit values, which sizes can need.
        if (value.TryGetValue<long>(out var l)) return l;
        if (value.TryGetValue<string>(out var s) && long.TryParse(s, out var parsed)) return parsed;
        return null;
    }
}
