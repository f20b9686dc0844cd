namespace AnyPaste.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Local clipboard-capture rules that determine which clipboard items are accepted.
/// A value snapshot: read it once with <see cref="Load"/>, capture passes it around per item.
/// Persisted in settings.json under capturePolicy.
///
/// The default allows every kind except files, with a 25 MiB size cap. Values loaded from
/// settings are not normalized; out-of-range byte sizes round-trip as stored, including negative numbers.
///
/// Thread safety: This record holds no mutable external state.</summary>
public sealed record CapturePolicy
{
  /// <summary>Default per-item limit of 25 MiB.</summary>
  public const long DefaultMaxItemBytes = 25L << 20;
  /// <summary>
  /// This is the property name in settings.json; it must match in both Load and Store.
  /// </summary>
  const string Key = "capturePolicy";

  /// <summary>Whether plain text clip entries are accepted.</summary>
  public bool AllowText { get; init; } = true;

  /// <summary>Whether URL clip entries are accepted.</summary>
  public bool AllowLinks { get; init; } = true;

  /// <summary>Whether image clip entries are accepted.</summary>
  public bool AllowImages { get; init; } = true;

  /// <summary>Whether HTML and RTF clip entries are accepted.</summary>
  public bool AllowRichText { get; init; } = true;

  /// <summary>Whether color clip entries are accepted.</summary>
  public bool AllowColors { get; init; } = true;

  /// <summary>Whether file clip entries are accepted.</summary>
  public bool AllowFiles { get; init; }

  /// <summary>Largest accepted item size in bytes; zero or less means no limit.</summary>
  public long MaxItemBytes { get; init; } = DefaultMaxItemBytes;

  /// <summary>Whether the given kind is allowed by this policy.
  /// Parameters: type Clip kind to test against the policy flags.
  /// Returns: True if the matching allow flag is set.</summary>
  public bool Allows(PasteType type) => type switch {
    PasteType.Text => AllowText,
    PasteType.Url => AllowLinks,
    PasteType.Image => AllowImages,
    PasteType.Html or PasteType.Rtf => AllowRichText,
    PasteType.Color => AllowColors,
    PasteType.File => AllowFiles,
    _ => false
  };

  /// <summary>Evaluate whether a clip item satisfies both type and size capture rules.
  ///
  /// Parameters: item The clip item to check against this policy rules.</summary>
  public bool Allows(PasteItem item) => Allows(item.Type) && WithinSizeLimit(item.Size);

  /// <summary>Return whether the supplied byte count is within this policy size ceiling.
  ///
  /// Parameters: bytes The size value to compare with MaxItemBytes.
  ///
  /// Returns: True if MaxItemBytes is non-positive or bytes is at most MaxItemBytes; false when bytes exceeds it.</summary>
  public bool WithinSizeLimit(long bytes) => MaxItemBytes <= 0 || bytes <= MaxItemBytes;

  /// <summary>Return the allowed subset of items, preserving their original order.
  ///
  /// Applies the type and size rules to each item.</summary>
  public List<PasteItem> Filter(IEnumerable<PasteItem> items) => [.. items.Where(Allows)];

  /// <summary>Return the capture policy saved in settings.json, falling back to defaults for any missing keys.
  ///
  /// Returns: CapturePolicy with values from the document or defaults when the entry is absent.</summary>
  public static CapturePolicy Load()
  {
    // An entry that is absent, or present but not a JSON object, gives the full defaults.
    if (SettingsStore.Load()[Key] is not JsonObject o) return new();
    var defaults = new CapturePolicy();
    // Each key falls back to its own default. A partially written object, such as one with only
    // "files", keeps every other default.
    return new() {
      AllowText = o["text"]?.GetValue<bool>() ?? defaults.AllowText,
      AllowLinks = o["links"]?.GetValue<bool>() ?? defaults.AllowLinks,
      AllowImages = o["images"]?.GetValue<bool>() ?? defaults.AllowImages,
      AllowRichText = o["richText"]?.GetValue<bool>() ?? defaults.AllowRichText,
      AllowColors = o["colors"]?.GetValue<bool>() ?? defaults.AllowColors,
      AllowFiles = o["files"]?.GetValue<bool>() ?? defaults.AllowFiles,
      MaxItemBytes = o["maxItemBytes"]?.GetValue<long>() ?? defaults.MaxItemBytes
    };
  }

  /// <summary>Write this capture policy as the capturePolicy object in settings.json,
  /// replacing any existing entry.</summary>
  public void Store() => SettingsStore.Update(o => o[Key] = new JsonObject {
    ["text"] = AllowText, ["links"] = AllowLinks, ["images"] = AllowImages,
    ["richText"] = AllowRichText, ["colors"] = AllowColors, ["files"] = AllowFiles,
    ["maxItemBytes"] = MaxItemBytes
  });
}

/// <summary>Local retention rules for clipboard history.
/// A value snapshot, read it once with <see cref="Load"/>.
/// Persisted in settings.json under cleanup.
///
/// Defaults: a 7-day age limit and a 512 MiB (536870912 bytes) size limit. When cleanup is
/// disabled in settings, <see cref="Load"/> returns both limits as zero. Values loaded from
/// settings are not otherwise normalized.</summary>
public sealed record CleanupSettings
{
  /// <summary>Default seven-day age limit for cleanup settings.</summary>
  public const int DefaultMaxAgeDays = 7;

  /// <summary>Default 512 MiB storage limit for cleanup settings.</summary>
  public const long DefaultMaxStorageBytes = 512L << 20;

  const string Key = "cleanup";

  /// <summary>Age limit in days. Zero disables age cleanup. Only meaningful while enabled.</summary>
  public int MaxAgeDays { get; init; } = DefaultMaxAgeDays;

  /// <summary>Size limit in bytes. Zero disables size cleanup. Only meaningful while enabled.</summary>
  public long MaxStorageBytes { get; init; } = DefaultMaxStorageBytes;

  /// <summary>Return the cleanup settings stored in the settings document, absent keys fall back to defaults.
  /// Returns: Parsed settings, or the defaults when the document holds no cleanup object.</summary>
  public static CleanupSettings Load() {
    if (SettingsStore.Load()[Key] is not JsonObject o) return new();
    // A disabled cleanup reports both limits as zero, meaning no limit. The stored limits are not
    // returned in that case.
    if (o["disabled"]?.GetValue<bool>() ?? false) return new() { MaxAgeDays = 0, MaxStorageBytes = 0 };
    // Non-positive stored values pass through unchanged. Only a missing key falls back to its
    // default.
    return new() {
      MaxAgeDays = o["maxAgeDays"]?.GetValue<int>() ?? DefaultMaxAgeDays,
      MaxStorageBytes = o["maxStorageBytes"]?.GetValue<long>() ?? DefaultMaxStorageBytes
    };
  }

  /// <summary>Write this cleanup policy as the cleanup object in settings.json.
  ///
  /// The enabled flag is stored separately from the limits.
  ///
  /// Threads: Any thread; the settings store serializes the underlying write.</summary>
  public void Store(bool enabled) => SettingsStore.Update(o => o[Key] = new JsonObject {
    ["disabled"] = !enabled, ["maxAgeDays"] = MaxAgeDays, ["maxStorageBytes"] = MaxStorageBytes
  });

  /// <summary>Report whether cleanup is enabled in the settings document.
  /// Reads the shared store under its lock, so it is safe to call from any thread.
  /// Returns: True unless the document sets the disabled flag.</summary>
  public static bool IsEnabled =>
    SettingsStore.Load()[Key] is not JsonObject o || o["disabled"]?.GetValue<bool>() is not true;
}

/// <summary>Computes a deterministic MurmurHash3 x64 128-bit content fingerprint for compact content tokens.
///
/// Tokens are 32 lowercase hex characters: both 64-bit hash words, each encoded little-endian.</summary>
public static class ContentHasher
{
  /// <summary>Fixed MurmurHash3 seed so content tokens are deterministic across machines.</summary>
  const ulong Seed = 0x00C70551;

  /// <summary>Computes a deterministic hash token for raw bytes.
  ///
  /// Parameters: data Raw input bytes to hash.
  ///
  /// Returns: 32-character lowercase hex string token; empty string when data is empty.</summary>
  public static string Hash(byte[] data)
    => data.Length == 0 ? ""
      : Murmur3X64128(data, Seed) is var (h1, h2) ? LittleEndianHex(h1) + LittleEndianHex(h2) : "";

  /// <summary>Compute a deterministic token from text by hashing its UTF-8 representation.</summary>
  public static string Hash(string s) => Hash(Encoding.UTF8.GetBytes(s));

  /// <summary>Compute a deterministic token from ordered strings, returning empty when no entries are supplied.
  ///
  /// Parameters: strings Ordered strings, concatenated and hashed as UTF-8.
  ///
  /// Returns: Lowercase 32-character hex digest for one or more inputs, or an empty string for an empty sequence.</summary>
  public static string Hash(IReadOnlyList<string> strings) => strings.Count switch {
    0 => "",
    1 => Hash(strings[0]),
    _ => Hash(string.Concat(strings))
  };

  /// <summary>Encode a 64-bit value as 16 little-endian lowercase hex characters.
  ///
  /// Parameters: value Unsigned 64-bit word to encode.
  ///
  /// Returns: String containing each byte of value as two lowercase hex characters, least-significant byte first.</summary>
  static string LittleEndianHex(ulong value) {
    // Each byte is written low byte first. For example, the value 0x0102 encodes as
    // "0201000000000000".
    var sb = new StringBuilder(16);
    for (var i = 0; i < 8; i++)
      sb.Append(((byte)(value >> (i * 8))).ToString("x2"));
    return sb.ToString();
  }

  /// <summary>
  /// This is MurmurHash3 x64 128 over the whole array, read as little-endian 64-bit words whatever
  /// the platform byte order, so tokens match across machines.
  /// </summary>
  internal static (ulong, ulong) Murmur3X64128(byte[] bytes, ulong seed) {
    // The word is assembled byte by byte, so the result does not depend on alignment or CPU
    // endianness.
    ulong Block(int index) {
      var x = 0UL;
      for (var i = 0; i < 8; i++)
        x |= (ulong)bytes[index + i] << (i * 8);
      return x;
    }
    var c1 = 0x87C37B91114253D5UL;
    var c2 = 0x4CF5AD432745937FUL;
    var h1 = seed;
    var h2 = seed;
    var len = bytes.Length;
    // The input is processed as 16 bytes per block. A 20-byte input has one block and a 4-byte
    // tail.
    var blocks = len / 16;
    for (var b = 0; b < blocks; b++) {
      var k1 = Block(b * 16);
      var k2 = Block(b * 16 + 8);

      k1 *= c1;
      k1 = Rotl(k1, 31);
      k1 *= c2;
      h1 ^= k1;
      h1 = Rotl(h1, 27);
      h1 += h2;
      h1 = h1 * 5 + 0x52DCE729;

      k2 *= c2;
      k2 = Rotl(k2, 33);
      k2 *= c1;
      h2 ^= k2;
      h2 = Rotl(h2, 31);
      h2 += h1;
      h2 = h2 * 5 + 0x38495AB5;
    }

    // The tail is the last 0 to 15 bytes. With 25 bytes, tailStart is 16 and tailLen is 9, so both
    // tail branches run.
    var tailStart = blocks * 16;
    var tailLen = len - tailStart;
    var t1 = 0UL;
    var t2 = 0UL;

    // Bytes 8 to 14 of the tail feed the second word. This branch only runs when the tail is
    // longer than 8 bytes.
    if (tailLen >= 9) {
      for (var i = tailLen - 1; i >= 8; i--)
        t2 ^= (ulong)bytes[tailStart + i] << ((i - 8) * 8);
      t2 *= c2;
      t2 = Rotl(t2, 33);
      t2 *= c1;
      h2 ^= t2;
    }
    if (tailLen >= 1) {
      // The first up to 8 tail bytes are packed little-endian into t1.
      for (var i = Math.Min(tailLen, 8) - 1; i >= 0; i--)
        t1 ^= (ulong)bytes[tailStart + i] << (i * 8);
      t1 *= c1;
      t1 = Rotl(t1, 31);
      t1 *= c2;
      h1 ^= t1;
    }

    // Mixing in the length makes inputs that differ only by trailing zero bytes hash differently.
    h1 ^= (ulong)len;
    h2 ^= (ulong)len;
    // The two halves are cross-added before and after finalization, so every output bit depends on
    // both lanes.
    h1 += h2;
    h2 += h1;
    h1 = Fmix64(h1);
    h2 = Fmix64(h2);
    h1 += h2;
    h2 += h1;
    return (h1, h2);
  }
  /// <summary>
  /// Callers only pass rotation counts from 1 to 63, so neither shift reaches 64.
  /// </summary>
  static ulong Rotl(ulong x, int r) => (x << r) | (x >> (64 - r));
  /// <summary>
  /// This final avalanche step makes each input bit affect the output bits about evenly.
  /// </summary>
  static ulong Fmix64(ulong value) {
    var h = (value ^ (value >> 33)) * 0xFF51AFD7ED558CCDUL;
    var n = (h ^ (h >> 33)) * 0xC4CEB9FE1A85EC53UL;
    return n ^ (n >> 33);
  }
}
