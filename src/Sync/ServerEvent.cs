/*
 * Nested records that derive from one abstract base describe sync events, so consumers can
 * pattern-match on the concrete type.
 */
namespace AnyPaste.Core.Sync;

/// <summary>
/// Being records, events of the same kind with equal fields compare equal.
/// </summary>
public abstract record ServerEvent
{
    public sealed record PairingRequested(string PeerId, int Sas) : ServerEvent;
    public sealed record TrustEstablished(string PeerId) : ServerEvent;
    public sealed record DeviceUpdated(WireSyncInfo SyncInfo) : ServerEvent;
    public sealed record ShowToken(string Token) : ServerEvent;
    public sealed record FilePullNeeded(long LocalId, long RemoteId, string PeerId, PasteData Data) : ServerEvent;
    public sealed record PasteReceived(PasteData Data) : ServerEvent;
    public sealed record PeerAlive(string PeerId) : ServerEvent;
}
