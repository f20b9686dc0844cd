namespace AnyPaste.Core.Sync;

/// <summary>Connection states of a peer.</summary>
public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
}

/// <summary>
/// Wire constants of the CrossPaste v3 sync protocol.
/// </summary>
public static class SyncProtocol
{
    /// <summary>
    /// Sync protocol version number.
    /// </summary>
    public const int Version = 3;

    /// <summary>Pairing protocol version.</summary>
    public const int PairingVersion = 2;

    /// <summary>mDNS/DNS-SD service type.</summary>
    public const string ServiceType = "_crosspasteService._tcp";

    /// <summary>Default listen and advertised port.</summary>
    public const ushort DefaultPort = 13133;
}

/// <summary>
/// Sync result codes that /sync/telnet and /sync/heartbeat answer as decimal text.
/// </summary>
public static class SyncState
{
    /// <summary>The responder trusts the caller (SUCCESS_CONFIRM).</summary>
    public const int Trusted = 3;
}

/// <summary>
/// Known wire error codes.
/// </summary>
public static class WireErrorCode
{
    /// <summary>
    /// Codes are sent on the wire and must stay identical on all peers; 1xxx concern instance ids
    /// and tokens, 2xxx signing, key exchange, trust and decryption.
    /// </summary>
    public const int NotFoundAppInstanceId = 1000;
    public const int TokenInvalid = 1001;
    public const int NotMatchAppInstanceId = 1011;

    public const int SignInvalid = 2000;
    public const int ExchangeFail = 2001;
    public const int ExchangeTimeout = 2002;
    public const int TrustFail = 2005;
    public const int DecryptFail = 2008;
}

/// <summary>
/// HTTP header names used on the wire.
/// </summary>
public static class WireHeaders
{
    /// <summary>
    /// Header names are matched exactly as written by peers, so renaming any breaks
    /// interoperability.
    /// </summary>
    public const string AppInstanceId = "appInstanceId";

    /// <summary>App instance id of the intended receiver.</summary>
    public const string TargetAppInstanceId = "targetAppInstanceId";

    /// <summary>Whether the body is an encrypted frame.</summary>
    public const string Secure = "secure";

    /// <summary>
    /// Protobuf-base64 <c>SyncInfo</c> of the sender.
    /// </summary>
    public const string SyncInfo = "crosspaste-sync-info";

    /// <summary>
    /// Timestamp of the pairing exchange.
    /// </summary>
    public const string ExchangeTimestamp = "crosspaste-exchange-timestamp";
}
