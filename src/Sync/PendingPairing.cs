namespace AnyPaste.Core.Sync;

/// <summary>
/// User-facing pending pairing event. One of these appears for each peer that we
/// have an inbound connection for but no trust record.
/// </summary>
public sealed record PendingPairing(
    string PeerId,
    string PeerName,
    int Sas,
    bool IsInitiator)
{
    /// <summary>6-digit zero-padded SAS string for display.</summary>
    public string SasString => Sas.ToString("D6");
}
