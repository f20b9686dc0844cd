/*
 * Drives a real SyncService on a free loopback port against in-process Peer objects, each with its
 * own HTTP server. The tests cover pairing by code in both roles, cancellation, token pairing,
 * pushes in both directions, and queued pushes delivered on reconnect. They also cover heartbeat
 * pulls, chunked file transfer, on-demand file pulls, unpairing and DNS-SD discovery. A class
 * fixture holds the one service for every test in the class, so each test's constructor first
 * unpairs devices left by earlier tests. Peer.Intercept lets a test answer or delay chosen
 * requests, which drives the service into its retry and timeout paths.
 */
using System.Text;
using System.Text.Json.Nodes;
using AnyPaste.Core.Database;
using AnyPaste.Core.Sync;
using Makaretu.Dns;
using Xunit;

namespace AnyPaste.Core.Tests;

/// <summary>The process's one SyncService, on 127.0.0.1 with a free port.</summary>
public sealed class ServiceFixture : IDisposable
{
    public AppDatabase Database { get; } = AppDatabase.InMemory();
    public PasteStore Store { get; }
    public SyncService Service { get; }

    public ServiceFixture()
    {
        Store = new PasteStore(Database);
        // Port 0 gives the service a free port, which tests read back through ServerPort.
        Service = new SyncService(Database, Store, 0);
        Service.Start();
    }

    public void Dispose()
    {
        Service.Dispose();
        Database.Dispose();
    }
}

[Collection("Settings file")]
public sealed class SyncTests : IClassFixture<ServiceFixture>
{
    private readonly SyncService _service;
    private readonly PasteStore _store;
    /// <summary>
    /// The address used when a peer calls the service directly.
    /// </summary>
    private readonly SyncClient.PeerAddress _serviceAddress;

    public SyncTests(ServiceFixture fixture)
    {
        _service = fixture.Service;
        _store = fixture.Store;
        _serviceAddress = new SyncClient.PeerAddress("127.0.0.1", _service.ServerPort);
        // Peers of earlier tests are gone; the heartbeat and pushes need not try them.
        foreach (var device in _service.Paired) _service.Unpair(device.AppInstanceId);
    }

    /// <summary>
    /// Pairs with the service as initiator. Its own ConfirmPairing completes the exchange, so the
    /// peer needs no step of its own.
    /// </summary>
    private async Task<Peer> PairedPeer(Peer? peer = null)
    {
        peer ??= new Peer();
        await _service.PairManually("127.0.0.1", peer.Port);
        await _service.ConfirmPairing();
        Assert.True(_service.IsPaired(peer.Id));
        return peer;
    }

    /// <summary>
    /// Polls every 100 ms and fails the test once the deadline passes with the condition still
    /// false.
    /// </summary>
    private static async Task Until(Func<bool> condition, int seconds = 20)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < deadline, "timed out");
    }

    private static PasteData TextClip(string text, string appInstanceId) =>
        PasteData.From([PasteItem.MakeText(text)], appInstanceId)!;

    /// <summary>
    /// Writes random bytes under a unique clip folder in filesDir. The item's single tree entry is
    /// keyed by the file name, which matches ChunkLayout's lookup by last path segment.
    /// </summary>
    private static (PasteData Data, byte[] Bytes, string RelativePath) FileClip(string filesDir, PasteType type, int size, string appInstanceId)
    {
        var bytes = new byte[size];
        Random.Shared.NextBytes(bytes);
        var relativePath = $"clip-{Guid.NewGuid():N}/big.bin";
        Directory.CreateDirectory(Path.Combine(filesDir, Path.GetDirectoryName(relativePath)!));
        File.WriteAllBytes(Path.Combine(filesDir, relativePath), bytes);
        var hash = ContentHasher.Hash(bytes);
        var item = PasteItem.MakeFiles(type, hash, size, new() { ["big.bin"] = FileInfoTree.File(size, hash) }, [relativePath]);
        return (PasteData.From([item], appInstanceId)!, bytes, relativePath);
    }

    /// <summary>
    /// Collects ErrorRaised messages only while the action runs; the handler is removed even if the
    /// action throws.
    /// </summary>
    private async Task<List<string>> ErrorsRaisedBy(Func<Task> action)
    {
        var errors = new List<string>();
        _service.ErrorRaised += errors.Add;
        try
        {
            await action();
        }
        finally
        {
            _service.ErrorRaised -= errors.Add;
        }
        return errors;
    }

    /// <summary>
    /// Reads a peer's queued clip ids from the pendingPush map in the settings file. A missing map
    /// or entry gives an empty list.
    /// </summary>
    private static List<long> PendingPush(string peerId) =>
        [.. ((SettingsStore.Load()["pendingPush"] as JsonObject)?[peerId] as JsonArray ?? []).Select(n => n!.GetValue<long>())];

    private static List<string?> Texts(PasteStore store) =>
        [.. store.FetchList(new PasteFilter()).Select(d => d.AppearItem?.Text)];

    [Fact]
    public async Task PairByCodeAsInitiator()
    {
        using var peer = new Peer();

        await _service.PairManually("127.0.0.1", peer.Port);

        var request = peer.Event<ServerEvent.PairingRequested>()!;
        // As initiator, the service's pending pairing names the peer by id and device name and
        // holds the same SAS the peer computed.
        Assert.Equal(new PendingPairing(peer.Id, "peer", request.Sas, true), _service.PendingPairing);
        Assert.Equal(_service.AppInstanceId, request.PeerId);
        // Pairing by address also adds the peer to Nearby.
        Assert.Contains(_service.Nearby, n => n.AppInfo.AppInstanceId == peer.Id);

        await _service.ConfirmPairing();

        Assert.Null(_service.PendingPairing);
        // The initiator's confirmation also makes the peer trust the service.
        Assert.True(peer.Peers.IsTrusted(_service.AppInstanceId));
        Assert.Contains(_service.Paired, d => d.AppInstanceId == peer.Id && d.Port == peer.Port);
    }

    [Fact]
    public async Task PairByCodeAsResponder()
    {
        using var peer = new Peer();
        var shown = new List<PendingPairing?>();
        _service.PendingPairingChanged += shown.Add;
        try
        {
            // The peer acts as initiator by calling the service's key exchange directly.
            var keys = await peer.Client.ExchangeKeys(_serviceAddress, peer.Identity, PasteData.NowMillis());

            // The peer computes the SAS from its own crypt key and the service's. The service must
            // show the same value in the responder role, with the peer's id in the name slot as
            // well.
            var sas = SecureIdentity.ComputeSas(peer.Identity.CryptPublicKeyDer, Convert.FromBase64String(keys.CryptPublicKey));
            Assert.Equal(new PendingPairing(peer.Id, peer.Id, sas, false), Assert.Single(shown));
            Assert.False(_service.IsPaired(peer.Id));

            // Confirming trust with the service's sign key and the peer's sync info completes the
            // pairing, and the service then clears its pending pairing.
            await peer.Client.ConfirmTrust(_serviceAddress, peer.Identity, Convert.FromBase64String(keys.SignPublicKey), peer.SyncInfo());

            Assert.Null(shown[^1]);
            Assert.True(_service.IsPaired(peer.Id));
            Assert.Contains(_service.Paired, d => d.AppInstanceId == peer.Id);
        }
        finally
        {
            _service.PendingPairingChanged -= shown.Add;
        }
    }

    [Fact]
    public async Task CancelPairingDropsTheExchangeOnBothSides()
    {
        using var peer = new Peer();
        await _service.PairManually("127.0.0.1", peer.Port);
        // Once the exchange has started, the peer holds responder state for it.
        Assert.NotNull(peer.Context.ResponderState.Get(_service.AppInstanceId));

        await _service.CancelPairing();
        // After the cancel there is nothing pending, so this confirmation pairs nobody.
        await _service.ConfirmPairing();

        Assert.Null(_service.PendingPairing);
        // The cancel also reaches the peer and clears its responder state.
        Assert.Null(peer.Context.ResponderState.Get(_service.AppInstanceId));
        Assert.False(_service.IsPaired(peer.Id));
        Assert.False(peer.Peers.IsTrusted(_service.AppInstanceId));
    }

    [Fact]
    public async Task PairingWithNoDeviceAtTheAddressIsReported()
    {
        using var gone = new Peer();
        // Closing the server leaves a port with nothing listening behind it.
        gone.Server.Dispose();

        // The failure is reported through ErrorRaised, naming the host and port, rather than
        // thrown from PairManually.
        Assert.Contains(await ErrorsRaisedBy(() => _service.PairManually("127.0.0.1", gone.Port)),
            e => e.Contains($"127.0.0.1:{gone.Port}"));
        Assert.Null(_service.PendingPairing);
    }

    [Fact]
    public async Task PairByToken()
    {
        using var peer = new Peer();
        var shown = new List<string?>();
        _service.TokenToShowChanged += shown.Add;
        try
        {
            // Asking for the QR payload creates a token and shows it through TokenToShowChanged,
            // padded to six digits (42 shows as 000042).
            var payload = QRPairing.Decode(_service.QrPairingPayload())!;
            Assert.Equal([payload.Token.ToString("D6")], shown);
            Assert.Equal(_service.AppInstanceId, payload.SyncInfo.AppInfo.AppInstanceId);
            var address = new SyncClient.PeerAddress("127.0.0.1", payload.SyncInfo.EndpointInfo.Port);

            var wrong = await Assert.ThrowsAsync<SyncClient.ClientException>(
                () => peer.Client.TrustWithToken(address, peer.Identity, (payload.Token + 1) % 1_000_000));
            Assert.False(_service.IsPaired(peer.Id));

            // The right token returns the service's sign and crypt public keys, and the shown
            // token is then cleared to null.
            var (sign, crypt) = await peer.Client.TrustWithToken(address, peer.Identity, payload.Token);

            Assert.Equal(_service.Identity.SignPublicKeyDer, sign);
            Assert.Equal(_service.Identity.CryptPublicKeyDer, crypt);
            Assert.True(_service.IsPaired(peer.Id));
            Assert.Null(shown[^1]);
        }
        finally
        {
            _service.TokenToShowChanged -= shown.Add;
        }
    }

    [Fact]
    public async Task PushSendsATextClipToThePeer()
    {
        using var peer = await PairedPeer();
        var data = TextClip("pushed text", _service.AppInstanceId);
        _store.Save(data);

        // Push is awaited to completion, so the peer already holds the clip when it returns.
        await _service.Push(data);

        var received = Assert.Single(peer.Store.FetchList(new PasteFilter()));
        // The peer stores the clip as remote, with the service as its sender.
        Assert.Equal(("pushed text", true, _service.AppInstanceId), (received.AppearItem!.Text, received.Remote, received.AppInstanceId));
        Assert.Equal(received.Hash, peer.Event<ServerEvent.PasteReceived>()!.Data.Hash);
    }

    [Fact]
    public async Task PeerPushesAnEncryptedClipToTheService()
    {
        using var peer = await PairedPeer();
        // The service's keys as the peer stored them during pairing.
        var serviceKey = peer.Peers.TrustedKey(_service.AppInstanceId)!;
        var data = TextClip("from the peer", peer.Id) with { Id = 7 };
        var received = new List<PasteData>();
        _service.PasteReceived += received.Add;
        try
        {
            // The paste is encrypted with a SessionCipher built from the peer's identity and the
            // service's crypt key.
            await peer.Client.SendPaste(_serviceAddress, _service.AppInstanceId, data,
                new SessionCipher(peer.Identity, serviceKey.CryptPublicKey));
        }
        finally
        {
            _service.PasteReceived -= received.Add;
        }

        var clip = Assert.Single(received);
        Assert.Equal((true, peer.Id), (clip.Remote, clip.AppInstanceId));
        Assert.Equal("from the peer", _store.Fetch(clip.Id!.Value)!.AppearItem!.Text);

        using var stranger = new Peer();
        // An unpaired stranger sending without a cipher is refused with status 400.
        var refused = await Assert.ThrowsAsync<SyncClient.ClientException>(
            () => stranger.Client.SendPaste(_serviceAddress, _service.AppInstanceId, data));
        Assert.Equal(400, refused.Status);
    }

    [Fact]
    public async Task PushToAnUnreachablePeerIsDeliveredOnReconnect()
    {
        using var peer = await PairedPeer();
        var port = peer.Port;
        // Closing the peer's server makes the service's heartbeats fail until its state turns
        // Disconnected.
        peer.Server.Dispose();
        await Until(() => _service.StateOf(peer.Id) == ConnectionState.Disconnected);
        var data = TextClip("queued while away", _service.AppInstanceId);
        _store.Save(data);
        // A push to the disconnected peer is queued and reported as pending through ErrorRaised,
        // not delivered.
        Assert.Contains(await ErrorsRaisedBy(() => _service.Push(data)), e => e.Contains("pending"));
        Assert.Empty(peer.Store.FetchList(new PasteFilter()));

        // The reconnect flush is held on that delivery while a push that the peer refuses is queued.
        var flushing = new TaskCompletionSource();
        // Any delivery of the refused clip is answered with 500. When the queued clip arrives, the
        // test is signalled and the reply is held for 2 s, so the flush is still running when the
        // new push starts.
        peer.Intercept = request =>
        {
            var body = Encoding.UTF8.GetString(request.Body);
            if (body.Contains("refused during the flush")) return SyncHttpServer.Response.Fail(0, "busy", 500);
            if (body.Contains("queued while away")) { flushing.TrySetResult(); Thread.Sleep(2000); }
            return null;
        };
        // Listening again on the old port lets the service reconnect and flush its queue.
        peer.Listen(port);
        await flushing.Task.WaitAsync(TimeSpan.FromSeconds(20));
        var refused = TextClip("refused during the flush", _service.AppInstanceId);
        _store.Save(refused);
        await _service.Push(refused);

        // Waits until the queued clip has arrived and has left the pending list.
        await Until(() => Texts(peer.Store).Contains("queued while away") && !PendingPush(peer.Id).Contains(data.Id!.Value));
        // Only the refused clip remains queued: the flush removed just the clip it delivered and
        // kept the push that failed in the meantime.
        Assert.Equal([refused.Id!.Value], PendingPush(peer.Id));
    }

    [Fact]
    public async Task HeartbeatKeepsThePeerConnectedAndPullsItsNewClips()
    {
        using var peer = new Peer();
        // Saved one second earlier, before pairing, to check that pairing pulls clips that already
        // exist.
        peer.Store.Save(TextClip("saved before pairing", peer.Id) with { CreateTime = PasteData.NowMillis() - 1000 });

        await PairedPeer(peer);

        Assert.Equal(ConnectionState.Connected, _service.StateOf(peer.Id));
        // The earlier clip is already pulled by the time PairedPeer returns.
        Assert.Contains("saved before pairing", Texts(_store));

        peer.Store.Save(TextClip("saved after pairing", peer.Id));
        // The later clip can only arrive through the heartbeat pull, which is polled for up to 20
        // s.
        await Until(() => Texts(_store).Contains("saved after pairing"));
        // The peer records a DeviceUpdated event during these exchanges.
        Assert.NotNull(peer.Event<ServerEvent.DeviceUpdated>());
        Assert.Equal(ConnectionState.Connected, _service.StateOf(peer.Id));
    }

    [Fact]
    public async Task FileClipOverOneMebibyteIsPushedInChunks()
    {
        // This peer's policy allows files; the default policy refuses them, which the next test
        // relies on.
        using var peer = await PairedPeer(new Peer(new CapturePolicy { AllowFiles = true }));
        // 2,500,000 bytes at 1,048,576 bytes per chunk make three chunks: two full ones and one of
        // 402,848 bytes.
        var (data, bytes, relativePath) = FileClip(AppPaths.FilesDir, PasteType.File, 2_500_000, _service.AppInstanceId);
        _store.Save(data);
        // A chunk may take longer than the 5 s that other requests get.
        peer.Intercept = request =>
        {
            // Only the second chunk, index 1, is delayed, by 6 s.
            if (request.Path == "/sync/file/push" && request.Header("X-Chunk-Index") == "1") Thread.Sleep(6000);
            return null;
        };

        await _service.Push(data);

        // The file lands at the same relative path under the peer's files folder, byte for byte.
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(peer.FilesDir, relativePath)));
        // The clip is Loaded once every chunk and the completion have arrived.
        Assert.Equal(PasteState.Loaded, Assert.Single(peer.Store.FetchList(new PasteFilter())).State);
        Assert.Equal(PasteState.Loaded, peer.Event<ServerEvent.PasteReceived>()!.Data.State);

        // A completion that the peer answers with an error leaves the clip pending.
        peer.Intercept = request => request.Path == "/sync/paste/push/complete" ? SyncHttpServer.Response.Fail(0, "busy", 500) : null;
        // 1000 bytes fit in one chunk, so the push fails only at the completion step.
        var (failed, _, _) = FileClip(AppPaths.FilesDir, PasteType.File, 1000, _service.AppInstanceId);
        _store.Save(failed);
        Assert.Contains(await ErrorsRaisedBy(() => _service.Push(failed)), e => e.Contains("pending"));
    }

    [Fact]
    public async Task FileClipThatThePeersPolicyRefusesIsNotQueued()
    {
        using var peer = await PairedPeer();
        var (data, _, _) = FileClip(AppPaths.FilesDir, PasteType.File, 1000, _service.AppInstanceId);
        _store.Save(data);

        // A refusal by the peer's policy is neither reported as an error nor queued, and the peer
        // receives nothing.
        Assert.Empty(await ErrorsRaisedBy(() => _service.Push(data)));
        Assert.Empty(PendingPush(peer.Id));
        Assert.Empty(peer.Store.FetchList(new PasteFilter()));
    }

    [Fact]
    public async Task FileClipAnnouncedByAPlainPasteIsPulledOnDemand()
    {
        using var peer = await PairedPeer();
        // The clip is made on the peer's side; 1,200,000 bytes make two chunks.
        var (data, bytes, relativePath) = FileClip(peer.FilesDir, PasteType.Image, 1_200_000, peer.Id);
        peer.Store.Save(data);
        var received = new TaskCompletionSource<PasteData>();
        Action<PasteData> onReceived = d => received.TrySetResult(d);
        _service.PasteReceived += onReceived;
        try
        {
            // A plain paste carries only the clip record, and the service then pulls the file
            // bytes from the peer.
            await peer.Client.SendPaste(_serviceAddress, _service.AppInstanceId, data);
            // PasteReceived has fired by the time the file is in place, so the bytes are checked
            // at once.
            var clip = await received.Task.WaitAsync(TimeSpan.FromSeconds(20));

            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(AppPaths.FilesDir, relativePath)));
            Assert.Equal(PasteState.Loaded, _store.Fetch(clip.Id!.Value)!.State);
        }
        finally
        {
            _service.PasteReceived -= onReceived;
        }
    }

    [Fact]
    public async Task UnpairForgetsThePeer()
    {
        using var peer = await PairedPeer();

        // Unpair is synchronous, so the checks below see its effect right away.
        _service.Unpair(peer.Id);

        Assert.False(_service.IsPaired(peer.Id));
        Assert.DoesNotContain(_service.Paired, d => d.AppInstanceId == peer.Id);
        Assert.Equal(ConnectionState.Disconnected, _service.StateOf(peer.Id));
        // The peer still trusts the service, but the service now refuses the peer's paste.
        await Assert.ThrowsAsync<SyncClient.ClientException>(
            () => peer.Client.SendPaste(_serviceAddress, _service.AppInstanceId, TextClip("late", peer.Id)));
    }

    [Fact]
    public async Task DiscoveryAdvertisesTheServiceAndListsNearbyPeers()
    {
        using var peer = new Peer();
        // A separate mDNS responder advertises the peer and listens for the service's
        // announcement.
        using var discovery = new ServiceDiscovery();
        var found = new TaskCompletionSource<WireSyncInfo>();
        discovery.ServiceInstanceDiscovered += (_, e) =>
        {
            // TXT strings are split at the first '=' only, so values may contain '='; strings with
            // no '=' are skipped.
            var txt = e.Message.Answers.Concat(e.Message.AdditionalRecords).OfType<TXTRecord>()
                .SelectMany(r => r.Strings).Select(s => s.Split('=', 2)).Where(kv => kv.Length == 2)
                .ToDictionary(kv => kv[0], kv => kv[1]);
            // Only the service's own record completes the task; records from other devices are
            // ignored.
            if (TxtRecord.Decode(txt) is { } info && info.AppInfo.AppInstanceId == _service.AppInstanceId)
                found.TrySetResult(info);
        };
        var profile = new ServiceProfile("peer-" + peer.Id, SyncProtocol.ServiceType, peer.Port);
        foreach (var (key, value) in TxtRecord.Encode(peer.SyncInfo())) profile.AddProperty(key, value);
        discovery.Advertise(profile);
        discovery.Announce(profile);

        discovery.QueryServiceInstances(SyncProtocol.ServiceType);

        // The port in the service's TXT record is its server port.
        Assert.Equal(_service.ServerPort, (await found.Task.WaitAsync(TimeSpan.FromSeconds(20))).EndpointInfo.Port);
        // Seeing the peer in Nearby is given up to 40 s.
        await Until(() => _service.Nearby.Any(n => n.AppInfo.AppInstanceId == peer.Id), 40);
    }
}
