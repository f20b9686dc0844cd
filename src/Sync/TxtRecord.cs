/*
 * Serializes a sync record to JSON bytes, base64-encodes them and splits the text into chunks of
 * at most 128 characters keyed "0", "1", "2" and so on. Decode rebuilds the text from the numeric
 * keys only and returns null when the base64 or the JSON is malformed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace AnyPaste.Core.Sync;

public static class TxtRecord
{
    public static Dictionary<string, string> Encode(WireSyncInfo syncInfo)
    {
        byte[] bytes = Wire.JsonBytes(syncInfo);
        string base64 = Convert.ToBase64String(bytes);
        Dictionary<string, string> dict = [];
        int index = 0;
        // A 300-character string gives "0" (characters 0–127), "1" (128–255) and "2" (the last
        // 44).
        for (int i = 0; i < base64.Length; i += 128)
        {
            dict[index.ToString()] = base64.Substring(i, Math.Min(128, base64.Length - i));
            index++;
        }

        return dict;
    }

    public static WireSyncInfo? Decode(IReadOnlyDictionary<string, string> dict)
    {
        // Keys are sorted as integers, so "10" comes after "9" and not between "1" and "2". An
        // empty dictionary gives an empty string.
        string base64 = string.Concat(dict.Where(kv => int.TryParse(kv.Key, out _)).OrderBy(kv => int.Parse(kv.Key)).Select(kv => kv.Value));
        try
        {
            return Wire.Parse<WireSyncInfo>(Convert.FromBase64String(base64));
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }
}
