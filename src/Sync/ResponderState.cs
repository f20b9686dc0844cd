using System.Security.Cryptography;

namespace AnyPaste.Core.Sync;

// The responder's memory of handshakes that aren't paired yet: what the newcomer
// sent and the one-shot token a manual push must present.

public sealed class ResponderState
{
    public sealed record PendingExchange(
        byte[] SignPublicKey,
        byte[] CryptPublicKey,
        int Sas,
        long Generation,
        DateTime ReceivedAt);

    private readonly Dictionary<string, PendingExchange> _exchanges = new();
    private readonly object _gate = new();
    private int? _token;

    public void Put(string peerId, PendingExchange exchange)
    {
        lock (_gate)
            _exchanges[peerId] = exchange;
    }

    // The newcomer's not-yet-decided exchange, but only within five minutes of
    // its arrival; an expired one is dropped.
    public PendingExchange? Get(string peerId)
    {
        lock (_gate)
        {
            if (!_exchanges.TryGetValue(peerId, out var e))
                return null;
            // Expiry is checked lazily on read; entries nobody reads again stay in the dictionary.
            if (DateTime.UtcNow - e.ReceivedAt >= TimeSpan.FromMinutes(5))
            {
                _exchanges.Remove(peerId);
                return null;
            }
            return e;
        }
    }

    public void Clear(string peerId)
    {
        lock (_gate)
            if (peerId != null)
                _exchanges.Remove(peerId);
    }

    public bool GenerationMatches(string peerId, long generation)
    {
        lock (_gate)
            return _exchanges.TryGetValue(peerId, out var e) && e.Generation == generation;
    }

    // One outstanding token at a time: a new token retires any previous one.
    public int NewToken()
    {
        lock (_gate)
        {
            // Range is 0 to 999999; callers comparing against it must accept values with fewer
            // than six digits.
            int t = RandomNumberGenerator.GetInt32(1_000_000);
            _token = t;
            return t;
        }
    }

    public bool SameToken(int candidate)
    {
        // Before the first NewToken no candidate matches; the token is not cleared after a match,
        // so it can be reused.
        lock (_gate)
            return _token is { } t && t == candidate;
    }
}
