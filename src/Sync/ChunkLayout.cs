namespace AnyPaste.Core.Sync;

/// <summary>
/// The files of a paste's File and Image items laid end to end and cut into 1 MiB chunks, the unit
/// of push and pull transfers. Paths are relative to the files folder.
/// </summary>
public sealed class ChunkLayout
{
    public const int ChunkSize = 1048576;

    private readonly List<(string Path, long Offset, long Size)> _files = new();
    private long _total;

    public int ChunkCount => (int)Math.Max(1, (_total + ChunkSize - 1) / ChunkSize);

    /// <summary>
    /// Each relative path finds its tree under its last segment; a directory contributes its files,
    /// children in ordinal name order. Null when the paste has no File or Image item.
    /// </summary>
    public static ChunkLayout? From(PasteData data)
    {
        var items = data.AllItems.Where(i => i.Type is PasteType.File or PasteType.Image).ToList();
        if (items.Count == 0) return null;
        var layout = new ChunkLayout();
        foreach (var item in items)
            foreach (var path in item.RelativePathList)
                if (item.FileInfoTreeMap.TryGetValue(Path.GetFileName(path), out var tree))
                    layout.Add(path, tree);
        return layout;
    }

    private void Add(string path, FileInfoTree tree)
    {
        if (!tree.IsDir)
        {
            _files.Add((path, _total, tree.Size));
            _total += tree.Size;
            return;
        }
        foreach (var (name, child) in (tree.Tree ?? []).OrderBy(kv => kv.Key, StringComparer.Ordinal))
            Add(path + "/" + name, child);
    }

    public byte[] ReadChunk(int chunkIndex, string baseDir)
    {
        var (start, chunk) = Window(chunkIndex, null);
        foreach (var (full, from, at, count, _) in Pieces(start, chunk.Length, baseDir))
        {
            // A file shorter than its recorded size throws EndOfStreamException, an IOException.
            using var stream = File.OpenRead(full);
            stream.Position = from;
            stream.ReadExactly(chunk, at, count);
        }
        return chunk;
    }

    /// <summary>Chunks may arrive in any order; each writes only its own window.</summary>
    public void WriteChunk(int chunkIndex, byte[] data, string baseDir)
    {
        var (start, _) = Window(chunkIndex, data);
        foreach (var (full, from, at, count, size) in Pieces(start, data.Length, baseDir))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            using var stream = new FileStream(full, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
            if (stream.Length != size) stream.SetLength(size);
            stream.Position = from;
            stream.Write(data, at, count);
        }
    }

    private (long Start, byte[] Chunk) Window(int chunkIndex, byte[]? data)
    {
        if (chunkIndex < 0 || chunkIndex >= ChunkCount)
            throw new ArgumentOutOfRangeException(nameof(chunkIndex));
        long start = (long)chunkIndex * ChunkSize;
        var length = (int)Math.Min(ChunkSize, _total - start);
        if (data is not null && data.Length != length)
            throw new IOException($"chunk {chunkIndex} holds {data.Length} bytes, expected {length}");
        return (start, data ?? new byte[length]);
    }

    /// <summary>
    /// The part of each file inside [start, start + length): its full path, the offset in the file,
    /// the offset in the chunk, the byte count and the file's size. Empty files count at their
    /// offset so that a write creates them.
    /// </summary>
    private IEnumerable<(string Full, long From, int At, int Count, long Size)> Pieces(long start, int length, string baseDir)
    {
        var root = Path.GetFullPath(baseDir);
        var end = start + length;
        foreach (var (path, offset, size) in _files)
        {
            if (size == 0 ? offset < start || offset > end : offset + size <= start || offset >= end) continue;
            var full = Path.GetFullPath(Path.Combine(root, path));
            // A path from a peer must stay under the files folder.
            if (!full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new IOException($"path outside the files folder: {path}");
            var first = Math.Max(start, offset);
            yield return (full, first - offset, (int)(first - start), (int)(Math.Min(end, offset + size) - first), size);
        }
    }
}
