namespace AnyPaste.Core;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>File and directory metadata entries without file content.
/// Each node records whether it is a directory, its size, and a content hash.
/// Directory nodes hold a map of their children keyed by entry name.
/// Cross-references: see FileInfoTree.File() for creating file info nodes and FileInfoTree.Dir() for directory info nodes.</summary>
public sealed record FileInfoTree
{
  /// <summary>Whether this node represents a directory rather than a file.</summary>
  public required bool IsDir { get; init; }

  /// <summary>Size of a file, or the recorded size of a directory subtree.</summary>
  public required long Size { get; init; }

  /// <summary>Content token, empty when unknown.</summary>
  public required string Hash { get; init; }

  /// <summary>Directory metadata map keyed by child entry filename.</summary>
  public Dictionary<string, FileInfoTree>? Tree { get; init; }

  public static FileInfoTree File(long size, string hash) => new() { IsDir = false, Size = size, Hash = hash };
  public static FileInfoTree Dir(Dictionary<string, FileInfoTree> tree, long size, string hash) => new() { IsDir = true, Size = size, Hash = hash, Tree = tree };

  /// <summary>Total number of file entries in this subtree.  Directories
  /// themselves are not counted -- only a single file counts as one.</summary>
  public long Count => IsDir ? Tree?.Values.Sum(t => t.Count) ?? 0 : 1;

  /// <summary>This node as a JSON object: type (dir | file), size, hash, plus a
  /// tree object of children for a directory.</summary>
  public JsonObject ToJson() {
    // The properties are written in a fixed order (type, then tree for a directory, size, hash),
    // so equal trees serialize to identical text.
    var o = new JsonObject { ["type"] = IsDir ? "dir" : "file" };
    if (IsDir) {
      var children = new JsonObject();
      // A directory with a null Tree still gets an empty "tree" object, so FromJson reads it back
      // as a directory with no children.
      foreach (var (name, child) in Tree ?? [])
        children[name] = child.ToJson();
      o["tree"] = children;
    }
    o["size"] = Size;
    o["hash"] = Hash;
    return o;
  }

  /// <summary>Parse a FileInfoTree from the JSON object produced by
  /// <see cref="ToJson"/>.  A missing or unknown type throws
  /// <see cref="JsonException"/>; a missing size, hash or tree falls back
  /// to zero, empty, or no children.</summary>
  public static FileInfoTree FromJson(JsonObject obj) {
    // A "type" value that is present but not a string makes GetValue throw rather than raise the
    // JsonException below.
    var t = obj["type"]?.GetValue<string>()
      ?? throw new JsonException("FileInfoTree missing type");
    var size = obj["size"]?.GetValue<long>() ?? 0;
    var hash = obj["hash"]?.GetValue<string>() ?? "";
    switch (t) {
      case "file": return File(size, hash);
      case "dir":
        // A directory without a tree is treated as empty; non-object children are skipped.
        var childrenObj = obj["tree"]?.AsObject() ?? [];
        var childrenDict = new Dictionary<string, FileInfoTree>();
        foreach (var (name, child) in childrenObj)
          if (child is JsonObject c)
            childrenDict[name] = FromJson(c);
        // Size and hash are stored as given. They are not recomputed from the children, and Count
        // ignores them.
        return Dir(childrenDict, size, hash);
      default: throw new JsonException("Unknown FileInfoTree type " + t);
    }
  }
}
