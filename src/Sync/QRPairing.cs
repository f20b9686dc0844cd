namespace AnyPaste.Core.Sync;

/// <summary>
/// The QR payload is the JSON sync info rotated by the token, then suffixed
/// with the 4-byte token, all base64 encoded.
/// </summary>
public static class QRPairing
{
    public sealed record Payload(WireSyncInfo SyncInfo, int Token);

    /// <summary>Decode a payload scanned from the peer's QR code.</summary>
    public static Payload? Decode(string qrString)
    {
        byte[] raw;
        try { raw = Convert.FromBase64String(qrString.Trim()); }
        catch (FormatException) { return null; }
        // At least one JSON byte must precede the 4-byte token, otherwise jsonLength would be zero
        // and the modulo would divide by zero.
        if (raw.Length <= 4) return null;

        // Token is the last 4 bytes, high byte first.
        var token = 0;
        for (var i = raw.Length - 4; i < raw.Length; i++) token = (token << 8) | raw[i];

        var jsonLength = raw.Length - 4;
        var json = raw.AsSpan(0, jsonLength).ToArray();
        // A token whose high bit is set is negative, so offset can be negative; the double modulo
        // in the index keeps every index inside 0..jsonLength-1.
        var offset = token % jsonLength;
        // Rotating back by jsonLength - offset undoes the forward rotation by offset in Encode;
        // with length 10 and token 13, offset is 3 and the reverse shift is 7.
        var upward = (jsonLength - offset) % jsonLength;
        var unscrambled = new byte[jsonLength];
        for (var i = 0; i < jsonLength; i++)
            unscrambled[i] = json[((i - upward) % jsonLength + jsonLength) % jsonLength];

        try
        {
            var info = Wire.Parse<WireSyncInfo>(unscrambled);
            return info is null ? null : new Payload(info, token);
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>Encode our SyncInfo for the QR code.</summary>
    public static string? Encode(WireSyncInfo syncInfo, int token)
    {
        var json = Wire.JsonBytes(syncInfo);
        if (json.Length == 0) return null;
        var jsonLength = json.Length;
        // Encode and Decode must reduce the token the same way, because Decode rebuilds the
        // rotation only from the token bytes and the length.
        var offset = token % jsonLength;
        var scrambled = new byte[jsonLength];
        for (var i = 0; i < jsonLength; i++)
            scrambled[i] = json[((i - offset) % jsonLength + jsonLength) % jsonLength];

        var qrData = new byte[jsonLength + 4];
        Buffer.BlockCopy(scrambled, 0, qrData, 0, jsonLength);
        // The token goes out high byte first so that Decode can rebuild it by shifting left
        // through the last four bytes.
        qrData[jsonLength] = (byte)(token >> 24);
        qrData[jsonLength + 1] = (byte)(token >> 16);
        qrData[jsonLength + 2] = (byte)(token >> 8);
        qrData[jsonLength + 3] = (byte)token;
        return Convert.ToBase64String(qrData);
    }
}
