namespace AnyPaste.Core.Sync;

// Manual-push sessions, keyed by the initiator's paste id. Only a caller
// presenting the session's token can look it up or add chunks to it.

public sealed class PushSessions
{
    public sealed class Session
    {
        public required string Token { get; init; }
        public required string PeerId { get; init; }
        public required ChunkLayout Layout { get; init; }
        public required PasteData Data { get; init; }
        public HashSet<int> Received { get; } = new();
        public DateTime CreatedAt { get; } = DateTime.UtcNow;
    }

    private readonly Dictionary<long, Session> _sessions = new();
    private readonly object _gate = new();

    // A fresh handshake for the same pasteId replaces the previous session;
    // sessions older than ten minutes are dropped.
    public void Begin(long pasteId, string token, string peerId, ChunkLayout layout, PasteData data)
    {
        lock (_gate)
        {
            // Expired sessions are swept only here, so a stale session lingers until the next
            // Begin.
            foreach (var dead in _sessions.Where(s => DateTime.UtcNow - s.Value.CreatedAt >= TimeSpan.FromMinutes(10)).Select(s => s.Key).ToList())
                _sessions.Remove(dead);
            // Overwriting resets Received and CreatedAt, so chunks sent under the old token no
            // longer count.
            _sessions[pasteId] = new Session { Token = token, PeerId = peerId, Layout = layout, Data = data };
        }
    }

    public Session? Get(long pasteId, string token)
    {
        lock (_gate)
            return _sessions.TryGetValue(pasteId, out var s) && s.Token == token ? s : null;
    }

    // Records one chunk; true iff that made the set complete. A complete session
    // is removed — the caller holds the returned reference and goes on to build
    // the paste.
    public (Session Session, bool Complete)? MarkReceived(long pasteId, string token, int chunkIndex)
    {
        lock (_gate)
        {
            if (!_sessions.TryGetValue(pasteId, out var s) || s.Token != token)
                return null;
            if (chunkIndex >= 0 && chunkIndex < s.Layout.ChunkCount) s.Received.Add(chunkIndex);
            // Completion counts distinct indexes within the layout's range; a duplicate chunk
            // never completes the set twice.
            bool complete = s.Received.Count == s.Layout.ChunkCount;
            // Removing on completion means a later chunk or MissingChunks call for this id returns
            // null.
            if (complete)
                _sessions.Remove(pasteId);
            return (s, complete);
        }
    }

    // Which chunk indexes have not arrived yet.
    public List<int>? MissingChunks(long pasteId, string token)
    {
        lock (_gate)
        {
            if (!_sessions.TryGetValue(pasteId, out var s) || s.Token != token)
                return null;
            // For a layout of 4 chunks with 0 and 2 received, this yields [1, 3]; the list is
            // built under the lock.
            return Enumerable.Range(0, s.Layout.ChunkCount).Where(i => !s.Received.Contains(i)).ToList();
        }
    }
}
