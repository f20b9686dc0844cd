/*
 * Runs peer-to-peer clipboard sync. It starts a local HTTP server whose requests are handled by
 * SyncRoutes with a shared ServerContext. It advertises itself and browses for peers through
 * DNS-SD service discovery, drives the initiator side of pairing, and keeps paired peers in step
 * with a five-second heartbeat loop. Server-side happenings come back through HandleServerEvent,
 * which turns them into the public events the UI listens to. Per-peer connection state, working
 * addresses and last-inbound times live in dictionaries guarded by _gate, while pull cursors and
 * undelivered pushes are persisted in SettingsStore so they survive restarts. Call Start before
 * relying on discovery, advertising or heartbeats.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using AnyPaste.Core.Database;
using Makaretu.Dns;

namespace AnyPaste.Core.Sync;

/// Orchestrates pairing, LAN discovery, the API server and client
/// (servers, discovery, pairing, store-and-forward sync).
public sealed class SyncService : IDisposable
{
    /// <summary>
    /// Settings key for the per-peer pull cursors: the highest createTime already pulled from each
    /// peer, compared against PasteData.NowMillis values.
    /// </summary>
    private const string PullCursorKey = "pullCursors";
    /// <summary>
    /// Settings key for the per-device lists of local paste row ids whose delivery failed and must
    /// be retried on reconnect.
    /// </summary>
    private const string PendingPushKey = "pendingPush";

    public SecureIdentity Identity { get; }
    public string AppInstanceId { get; }

    public event Action? StateChanged;
    public event Action<PendingPairing?>? PendingPairingChanged;
    public event Action<string?>? TokenToShowChanged;
    public event Action<string>? ErrorRaised;
    public event Action<PasteData>? PasteReceived;

    /// <summary>
    /// Set when a remote device asks to pair (IsInitiator false) or after our own key exchange
    /// (IsInitiator true). Cleared on trust, confirm or cancel.
    /// </summary>
    public PendingPairing? PendingPairing { get; private set; }

    private readonly CancellationTokenSource _cts = new();
    private readonly PeerStore _peerStore;
    private readonly PasteStore _pasteStore;
    private readonly SyncClient _client;
    private readonly ushort _requestedPort;
    /// <summary>
    /// Shared with the server through ServerContext, so CancelPairing and QrPairingPayload act on
    /// the same responder-side state the routes use.
    /// </summary>
    private readonly ResponderState _responderState = new();
    /// <summary>
    /// Guards the four dictionaries and _initiatorExchange. Events are raised after the lock is
    /// released, not while holding it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, WireSyncInfo> _nearby = new();
    private readonly Dictionary<string, ConnectionState> _connectionStates = new();
    /// <summary>
    /// Last address a heartbeat or delivery succeeded on. PullFilesFor and Deliver try it first,
    /// and when it is missing the next heartbeat is treated as a reconnect.
    /// </summary>
    private readonly Dictionary<string, SyncClient.PeerAddress> _connectedAddresses = new();
    /// <summary>
    /// Time of the last inbound PeerAlive event. Lets Refresh keep a peer Connected for
    /// InboundGrace even when outbound heartbeats fail.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastInboundAt = new();

    private SyncHttpServer? _server;
    private ServiceDiscovery? _serviceDiscovery;
    private ServiceProfile? _advertisedProfile;
    private ServerContext? _context;
    /// <summary>
    /// Initiator-side pairing state carried from Pair to ConfirmPairing or CancelPairing: the peer,
    /// its key-exchange reply, and the timestamp of that exchange, which CancelExchange sends back.
    /// </summary>
    private (WireSyncInfo Peer, WireKeyExchangeMessage Offer, long ExchangeTimestamp)? _initiatorExchange;

    public SyncService(AppDatabase database, PasteStore pasteStore, ushort serverPort = SyncProtocol.DefaultPort)
    {
        Identity = SecureIdentity.LoadOrCreate();
        AppInstanceId = DeviceIdentity.AppInstanceId;
        _peerStore = new PeerStore(database);
        _pasteStore = pasteStore;
        _client = new SyncClient(AppInstanceId);
        _requestedPort = serverPort;
    }

    /// <summary>
    /// Reports 0 until Start has created the server.
    /// </summary>
    public ushort ServerPort => _server?.Port ?? 0;
    /// <summary>
    /// Returns a copy, so callers can enumerate it without holding _gate.
    /// </summary>
    public List<WireSyncInfo> Nearby { get { lock (_gate) return _nearby.Values.ToList(); } }
    public List<SyncDeviceRecord> Paired => _peerStore.PairedDevices();
    /// <summary>
    /// A peer with no recorded state counts as Disconnected.
    /// </summary>
    public ConnectionState StateOf(string peerId) { lock (_gate) return _connectionStates.TryGetValue(peerId, out var s) ? s : ConnectionState.Disconnected; }
    public bool AnyConnected { get { lock (_gate) return _connectionStates.Values.Contains(ConnectionState.Connected); } }

    public void Start()
    {
        // A second call returns early once the server exists.
        if (_server is not null) return;
        _context = new ServerContext
        {
            Identity = Identity,
            AppInstanceId = AppInstanceId,
            PeerStore = _peerStore,
            PasteStore = _pasteStore,
            ResponderState = _responderState,
            FilesDir = AppPaths.FilesDir,
            Events = HandleServerEvent
        };
        // The route handler captures _context, which is the same object HandleServerEvent and
        // AdvertiseSelf use.
        _server = new SyncHttpServer(_requestedPort, request => SyncRoutes.Handle(request, _context));
        _server.Start();
        // Built after the server is assigned and started, so Port comes from the server rather
        // than the 0 fallback.
        _context.MySyncInfo = BuildSyncInfo();
        StartDiscovery();
        // Fire-and-forget: the loop runs until Dispose cancels _cts.
        _ = HeartbeatLoop();
    }

    /// <summary>
    /// Describes this device to peers: ids, versions, user and machine names, platform, current
    /// IPv4 hosts and the server port. DeviceId reuses the app instance id. Arch distinguishes only
    /// Arm64; every other architecture is reported as amd64, with BitMode fixed at 64.
    /// </summary>
    public WireSyncInfo BuildSyncInfo() => new()
    {
        AppInfo = new WireAppInfo
        {
            AppInstanceId = AppInstanceId,
            AppVersion = AppVersion,
            AppRevision = "dev",
            UserName = Environment.UserName,
            PairingVersion = SyncProtocol.PairingVersion
        },
        EndpointInfo = new WireEndpointInfo
        {
            DeviceId = AppInstanceId,
            DeviceName = Environment.MachineName,
            Platform = new WirePlatform
            {
                Name = "Windows",
                Arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture ==
                       System.Runtime.InteropServices.Architecture.Arm64 ? "aarch64" : "amd64",
                BitMode = 64,
                Version = Environment.OSVersion.Version.ToString(3)
            },
            HostInfoList = CurrentIPv4(),
            Port = ServerPort
        }
    };

    static string AppVersion => typeof(SyncService).Assembly.GetName().Version?.ToString(3) ?? "0.5.0";

    /// <summary>
    /// Collects IPv4 addresses a neighbour could reach. It keeps adapters that are up, skips
    /// loopback and tunnel types, and skips descriptions containing known virtual or VPN
    /// substrings. Order follows adapter enumeration, which matters because the first entry becomes
    /// the advertised primary host and the address Pair uses.
    /// </summary>
    public static List<WireHostInfo> CurrentIPv4()
    {
        var addresses = new List<WireHostInfo>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up) continue;
            if (adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            // Skip virtual/VPN adapters whose subnet a neighbour can never reach.
            var adapterName = adapter.Description.ToLowerInvariant();
            if (adapterName.Contains("virtual") || adapterName.Contains("vmware") || adapterName.Contains("hyper-v") ||
                adapterName.Contains("loopback") || adapterName.Contains("private internet access") ||
                adapterName.Contains("hamachi") || adapterName.Contains("wireguard") ||
                adapterName.Contains("openvpn") || adapterName.Contains("tap-windows")) continue;
            foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var host = unicast.Address.ToString();
                if (host.StartsWith("169.254")) continue; // link-local
                addresses.Add(new WireHostInfo { NetworkPrefixLength = (short)unicast.PrefixLength, HostAddress = host });
            }
        }
        return addresses;
    }

    // ---- Server events ----

    void HandleServerEvent(ServerEvent serverEvent)
    {
        // The responder-side pairing event carries no device name, so the peer id stands in for
        // both the id and the display name.
        switch (serverEvent)
        {
            case ServerEvent.PairingRequested pairing:
                PendingPairing = new PendingPairing(pairing.PeerId, pairing.PeerId, pairing.Sas, false);
                PendingPairingChanged?.Invoke(PendingPairing);
                break;
            case ServerEvent.TrustEstablished established:
                if (PendingPairing?.PeerId == established.PeerId) { PendingPairing = null; PendingPairingChanged?.Invoke(null); }
                TokenToShowChanged?.Invoke(null);
                StateChanged?.Invoke();
                // Fire-and-forget heartbeat, so the newly trusted peer shows as connected and its
                // items are pulled without waiting for the next tick.
                _ = Refresh(established.PeerId);
                break;
            case ServerEvent.DeviceUpdated updated:
                _peerStore.UpdateDevice(updated.SyncInfo);
                StateChanged?.Invoke();
                break;
            case ServerEvent.ShowToken show:
                TokenToShowChanged?.Invoke(show.Token);
                break;
            case ServerEvent.FilePullNeeded pull:
                // Passes notifyReceived as true, so PasteReceived for this inbound file paste
                // fires only after its files are downloaded.
                _ = PullFilesFor(pull.LocalId, pull.RemoteId, pull.PeerId, pull.Data, true);
                break;
            case ServerEvent.PasteReceived received:
                PasteReceived?.Invoke(received.Data);
                break;
            case ServerEvent.PeerAlive alive:
                lock (_gate)
                {
                    // Marks the peer alive. Refresh reads this time to decide the grace window
                    // when its own heartbeats fail.
                    _lastInboundAt[alive.PeerId] = DateTime.UtcNow;
                    _connectionStates[alive.PeerId] = ConnectionState.Connected;
                }
                StateChanged?.Invoke();
                break;
        }
    }

    /// <summary>
    /// Downloads the attachments of a locally saved paste. Only the known working address is tried;
    /// the paired device's stored hosts are used only when no working address is known. On the
    /// first success the row becomes Loaded and, if asked, PasteReceived fires with the local id. A
    /// null layout returns without touching the row.
    /// </summary>
    async Task PullFilesFor(long localId, long remoteId, string peerId, PasteData data, bool notifyReceived = false)
    {
        var layout = ChunkLayout.From(data);
        if (layout is null) return;
        var addresses = new List<SyncClient.PeerAddress>();
        lock (_gate) if (_connectedAddresses.TryGetValue(peerId, out var known)) addresses.Add(known);
        if (addresses.Count == 0)
        {
            var device = Paired.FirstOrDefault(d => d.AppInstanceId == peerId);
            if (device is not null) addresses.AddRange(device.HostInfoList.Select(h => new SyncClient.PeerAddress(h.HostAddress, device.Port)));
        }
        foreach (var address in addresses)
        {
            try
            {
                await _client.PullFiles(address, peerId, remoteId, layout, AppPaths.FilesDir);
                _pasteStore.SetState(localId, PasteState.Loaded);
                if (notifyReceived) PasteReceived?.Invoke(data with { Id = localId, State = PasteState.Loaded });
                return;
            }
            catch (Exception e) when (IsTransportError(e)) { }
        }
        // Reached when every address failed or none was known. The peer id is cut to at most eight
        // characters, e.g. "abcdef123456" becomes "abcdef12…".
        ErrorRaised?.Invoke($"File download from {peerId[..Math.Min(8, peerId.Length)]}… failed");
    }

    /// <summary>
    /// These failures count as "peer unreachable or bad reply" and lead to a retry or a report.
    /// Exceptions of other types are not caught by the filters that use this.
    /// </summary>
    static bool IsTransportError(Exception e) => e is HttpRequestException or TaskCanceledException or IOException or SocketException or SyncClient.ClientException or JsonException;

    // ---- Discovery ----

    void StartDiscovery()
    {
        // When a socket or invalid-operation error is thrown here, it is reported and sync
        // continues without discovery. Peers can still be reached by PairManually.
        try
        {
            var discovery = new ServiceDiscovery();
            _serviceDiscovery = discovery;
            // Advertises before subscribing and querying, so our own record is published as early
            // as possible.
            AdvertiseSelf();
            discovery.ServiceInstanceDiscovered += (_, e) => OnServiceInstanceDiscovered(e);
            discovery.QueryServiceInstances(new DomainName(SyncProtocol.ServiceType));
        }
        catch (Exception e) when (e is SocketException or InvalidOperationException)
        {
            ErrorRaised?.Invoke($"Discovery unavailable: {e.Message}");
        }
    }

    void AdvertiseSelf()
    {
        // Also refreshes _context.MySyncInfo, so the server's answers match what is advertised.
        // Needs _context from Start.
        var discovery = _serviceDiscovery; if (discovery is null) return;
        var syncInfo = BuildSyncInfo();
        _context!.MySyncInfo = syncInfo;
        // Instance name carries the app instance id and the primary address with dots replaced.
        var primaryHost = syncInfo.EndpointInfo.HostInfoList.FirstOrDefault()?.HostAddress ?? "0";
        var instanceName = $"crosspaste@{AppInstanceId}@{primaryHost.Replace('.', '_')}";
        // The previous profile is withdrawn first, so only the latest instance name stays
        // published.
        if (_advertisedProfile is { } old) discovery.Unadvertise(old);
        var profile = new ServiceProfile(instanceName, SyncProtocol.ServiceType, ServerPort);
        foreach (var (key, value) in TxtRecord.Encode(syncInfo)) profile.AddProperty(key, value);
        _advertisedProfile = profile;
        discovery.Advertise(profile);
    }

    void OnServiceInstanceDiscovered(ServiceInstanceDiscoveryEventArgs e)
    {
        // Only instances whose name contains the service marker are kept.
        if (!e.ServiceInstanceName.ToString().Contains("_crosspasteService", StringComparison.OrdinalIgnoreCase)) return;
        var txt = new Dictionary<string, string>();
        // TXT records from Answers and AdditionalRecords are merged. Each string is split at its
        // first '='. Strings with no key are dropped, and a repeated key keeps the last value.
        foreach (var record in e.Message.Answers.Concat(e.Message.AdditionalRecords).OfType<TXTRecord>())
            foreach (var s in record.Strings)
            {
                var idx = s.IndexOf('=');
                if (idx > 0) txt[s[..idx]] = s[(idx + 1)..];
            }
        if (txt.Count == 0) return;
        var syncInfo = TxtRecord.Decode(txt);
        // Our own advertisement and undecodable records are ignored. For trusted peers the stored
        // device record is updated, so heartbeats use the new addresses.
        if (syncInfo is null || syncInfo.AppInfo.AppInstanceId == AppInstanceId) return;
        lock (_gate) _nearby[syncInfo.AppInfo.AppInstanceId] = syncInfo;
        if (_peerStore.IsTrusted(syncInfo.AppInfo.AppInstanceId)) _peerStore.UpdateDevice(syncInfo);
        StateChanged?.Invoke();
    }

    /// Exposed for tests: simulate a discovered service instance.
    public void ReportDiscovered(IReadOnlyDictionary<string, string> txt)
    {
        // Follows the same path as OnServiceInstanceDiscovered after its TXT parsing.
        var syncInfo = TxtRecord.Decode(txt);
        if (syncInfo is null || syncInfo.AppInfo.AppInstanceId == AppInstanceId) return;
        lock (_gate) _nearby[syncInfo.AppInfo.AppInstanceId] = syncInfo;
        if (_peerStore.IsTrusted(syncInfo.AppInfo.AppInstanceId)) _peerStore.UpdateDevice(syncInfo);
        StateChanged?.Invoke();
    }

    // ---- Pairing flow ----

    public async Task Pair(WireSyncInfo peer)
    {
        // Only the first advertised host is tried. Nothing is trusted here: this exchanges keys
        // and derives a short authentication string from both crypt public keys for the user to
        // compare. Trust is saved only in ConfirmPairing.
        var address = BestAddress(peer.EndpointInfo);
        if (address is null) { ErrorRaised?.Invoke($"No reachable address for {peer.EndpointInfo.DeviceName}"); return; }
        var timestamp = PasteData.NowMillis();
        try
        {
            var peerKeys = await _client.ExchangeKeys(address, Identity, timestamp);
            var peerCrypt = Convert.FromBase64String(peerKeys.CryptPublicKey);
            var sas = SecureIdentity.ComputeSas(Identity.CryptPublicKeyDer, peerCrypt);
            // Stored under _gate because ConfirmPairing and CancelPairing read it.
            lock (_gate) _initiatorExchange = (peer, peerKeys, timestamp);
            PendingPairing = new PendingPairing(peer.AppInfo.AppInstanceId, peer.EndpointInfo.DeviceName, sas, true);
            PendingPairingChanged?.Invoke(PendingPairing);
        }
        catch (Exception e) when (IsTransportError(e) || e is FormatException) { ErrorRaised?.Invoke($"Pairing failed: {e.Message}"); }
    }

    public async Task ConfirmPairing()
    {
        // Only an initiator-side pending pairing, with its stored exchange, can be confirmed here.
        var pending = PendingPairing; if (pending is null || !pending.IsInitiator) return;
        (WireSyncInfo Peer, WireKeyExchangeMessage Offer, long ExchangeTimestamp)? exchange;
        lock (_gate) exchange = _initiatorExchange;
        if (exchange is null) return;
        var address = BestAddress(exchange.Value.Peer.EndpointInfo); if (address is null) return;
        var peerSign = Convert.FromBase64String(exchange.Value.Offer.SignPublicKey);
        var peerCrypt = Convert.FromBase64String(exchange.Value.Offer.CryptPublicKey);
        try
        {
            // Trust is saved locally only after the peer has accepted the confirmation. On failure
            // the pending pairing and exchange stay, so the user can retry or cancel.
            await _client.ConfirmTrust(address, Identity, peerSign, BuildSyncInfo());
            _peerStore.SaveTrust(new PeerKeyRecord(exchange.Value.Peer.AppInfo.AppInstanceId, peerSign, peerCrypt), exchange.Value.Peer);
            PendingPairing = null;
            lock (_gate) _initiatorExchange = null;
            PendingPairingChanged?.Invoke(null);
            StateChanged?.Invoke();
            // An immediate heartbeat, so the peer appears connected without waiting for the loop.
            await Refresh(exchange.Value.Peer.AppInfo.AppInstanceId);
        }
        catch (Exception e) when (IsTransportError(e)) { ErrorRaised?.Invoke($"Confirm failed: {e.Message}"); }
    }

    public async Task CancelPairing()
    {
        (WireSyncInfo Peer, WireKeyExchangeMessage Offer, long ExchangeTimestamp)? exchange;
        lock (_gate) exchange = _initiatorExchange;
        if (exchange is not null)
        {
            var address = BestAddress(exchange.Value.Peer.EndpointInfo);
            // The peer is told to discard our exchange, identified by its timestamp. This happens
            // only when we started the pairing and a host is known.
            if (address is not null) await _client.CancelExchange(address, exchange.Value.ExchangeTimestamp);
        }
        // PendingPairing may be null here; its id is passed through as-is.
        _responderState.Clear(PendingPairing?.PeerId);
        PendingPairing = null;
        lock (_gate) _initiatorExchange = null;
        PendingPairingChanged?.Invoke(null);
    }

    public void Unpair(string appInstanceId)
    {
        _peerStore.RemoveTrust(appInstanceId);
        lock (_gate) { _connectionStates.Remove(appInstanceId); _connectedAddresses.Remove(appInstanceId); }
        StateChanged?.Invoke();
    }

    public string QrPairingPayload()
    {
        // The token is shown as six zero-padded digits, e.g. 4271 becomes "004271".
        var token = _responderState.NewToken();
        TokenToShowChanged?.Invoke(token.ToString("D6"));
        return QRPairing.Encode(BuildSyncInfo(), token);
    }

    /// Pair with a device by typing its address: probe its syncInfo API, list it as nearby,
    /// then do the regular pairing.
    public async Task PairManually(string host, int port)
    {
        var address = new SyncClient.PeerAddress(host, port);
        try
        {
            var syncInfo = await _client.SyncInfo(address);
            // If the probed device does not list the typed host, that host is inserted first, so
            // BestAddress in Pair uses the address that just answered. The inserted entry has no
            // prefix length.
            if (!syncInfo.EndpointInfo.HostInfoList.Any(h => h.HostAddress == host))
                syncInfo.EndpointInfo.HostInfoList.Insert(0, new WireHostInfo { HostAddress = host });
            lock (_gate) _nearby[syncInfo.AppInfo.AppInstanceId] = syncInfo;
            StateChanged?.Invoke();
            await Pair(syncInfo);
        }
        catch (Exception e) when (IsTransportError(e))
        {
            ErrorRaised?.Invoke($"No AnyPaste/CrossPaste device answered at {host}:{port}.");
        }
    }

    public string MyAddressDescription
    {
        get
        {
            var ips = CurrentIPv4().Select(h => h.HostAddress).ToList();
            if (ips.Count == 0 || ServerPort == 0) return "starting…";
            return string.Join("  ·  ", ips.Select(h => $"{h}:{ServerPort}"));
        }
    }

    // ---- Store-and-forward sync (heartbeat.syncInfo) + push ----

    static readonly TimeSpan InboundGrace = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Each tick refreshes every paired peer in sequence, then waits five seconds. Every sixth tick
    /// also re-queries discovery, ignoring its socket errors. Cancelling during the delay ends the
    /// loop; a refresh already running finishes first.
    /// </summary>
    async Task HeartbeatLoop()
    {
        var tick = 0;
        while (!_cts.IsCancellationRequested)
        {
            await RefreshAll();
            if (++tick % 6 == 0)
            {
                try { _serviceDiscovery?.QueryServiceInstances(new DomainName(SyncProtocol.ServiceType)); }
                catch (Exception ex) when (ex is SocketException or InvalidOperationException) { }
            }
            try { await Task.Delay(TimeSpan.FromSeconds(5), _cts.Token); } catch (TaskCanceledException) { break; }
        }
    }

    /// <summary>
    /// Sequential: a slow or unreachable peer delays the others in the same tick.
    /// </summary>
    async Task RefreshAll() { foreach (var device in Paired) await Refresh(device.AppInstanceId); }

    /// <summary>
    /// Needs both a device record and a trusted key. Stored hosts are tried in order, and the first
    /// whose heartbeat reports Trusted wins. Any other reply, or a transport or crypto error, moves
    /// on to the next host.
    /// </summary>
    async Task Refresh(string peerId)
    {
        var device = Paired.FirstOrDefault(d => d.AppInstanceId == peerId);
        var key = _peerStore.TrustedKey(peerId);
        if (device is null || key is null) return;
        var addresses = device.HostInfoList.Select(h => new SyncClient.PeerAddress(h.HostAddress, device.Port)).ToList();
        foreach (var address in addresses)
        {
            try
            {
                var responderState = await _client.Heartbeat(address, peerId);
                if (responderState != SyncState.Trusted) continue;
                bool isReconnect;
                // A reconnect means the peer was not Connected or had no working address. Only
                // then is our sync info re-sent, encrypted with a cipher from our identity and the
                // peer's crypt key, and only then are pending pushes flushed.
                lock (_gate) isReconnect = StateOfLocked(peerId) != ConnectionState.Connected || !_connectedAddresses.ContainsKey(peerId);
                if (isReconnect)
                {
                    var cipher = new SessionCipher(Identity, key.CryptPublicKey);
                    await _client.HeartbeatSyncInfo(address, peerId, BuildSyncInfo(), cipher);
                }
                lock (_gate) { _connectionStates[peerId] = ConnectionState.Connected; _connectedAddresses[peerId] = address; }
                StateChanged?.Invoke();
                // New items are pulled before the pending pushes are flushed.
                await PullNewItems(peerId, address);
                if (isReconnect) await FlushPendingPush(device);
                return;
            }
            catch (Exception e) when (IsTransportError(e) || e is CryptographicException) { continue; }
        }
        // Every address failed. The working address is dropped, but the peer stays Connected if it
        // contacted us within InboundGrace: a PeerAlive 8 s ago keeps it Connected, one 15 s ago
        // does not.
        lock (_gate)
        {
            _connectedAddresses.Remove(peerId);
            if (_lastInboundAt.TryGetValue(peerId, out var at) && DateTime.UtcNow - at < InboundGrace)
                _connectionStates[peerId] = ConnectionState.Connected;
            else
                _connectionStates[peerId] = ConnectionState.Disconnected;
        }
        StateChanged?.Invoke();
    }

    /// <summary>
    /// The caller must hold _gate.
    /// </summary>
    ConnectionState StateOfLocked(string peerId) => _connectionStates.TryGetValue(peerId, out var s) ? s : ConnectionState.Disconnected;

    // ---- Receiving pastes across sessions: pull since the per-peer cursor (see PullCursorKey) ----

    static Dictionary<string, long> LoadCursors() =>
        SettingsStore.Load()[PullCursorKey] is JsonObject o
            ? o.ToDictionary(kv => kv.Key, kv => PasteItem.GetLong(kv.Value) ?? 0L)
            : new();

    /// <summary>
    /// A read-modify-write of only this peer's entry in the stored cursor object.
    /// </summary>
    static void StoreCursor(string peerId, long cursor) => SettingsStore.Update(o =>
    {
        var cursors = o[PullCursorKey] as JsonObject ?? new JsonObject();
        cursors[peerId] = cursor;
        // A JsonNode may have only one parent, and cursors may already be attached to o. Assigning
        // a clone avoids System.Text.Json rejecting the node.
        o[PullCursorKey] = cursors.DeepClone();
    });

    /// <summary>
    /// Asks for up to 20 items after the cursor; a transport error leaves the cursor unchanged. The
    /// cursor advances to the highest createTime returned, counting items the capture policy
    /// rejects, so those are not fetched again.
    /// </summary>
    async Task PullNewItems(string peerId, SyncClient.PeerAddress address)
    {
        var cursor = LoadCursors().TryGetValue(peerId, out var c) ? c : 0L;
        List<PasteWireCodec.Decoded> items;
        try { items = await _client.PullRecentPastes(address, peerId, 20, cursor); }
        catch (Exception e) when (IsTransportError(e)) { return; }
        var policy = CapturePolicy.Load();
        var maxSeen = cursor;
        foreach (var item in items)
        {
            maxSeen = Math.Max(maxSeen, item.Data.CreateTime);
            var data = item.Data;
            if (!policy.Allows(data.Type) || !policy.WithinSizeLimit(data.Size)) continue;
            var isFile = data.Type is PasteType.File or PasteType.Image;
            // File and image pastes are saved as Loading. Their files are downloaded only when the
            // row is newly inserted and the remote id is valid, and each download finishes before
            // the next item.
            if (isFile) data = data with { State = PasteState.Loading };
            if (_pasteStore.Save(data) is SaveOutcome.Inserted inserted && isFile && item.RemoteId >= 0)
                await PullFilesFor(inserted.Id, item.RemoteId, peerId, data);
        }
        // First sync with this peer (cursor 0): baseline at "now" instead of backfilling history
        // the user never sent through this connection. An empty batch also confirms the peer's
        // clock is past now, so items it syncs later can't get an older createTime than the cursor.
        if (items.Count == 0 && cursor == 0) maxSeen = PasteData.NowMillis();
        // Settings are written only when the cursor moved.
        if (maxSeen != cursor) StoreCursor(peerId, maxSeen);
    }

    public async Task Push(PasteData data)
    {
        // Copies the paste with an empty with-expression before sending it to each device.
        var outgoing = data with { };
        // Each paired device with AllowSend set is tried in turn.
        foreach (var device in Paired.Where(d => d.AllowSend))
        {
            if (!await Deliver(outgoing, device))
            {
                // Undelivered (peer offline/unreachable) — remember it; we'll flush on next connect.
                if (data.Id is { } localId)
                {
                    // Only pastes that already have a local row id can be queued. The queue holds
                    // the id, so FlushPendingPush re-reads the current row before sending.
                    AddPendingPush(localId, device.AppInstanceId);
                    ErrorRaised?.Invoke($"Sync to {device.DeviceName} pending — will retry on reconnect");
                }
                else ErrorRaised?.Invoke($"Sync to {device.DeviceName} failed");
            }
        }
    }

    /// Try to deliver [outgoing] to [device], first over an established connection, then over
    /// each advertised address. Returns whether any attempt succeeded.
    async Task<bool> Deliver(PasteData outgoing, SyncDeviceRecord device)
    {
        // The known working address is tried first, then each stored host not already listed.
        // Entries are deduplicated by host only. A success records the address and the Connected
        // state.
        var attempts = new List<SyncClient.PeerAddress>();
        lock (_gate)
            if (_connectedAddresses.TryGetValue(device.AppInstanceId, out var known)
                && !attempts.Any(a => a.Host == known.Host)) attempts.Add(known);
        foreach (var host in device.HostInfoList)
            if (!attempts.Any(a => a.Host == host.HostAddress))
                attempts.Add(new SyncClient.PeerAddress(host.HostAddress, device.Port));
        foreach (var address in attempts)
        {
            try
            {
                // File and image pastes without Remote set upload their file contents. All others,
                // including file pastes with Remote set, send only the record.
                if (outgoing.Type is PasteType.Image or PasteType.File && !outgoing.Remote)
                    await _client.SendFilePaste(address, device.AppInstanceId, outgoing, AppPaths.FilesDir);
                else
                    await _client.SendPaste(address, device.AppInstanceId, outgoing);
                lock (_gate) { _connectionStates[device.AppInstanceId] = ConnectionState.Connected; _connectedAddresses[device.AppInstanceId] = address; }
                StateChanged?.Invoke();
                return true;
            }
            catch (Exception e) when (IsTransportError(e)) { continue; }
        }
        return false;
    }

    // ---- Pending pushes: per-device queue of local paste row ids that failed to deliver ----

    static Dictionary<string, List<long>> LoadPendingPush() =>
        SettingsStore.Load()[PendingPushKey] is JsonObject o
            ? o.ToDictionary(kv => kv.Key,
                kv => (kv.Value as JsonArray)?.Select(n => PasteItem.GetLong(n) ?? 0).Where(v => v > 0).ToList() ?? new List<long>())
            : new();

    /// <summary>
    /// Replaces the whole pending-push object with the contents of all, leaving out devices whose
    /// queues are empty.
    /// </summary>
    static void StorePendingPush(Dictionary<string, List<long>> all) => SettingsStore.Update(o =>
    {
        var root = new JsonObject();
        foreach (var (device, ids) in all.Where(kv => kv.Value.Count > 0))
            root[device] = new JsonArray(ids.Select(i => (JsonNode)i).ToArray());
        o[PendingPushKey] = root;
    });

    static void AddPendingPush(long pasteId, string peerId)
    {
        var all = LoadPendingPush();
        var queue = all.TryGetValue(peerId, out var q) ? q : new List<long>();
        // Ignores duplicates and keeps the newest 50 ids per device; adding a 51st drops the
        // first.
        if (!queue.Contains(pasteId)) queue.Add(pasteId);
        all[peerId] = queue.TakeLast(50).ToList(); // drop oldest first
        StorePendingPush(all);
    }

    /// Retry everything queued for [device]; keep (in order) whatever still fails.
    async Task FlushPendingPush(SyncDeviceRecord device)
    {
        var peerId = device.AppInstanceId;
        var all = LoadPendingPush();
        // With nothing queued it returns without rewriting settings.
        if (!all.TryGetValue(peerId, out var remaining) || remaining.Count == 0) return;
        var flushed = remaining.ToList();
        foreach (var id in flushed)
        {
            var data = _pasteStore.Fetch(id);
            if (data is null) { remaining.Remove(id); continue; } // deleted locally → drop
            // Stops at the first failure, so remaining keeps the failed id and every later one in
            // their original order. Rows deleted locally are dropped.
            if (!await Deliver(data, device)) break;              // still unreachable → stop
            remaining.Remove(id);
        }
        // Read again, so ids that failed pushes queued while the deliveries were awaited stay.
        all = LoadPendingPush();
        // Keeps what is left of the snapshot, then any ids queued during the awaits. E.g. snapshot
        // [1,2,3], 1 delivered, 2 fails, 4 queued meanwhile: [2,3] plus [1,2,3,4] minus [1,2,3]
        // gives [2,3,4].
        all[peerId] = [.. remaining, .. all.GetValueOrDefault(peerId, []).Except(flushed)];
        StorePendingPush(all);
    }

    /// <summary>
    /// Uses only the first host with the endpoint's port; null when no hosts are listed.
    /// </summary>
    static SyncClient.PeerAddress? BestAddress(WireEndpointInfo endpoint)
    {
        var host = endpoint.HostInfoList.FirstOrDefault();
        if (host is null) return null;
        return new SyncClient.PeerAddress(host.HostAddress, endpoint.Port);
    }

    public bool IsPaired(string appInstanceId) => _peerStore.IsTrusted(appInstanceId);

    public void Dispose()
    {
        // Cancels first, so the heartbeat loop ends at its next delay. Unadvertise errors are
        // swallowed so the rest of the teardown still runs, and the identity is disposed last.
        _cts.Cancel();
        if (_advertisedProfile is { } profile) { try { _serviceDiscovery?.Unadvertise(profile); } catch (Exception) { } }
        _serviceDiscovery?.Dispose();
        _server?.Dispose();
        _client.Dispose();
        _cts.Dispose();
        Identity.Dispose();
    }
}
