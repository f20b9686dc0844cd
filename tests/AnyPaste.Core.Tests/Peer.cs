/*
 * Builds one side of a sync pair for tests. An in-memory database backs both a PasteStore and a
 * PeerStore. A ServerContext is what SyncRoutes answers from. There is also an HTTP server on a
 * free port and a SyncClient for calling other devices. Server events are added to a list under a
 * lock, because requests are handled on pool threads, and Event<T> reads that list under the same
 * lock.
 */
using AnyPaste.Core.Database;
using AnyPaste.Core.Sync;

namespace AnyPaste.Core.Tests;

/// <summary>
/// A second device on 127.0.0.1, made of the classes SyncService joins: its own identity, stores,
/// files folder, HTTP server with SyncRoutes and client.
/// </summary>
public sealed class Peer : IDisposable
{
    /// <summary>
    /// An upper-case GUID string, the same form the settings tests check for the device id.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString().ToUpperInvariant();
    public SecureIdentity Identity { get; } = SecureIdentity.Ephemeral();
    public AppDatabase Database { get; } = AppDatabase.InMemory();
    public PasteStore Store { get; }
    public PeerStore Peers { get; }
    public ServerContext Context { get; }
    public SyncClient Client { get; }
    /// <summary>
    /// Each peer gets its own new temporary folder, so files it receives never land in the
    /// service's files folder.
    /// </summary>
    public string FilesDir { get; } = Directory.CreateTempSubdirectory().FullName;
    public List<ServerEvent> Events { get; } = [];
    public SyncHttpServer Server { get; private set; }
    public ushort Port => Server.Port;
    /// <summary>Answers a request in SyncRoutes' place when it returns a response; may also delay it.</summary>
    public Func<SyncHttpServer.Request, SyncHttpServer.Response?> Intercept { get; set; } = _ => null;

    public Peer(CapturePolicy? policy = null)
    {
        Store = new PasteStore(Database);
        Peers = new PeerStore(Database);
        // Policy is a delegate, so every request sees the policy given at construction, or a
        // default CapturePolicy when none was given.
        Context = new ServerContext
        {
            Identity = Identity, AppInstanceId = Id, PeerStore = Peers, PasteStore = Store,
            ResponderState = new ResponderState(), FilesDir = FilesDir,
            Events = e => { lock (Events) Events.Add(e); },
            Policy = () => policy ?? new CapturePolicy(),
        };
        // The server starts before MySyncInfo is built, because SyncInfo reads Port.
        Server = Listen(0);
        Context.MySyncInfo = SyncInfo();
        Client = new SyncClient(Id);
    }

    public SyncHttpServer Listen(ushort port)
    {
        // Intercept is asked first; a null answer passes the request on to SyncRoutes.
        var server = new SyncHttpServer(port, request => Intercept(request) ?? SyncRoutes.Handle(request, Context));
        server.Start();
        // Server is replaced, so Port and Dispose follow the newest listener. A test can close the
        // server and call Listen with the old port to bring the peer back.
        return Server = server;
    }

    public WireSyncInfo SyncInfo() => new()
    {
        AppInfo = new WireAppInfo { AppInstanceId = Id, AppVersion = "1", AppRevision = "test", UserName = "peer", PairingVersion = 2 },
        EndpointInfo = new WireEndpointInfo
        {
            DeviceId = Id, DeviceName = "peer", Port = Port,
            Platform = new WirePlatform { Name = "Linux", Arch = "amd64", Version = "1" },
            HostInfoList = [new WireHostInfo { HostAddress = "127.0.0.1" }],
        },
    };

    /// <summary>
    /// Returns the latest event of type T, or null when none has been recorded.
    /// </summary>
    public T? Event<T>() where T : ServerEvent { lock (Events) return Events.OfType<T>().LastOrDefault(); }

    public void Dispose()
    {
        // The server is closed before the database and identity that it serves from.
        Server.Dispose();
        Client.Dispose();
        Database.Dispose();
        Identity.Dispose();
    }
}
