/*
 * Tests cover two pieces of the sync transfer path. ChunkLayout maps the files of a paste onto
 * fixed-size chunks that can be read from one root and written back under another. SyncHttpServer
 * routes requests to a handler and turns handler exceptions into failure replies. The peer routes
 * refuse callers whose keys are unknown or whose target id is wrong. Each test uses fresh temp
 * directories, or servers and peers that it disposes.
 */
using System.Text;
using AnyPaste.Core.Sync;
using Xunit;

namespace AnyPaste.Core.Tests;

public sealed class TransferTests
{
    [Fact]
    public void ChunkLayoutLaysFilesEndToEndAndWritesChunksBackInAnyOrder()
    {
        var source = Directory.CreateTempSubdirectory().FullName;
        var target = Directory.CreateTempSubdirectory().FullName;
        byte[] Write(string path, int size)
        {
            var bytes = new byte[size];
            Random.Shared.NextBytes(bytes);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, path))!);
            File.WriteAllBytes(Path.Combine(source, path), bytes);
            return bytes;
        }
        // The sizes total ChunkSize + 15 bytes, so the second chunk carries only the last 15 bytes
        // of b.bin, and b.bin spans the chunk boundary.
        var b = Write("clip/docs/b.bin", ChunkLayout.ChunkSize - 10);
        var a = Write("clip/docs/a.bin", 20);
        // The zero-length file adds no bytes to any chunk, but the comparison below still expects
        // it to be created in the target.
        Write("clip/docs/empty.txt", 0);
        var c = Write("clip/c.png", 5);
        var docs = FileInfoTree.Dir(new()
        {
            ["b.bin"] = FileInfoTree.File(b.Length, ""), ["empty.txt"] = FileInfoTree.File(0, ""), ["a.bin"] = FileInfoTree.File(20, ""),
        }, b.Length + 20, "");
        var data = PasteData.From([
            PasteItem.MakeFiles(PasteType.File, "f", b.Length + 20, new() { ["docs"] = docs }, ["clip/docs"]),
            PasteItem.MakeFiles(PasteType.Image, "i", 5, new() { ["c.png"] = FileInfoTree.File(5, "") }, ["clip/c.png"]),
        ], "device-a")!;

        var layout = ChunkLayout.From(data)!;

        // The image item comes first, then the directory's files in ordinal name order.
        Assert.Equal(2, layout.ChunkCount);
        var chunks = new[] { layout.ReadChunk(0, source), layout.ReadChunk(1, source) };
        Assert.Equal([.. c, .. a, .. b], chunks.SelectMany(chunk => chunk));
        // Chunk 1 is written before chunk 0 to show that each chunk lands at its own file offsets,
        // whatever order the writes come in.
        layout.WriteChunk(1, chunks[1], target);
        layout.WriteChunk(0, chunks[0], target);
        foreach (var path in new[] { "clip/docs/a.bin", "clip/docs/b.bin", "clip/docs/empty.txt", "clip/c.png" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(source, path)), File.ReadAllBytes(Path.Combine(target, path)));

        Assert.Throws<ArgumentOutOfRangeException>(() => layout.ReadChunk(2, source));
        // A chunk whose length doesn't match the layout's slot is rejected as an I/O error rather
        // than written short.
        Assert.ThrowsAny<IOException>(() => layout.WriteChunk(1, [1, 2], target));
        Assert.ThrowsAny<IOException>(() => layout.ReadChunk(0, target + "-missing"));
        // A paste with no file items has nothing to chunk, so no layout is made.
        Assert.Null(ChunkLayout.From(PasteData.From([PasteItem.MakeText("no files")], "device-a")!));
        // A relative path that climbs out of the root must fail when the write resolves it against
        // the target.
        var escaping = PasteData.From([PasteItem.MakeFiles(PasteType.File, "e", 1,
            new() { ["x"] = FileInfoTree.File(1, "") }, ["../x"])], "device-a")!;
        Assert.ThrowsAny<IOException>(() => ChunkLayout.From(escaping)!.WriteChunk(0, [1], target));
    }

    [Fact]
    public async Task ServerPassesRequestsToTheHandlerAndSurvivesOneThatThrows()
    {
        // Port 0 leaves the choice of port to the server, and the test reads it back through
        // server.Port.
        using var server = new SyncHttpServer(0, request => request.Path == "/boom"
            ? throw new InvalidOperationException("boom")
            : SyncHttpServer.Response.Text($"{request.Method} {request.Path} {request.Query["q"]} {request.Header("X-TEST")} {Encoding.UTF8.GetString(request.Body)}"));
        server.Start();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{server.Port}") };

        // The throwing handler must give a 500 whose body is a WireFailResponse carrying the
        // exception message, and the server keeps serving the next request.
        var failed = await http.GetAsync("/boom");
        Assert.Equal(500, (int)failed.StatusCode);
        Assert.Equal("boom", Wire.Parse<WireFailResponse>(await failed.Content.ReadAsByteArrayAsync()).Message);

        using var request = new HttpRequestMessage(HttpMethod.Post, "/echo?q=a%20b") { Content = new StringContent("body") };
        request.Headers.Add("x-test", "yes");
        var answered = await http.SendAsync(request);
        // The query value arrives URL-decoded, and the header sent as x-test is found by the
        // lookup for X-TEST.
        Assert.Equal("POST /echo a b yes body", await answered.Content.ReadAsStringAsync());
        Assert.Equal("text/plain; charset=utf-8", answered.Content.Headers.ContentType!.ToString());
    }

    [Fact]
    public async Task RoutesRefuseStrangersAndMisaddressedCalls()
    {
        using var peer = new Peer();
        using var stranger = new Peer();
        var address = new SyncClient.PeerAddress("127.0.0.1", peer.Port);
        // A refused call surfaces as ClientException, and its Message holds the serialized failure
        // body, which is parsed here to read the error code.
        async Task<WireFailResponse> Refused(Func<Task> call) =>
            Wire.Parse<WireFailResponse>((await Assert.ThrowsAsync<SyncClient.ClientException>(call)).Message);

        // An untrusted caller's secure heartbeat can't be decrypted, while the pull route reports
        // the unknown instance id instead.
        Assert.Equal(WireErrorCode.DecryptFail, (await Refused(() => stranger.Client.Heartbeat(address, peer.Id))).ErrorCode);
        Assert.Equal(WireErrorCode.NotFoundAppInstanceId, (await Refused(() => stranger.Client.PullRecentPastes(address, peer.Id))).ErrorCode);

        peer.Peers.SaveTrust(new PeerKeyRecord(stranger.Id, stranger.Identity.SignPublicKeyDer, stranger.Identity.CryptPublicKeyDer), null);
        Assert.Equal(SyncState.Trusted, await stranger.Client.Heartbeat(address, peer.Id));
        // Once trusted, a call still fails if its target id doesn't match this peer.
        Assert.Equal(WireErrorCode.NotMatchAppInstanceId, (await Refused(() => stranger.Client.Heartbeat(address, "someone-else"))).ErrorCode);

        // A secure reply that can't be encrypted for the peer is not sent in plain.
        peer.Peers.SaveTrust(new PeerKeyRecord(stranger.Id, stranger.Identity.SignPublicKeyDer, [1, 2, 3]), null);
        using var http = new HttpClient();
        using var secure = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{peer.Port}/pull/pasteBatch");
        secure.Headers.Add("appInstanceId", stranger.Id);
        secure.Headers.Add("targetAppInstanceId", peer.Id);
        secure.Headers.Add("secure", "1");
        // The replacement key [1, 2, 3] can't be used to encrypt, so the reply is a 500 instead of
        // plain content.
        Assert.Equal(500, (int)(await http.SendAsync(secure)).StatusCode);
    }
}
