using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AnyPaste.Core.Sync;

/// <summary>
/// Outbound client for a peer's CrossPaste-compatible sync server. Plain HTTP on the LAN, no TLS;
/// every request carries <c>appInstanceId</c> = our id.
/// </summary>
public sealed class SyncClient : IDisposable
{
    private readonly HttpClient _http;

    /// <param name="myAppInstanceId">our identity; sent as the <c>appInstanceId</c> header</param>
    public SyncClient(string myAppInstanceId)
    {
        // Each request sets its own time limit in Send, so the client itself has none.
        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        // Asks for uncompressed bodies; the handler has no automatic decompression, so the bytes
        // read in Send are the body as sent.
        _http.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Encoding", "identity");
        _http.DefaultRequestHeaders.TryAddWithoutValidation("appInstanceId", myAppInstanceId);
    }

    private async Task<(int Status, byte[] Body, System.Net.Http.Headers.HttpResponseHeaders ResponseHeaders)> Send(
        PeerAddress address, string pathAndQuery, HttpMethod method,
        Dictionary<string, string>? headers = null, byte[]? body = null, TimeSpan? timeout = null)
    {
        using var request = new HttpRequestMessage(method,
            $"http://{address.Host}:{address.Port}{pathAndQuery}");
        if (headers != null)
            foreach (var (name, value) in headers)
                request.Headers.TryAddWithoutValidation(name, value);
        if (body != null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/json");
        }
        // Defaults to 5 s. SendAsync buffers the whole response before returning, so the limit
        // covers the body download too; expiry surfaces as TaskCanceledException.
        using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(5));
        var response = await _http.SendAsync(request, cts.Token);
        byte[] bytes = await response.Content.ReadAsByteArrayAsync();
        return ((int)response.StatusCode, bytes, response.Headers);
    }

    /// <summary>
    /// Previews at most 200 bytes; a cut inside a multi-byte UTF-8 sequence decodes as a
    /// replacement character.
    /// </summary>
    private static string BodyText(byte[] body) =>
        Encoding.UTF8.GetString(body, 0, Math.Min(body.Length, 200));

    /// <summary>GET /sync/telnet — discovery liveness + identity probe. Returns the responder's current
    /// pairing token and its appInstanceId response header; throws ClientException on a non-200 or a
    /// non-numeric body. Not signature-verified.</summary>
    public async Task<(int Token, string? AppInstanceId)> Telnet(PeerAddress address, WireSyncInfo? mySyncInfo)
    {
        var headers = new Dictionary<string, string>();
        // GET carries no body, so our sync info travels as base64 JSON in a header; when
        // mySyncInfo is null the header is omitted.
        if (mySyncInfo != null) headers["crosspaste-sync-info"] = Convert.ToBase64String(Wire.JsonBytes(mySyncInfo));
        var (status, body, responseHeaders) = await Send(address, "/sync/telnet", HttpMethod.Get, headers);
        // The body must parse as an int; an empty or non-numeric 200 throws just like a failed
        // status.
        if (status != 200 || !int.TryParse(Encoding.UTF8.GetString(body), out int token))
            throw new ClientException(status, BodyText(body));
        // A missing header yields null; if it repeats, only the first value is used.
        string? appInstanceId = responseHeaders.TryGetValues("appInstanceId", out var values)
            ? values.FirstOrDefault() : null;
        return (token, appInstanceId);
    }

    /// <summary>GET /sync/syncInfo — the peer's dashboard row, fetched in plain.</summary>
    public async Task<WireSyncInfo> SyncInfo(PeerAddress address)
    {
        var (status, body, _) = await Send(address, "/sync/syncInfo", HttpMethod.Get);
        if (status != 200) throw new ClientException(status, BodyText(body));
        return Wire.Parse<WireSyncInfo>(body) ?? throw new JsonException("malformed SyncInfo");
    }

    /// <summary>GET /sync/heartbeat — addressed version of the telnet probe: same token body,
    /// appInstanceId isn't surfaced. Throws ClientException on a non-200.</summary>
    public async Task<int> Heartbeat(PeerAddress address, string target)
    {
        var (status, bytes, _) = await Send(address, "/sync/heartbeat", HttpMethod.Get,
            new() { ["targetAppInstanceId"] = target });
        if (status != 200 || !int.TryParse(Encoding.UTF8.GetString(bytes), out int token))
            throw new ClientException(status, BodyText(bytes));
        return token;
    }

    /// <summary>POST /sync/heartbeat/syncInfo — our sync info, encrypted in a <c>secure=1</c>
    /// envelope with the session cipher.</summary>
    public async Task HeartbeatSyncInfo(PeerAddress address, string target,
        WireSyncInfo mySyncInfo, SessionCipher? cipher)
    {
        // The body is IV plus ciphertext of the JSON; the secure=1 header marks it as encrypted.
        byte[] body = cipher!.Encrypt(Wire.JsonBytes(mySyncInfo));
        var (status, bytes, _) = await Send(address, "/sync/heartbeat/syncInfo", HttpMethod.Post,
            new() { ["targetAppInstanceId"] = target, ["secure"] = "1" }, body);
        if (status != 200) throw new ClientException(status, BodyText(bytes));
    }

    /// <summary>POST /sync/trust/v2/exchange — presents our signed identity. Returns the responder's
    /// identity with a verified signature; throws ClientException when the responder rejects us or
    /// its signature is invalid.</summary>
    public async Task<WireKeyExchangeMessage> ExchangeKeys(PeerAddress address, SecureIdentity identity, long timestamp)
    {
        // The timestamp is part of what is signed, and CancelExchange names an exchange by a
        // timestamp.
        var message = WireKeyExchangeMessage.Make(identity.SignPublicKeyDer, identity.CryptPublicKeyDer,
            timestamp, identity.SignKeyExchange(timestamp));
        var (status, body, _) = await Send(address, "/sync/trust/v2/exchange", HttpMethod.Post,
            body: Wire.JsonBytes(message));
        if (status != 200) throw new ClientException(status, BodyText(body));
        var response = Wire.Parse<WireKeyExchangeMessage>(body) ?? throw new JsonException("malformed KeyExchangeResponse");
        byte[] peerSign = Convert.FromBase64String(response.SignPublicKey);
        byte[] peerCrypt = Convert.FromBase64String(response.CryptPublicKey);
        byte[] peerSig = Convert.FromBase64String(response.Signature);
        // The signature is checked against the sign key carried in the same response.
        if (!SecureIdentity.VerifyKeyExchange(peerSign, peerCrypt, response.Timestamp, peerSig))
            throw new ClientException(0, "exchange response signature invalid");
        return response;
    }

    /// <summary>POST /sync/trust/v2/confirm — sends our signed confirmation (with our sync info in a
    /// header) and verifies the responder's signed confirmation against its sign key.</summary>
    public async Task ConfirmTrust(PeerAddress address, SecureIdentity identity,
        byte[] peerSignPublicKeyDer, WireSyncInfo mySyncInfo)
    {
        long timestamp = PasteData.NowMillis();
        var message = new WireTrustConfirmMessage
        {
            Timestamp = timestamp,
            Signature = Convert.ToBase64String(identity.SignTrustConfirm(timestamp)),
        };
        var headers = new Dictionary<string, string>();
        if (mySyncInfo != null) headers["crosspaste-sync-info"] = Convert.ToBase64String(Wire.JsonBytes(mySyncInfo));
        var (status, body, _) = await Send(address, "/sync/trust/v2/confirm", HttpMethod.Post, headers,
            Wire.JsonBytes(message));
        if (status != 200) throw new ClientException(status, BodyText(body));
        var response = Wire.Parse<WireTrustConfirmMessage>(body) ?? throw new JsonException("malformed TrustConfirmResponse");
        // Checked against the sign key the caller already holds, not one taken from this response.
        if (!SecureIdentity.VerifyTrustConfirm(peerSignPublicKeyDer, response.Timestamp,
                Convert.FromBase64String(response.Signature)))
            throw new ClientException(0, "confirm response signature invalid");
    }

    /// <summary>POST /sync/trust/v2/cancel — tell the responder to clear the exchange data we
    /// presented. Best effort: transport and timeout errors are swallowed so the caller sees the
    /// original failure.</summary>
    public async Task CancelExchange(PeerAddress address, long exchangeTimestamp)
    {
        try
        {
            await Send(address, "/sync/trust/v2/cancel", HttpMethod.Post,
                new() { ["crosspaste-exchange-timestamp"] = exchangeTimestamp.ToString() },
                body: Array.Empty<byte>());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // best-effort cancel; failures are ignored
        }
    }

    /// <summary>POST /sync/trust — trust join: presents our identity with the user-entered token; the
    /// responder validates it against its pairing token and returns its identity. Sent in plain.
    /// Returns the responder's (signPublicKeyDer, cryptPublicKeyDer).</summary>
    public async Task<(byte[] SignPublicKeyDer, byte[] CryptPublicKeyDer)> TrustWithToken(PeerAddress address, SecureIdentity identity, int token)
    {
        // The signature covers both the token and this timestamp.
        long timestamp = PasteData.NowMillis();
        var body = new JsonObject
        {
            ["pairingRequest"] = new JsonObject
            {
                ["signPublicKey"] = Convert.ToBase64String(identity.SignPublicKeyDer),
                ["cryptPublicKey"] = Convert.ToBase64String(identity.CryptPublicKeyDer),
                ["token"] = token,
                ["timestamp"] = timestamp,
            },
            ["signature"] = Convert.ToBase64String(identity.SignTokenTrust(token, timestamp)),
        };
        var (status, bytes, _) = await Send(address, "/sync/trust", HttpMethod.Post,
            body: Encoding.UTF8.GetBytes(body.ToJsonString()));
        if (status != 200) throw new ClientException(status, BodyText(bytes));
        // Expected shape is { pairingResponse: { signPublicKey, cryptPublicKey, timestamp },
        // signature }; any missing field throws JsonException, and bad base64 throws
        // FormatException from FromBase64String.
        if (JsonNode.Parse(bytes) is not JsonObject root || root["pairingResponse"] is not JsonObject response)
            throw new JsonException("malformed TrustResponse");
        var signPublicKey = PasteItem.GetString(response["signPublicKey"])
            ?? throw new JsonException("malformed TrustResponse");
        var cryptPublicKey = PasteItem.GetString(response["cryptPublicKey"])
            ?? throw new JsonException("malformed TrustResponse");
        var peerTimestamp = PasteItem.GetLong(response["timestamp"])
            ?? throw new JsonException("malformed TrustResponse");
        var signature = PasteItem.GetString(root["signature"])
            ?? throw new JsonException("malformed TrustResponse");
        byte[] peerSignKey = Convert.FromBase64String(signPublicKey);
        byte[] peerCryptKey = Convert.FromBase64String(cryptPublicKey);
        // verify the responder's claimed identity before trusting it
        if (!SecureIdentity.VerifyKeyExchange(peerSignKey, peerCryptKey, peerTimestamp,
                Convert.FromBase64String(signature)))
            throw new ClientException(0, "trust response signature invalid");
        return (peerSignKey, peerCryptKey);
    }

    /// <summary>POST /sync/paste — push one PasteData (plaintext or session-encrypted). 200 and 422
    /// both count as delivered; any other status throws ClientException.</summary>
    public async Task SendPaste(PeerAddress address, string target, PasteData pasteData, SessionCipher? cipher = null)
    {
        byte[] body = PasteWireCodec.Encode(pasteData);
        var headers = new Dictionary<string, string> { ["targetAppInstanceId"] = target };
        if (cipher != null)
        {
            body = cipher.Encrypt(body);
            headers["secure"] = "1";
        }
        var (status, bytes, _) = await Send(address, "/sync/paste", HttpMethod.Post, headers, body);
        if (status is 200 or 422) return;
        throw new ClientException(status, BodyText(bytes));
    }

    /// <summary>Push-negotiated send for a paste that carries file items: announce the layout, then
    /// push each 1 MiB chunk, then complete. If the completion response lists missing chunks, those
    /// are resent once. Paste text is always carried in the announce.</summary>
    public async Task SendFilePaste(PeerAddress address, string target, PasteData pasteData, string baseDir)
    {
        var layout = ChunkLayout.From(pasteData);
        // No file items means no layout, so the paste goes as an ordinary plain send. This path
        // never encrypts: the announce, chunks and completion all go in plain.
        if (layout == null)
        {
            await SendPaste(address, target, pasteData, cipher: null);
            return;
        }
        var (status, bytes, _) = await Send(address, "/sync/paste", HttpMethod.Post,
            new() { ["targetAppInstanceId"] = target, ["X-Sync-Mode"] = "push" },
            PasteWireCodec.Encode(pasteData));
        if (status is not (200 or 422)) throw new ClientException(status, BodyText(bytes));
        // After a 200 with a body, that body is the push-prepare response naming the paste id and
        // session token used by every later request.
        if (status != 200 || bytes.Length == 0) return; // peer rejected the paste (422, or its policy's empty 200) — nothing to push

        var prepare = Wire.Parse<WirePushPrepareResponse>(bytes)
            ?? throw new JsonException("malformed PushPrepareResponse");
        // Both sides must agree on chunk size and count, or a chunk index would address different
        // byte ranges on each end.
        if (prepare.ChunkSize != ChunkLayout.ChunkSize || prepare.ChunkCount != layout.ChunkCount)
            throw new ClientException(0, $"chunk layout mismatch (peer: {prepare.ChunkCount}x{prepare.ChunkSize})");

        // Chunks go one at a time in index order, each with its own 50 s limit; the first failure
        // throws and skips the completion call.
        for (int chunkIndex = 0; chunkIndex < layout.ChunkCount; chunkIndex++)
            await PushChunk(address, target, prepare, layout.ReadChunk(chunkIndex, baseDir), chunkIndex);
        var (doneStatus, doneBytes, _) = await Send(address, "/sync/paste/push/complete", HttpMethod.Post,
            new()
            {
                ["targetAppInstanceId"] = target,
                ["X-Paste-Id"] = prepare.PasteId.ToString(),
                ["X-Session-Token"] = prepare.SessionToken,
            },
            Encoding.UTF8.GetBytes("{}"));
        if (doneStatus != 200) throw new ClientException(doneStatus, BodyText(doneBytes));
        // missingChunks in the completion response: resend the stragglers once
        if (JsonNode.Parse(doneBytes) is JsonObject resend &&
            resend["missingChunks"] is JsonArray missing)
        {
            // Entries that aren't ints are skipped. Each listed chunk is resent once, and a failed
            // resend throws from PushChunk.
            foreach (var node in missing)
                if (PasteItem.GetInt(node) is int index)
                    await PushChunk(address, target, prepare, layout.ReadChunk(index, baseDir), index);
        }
    }

    private async Task PushChunk(PeerAddress address, string target, WirePushPrepareResponse prepare,
        byte[] chunk, int chunkIndex)
    {
        // The session token and paste id from the prepare response tie this chunk to the announced
        // paste.
        var (status, bytes, _) = await Send(address, "/sync/file/push", HttpMethod.Post,
            new()
            {
                ["targetAppInstanceId"] = target,
                ["X-Paste-Id"] = prepare.PasteId.ToString(),
                ["X-Chunk-Index"] = chunkIndex.ToString(),
                ["X-Session-Token"] = prepare.SessionToken,
            },
            chunk, timeout: TimeSpan.FromSeconds(50));
        if (status != 200) throw new ClientException(status, BodyText(bytes));
    }

    // ---- /pull --------------------------------------------------------------------------------

    /// <summary>GET /pull/pasteBatch — the peer's newest pastes as decoded rows, with each row's own
    /// remote id preserved. Undecodable entries (unknown type, missing primary) are skipped.</summary>
    public async Task<List<PasteWireCodec.Decoded>> PullRecentPastes(PeerAddress address, string target,
        int limit = 20, long after = 0)
    {
        // after > 0 asks only for rows created since that time (ms); 0 asks for everything
        string createTimeQuery = after > 0 ? $"&createTime={after}" : "";
        // When after is 0, createTime is left out of the query; limit is passed through unchecked.
        var (status, body, _) = await Send(address, $"/pull/pasteBatch?limit={limit}{createTimeQuery}", HttpMethod.Get,
            new() { ["targetAppInstanceId"] = target });
        if (status != 200) throw new ClientException(status, BodyText(body));
        if (JsonNode.Parse(body) is not JsonArray array) throw new JsonException("pasteBatch is not a JSON array");
        var rows = new List<PasteWireCodec.Decoded>();
        foreach (var node in array)
        {
            if (node is not JsonObject entry) continue;
            try
            {
                // Each entry is re-serialized so it goes through the same byte-based decoder as a
                // single paste.
                rows.Add(PasteWireCodec.DecodeWithRemoteId(Encoding.UTF8.GetBytes(entry.ToJsonString()), target));
            }
            catch (JsonException)
            {
                // unknown mapping type / missing primary — row skipped
            }
        }
        return rows;
    }

    /// <summary>POST /pull/file ×layout.ChunkCount → assemble into the cache dir. Throws
    /// ClientException/IO errors on a failed transfer.</summary>
    public async Task PullFiles(PeerAddress address, string target, long remotePasteId, ChunkLayout layout, string baseDir)
    {
        // Chunks are pulled in index order, each with a 50 s limit. A failure throws after the
        // earlier chunks have already been passed to WriteChunk.
        for (int chunkIndex = 0; chunkIndex < layout.ChunkCount; chunkIndex++)
        {
            var requestBody = new JsonObject { ["id"] = remotePasteId, ["chunkIndex"] = chunkIndex };
            var (status, bytes, _) = await Send(address, "/pull/file", HttpMethod.Post,
                new() { ["targetAppInstanceId"] = target },
                Encoding.UTF8.GetBytes(requestBody.ToJsonString()),
                timeout: TimeSpan.FromSeconds(50));
            if (status != 200) throw new ClientException(status, BodyText(bytes));
            layout.WriteChunk(chunkIndex, bytes, baseDir);
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>One discovered peer: host IP + sync port.</summary>
    public sealed record PeerAddress(string Host, int Port);

    /// <summary>Non-200 or invalid response; body preview for diagnostics.</summary>
    public sealed class ClientException(int status, string message) : Exception(message)
    {
        /// <summary>
        /// 0 when the failure was detected locally (bad signature or layout mismatch) rather than
        /// reported by the peer.
        /// </summary>
        public int Status { get; } = status;
    }
}
