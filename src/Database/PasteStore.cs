/*
 * Keeps clips and tags in SQLite and removes clip blob files from disk when clips are deleted.
 * Each read and write opens a short-lived connection through Database.Open, and the write methods
 * raise Changed when they finish, so listeners can refresh. Save removes duplicates by hash and
 * type among rows whose pasteState is not -1, and the list and cursor queries also leave those
 * rows out. Import and cleanup go through Save and Delete one clip at a time, so each clip gets
 * the same dedup, file removal and notification. ExportJson writes rows as a JSON array that
 * ImportJson reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace AnyPaste.Core.Database;

/// <summary>Outcome of saving a clip.</summary>
public abstract record SaveOutcome(long Id)
{
    /// <summary>A brand-new clip was inserted.</summary>
    public sealed record Inserted(long Id) : SaveOutcome(Id);

    /// <summary>An identical clip exists; its create_time was bumped instead.</summary>
    public sealed record Deduplicated(long Id) : SaveOutcome(Id);
}

/// <summary>
/// Persistence for clips. Remote clips are stored exactly like local ones;
/// <see cref="PasteData.Remote"/> marks the source.
/// </summary>
public sealed class PasteStore
{
    /// <summary>
    /// Clips matching this may be cleaned up: a favorite, or any tag attached, keeps a clip out of
    /// both the age and the size pass.
    /// </summary>
    private const string CleanableSql =
        "favorite = 0 AND id NOT IN (SELECT pasteId FROM paste_tag)";

    public PasteStore(AppDatabase database) => Database = database;

    public AppDatabase Database { get; }

    /// <summary>Raised after any change to stored clips (UI refresh hook).</summary>
    public event Action? Changed;

    /// <summary>
    /// The null-conditional call makes this a no-op when nothing has subscribed. Handlers run
    /// synchronously on the calling thread before the write method returns.
    /// </summary>
    private void NotifyChanged() => Changed?.Invoke();

    // ------------------------------------------------------------ Save

    /// <summary>
    /// Inserts a clip, or — if an identical clip of the same type already
    /// exists — bumps its <c>create_time</c> instead (in-place dedup).
    /// </summary>
    public SaveOutcome Save(PasteData data)
    {
        using var db = Database.Open();
        // A row whose pasteState is -1 (Deleted) is never matched here, so saving content
        // identical to a soft-deleted clip inserts a new row. With several matches, LIMIT 1 takes
        // any one of them.
        object? existing = AppDatabase.ExecuteScalar(db,
            "SELECT id FROM paste_data\nWHERE hash = $hash AND pasteType = $type AND pasteState != -1\nLIMIT 1",
            ("$hash", data.Hash), ("$type", (int)data.Type));
        // SQLite returns integers as long, and null when there is no row, so only a real match
        // takes the dedup branch.
        if (existing is long id)
        {
            // Only createTime is moved to now. The incoming favorite, source and other fields are
            // discarded, and data.Id is left unset in this branch.
            AppDatabase.Execute(db,
                "UPDATE paste_data SET createTime = $now WHERE id = $id",
                ("$now", PasteData.NowMillis()), ("$id", id));
            NotifyChanged();
            return new SaveOutcome.Deduplicated(id);
        }

        AppDatabase.Execute(db, """
            INSERT INTO paste_data
                (appInstanceId, favorite, pasteAppearItem, pasteCollection, pasteType,
                 source, size, hash, createTime, pasteSearchContent, pasteState, remote)
            VALUES
                ($appInstanceId, $favorite, $appearItem, $collection, $type,
                 $source, $size, $hash, $createTime, $searchContent, $state, $remote)
            """,
            ("$appInstanceId", data.AppInstanceId),
            ("$favorite", data.Favorite ? 1 : 0),
            ("$appearItem", data.AppearItem?.ToStoredJson()),
            ("$collection", CollectionJson(data.Collection)),
            ("$type", (int)data.Type),
            ("$source", data.Source),
            ("$size", data.Size),
            ("$hash", data.Hash),
            ("$createTime", data.CreateTime),
            ("$searchContent", data.SearchContent),
            ("$state", (int)data.State),
            ("$remote", data.Remote ? 1 : 0));
        // last_insert_rowid is tracked per connection, so it must run on the same db that did the
        // INSERT to get this row's id.
        long newId = (long)AppDatabase.ExecuteScalar(db, "SELECT last_insert_rowid();")!;
        // Writes the new id back into the caller's object, so callers can use it without fetching
        // the row again.
        data.Id = newId;
        NotifyChanged();
        return new SaveOutcome.Inserted(newId);
    }

    /// <summary>
    /// Each item becomes its own JSON string, and these strings are wrapped in an array, so
    /// pasteCollection holds an array of strings, for example ["{...}","{...}"]. RowToPasteData and
    /// ImportJson unwrap it the same way, with GetValue&lt;string&gt; or GetString per entry. An
    /// empty collection gives "[]".
    /// </summary>
    private static string CollectionJson(IReadOnlyList<PasteItem> collection)
    {
        var array = new JsonArray();
        foreach (var item in collection)
            array.Add(item.ToStoredJson());
        return array.ToJsonString();
    }

    // ---------------------------------------------------- single-row ops

    public void SetFavorite(long id, bool favorite)
    {
        using var db = Database.Open();
        // There is no existence check, so an unknown id updates nothing but still raises Changed.
        AppDatabase.Execute(db,
            "UPDATE paste_data SET favorite = $fav WHERE id = $id",
            ("$fav", favorite ? 1 : 0), ("$id", id));
        NotifyChanged();
    }

    public void SetState(long id, PasteState state)
    {
        using var db = Database.Open();
        // Setting Deleted (-1) hides the clip from FetchList, FetchNewer and Save's dedup lookup
        // but keeps the row and its files. Only Delete removes those.
        AppDatabase.Execute(db,
            "UPDATE paste_data SET pasteState = $state WHERE id = $id",
            ("$state", (int)state), ("$id", id));
        NotifyChanged();
    }

    /// <summary>Hard-deletes a clip and removes its local blob files.</summary>
    public void Delete(long id)
    {
        // The row is read before it is deleted because the blob paths exist only in its stored
        // items. If this order were reversed, the files could no longer be found.
        var data = Fetch(id);
        if (data != null) RemoveLocalFiles(data);
        using var db = Database.Open();
        AppDatabase.Execute(db, "DELETE FROM paste_data WHERE id = $id", ("$id", id));
        NotifyChanged();
    }

    /// <summary>Hard-deletes several clips (multi-select).</summary>
    public void Delete(IEnumerable<long> ids)
    {
        // Each id gets its own connections and its own Changed event, so N ids raise Changed N
        // times.
        foreach (var id in ids) Delete(id);
    }

    /// <summary>Hard-deletes every clip and the blob folder.</summary>
    public void DeleteAll()
    {
        // Only paste_data is cleared here. The tag and paste_tag tables are not touched by this
        // statement.
        using (var db = Database.Open())
            AppDatabase.Execute(db, "DELETE FROM paste_data");
        try
        {
            // A missing folder throws DirectoryNotFoundException, which derives from IOException
            // and is swallowed. The DELETE above has already run by then.
            Directory.Delete(AppPaths.FilesDir, recursive: true);
        }
        catch (IOException) { }
        NotifyChanged();
    }

    /// <summary>
    /// Removes a clip's file/image blobs from disk, and their folder once it
    /// is left empty. Stored paths are relative to the app's file root and
    /// can contain nested subdirectories.
    /// </summary>
    private static void RemoveLocalFiles(PasteData data)
    {
        foreach (var item in data.AllItems)
        {
            // Only File and Image items have files on disk. Other types are skipped.
            if (item.Type != PasteType.File && item.Type != PasteType.Image) continue;
            foreach (var relativePath in item.RelativePathList)
            {
                var file = ResolveInFilesDir(relativePath);
                // Null means the stored path would leave the file root, so that path is skipped
                // and nothing outside the root is deleted.
                if (file == null) continue;
                try
                {
                    File.Delete(file);
                    // Only the file's immediate parent is removed, and only when it is now empty.
                    // Ancestor folders that become empty are left in place.
                    var dir = Path.GetDirectoryName(file);
                    if (dir != null && Directory.Exists(dir) &&
                        !Directory.EnumerateFileSystemEntries(dir).Any())
                    {
                        Directory.Delete(dir);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Resolves a stored relative path against the file root; returns null
    /// when it would point outside that root.
    /// </summary>
    private static string? ResolveInFilesDir(string relativePath)
    {
        // An empty FilesDir falls back to the current directory.
        var root = Path.GetFullPath(
            string.IsNullOrEmpty(AppPaths.FilesDir) ? "." : AppPaths.FilesDir);
        // GetFullPath collapses ".." segments before the prefix test, so "a/../../x" resolves
        // above the root and is rejected.
        var full = Path.GetFullPath(Path.Combine(root, relativePath));
        // The trailing separator stops sibling folders from matching. With root "/data/files", the
        // path "/data/files2/x" fails the test against "/data/files/".
        var prefix = Path.EndsInDirectorySeparator(root)
            ? root : root + Path.DirectorySeparatorChar;
        // The comparison is ordinal, so a path that differs from the root only in letter case is
        // rejected.
        return full.StartsWith(prefix, StringComparison.Ordinal) ? full : null;
    }

    // ------------------------------------------------------- queries

    public List<PasteData> FetchList(PasteFilter filter, int limit = 500)
    {
        string sql = "SELECT * FROM paste_data WHERE pasteState != -1";
        var args = new List<(string, object?)>();
        if (filter.SearchText.Length > 0)
        {
            sql += " AND pasteSearchContent LIKE $search ESCAPE '\\'";
            // Only the search text is lowercased, so matching relies on pasteSearchContent being
            // stored lowercase; SQLite LIKE also folds ASCII case on its own. Its % and _ are
            // escaped, so they match only themselves.
            var search = filter.SearchText.ToLowerInvariant().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
            // For example, "50%_off" becomes the pattern "%50\%\_off%" and matches that text
            // anywhere in the content. Backslashes are escaped first so the escapes added
            // afterwards are not doubled.
            args.Add(("$search", "%" + search + "%"));
        }
        // The enum values are joined into the SQL as plain integers. The Count guard matters
        // because an empty "IN ()" would be a syntax error.
        if (filter.Types.Count > 0)
            sql += " AND pasteType IN (" + string.Join(",", filter.Types.Select(t => (int)t)) + ")";
        if (filter.FavoritesOnly)
            sql += " AND favorite = 1";
        // A clip matches when it has at least one of the listed tags, not all of them.
        if (filter.TagIds.Count > 0)
            sql += " AND id IN (SELECT pasteId FROM paste_tag WHERE tagId IN (" +
                   string.Join(",", filter.TagIds) + "))";
        // Results are newest first, and limit caps how many rows come back.
        sql += " ORDER BY createTime DESC LIMIT $limit";
        args.Add(("$limit", limit));
        return Query(sql, args.ToArray());
    }

    /// <summary>
    /// Unlike the list queries, this one does not filter on pasteState, so soft-deleted clips are
    /// returned too. It returns null when no row exists or when its type is unknown.
    /// </summary>
    public PasteData? Fetch(long id) =>
        Query("SELECT * FROM paste_data WHERE id = $id", ("$id", id)).FirstOrDefault();

    /// <summary>
    /// Non-deleted clips newer than <paramref name="cursor"/>,
    /// oldest first (upload cursor).
    /// </summary>
    public List<PasteData> FetchNewer(long cursor, int limit = 20) =>
        Query("""
            SELECT * FROM paste_data
            WHERE pasteState != -1 AND createTime > $cursor
            ORDER BY createTime ASC LIMIT $limit
            """, ("$cursor", cursor), ("$limit", limit));

    private List<PasteData> Query(string sql, params (string, object?)[] args)
    {
        using var db = Database.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        var list = new List<PasteData>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var data = RowToPasteData(reader);
            // Rows that RowToPasteData rejects are dropped, so a list can hold fewer rows than the
            // limit.
            if (data != null) list.Add(data);
        }
        return list;
    }

    private static PasteData? RowToPasteData(SqliteDataReader reader)
    {
        int type = (int)reader.GetInt64(reader.GetOrdinal("pasteType"));
        // A pasteType outside the PasteType values makes the whole row unreadable, and null is
        // returned so callers skip it.
        if (!Enum.IsDefined(typeof(PasteType), type)) return null;

        PasteItem? appear = null;
        int appearOrdinal = reader.GetOrdinal("pasteAppearItem");
        if (!reader.IsDBNull(appearOrdinal))
            appear = PasteItem.FromStoredJson(reader.GetString(appearOrdinal));

        var collection = new List<PasteItem>();
        // Malformed collection JSON, or JSON that is not an array, leaves the collection empty
        // instead of failing the row.
        try
        {
            if (JsonNode.Parse(reader.GetString(
                    reader.GetOrdinal("pasteCollection"))) is JsonArray array)
            {
                foreach (var node in array)
                {
                    string? raw = node?.GetValue<string>();
                    var item = raw == null ? null : PasteItem.FromStoredJson(raw);
                    if (item != null) collection.Add(item);
                }
            }
        }
        catch (System.Text.Json.JsonException) { }

        int sourceOrdinal = reader.GetOrdinal("source");
        // pasteState is cast without validation, unlike pasteType above.
        return new PasteData
        {
            Id = reader.GetInt64(reader.GetOrdinal("id")),
            AppInstanceId = reader.GetString(reader.GetOrdinal("appInstanceId")),
            Favorite = reader.GetInt64(reader.GetOrdinal("favorite")) != 0,
            AppearItem = appear,
            Collection = collection,
            Type = (PasteType)type,
            Source = reader.IsDBNull(sourceOrdinal) ? null : reader.GetString(sourceOrdinal),
            Size = reader.GetInt64(reader.GetOrdinal("size")),
            Hash = reader.GetString(reader.GetOrdinal("hash")),
            CreateTime = reader.GetInt64(reader.GetOrdinal("createTime")),
            State = (PasteState)reader.GetInt64(reader.GetOrdinal("pasteState")),
            Remote = reader.GetInt64(reader.GetOrdinal("remote")) != 0,
        };
    }

    // ------------------------------------------------------ tags

    public TagRecord CreateTag(string name)
    {
        using var db = Database.Open();
        // An existing tag with this exact name is returned as-is, and Changed is not raised for
        // it.
        var existing = QueryTags(db,
            "SELECT * FROM tag WHERE name = $name", ("$name", name)).FirstOrDefault();
        if (existing != null) return existing;
        long now = PasteData.NowMillis();
        AppDatabase.Execute(db,
            "INSERT INTO tag (name, createTime) VALUES ($name, $now)",
            ("$name", name), ("$now", now));
        long id = (long)AppDatabase.ExecuteScalar(db, "SELECT last_insert_rowid();")!;
        NotifyChanged();
        return new TagRecord(id, name, now);
    }

    public List<TagRecord> AllTags()
    {
        using var db = Database.Open();
        return QueryTags(db, "SELECT * FROM tag ORDER BY name");
    }

    public List<TagRecord> TagsFor(long pasteId)
    {
        using var db = Database.Open();
        return QueryTags(db,
            "SELECT * FROM tag WHERE id IN (SELECT tagId FROM paste_tag WHERE pasteId = $id) ORDER BY name",
            ("$id", pasteId));
    }

    /// <summary>
    /// OR IGNORE skips an insert that would violate a constraint on paste_tag. Detaching removes
    /// only the link row, never the tag.
    /// </summary>
    public void SetTag(long pasteId, long tagId, bool attached)
    {
        using var db = Database.Open();
        if (attached)
            AppDatabase.Execute(db,
                "INSERT OR IGNORE INTO paste_tag (pasteId, tagId) VALUES ($pasteId, $tagId)",
                ("$pasteId", pasteId), ("$tagId", tagId));
        else
            AppDatabase.Execute(db,
                "DELETE FROM paste_tag WHERE pasteId = $pasteId AND tagId = $tagId",
                ("$pasteId", pasteId), ("$tagId", tagId));
        NotifyChanged();
    }

    public void DeleteTag(long id)
    {
        using var db = Database.Open();
        AppDatabase.Execute(db, "DELETE FROM tag WHERE id = $id", ("$id", id));
        NotifyChanged();
    }

    /// <summary>
    /// This takes an open connection so CreateTag can check and insert on one connection, which
    /// last_insert_rowid needs.
    /// </summary>
    private static List<TagRecord> QueryTags(
        SqliteConnection db, string sql,
        params (string, object?)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        var list = new List<TagRecord>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new TagRecord(
                reader.GetInt64(reader.GetOrdinal("id")),
                reader.GetString(reader.GetOrdinal("name")),
                reader.GetInt64(reader.GetOrdinal("createTime"))));
        return list;
    }

    // ------------------------------------------------ export / import

    /// <summary>JSON export of all clips.</summary>
    public byte[] ExportJson()
    {
        // Because this goes through FetchList, rows in state -1 are left out and at most the
        // 100,000 newest clips are exported. The id, pasteState, remote and pasteSearchContent
        // columns are not written.
        var clips = FetchList(new PasteFilter(), limit: 100_000);
        var array = new JsonArray();
        foreach (var data in clips)
        {
            var obj = new JsonObject
            {
                ["appInstanceId"] = data.AppInstanceId,
                ["favorite"] = data.Favorite,
                ["pasteCollection"] = CollectionJson(data.Collection),
                ["pasteType"] = (int)data.Type,
                ["size"] = data.Size,
                ["hash"] = data.Hash,
                ["createTime"] = data.CreateTime,
            };
            if (data.AppearItem is { } appear) obj["pasteAppearItem"] = appear.ToStoredJson();
            if (data.Source is { } source) obj["source"] = source;
            array.Add(obj);
        }
        // The output is indented JSON encoded as UTF-8 bytes.
        return System.Text.Encoding.UTF8.GetBytes(array.ToJsonString(
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Imports a JSON export; returns the number inserted.</summary>
    public int ImportJson(byte[] jsonData)
    {
        // Invalid JSON throws from Parse. Valid JSON that is not an array throws the JsonException
        // below.
        if (JsonNode.Parse(jsonData) is not JsonArray array)
            throw new System.Text.Json.JsonException("export file is not a JSON array");
        int inserted = 0;
        foreach (var node in array)
        {
            // Non-object entries and unknown pasteType values are skipped silently instead of
            // aborting the import.
            if (node is not JsonObject obj) continue;
            int? typeOrdinal = PasteItem.GetInt(obj["pasteType"]);
            if (typeOrdinal == null || !Enum.IsDefined(typeof(PasteType), typeOrdinal.Value)) continue;
            var type = (PasteType)typeOrdinal.Value;

            PasteItem? appear = PasteItem.GetString(obj["pasteAppearItem"]) is { } appearJson
                ? PasteItem.FromStoredJson(appearJson) : null;
            var collection = new List<PasteItem>();
            if (PasteItem.GetString(obj["pasteCollection"]) is { } collJson)
            {
                try
                {
                    if (JsonNode.Parse(collJson) is JsonArray sub)
                        foreach (var entry in sub)
                            if (PasteItem.GetString(entry) is { } s &&
                                PasteItem.FromStoredJson(s) is { } item)
                                collection.Add(item);
                }
                catch (System.Text.Json.JsonException) { }
            }
            // An entry with neither an appear item nor any collection item has no content, so it
            // is skipped.
            if (appear == null && collection.Count == 0) continue;

            var data = new PasteData
            {
                AppInstanceId = PasteItem.GetString(obj["appInstanceId"]) ?? DeviceIdentity.AppInstanceId,
                Favorite = obj["favorite"]?.GetValue<bool>() ?? false,
                AppearItem = appear,
                Collection = collection,
                Type = type,
                Source = PasteItem.GetString(obj["source"]),
                Size = PasteItem.GetLong(obj["size"]) ?? 0,
                Hash = PasteItem.GetString(obj["hash"]) ?? "",
                CreateTime = PasteItem.GetLong(obj["createTime"]) ?? PasteData.NowMillis(),
            };
            // Only new rows are counted. A duplicate instead moves the existing clip's createTime
            // to now, not to the imported createTime.
            if (Save(data) is SaveOutcome.Inserted) inserted++;
        }
        return inserted;
    }

    // ------------------------------------------------------ cleanup

    public long TotalStorageBytes()
    {
        using var db = Database.Open();
        // The sum covers every row, soft-deleted ones included. COALESCE turns the NULL of an
        // empty table into 0.
        return (long)AppDatabase.ExecuteScalar(db,
            "SELECT COALESCE(SUM(size), 0) FROM paste_data")!;
    }

    /// <summary>
    /// Deletes unpinned, untagged clips older than the configured max age,
    /// then, if over the storage cap, the oldest such clips until back
    /// under it. Returns the number of clips removed.
    /// </summary>
    public int RunCleanup(CleanupSettings settings)
    {
        int removed = 0;
        if (settings.MaxAgeDays > 0)
        {
            // For example, MaxAgeDays = 30 gives a cutoff 30 × 86,400,000 = 2,592,000,000 ms
            // before now. The multiplication is done in long.
            long cutoff = PasteData.NowMillis() - settings.MaxAgeDays * 86_400_000L;
            List<long> ids;
            // The ids are collected and the connection is closed before any deletion, because
            // Delete opens its own connections.
            using (var db = Database.Open())
                ids = QueryIds(db,
                    $"SELECT id FROM paste_data WHERE {CleanableSql} AND createTime < $cutoff",
                    ("$cutoff", cutoff));
            foreach (var id in ids) { Delete(id); removed++; }
        }
        if (settings.MaxStorageBytes > 0)
        {
            // The total is recomputed after each single deletion. The loop stops once usage is at
            // or under the cap, or when no cleanable clip is left. Favorites and tagged clips can
            // therefore keep usage above the cap.
            while (TotalStorageBytes() > settings.MaxStorageBytes)
            {
                long? id;
                using (var db = Database.Open())
                    id = AppDatabase.ExecuteScalar(db,
                        $"SELECT id FROM paste_data WHERE {CleanableSql} ORDER BY createTime ASC LIMIT 1")
                        as long?;
                // Null means no cleanable clip remains, and breaking out prevents an endless loop.
                if (id == null) break;
                Delete(id.Value);
                removed++;
            }
        }
        return removed;
    }

    /// <summary>
    /// Only the first column is read, so the query must select id first.
    /// </summary>
    private static List<long> QueryIds(
        SqliteConnection db, string sql,
        params (string, object?)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        var list = new List<long>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(reader.GetInt64(0));
        return list;
    }
}
