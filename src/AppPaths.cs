namespace AnyPaste.Core;

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Well-known locations under the per-user application data root.</summary>
public static class AppPaths
{
  /// <summary>Per-user application data root, created on first access.</summary>
  public static string Root
  {
    get
    {
      var r = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "AnyPaste");
      // Create makes a missing data folder rather than giving an empty path, which would put the
      // root under the current directory. CreateDirectory does nothing when the folder already
      // exists, so every read of Root can call it without checking first.
      Directory.CreateDirectory(r);
      return r;
    }
  }

  /// <summary>Path to the local SQLite database, rooted at the per-user application data directory.</summary>
  public static string DatabasePath => Path.Combine(Root, "anypaste.sqlite");

  /// <summary>Directory where local file content is stored, created on first access and relative to the application data root.</summary>
  public static string FilesDir
  {
    get
    {
      var d = Path.Combine(Root, "files");
      // This runs on every access, so callers can write into FilesDir without creating it
      // themselves.
      Directory.CreateDirectory(d);
      return d;
    }
  }

  /// <summary>Path to the JSON settings file inside the per-user app data directory.</summary>
  public static string SettingsPath => Path.Combine(Root, "settings.json");
}

/// <summary>A lightweight JSON-backed key-value bag.
///
/// Settings live in a single JSON document at "%APPDATA%\AnyPaste\settings.json".
/// Reads parse the file on demand; the file is tiny so no caching layer is needed.
///
/// All access is serialized through a single lock so concurrent callers see a
/// consistent view of the document.</summary>
public static class SettingsStore
{
  static readonly object Gate = new();

  /// <summary>Return a copy of the settings stored on disk.
  ///
  /// Threads: safe to call from any request or UI thread; the internal lock serializes reads and writes.
  ///
  /// Failures: IO and JSON parsing errors are swallowed and the function returns an empty JsonObject.</summary>
  public static JsonObject Load()
  {
    // Reads take the same lock as Update, so a Load never sees the gap between writing the temp
    // file and moving it into place.
    lock (Gate)
    {
      try
      {
        // A valid JSON root that is not an object, such as an array or a literal null, falls
        // through the "as" cast and also yields an empty object.
        if (File.Exists(AppPaths.SettingsPath))
          return JsonNode.Parse(File.ReadAllText(AppPaths.SettingsPath)) as JsonObject ?? [];
      }
      catch (Exception ex) when (ex is IOException or JsonException)
      {
        // An unreadable file is treated as empty settings.
      }
      return [];
    }
  }

  /// <summary>Atomically read, mutate, and persist the settings document.
  ///
  /// Parameters: mutate Callback invoked inside the write lock with the current in-memory JsonObject to be modified.
  ///
  /// Threads: Safe to call from any thread; the lock serializes with other reads and writes. A file that is not valid JSON is treated like an empty document; an IO error while reading is thrown and the file is left as it is.</summary>
  public static void Update(Action<JsonObject> mutate)
  {
    // The read, the mutation and the write all happen under one lock, so two concurrent updates
    // cannot lose each other's keys.
    lock (Gate)
    {
      JsonObject root;
      try
      {
        root = File.Exists(AppPaths.SettingsPath)
          ? JsonNode.Parse(File.ReadAllText(AppPaths.SettingsPath)) as JsonObject ?? []
          : [];
      }
      catch (JsonException)
      {
        // A file that is not valid JSON is replaced with only what mutate adds. A file that could
        // not be read at all throws its IOException here, and nothing is written.
        root = [];
      }

      // If mutate throws, nothing is written and the file on disk is unchanged.
      mutate(root);

      // Write to a temp file then move so a crash never leaves a half-written document.
      var tmp = AppPaths.SettingsPath + ".tmp";
      File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
      // The move with overwrite replaces the old file in one step, so readers see either the old
      // document or the new one in full.
      File.Move(tmp, AppPaths.SettingsPath, overwrite: true);
    }
  }
}

/// <summary>Identity of this AnyPaste installation.
/// On first access a random ID is generated and stored in settings.json; later reads
/// return the stored value, cached for the lifetime of the process.
/// A copied settings.json shares the generated ID until replaced.</summary>
public static class DeviceIdentity
{
  /// <summary>Return this installation's stable identifier, generating and persisting one if missing.</summary>
  public static string AppInstanceId
  {
    get
    {
      // One caller at a time, so two first reads can't each generate and cache their own ID.
      lock (Gate)
      {
        if (_cached != null) return _cached;
        // An empty stored string counts as missing, so a new ID is generated and written over it.
        if (SettingsStore.Load()[Key]?.GetValue<string>() is { Length: > 0 } id)
          return _cached = id;
        // The ID is a standard 36-character GUID with hyphens, in upper case.
        var fresh = Guid.NewGuid().ToString().ToUpperInvariant();
        // Only the ID key is set, so the other settings in the document are kept.
        SettingsStore.Update(o => o[Key] = fresh);
        return _cached = fresh;
      }
    }
  }

  const string Key = "appInstanceId";
  static readonly object Gate = new();
  static string? _cached;
}
