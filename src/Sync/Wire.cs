/*
 * Defines JSON message shapes: a sync record pairing app details with endpoint details (platform,
 * a list of host addresses, port), plus key-exchange and trust-confirm messages that carry base64
 * keys and signatures with a timestamp. The JsonPropertyName attributes fix the camelCase field
 * names, so renaming a C# property leaves the JSON unchanged. WireSyncInfo bases its equality and
 * hash on its JSON text from Wire.Json.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AnyPaste.Core.Sync;

public sealed record WireAppInfo
{
    [JsonPropertyName("appInstanceId")]
    public required string AppInstanceId { get; set; }

    [JsonPropertyName("appVersion")]
    public required string AppVersion { get; init; }

    [JsonPropertyName("appRevision")]
    public required string AppRevision { get; init; }

    [JsonPropertyName("userName")]
    public required string UserName { get; init; }

    [JsonPropertyName("pairingVersion")]
    public int? PairingVersion { get; init; }
}

public sealed record WirePlatform
{
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// x86/x64/arm32/<br/>
    /// arm64/unknown
    /// </summary>
    [JsonPropertyName("arch")]
    public required string Arch { get; init; }

    /// <summary>
    /// When the JSON omits bitMode, System.Text.Json leaves this initializer value of 64 in place.
    /// </summary>
    [JsonPropertyName("bitMode")]
    public int BitMode { get; init; } = 64;

    /// <summary>
    /// date/semver
    /// </summary>
    [JsonPropertyName("version")]
    public required string Version { get; init; }
}

public sealed record WireHostInfo
{
    /// <summary>
    /// An omitted networkPrefixLength likewise stays at 24.
    /// </summary>
    [JsonPropertyName("networkPrefixLength")]
    public short NetworkPrefixLength { get; init; } = 24;

    [JsonPropertyName("hostAddress")]
    public required string HostAddress { get; init; }

    [JsonPropertyName("lastSeen")]
    public long LastSeen { get; init; }
}

public sealed record WireEndpointInfo
{
    [JsonPropertyName("deviceId")]
    public required string DeviceId { get; init; }

    [JsonPropertyName("deviceName")]
    public required string DeviceName { get; init; }

    [JsonPropertyName("platform")]
    public required WirePlatform Platform { get; init; }

    [JsonPropertyName("hostInfoList")]
    public required List<WireHostInfo> HostInfoList { get; set; }

    [JsonPropertyName("port")]
    public required int Port { get; init; }
}

public sealed record WireSyncInfo
{
    [JsonPropertyName("appInfo")]
    public required WireAppInfo AppInfo { get; init; }

    [JsonPropertyName("endpointInfo")]
    public required WireEndpointInfo EndpointInfo { get; init; }

    /// <summary>
    /// Record equality would compare HostInfoList by reference, so two records with identical host
    /// lists would be unequal. Comparing the serialized JSON compares all nested content instead.
    /// </summary>
    public bool Equals(WireSyncInfo? other)
    {
        return other is not null && Wire.Json(this) == Wire.Json(other);
    }

    /// <summary>
    /// Hashes the same JSON text, so equal records hash alike. Changing AppInstanceId or the host
    /// list after the record is stored in a hash set or dictionary changes its hash.
    /// </summary>
    public override int GetHashCode()
    {
        return Wire.Json(this).GetHashCode();
    }
}

public sealed record WireKeyExchangeMessage
{
    [JsonPropertyName("signPublicKey")]
    public required string SignPublicKey { get; init; }

    [JsonPropertyName("cryptPublicKey")]
    public required string CryptPublicKey { get; init; }

    [JsonPropertyName("timestamp")]
    public required long Timestamp { get; init; }

    [JsonPropertyName("signature")]
    public required string Signature { get; init; }

    /// <summary>
    /// Base64-encodes each byte array so the keys and the signature travel as JSON strings.
    /// </summary>
    public static WireKeyExchangeMessage Make(byte[] signPublicKey, byte[] cryptPublicKey, long timestamp, byte[] signature) => new()
    {
        SignPublicKey = Convert.ToBase64String(signPublicKey),
        CryptPublicKey = Convert.ToBase64String(cryptPublicKey),
        Timestamp = timestamp,
        Signature = Convert.ToBase64String(signature),
    };
}

public sealed record WireTrustConfirmMessage
{
    [JsonPropertyName("timestamp")]
    public required long Timestamp { get; init; }

    [JsonPropertyName("signature")]
    public required string Signature { get; init; }
}
