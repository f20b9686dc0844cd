/*
 * Gathers one server's identity, peer and paste stores, responder state, files directory, event
 * callback, capture policy and push sessions into one object.
 */
using AnyPaste.Core.Database;

namespace AnyPaste.Core.Sync;

// State for one server, shared by whichever transport serves the exchanges.

public sealed class ServerContext
{
    public required SecureIdentity Identity { get; init; }
    public required string AppInstanceId { get; init; }
    public WireSyncInfo? MySyncInfo { get; set; }
    public required PeerStore PeerStore { get; init; }
    public required PasteStore PasteStore { get; init; }
    public required ResponderState ResponderState { get; init; }
    public required string FilesDir { get; init; }
    public required Action<ServerEvent> Events { get; init; }
    /// <summary>
    /// A delegate, not a value: each invocation runs CapturePolicy.Load by default.
    /// </summary>
    public Func<CapturePolicy> Policy { get; init; } = CapturePolicy.Load;
    /// <summary>
    /// Created with the context and not settable, so every holder of this context shares one set of
    /// push sessions.
    /// </summary>
    public PushSessions PushSessions { get; } = new();
}
