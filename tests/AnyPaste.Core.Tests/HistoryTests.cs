/*
 * Exercises PasteStore against a fresh in-memory AppDatabase in each test. It covers deduplicating
 * saves, filtered listing, deletion together with blob files, tags, JSON export and import, and
 * cleanup by age and by size. xUnit creates a new instance of the class for each test, so every
 * test starts with an empty history, and Dispose closes that test's database.
 */
using System.Text;
using System.Text.Json;
using AnyPaste.Core;
using AnyPaste.Core.Database;
using Xunit;

// Tests share the per-user data folder (settings, files) and one SyncService a process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnyPaste.Core.Tests;

public sealed class HistoryTests : IDisposable
{
    private readonly AppDatabase _database = AppDatabase.InMemory();
    private readonly PasteStore _store;

    public HistoryTests() => _store = new PasteStore(_database);

    public void Dispose() => _database.Dispose();

    /// <summary>
    /// Builds a one-item text clip from device-a. The optional createTime lets a test place clips
    /// in time; it defaults to now.
    /// </summary>
    private static PasteData Text(string text, long? createTime = null) =>
        PasteData.From([PasteItem.MakeText(text)], "device-a")! with { CreateTime = createTime ?? PasteData.NowMillis() };

    /// <summary>
    /// AppearItem! and Text! assume that every listed clip is a text clip.
    /// </summary>
    private static List<string> Texts(IEnumerable<PasteData> list) => [.. list.Select(d => d.AppearItem!.Text!)];

    [Fact]
    public void SaveDeduplicatesAndListsNewestFirst()
    {
        var now = PasteData.NowMillis();
        var first = _store.Save(Text("alpha", now - 3000));
        _store.Save(Text("beta", now - 2000));
        Assert.IsType<SaveOutcome.Inserted>(first);

        // alpha was first saved at now-3000 and beta at now-2000. alpha heads the newest-first
        // list only because this duplicate save at now-1000 refreshed the existing clip's place in
        // the order.
        var again = _store.Save(Text("alpha", now - 1000));

        Assert.Equal(new SaveOutcome.Deduplicated(first.Id), again);
        Assert.Equal(["alpha", "beta"], Texts(_store.FetchList(new PasteFilter())));
    }

    [Fact]
    public void FetchListFiltersBySearchTypeFavouriteAndTag()
    {
        var hello = _store.Save(Text("Hello World")).Id;
        var link = _store.Save(PasteData.From([PasteItem.MakeUrl("https://example.org", "Docs")], "device-a")!).Id;
        var other = _store.Save(Text("something else")).Id;
        _store.SetFavorite(other, true);
        var tag = _store.CreateTag("work");
        _store.SetTag(link, tag.Id, attached: true);

        // Search matching ignores case: WORLD finds "Hello World".
        Assert.Equal([hello], _store.FetchList(new PasteFilter { SearchText = "WORLD" }).Select(d => d.Id!.Value));
        Assert.Equal([link], _store.FetchList(new PasteFilter { Types = [PasteType.Url] }).Select(d => d.Id!.Value));
        Assert.Equal([other], _store.FetchList(new PasteFilter { FavoritesOnly = true }).Select(d => d.Id!.Value));
        // The tag filter returns only clips that have that tag attached.
        Assert.Equal([link], _store.FetchList(new PasteFilter { TagIds = [tag.Id] }).Select(d => d.Id!.Value));

        // A soft-deleted clip leaves the list and no longer absorbs a new save of the same content.
        _store.SetState(hello, PasteState.Deleted);
        Assert.DoesNotContain(hello, _store.FetchList(new PasteFilter()).Select(d => d.Id!.Value));
        Assert.IsType<SaveOutcome.Inserted>(_store.Save(Text("Hello World")));
    }

    [Fact]
    public void DeleteRemovesBlobFilesAndDeleteAllEmptiesTheHistory()
    {
        // A unique folder under the shared files directory keeps repeated runs from touching each
        // other's files.
        var folder = "del-" + Guid.NewGuid().ToString("N");
        var file = Path.Combine(AppPaths.FilesDir, folder, "a.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "blob");
        // The item's relative path points at the blob written above, so Delete has a real file to
        // remove.
        var item = PasteItem.MakeFiles(PasteType.File, "h", 4,
            new() { ["a.txt"] = FileInfoTree.File(4, "h") }, [folder + "/a.txt"]);
        var id = _store.Save(PasteData.From([item], "device-a")!).Id;
        var changes = 0;
        // The handler is attached after the save, so only the delete is counted.
        _store.Changed += () => changes++;

        _store.Delete(id);

        Assert.Null(_store.Fetch(id));
        Assert.False(File.Exists(file));
        // Delete also removes the clip's emptied folder, not only the file.
        Assert.False(Directory.Exists(Path.GetDirectoryName(file)));
        Assert.Equal(1, changes);

        _store.Save(Text("one"));
        _store.Save(Text("two"));
        _store.DeleteAll();
        Assert.Empty(_store.FetchList(new PasteFilter()));
    }

    [Fact]
    public void TagsAreUniqueByNameAndFollowTheirClips()
    {
        var id = _store.Save(Text("tagged")).Id;
        var work = _store.CreateTag("work");
        var home = _store.CreateTag("home");

        // Creating a name that already exists returns the existing tag rather than a second one.
        Assert.Equal(work, _store.CreateTag("work"));
        // AllTags lists tags by name, so home comes before work despite the order in which they
        // were created.
        Assert.Equal(["home", "work"], _store.AllTags().Select(t => t.Name));

        _store.SetTag(id, work.Id, attached: true);
        _store.SetTag(id, home.Id, attached: true);
        _store.SetTag(id, home.Id, attached: false);
        Assert.Equal([work], _store.TagsFor(id));

        // Deleting a tag detaches it from its clips.
        _store.DeleteTag(work.Id);
        Assert.Empty(_store.TagsFor(id));
    }

    [Fact]
    public void ExportThenImportRestoresClipsOnce()
    {
        var favourite = Text("keep me", PasteData.NowMillis() - 1000);
        favourite.Favorite = true;
        _store.Save(favourite);
        _store.Save(PasteData.From([PasteItem.MakeColor(-1), PasteItem.MakeText("#FFFFFFFF")], "device-b")!);
        var exported = _store.ExportJson();

        using var otherDatabase = AppDatabase.InMemory();
        var other = new PasteStore(otherDatabase);
        // Both clips go into the empty store, and the return value counts the clips inserted.
        Assert.Equal(2, other.ImportJson(exported));

        var restored = other.FetchList(new PasteFilter());
        // Hash, create time, favourite flag and sender all survive the export, in the same list
        // order.
        Assert.Equal(_store.FetchList(new PasteFilter()).Select(d => (d.Hash, d.CreateTime, d.Favorite, d.AppInstanceId)),
            restored.Select(d => (d.Hash, d.CreateTime, d.Favorite, d.AppInstanceId)));
        Assert.Equal(PasteType.Color, restored.Single(d => d.AppInstanceId == "device-b").Collection.Single().Type);
        // A second import of the same export inserts nothing, so clips already held are skipped.
        Assert.Equal(0, other.ImportJson(exported));
        // JSON without the expected shape throws rather than importing nothing.
        Assert.Throws<JsonException>(() => other.ImportJson(Encoding.UTF8.GetBytes("{}")));
    }

    [Fact]
    public void CleanupRemovesOldAndOversizedClipsButSparesFavouritesAndTagged()
    {
        // Milliseconds in a day.
        var day = 86_400_000L;
        var now = PasteData.NowMillis();
        var old = _store.Save(Text("old", now - 10 * day)).Id;
        var favourite = _store.Save(Text("old favourite", now - 10 * day)).Id;
        _store.SetFavorite(favourite, true);
        var tagged = _store.Save(Text("old tagged", now - 10 * day)).Id;
        _store.SetTag(tagged, _store.CreateTag("keep").Id, attached: true);
        var older = _store.Save(Text("0123456789", now - 2 * day)).Id;
        var newer = _store.Save(Text("abcdefghij", now - day)).Id;

        // With a 7-day age limit only "old" goes. A storage limit of 0 imposes no size limit,
        // because both ten-byte clips survive this run.
        Assert.Equal(1, _store.RunCleanup(new CleanupSettings { MaxAgeDays = 7, MaxStorageBytes = 0 }));
        Assert.Null(_store.Fetch(old));

        // Favourite and tagged clips count towards the total but are never removed to meet it.
        var exempt = _store.TotalStorageBytes() - 20;
        Assert.Equal(1, _store.RunCleanup(new CleanupSettings { MaxAgeDays = 0, MaxStorageBytes = exempt + 10 }));
        Assert.Null(_store.Fetch(older));
        // With a 1-byte limit the protected clips alone exceed it, yet only newer is removed and
        // the two protected clips remain.
        Assert.Equal(1, _store.RunCleanup(new CleanupSettings { MaxAgeDays = 0, MaxStorageBytes = 1 }));
        Assert.Null(_store.Fetch(newer));
        Assert.Equal(2, _store.FetchList(new PasteFilter()).Count);
    }
}
