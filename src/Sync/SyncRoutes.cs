/*
 * Dispatches incoming sync HTTP requests to per-route handlers and encrypts successful response
 * bodies for secure requests from trusted peers. Handle is the entry point: Route picks a handler
 * by exact method and path, then Handle post-processes the result. Handlers share the
 * ServerContext: PeerStore holds trust and keys, ResponderState holds the pending pairing and
 * token, PasteStore and PushSessions hold data, and Events reports to the rest of the app. V2
 * pairing is an exchange followed by a confirm or cancel, matched by the appInstanceId header.
 * Push file sync is a paste POST, then chunk POSTs, then a complete check.
 */
namespace AnyPaste.Core.Sync;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
///     /sync/* 与 /pull/* 路由处理（Swift LocalServer 行为）。密文帧为 4 字节 BE 长度
///     前缀 + AES-CBC（按块）。
/// </summary>
public static class SyncRoutes
{
    /// <summary>
    /// Entry point for every request; runs Route first, then may encrypt the body Route produced,
    /// so handlers themselves only ever build plaintext responses.
    /// </summary>
    public static SyncHttpServer.Response Handle(SyncHttpServer.Request request, ServerContext context)
    {
        var response = Route(request, context);

        // paste 正文加密回传（PullPaste）→ AES-CBC 帧
        if (request.Header("secure") == "1" && response.Status == 200 && response.Body.Length > 0
            && request.Header("appInstanceId") is { } peer
            && context.PeerStore.TrustedKey(peer) is { } key)
        {
            // Reached only when the request asked for secure mode, the handler returned 200 with a
            // non-empty body, and the calling peer has a stored key; error responses and empty
            // bodies go back as plaintext.
            try
            {
                // The cipher is built from our identity and the peer's stored public key, so only
                // the paired peer can decrypt the result.
                var cipher = new SessionCipher(context.Identity, key.CryptPublicKey);
                // Binary bodies are framed in slices so the receiver can decrypt piece by piece;
                // any other content type is encrypted as one block.
                if (response.Headers.TryGetValue("Content-Type", out var ct)
                    && ct == "application/octet-stream")
                {
                    using var ms = new MemoryStream();
                    // Slices are 262144 bytes; a 600000-byte body yields slices at 0, 262144 and
                    // 524288, the last holding 75712 bytes, giving three frames.
                    for (var i = 0; i < response.Body.Length; i += 262144)
                    {
                        var slice = response.Body[i..Math.Min(i + 262144, response.Body.Length)];
                        // Each slice is encrypted on its own, so the ciphertext length per frame
                        // depends on the slice and must be written before it.
                        var part = cipher.Encrypt(slice);
                        Span<byte> len = stackalloc byte[4];
                        // Frame prefix is the ciphertext length as a 4-byte big-endian unsigned
                        // integer, followed directly by the ciphertext bytes.
                        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(len, (uint)part.Length);
                        ms.Write(len);
                        ms.Write(part);
                    }

                    // Response is a record, so a new copy with the framed body replaces it; status
                    // and headers are kept.
                    response = response with { Body = ms.ToArray() };
                }
                else
                {
                    response = response with { Body = cipher.Encrypt(response.Body) };
                }
            }
            catch (CryptographicException)
            {
                // Any encryption failure discards the plaintext body and answers 500 with code 0,
                // so unencrypted content is not returned to a secure request.
                response = SyncHttpServer.Response.Fail(0, "encrypt fail", 500);
            }
        }

        return response;
    }

    /// <summary>
    /// Matching is exact string equality on method and path; a wrong method on a known path falls
    /// through to the 404 at the end.
    /// </summary>
    private static SyncHttpServer.Response Route(SyncHttpServer.Request request, ServerContext context)
    {
        var method = request.Method;
        var p = request.Path;
        if (method == "GET" && p == "/sync/telnet") return Telnet(request, context);
        if (method == "GET" && p == "/sync/syncInfo") return SyncInfo(context);
        if (method == "GET" && p == "/sync/heartbeat") return Heartbeat(request, context);
        if (method == "POST" && p == "/sync/heartbeat/syncInfo") return HeartbeatSyncInfo(request, context);
        if (method == "GET" && p == "/sync/showToken") return ShowToken(context);
        if (method == "POST" && p == "/sync/trust") return TrustV1(request, context);
        if (method == "POST" && p == "/sync/trust/v2/exchange") return Exchange(request, context);
        if (method == "POST" && p == "/sync/trust/v2/confirm") return Confirm(request, context);
        if (method == "POST" && p == "/sync/trust/v2/cancel") return Cancel(request, context);
        if (method == "POST" && p == "/sync/paste") return ReceivePaste(request, context);
        if (method == "POST" && p == "/sync/file/push") return ReceivePushChunk(request, context);
        if (method == "POST" && p == "/sync/paste/push/complete") return PushComplete(request, context);
        if (method == "POST" && p == "/pull/file") return PullFile(request, context);
        // Passing 1 fixes the single-item mode of PullPaste; null selects batch mode, which reads
        // its limit and createTime from the query.
        if (method == "GET" && p == "/pull/paste") return PullPaste(request, context, 1);
        if (method == "GET" && p == "/pull/pasteBatch") return PullPaste(request, context, null);
        // Exit and remove notices are acknowledged with an empty 200 and cause no state change
        // here.
        if (method == "GET" && (p == "/sync/notifyExit" || p == "/sync/notifyRemove"))
            return SyncHttpServer.Response.Text(string.Empty);
        return SyncHttpServer.Response.Fail(0, "not found", 404);
    }

    // -------------------------------------------------------------------
    // /sync/telnet
    // -------------------------------------------------------------------

    private static SyncHttpServer.Response Telnet(SyncHttpServer.Request request, ServerContext context)
    {
        // The sync-info header is optional; when present it is Base64 of the JSON device info.
        if (request.Header("crosspaste-sync-info") is { } raw)
        {
            try
            {
                // Bad Base64 or JSON is swallowed, so a malformed header never stops the reply.
                var info = Wire.Parse<WireSyncInfo>(Convert.FromBase64String(raw));
                // Device info is only forwarded for peers already trusted, so an unknown caller
                // cannot update device records.
                if (info is not null && context.PeerStore.IsTrusted(info.AppInfo.AppInstanceId))
                    context.Events(new ServerEvent.DeviceUpdated(info));
            }
            catch (Exception ex) when (ex is FormatException or JsonException)
            {
            }
        }

        // The reply is the same regardless of trust or header contents, and carries our own id so
        // the caller can confirm which instance answered.
        var response = SyncHttpServer.Response.Text(SyncState.Trusted.ToString());
        response.Headers["appInstanceId"] = context.AppInstanceId;
        return response;
    }

    // -------------------------------------------------------------------
    // /sync/syncInfo
    // -------------------------------------------------------------------

    private static SyncHttpServer.Response SyncInfo(ServerContext context)
    {
        // MySyncInfo stays null until the local info is available; until then the route answers
        // 500 "not ready".
        if (context.MySyncInfo is not { } info)
            return SyncHttpServer.Response.Fail(0, "not ready", 500);
        return SyncHttpServer.Response.Json(info);
    }

    // -------------------------------------------------------------------
    // /sync/showToken
    // -------------------------------------------------------------------

    private static SyncHttpServer.Response ShowToken(ServerContext context)
    {
        // NewToken replaces the token that TrustV1 later compares with SameToken, so only the most
        // recently shown token pairs.
        var token = context.ResponderState.NewToken();
        // "D6" zero-pads to six digits, for example 42 shows as "000042".
        context.Events(new ServerEvent.ShowToken(token.ToString("D6")));
        return SyncHttpServer.Response.Text(string.Empty);
    }

    // -------------------------------------------------------------------
    // /sync/heartbeat（纯存活）与 /sync/heartbeat/syncInfo（刷新信息 + 保活）
    // 响应码均为 SyncResult.SUCCESS_CONFIRM（3）的十进制文本。
    // -------------------------------------------------------------------

    private static SyncHttpServer.Response Heartbeat(SyncHttpServer.Request request, ServerContext context)
    {
        // Checks run in order: caller id present, request addressed to this instance, caller
        // trusted; the first failure decides the error code.
        if (request.Header("appInstanceId") is not { } peer)
            return SyncHttpServer.Response.Fail(WireErrorCode.NotFoundAppInstanceId, "missing appInstanceId");
        if (request.Header("targetAppInstanceId") != context.AppInstanceId)
            return SyncHttpServer.Response.Fail(WireErrorCode.NotMatchAppInstanceId, "target mismatch");
        // An untrusted peer is reported with the DecryptFail code, the same code used when a
        // secure body cannot be decrypted.
        if (!context.PeerStore.IsTrusted(peer))
            return SyncHttpServer.Response.Fail(WireErrorCode.DecryptFail, "not paired");

        context.Events(new ServerEvent.PeerAlive(peer));
        return SyncHttpServer.Response.Text(SyncState.Trusted.ToString());
    }

    /// <summary>
    /// Same checks as Heartbeat but needs the peer's stored key, because in secure mode the body is
    /// decrypted with it.
    /// </summary>
    private static SyncHttpServer.Response HeartbeatSyncInfo(SyncHttpServer.Request request, ServerContext context)
    {
        if (request.Header("appInstanceId") is not { } peer)
            return SyncHttpServer.Response.Fail(WireErrorCode.NotFoundAppInstanceId, "missing appInstanceId");
        if (request.Header("targetAppInstanceId") != context.AppInstanceId)
            return SyncHttpServer.Response.Fail(WireErrorCode.NotMatchAppInstanceId, "target mismatch");
        if (context.PeerStore.TrustedKey(peer) is not { } key)
            return SyncHttpServer.Response.Fail(WireErrorCode.DecryptFail, "not paired");

        // In plaintext mode no PeerAlive event is emitted, unlike the plain heartbeat route.
        if (request.Header("secure") != "1")
        {
            // 明文模式：不解密，不刷新 syncInfo。
            return SyncHttpServer.Response.Text(SyncState.Trusted.ToString());
        }

        try
        {
            var cipher = new SessionCipher(context.Identity, key.CryptPublicKey);
            // Decrypt failure and a JSON body of null both end in the same DecryptFail reply
            // below.
            var plain = cipher.Decrypt(request.Body);
            var info = Wire.Parse<WireSyncInfo>(plain);
            if (info is null) throw new JsonException("null");

            info.AppInfo.AppInstanceId = peer; // 对端 envelope 里的 id 可能与公钥实际所属不符，强制为已配对对端的 id
            context.Events(new ServerEvent.DeviceUpdated(info));
            // DeviceUpdated is raised before PeerAlive, so listeners see the refreshed info by the
            // time the peer is marked alive.
            context.Events(new ServerEvent.PeerAlive(peer));
            return SyncHttpServer.Response.Text(SyncState.Trusted.ToString());
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            return SyncHttpServer.Response.Fail(WireErrorCode.DecryptFail, "decrypt fail");
        }
    }

    // -------------------------------------------------------------------
    // /sync/trust/v2/exchange — 本端是响应方
    // -------------------------------------------------------------------

    private static SyncHttpServer.Response Exchange(SyncHttpServer.Request request, ServerContext context)
    {
        // The caller id keys the pending exchange, and Confirm must send the same id to find it.
        if (request.Header("appInstanceId") is not { } peer)
            return SyncHttpServer.Response.Fail(WireErrorCode.NotFoundAppInstanceId, "missing appInstanceId");

        WireKeyExchangeMessage message;
        byte[] signPub, cryptPub, sig;
        try
        {
            // Parsing and all three Base64 decodes share one try, so any malformed field yields
            // ExchangeFail before signature work starts.
            message = Wire.Parse<WireKeyExchangeMessage>(request.Body)
                      ?? throw new JsonException("null");
            signPub = Convert.FromBase64String(message.SignPublicKey);
            cryptPub = Convert.FromBase64String(message.CryptPublicKey);
            sig = Convert.FromBase64String(message.Signature);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return SyncHttpServer.Response.Fail(WireErrorCode.ExchangeFail, "malformed exchange");
        }

        // Signature covers both public keys and the timestamp and is checked with the signing key
        // from the same message, proving the sender holds that key.
        if (!SecureIdentity.VerifyKeyExchange(signPub, cryptPub, message.Timestamp, sig))
            return SyncHttpServer.Response.Fail(WireErrorCode.SignInvalid, "signature invalid");

        // The short authentication string is derived from both encryption public keys, so both
        // sides can show the same value for the user to compare.
        var sas = SecureIdentity.ComputeSas(context.Identity.CryptPublicKeyDer, cryptPub);
        // Both peer keys, the SAS and the received time are held until Confirm or Cancel; nothing
        // is saved as trusted yet.
        context.ResponderState.Put(peer, new ResponderState.PendingExchange(
            signPub, cryptPub, sas, message.Timestamp, DateTime.UtcNow));
        context.Events(new ServerEvent.PairingRequested(peer, sas));

        // Our reply is signed over a fresh timestamp so the initiator can run the same
        // verification on our keys.
        var now = PasteData.NowMillis();
        var response = WireKeyExchangeMessage.Make(
            context.Identity.SignPublicKeyDer,
            context.Identity.CryptPublicKeyDer,
            now,
            context.Identity.SignKeyExchange(now));
        return SyncHttpServer.Response.Json(response);
    }

    // -------------------------------------------------------------------
    // /sync/trust/v2/confirm
    // -------------------------------------------------------------------

    private static SyncHttpServer.Response Confirm(SyncHttpServer.Request request, ServerContext context)
    {
        if (request.Header("appInstanceId") is not { } peer)
            return SyncHttpServer.Response.Fail(WireErrorCode.NotFoundAppInstanceId, "missing appInstanceId");

        // Without a stored exchange from this peer the confirm is rejected as a timeout, so a
        // confirm cannot create trust on its own.
        var pending = context.ResponderState.Get(peer);
        if (pending is null)
            return SyncHttpServer.Response.Fail(WireErrorCode.ExchangeTimeout, "no pending exchange");

        WireTrustConfirmMessage? message;
        // A JSON error is mapped to null so it falls into the same SignInvalid reply as a bad
        // signature.
        try { message = Wire.Parse<WireTrustConfirmMessage>(request.Body); }
        catch (JsonException) { message = null; }
        // The signature is checked against the signing key received in Exchange, tying this
        // confirm to the earlier exchange.
        if (message is null ||
            !SecureIdentity.VerifyTrustConfirm(pending.SignPublicKey, message.Timestamp,
                Convert.FromBase64String(message.Signature)))
        {
            return SyncHttpServer.Response.Fail(WireErrorCode.SignInvalid, "signature invalid");
        }

        WireSyncInfo? info = null;
        // 与 Swift 对齐：syncInfo 用标准 Base64 解码（可选，解码或解码后反序列化失败按 null 处理）。
        if (request.Header("crosspaste-sync-info") is { } raw)
        {
            // Decoding or parsing errors leave info null and pairing still proceeds.
            try { info = Wire.Parse<WireSyncInfo>(Convert.FromBase64String(raw)); }
            catch (Exception ex) when (ex is FormatException or JsonException) { }
        }

        // Trust is saved with the keys from the pending exchange, not from this request.
        context.PeerStore.SaveTrust(
            new PeerKeyRecord(peer, pending.SignPublicKey, pending.CryptPublicKey),
            info);
        // The pending entry is cleared after saving trust, so a repeated confirm fails with
        // ExchangeTimeout.
        context.ResponderState.Clear(peer);
        context.Events(new ServerEvent.TrustEstablished(peer));

        var now = PasteData.NowMillis();
        // Reply carries our signature over a fresh timestamp so the initiator can confirm we
        // accepted.
        var response = new WireTrustConfirmMessage
        {
            Timestamp = now,
            Signature = Convert.ToBase64String(context.Identity.SignTrustConfirm(now))
        };
        return SyncHttpServer.Response.Json(response);
    }

    // -------------------------------------------------------------------
    // /sync/trust/v2/cancel
    // -------------------------------------------------------------------

    private static SyncHttpServer.Response Cancel(SyncHttpServer.Request request, ServerContext context)
    {
        if (request.Header("appInstanceId") is not { } peer)
            return SyncHttpServer.Response.Fail(WireErrorCode.NotFoundAppInstanceId, "missing appInstanceId");

        // The timestamp header is optional; when absent or not a number the pending exchange is
        // cleared unconditionally.
        if (request.Header("crosspaste-exchange-timestamp") is { } rawTs &&
            long.TryParse(rawTs, out var ts) &&
            !context.ResponderState.GenerationMatches(peer, ts))
        {
            return SyncHttpServer.Response.Text(string.Empty); // 防竞态：陈旧 cancel 忽略
        }

        context.ResponderState.Clear(peer);
        context.Events(new ServerEvent.TrustEstablished(peer)); // 取消走展示路径
        return SyncHttpServer.Response.Text(string.Empty);
    }

    // -------------------------------------------------------------------
    // /sync/trust（v1 单 POST，新版安卓）
    // -------------------------------------------------------------------

    private static SyncHttpServer.Response TrustV1(SyncHttpServer.Request request, ServerContext context)
    {
        // Single-request pairing: the caller proves ownership of its keys by signature and proves
        // user consent by echoing the six-digit token from ShowToken.
        if (request.Header("appInstanceId") is not { } peer)
            return SyncHttpServer.Response.Fail(WireErrorCode.NotFoundAppInstanceId, "missing appInstanceId");

        byte[] signPub, cryptPub, sig;
        int token;
        long timestamp;
        try
        {
            var payload = JsonNode.Parse(request.Body) as JsonObject;
            // Each required field is pulled through PasteItem helpers; any absent or wrongly typed
            // field yields TrustFail without throwing.
            if (payload?["pairingRequest"] is not JsonObject req ||
                PasteItem.GetString(req["signPublicKey"]) is not { } sp ||
                PasteItem.GetString(req["cryptPublicKey"]) is not { } cp ||
                PasteItem.GetInt(req["token"]) is not { } tk ||
                PasteItem.GetLong(req["timestamp"]) is not { } ts ||
                PasteItem.GetString(payload["signature"]) is not { } sg)
            {
                return SyncHttpServer.Response.Fail(WireErrorCode.TrustFail, "malformed trust request");
            }

            signPub = Convert.FromBase64String(sp);
            cryptPub = Convert.FromBase64String(cp);
            sig = Convert.FromBase64String(sg);
            token = tk;
            timestamp = ts;
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return SyncHttpServer.Response.Fail(WireErrorCode.TrustFail, "malformed trust request");
        }

        // The signature is checked before the token, so a request with a valid token but bad
        // signature reports SignInvalid.
        if (!SecureIdentity.VerifyTokenTrust(signPub, cryptPub, token, timestamp, sig))
            return SyncHttpServer.Response.Fail(WireErrorCode.SignInvalid, "signature invalid");

        if (!context.ResponderState.SameToken(token))
            return SyncHttpServer.Response.Fail(WireErrorCode.TokenInvalid, "token invalid");

        // No device info is stored with v1 trust, unlike Confirm which may store the header info.
        context.PeerStore.SaveTrust(new PeerKeyRecord(peer, signPub, cryptPub), null);
        context.Events(new ServerEvent.TrustEstablished(peer));

        var now = PasteData.NowMillis();
        // Response mirrors the request layout: our keys and timestamp under pairingResponse, with
        // the signature beside it at the top level.
        var response = new JsonObject
        {
            ["pairingResponse"] = new JsonObject
            {
                ["signPublicKey"] = Convert.ToBase64String(context.Identity.SignPublicKeyDer),
                ["cryptPublicKey"] = Convert.ToBase64String(context.Identity.CryptPublicKeyDer),
                ["timestamp"] = now
            },
            ["signature"] = Convert.ToBase64String(context.Identity.SignKeyExchange(now))
        };
        return new SyncHttpServer.Response(200,
            new Dictionary<string, string> { ["Content-Type"] = "application/json" },
            System.Text.Encoding.UTF8.GetBytes(response.ToJsonString()));
    }

    // -------------------------------------------------------------------
    // /sync/paste — 接收传统同步的整包 PasteData
    // -------------------------------------------------------------------

    private static SyncHttpServer.Response ReceivePaste(SyncHttpServer.Request request, ServerContext context)
    {
        // Receives one paste item; secure bodies are decrypted with the peer's key before
        // decoding.
        if (request.Header("appInstanceId") is not { } peer)
            return SyncHttpServer.Response.Fail(WireErrorCode.NotFoundAppInstanceId, "missing appInstanceId");

        // An unknown peer gets the NotFoundAppInstanceId code here as well, with a different
        // message.
        if (context.PeerStore.TrustedKey(peer) is not { } key)
            return SyncHttpServer.Response.Fail(WireErrorCode.NotFoundAppInstanceId, "unknown peer");

        // PeerAlive is raised before decryption, so the peer counts as alive even if its body then
        // fails to decrypt.
        context.Events(new ServerEvent.PeerAlive(peer));

        var body = request.Body;
        if (request.Header("secure") == "1")
        {
            try
            {
                var cipher = new SessionCipher(context.Identity, key.CryptPublicKey);
                body = cipher.Decrypt(body);
            }
            catch (CryptographicException)
            {
                return SyncHttpServer.Response.Fail(WireErrorCode.DecryptFail, "decrypt fail");
            }
        }

        try
        {
            // The decoder also yields the sender's own id for the item, which later drives the
            // pull of file content.
            var decoded = PasteWireCodec.DecodeWithRemoteId(body, peer);
            var item = decoded.Data;
            var policy = context.Policy();
            if (!policy.Allows(item.Type) || !policy.WithinSizeLimit(item.Size))
                return SyncHttpServer.Response.Text(string.Empty); // 策略拒绝：静默 200，发送方不重试

            // 对齐 Swift LOADING 机制：files/images 类型先标 LOADING 存库，后续推送拉取完成
            // 后才标 LOADED 并通知用户（UI 层通过事件。Swift 等价：applicationEventManager.postPasteboardItem）。
            var isFileOrImage = item.Type == PasteType.File || item.Type == PasteType.Image;
            // File and image items are stored as Loading because their content is fetched after
            // the metadata arrives.
            if (isFileOrImage) item.State = PasteState.Loading;
            var outcome = context.PasteStore.Save(item);
            var id = outcome.Id;
            // Only a fresh insert raises events below; any other save outcome stays silent so
            // repeats do not notify twice.
            var isInsert = outcome is Database.SaveOutcome.Inserted;

            // 推式文件同步：发送方在 X-Sync-Mode: push 时先发 item，接收方给 chunk 列表后
            // 发送方再连续 POST chunk + complete。此处在 item 写入后返回 PushPrepare。
            if (isFileOrImage
                && request.Header("X-Sync-Mode") == "push")
            {
                // The chunk layout is derived from the item's file index; without one the push
                // cannot be planned and the route answers 500.
                var layout = ChunkLayout.From(item);
                if (layout is null)
                    return SyncHttpServer.Response.Fail(0, "no files index", 500);
                // A random session token ties later chunk and complete requests to this item and
                // this peer.
                var token = Guid.NewGuid().ToString();
                // The push session is opened for any outcome of the save, and no event is raised
                // here; the PasteReceived event comes when the last chunk is written.
                context.PushSessions.Begin(id, token, peer, layout, item);
                return SyncHttpServer.Response.Json(new WirePushPrepareResponse
                {
                    PasteId = id,
                    ChunkCount = layout.ChunkCount,
                    ChunkSize = ChunkLayout.ChunkSize,
                    SessionToken = token,
                    NeedIcon = false
                });
            }

            // A pull is requested only for a new file or image whose sender id is non-negative; a
            // new non-file item is announced directly.
            if (isInsert && isFileOrImage && decoded.RemoteId >= 0)
                context.Events(new ServerEvent.FilePullNeeded(id, decoded.RemoteId, peer, item));
            else if (isInsert && !isFileOrImage)
                context.Events(new ServerEvent.PasteReceived(item));
            return SyncHttpServer.Response.Text(string.Empty);
        }
        catch (JsonException)
        {
            // Decode failures answer 500 with code 0; a body that failed decryption was already
            // rejected above.
            return SyncHttpServer.Response.Fail(0, "paste decode fail", 500);
        }
    }

    // -------------------------------------------------------------------
    // /sync/file/push — 推式文件块上传（单块）
    // -------------------------------------------------------------------

    private static SyncHttpServer.Response ReceivePushChunk(
        SyncHttpServer.Request request, ServerContext context)
    {
        // The peer must be trusted and have a key, since chunk bodies in secure mode are decrypted
        // with it.
        if (request.Header("appInstanceId") is not { } peer
            || context.PeerStore.TrustedKey(peer) is not { } key)
            return SyncHttpServer.Response.Fail(WireErrorCode.NotFoundAppInstanceId, "unknown peer");

        // 兼容 Swift 的 3 头契约
        if (request.Header("X-Paste-Id") is not { } sPasteId
            || !long.TryParse(sPasteId, out var pasteId)
            || request.Header("X-Chunk-Index") is not { } sIdx
            || !int.TryParse(sIdx, out var chunkIndex)
            || request.Header("X-Session-Token") is not { } token)
            return SyncHttpServer.Response.Fail(0, "missing push headers");

        // The session is found by paste id and token, and must belong to the same peer that opened
        // it, or the answer is 404.
        var sess = context.PushSessions.Get(pasteId, token);
        if (sess is null || sess.PeerId != peer)
            return SyncHttpServer.Response.Fail(0, "no push session", status: 404);

        var body = request.Body;
        if (request.Header("secure") == "1")
        {
            try
            {
                var cipher = new SessionCipher(context.Identity, key.CryptPublicKey);
                body = cipher.Decrypt(body);
            }
            catch (CryptographicException)
            {
                return SyncHttpServer.Response.Fail(WireErrorCode.DecryptFail, "decrypt fail");
            }
        }

        try
        {
            // The chunk index is passed through unchecked here; an index outside the layout or a
            // disk error becomes a 500 with the exception message.
            sess.Layout.WriteChunk(chunkIndex, body, context.FilesDir);
        }
        catch (Exception ex) when (ex is IOException or ArgumentOutOfRangeException)
        {
            return SyncHttpServer.Response.Fail(0, "chunk write fail: " + ex.Message, status: 500);
        }

        // Marking is done only after the write succeeds, so a failed write leaves the chunk listed
        // as missing for the sender to retry.
        var marked = context.PushSessions.MarkReceived(pasteId, token, chunkIndex);
        // Complete becomes true once all chunks are marked; only then is the stored item switched
        // from Loading to Loaded.
        if (marked is { Complete: true })
        {
            // 对齐 Swift FileSyncProcessManager.cachePullFile：接收端 complete 后把 item 标 LOADED。
            context.PasteStore.SetState(pasteId, PasteState.Loaded);
            // The event carries the item kept in the session, updated with its stored id and
            // Loaded state to match the database.
            var item = marked.Value.Session.Data;
            item.Id = pasteId;
            item.State = PasteState.Loaded;
            context.Events(new ServerEvent.PasteReceived(item));
        }

        return SyncHttpServer.Response.Text(string.Empty);
    }

    // -------------------------------------------------------------------
    // /sync/paste/push/complete — 推式完成确认
    // -------------------------------------------------------------------

    private static SyncHttpServer.Response PushComplete(
        SyncHttpServer.Request request, ServerContext context)
    {
        // Replies with the chunk indexes the session still lacks, so the sender can resend only
        // those.
        if (request.Header("appInstanceId") is not { } peer
            || !context.PeerStore.IsTrusted(peer))
            return SyncHttpServer.Response.Fail(WireErrorCode.NotFoundAppInstanceId, "unknown peer");
        if (request.Header("X-Paste-Id") is not { } sPasteId
            || !long.TryParse(sPasteId, out var pasteId)
            || request.Header("X-Session-Token") is not { } token)
            return SyncHttpServer.Response.Fail(0, "missing push headers");

        // When MissingChunks gives null the list becomes empty and the reply is an empty
        // missingChunks array.
        var missing = context.PushSessions.MissingChunks(pasteId, token) ?? [];
        var resp = new JsonObject
        {
            ["missingChunks"] = new JsonArray(missing.Select(i => (JsonNode)i).ToArray())
        };
        return new SyncHttpServer.Response(200,
            new Dictionary<string, string> { ["Content-Type"] = "application/json" },
            System.Text.Encoding.UTF8.GetBytes(resp.ToJsonString()));
    }

    // -------------------------------------------------------------------
    // /pull/file — chunk 级按需拉取
    // -------------------------------------------------------------------

    private static SyncHttpServer.Response PullFile(SyncHttpServer.Request request, ServerContext context)
    {
        // Serves one chunk of a stored item's files to a trusted peer that addressed this
        // instance.
        if (request.Header("appInstanceId") is not { } peer ||
            !context.PeerStore.IsTrusted(peer))
            return SyncHttpServer.Response.Fail(WireErrorCode.NotFoundAppInstanceId, "unknown peer");

        if (request.Header("targetAppInstanceId") != context.AppInstanceId)
            return SyncHttpServer.Response.Fail(WireErrorCode.NotMatchAppInstanceId, "target mismatch");

        long pasteId;
        int chunkIndex;
        try
        {
            var payload = JsonNode.Parse(request.Body) as JsonObject;
            // Missing or wrongly typed id or chunkIndex yields the same error as unparsable JSON.
            if (PasteItem.GetLong(payload?["id"]) is not { } id ||
                PasteItem.GetInt(payload?["chunkIndex"]) is not { } idx)
            {
                return SyncHttpServer.Response.Fail(0, "malformed PullFileRequest");
            }

            pasteId = id;
            chunkIndex = idx;
        }
        catch (JsonException)
        {
            return SyncHttpServer.Response.Fail(0, "malformed PullFileRequest");
        }

        var paste = context.PasteStore.Fetch(pasteId);
        if (paste is null)
            return SyncHttpServer.Response.Fail(0, "files index not found");
        // The layout is recomputed from the stored item, so chunk boundaries follow the same rule
        // used when pushing.
        if (ChunkLayout.From(paste) is not { } layout)
            return SyncHttpServer.Response.Fail(0, "files index not found");

        // 注意：JSON key 是 `chunkIndex`，不是 `chunk_index`
        try
        {
            // When the response is octet-stream, Handle splits this chunk into encrypted frames
            // for secure requests.
            var chunk = layout.ReadChunk(chunkIndex, context.FilesDir);
            return SyncHttpServer.Response.Bytes(chunk);
        }
        catch (Exception ex) when (ex is IOException or ArgumentOutOfRangeException)
        {
            return SyncHttpServer.Response.Fail(0, "chunk read fail", status: 500);
        }
    }

    // -------------------------------------------------------------------
    // /pull/paste（limit=1）与 /pull/pasteBatch
    // -------------------------------------------------------------------

    // 可信校验 + 事件上报。
    // /pull/paste：返回最近 1 条。
    // /pull/pasteBatch：?createTime=<ms> 增量拉更新（FetchNewer），?limit=<n> 限定返回条数（默认 10，上限 50）。
    private static SyncHttpServer.Response PullPaste(SyncHttpServer.Request request, ServerContext context, int? limit)
    {
        // Trust and target checks run before any data is read, and each accepted pull marks the
        // peer alive.
        if (request.Header("appInstanceId") is not { } peer || !context.PeerStore.IsTrusted(peer))
            return SyncHttpServer.Response.Fail(WireErrorCode.NotFoundAppInstanceId, "unknown peer");
        if (request.Header("targetAppInstanceId") != context.AppInstanceId)
            return SyncHttpServer.Response.Fail(WireErrorCode.NotMatchAppInstanceId, "target mismatch");

        context.Events(new ServerEvent.PeerAlive(peer));

        // Single mode always uses 1; batch mode takes the limit query capped at 50, so limit=30
        // gives 30, limit=200 gives 50, and a missing or non-numeric limit gives 10.
        var n = limit ?? Math.Min(request.Query.TryGetValue("limit", out var ls) && int.TryParse(ls, out var li) ? li : 10, 50);
        // Only batch mode with a positive createTime fetches items newer than that time; otherwise
        // the newest items are listed without a filter.
        var pastes = limit is null
                     && request.Query.TryGetValue("createTime", out var rawCreate)
                     && long.TryParse(rawCreate, out var createTime)
                     && createTime > 0
            ? context.PasteStore.FetchNewer(createTime, n)
            : context.PasteStore.FetchList(new Database.PasteFilter(), n);

        // 不回传对端自己推给我的条目
        var valid = pastes.Where(i => !i.Remote).ToList();

        // Only this single-item mode can report "no data"; batch mode returns an empty array
        // instead.
        if (limit == 1)
        {
            if (valid.Count == 0)
                return SyncHttpServer.Response.Fail(0, "no data");
            // pull 接口直接回 JSON，不加密
            return new SyncHttpServer.Response(200,
                new Dictionary<string, string> { ["Content-Type"] = "application/json" },
                PasteWireCodec.Encode(valid[0]));
        }

        // Each item is encoded to bytes and re-parsed into a node so the batch is one JSON array
        // of the same shape as a single pull.
        var array = new JsonArray(valid.Select(i => JsonNode.Parse(PasteWireCodec.Encode(i))).ToArray());
        return new SyncHttpServer.Response(200,
            new Dictionary<string, string> { ["Content-Type"] = "application/json" },
            System.Text.Encoding.UTF8.GetBytes(array.ToJsonString()));
    }
}
