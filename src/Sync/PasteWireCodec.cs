/*
 * Converts paste records and their items to and from a JSON wire format, and holds the shared
 * serializer options and typed response records for the sync protocol. Encode builds the object by
 * hand: the record's type is an integer, and each item, built by WireObject, carries its type as a
 * serial name. DecodeWithRemoteId reverses this and passes each item object through ItemFromWire.
 * Decoding stamps the caller's app instance id, marks the result remote and returns the sender's
 * own id separately. Optional keys are left out rather than written as null, and the reader fills
 * defaults when they are absent.
 */
namespace AnyPaste.Core.Sync;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

public static class Wire
{
    /// <summary>
    /// 共享的序列化选项，写出时忽略 null 字段。
    /// 顶层 <see cref="Json"/>/<see cref="JsonBytes"/>/<see cref="Parse"/> 用它。
    /// </summary>
    public static readonly JsonSerializerOptions Options = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static string Json<T>(T value) =>
        JsonSerializer.Serialize(value, Options);

    public static byte[] JsonBytes<T>(T value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, Options);

    /// <summary>
    /// The ! only silences the nullable warning; a JSON literal null still comes back as null.
    /// </summary>
    public static T Parse<T>(byte[] data) =>
        JsonSerializer.Deserialize<T>(data, Options)!;

    public static T Parse<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, Options)!;
}

/// <summary>
/// Because both members are required, deserializing throws a JsonException when errorCode or
/// message is missing.
/// </summary>
public sealed record WireFailResponse
{
    [JsonPropertyName("errorCode")]
    public required int ErrorCode { get; init; }

    [JsonPropertyName("message")]
    public required string Message { get; init; }
}

public sealed record WirePushPrepareResponse
{
    [JsonPropertyName("pasteId")]
    public required long PasteId { get; init; }

    [JsonPropertyName("chunkCount")]
    public required int ChunkCount { get; init; }

    [JsonPropertyName("chunkSize")]
    public required long ChunkSize { get; init; }

    [JsonPropertyName("sessionToken")]
    public required string SessionToken { get; init; }

    /// <summary>
    /// Nullable, so Options leaves it out of the output when unset, and it reads back as null when
    /// absent.
    /// </summary>
    [JsonPropertyName("needIcon")]
    public bool? NeedIcon { get; init; }
}

/// <summary>
/// PasteData 跨设备 JSON 编码/解码，与 macOS AppPasteService 的 buildUploadJSON / decodePasteData 字节兼容。
/// </summary>
public static class PasteWireCodec
{
    /// <summary>
    /// 把本地 PasteData 编码成跨设备 JSON。
    /// 未出现的 key 表示该类型没有该字段（而不是 null）。
    /// </summary>
    public static byte[] Encode(PasteData data)
    {
        // A record with no local id is sent with id -1, the same value DecodeWithRemoteId reports
        // when no id arrives. Items are nested under pasteCollection.pasteItems.
        var obj = new JsonObject
        {
            ["id"] = data.Id ?? -1,
            ["appInstanceId"] = data.AppInstanceId,
            ["favorite"] = data.Favorite,
            ["pasteCollection"] = new JsonObject
            {
                ["pasteItems"] = new JsonArray([.. data.Collection.Select(WireObject)])
            },
            ["pasteType"] = (int)data.Type,
            ["size"] = data.Size,
            ["hash"] = data.Hash
        };
        // Added only when present, so the receiver sees a missing key rather than null and decodes
        // it as null.
        if (data.AppearItem is { } appearItem)
            obj["pasteAppearItem"] = WireObject(appearItem);
        if (data.Source is { } source)
            obj["source"] = source;

        return System.Text.Encoding.UTF8.GetBytes(obj.ToJsonString());
    }

    /// <summary>
    /// <paramref name="fromAppInstanceId"/> 一律覆盖到 data.AppInstanceId 上（服务端权威），
    /// 同时返回 sender 自带的 id，用于诊断/去重复用场景。
    /// </summary>
    public static Decoded DecodeWithRemoteId(byte[] jsonData, string fromAppInstanceId)
    {
        // Malformed JSON makes JsonNode.Parse throw. Valid JSON that is not an object, such as an
        // array, throws here.
        var node = JsonNode.Parse(jsonData) as JsonObject
            ?? throw new JsonException("PasteData is not a JSON object");

        // A missing pasteType becomes 0 and goes through the same IsDefined check as any other
        // value.
        int typeRaw = PasteItem.GetInt(node["pasteType"]) ?? 0;
        if (!Enum.IsDefined(typeof(PasteType), typeRaw))
            throw new JsonException($"Unknown pasteType {typeRaw}");
        var type = (PasteType)typeRaw;

        PasteItem? appear = node["pasteAppearItem"] is JsonObject ao ? ItemFromWire(ao) : null;

        var collection = new List<PasteItem>();
        if (node["pasteCollection"] is JsonObject coll
            && coll["pasteItems"] is JsonArray arr)
        {
            // Non-object entries and items that ItemFromWire rejects are skipped, so the list can
            // be shorter than the sender's. A File or Image entry without fileInfoTreeMap throws
            // instead, which fails the whole decode.
            foreach (var entry in arr)
            {
                if (entry is not JsonObject o) continue;
                var it = ItemFromWire(o);
                if (it is not null) collection.Add(it);
            }
        }

        // AppInstanceId comes from the caller, not the payload, and Remote is forced to true.
        // Favorite must be a JSON boolean, because GetValue<bool> throws on other value kinds such
        // as 1.
        var data = new PasteData
        {
            AppInstanceId = fromAppInstanceId,
            Favorite = node["favorite"]?.GetValue<bool>() ?? false,
            AppearItem = appear,
            Collection = collection,
            Type = type,
            Source = PasteItem.GetString(node["source"]),
            Size = PasteItem.GetLong(node["size"]) ?? 0,
            Hash = PasteItem.GetString(node["hash"]) ?? "",
            Remote = true
        };
        // This is the sender's local id, or -1 when the payload has none.
        long remoteId = PasteItem.GetLong(node["id"]) ?? -1;
        return new Decoded(data, remoteId);
    }

    public static PasteData Decode(byte[] jsonData, string fromAppInstanceId) =>
        DecodeWithRemoteId(jsonData, fromAppInstanceId).Data;

    /// <summary>带回 sender 本地 id 的解码结果；remoteId == -1 表示 sender 没给 id。</summary>
    public sealed record Decoded(PasteData Data, long RemoteId);

    // MARK: - 单项编解码（复刻 AppPasteService.toPasteDataObject / pasteItem(from:)）

    public static JsonObject WireObject(PasteItem item)
    {
        // Every item carries type, identifiers, hash and size. The switch then adds the payload
        // keys for that type, and ItemFromWire reads back the same key names.
        var obj = new JsonObject
        {
            ["type"] = item.Type.SerialName(),
            ["identifiers"] = new JsonArray([.. item.Identifiers.Select(i => (JsonNode?)i)]),
            ["hash"] = item.Hash,
            ["size"] = item.Size
        };
        switch (item.Type)
        {
            case PasteType.Text:
                obj["text"] = item.Text!;
                break;
            case PasteType.Url:
                obj["url"] = item.Url!;
                // The title goes under extraInfo.title only when present, and ItemFromWire reads
                // that nested path.
                if (item.UrlTitle is { } ut)
                    obj["extraInfo"] = new JsonObject { ["title"] = ut };
                break;
            case PasteType.Html:
                obj["html"] = item.Html!;
                break;
            case PasteType.Rtf:
                obj["rtf"] = item.Rtf!;
                break;
            case PasteType.Color:
                obj["color"] = item.Color!;
                break;
            // File and Image share one shape: a count, the relative paths, and a map from each key
            // to its FileInfoTree JSON.
            case PasteType.File:
            case PasteType.Image:
                obj["count"] = item.Count;
                obj["relativePathList"] = new JsonArray([.. item.RelativePathList.Select(p => (JsonNode?)p)]);
                var map = new JsonObject();
                foreach (var (k, v) in item.FileInfoTreeMap)
                    map[k] = v.ToJson();
                obj["fileInfoTreeMap"] = map;
                break;
        }
        return obj;
    }

    public static PasteItem? ItemFromWire(JsonObject obj)
    {
        // A missing or unknown type tag yields null, and DecodeWithRemoteId then drops the item.
        string? tag = PasteItem.GetString(obj["type"]);
        if (tag is null || PasteTypeExtensions.FromSerialName(tag) is not { } type)
            return null;

        // Entries for which GetString gives null are dropped, and a missing array gives an empty
        // list.
        var identifiers = (obj["identifiers"] as JsonArray)?
            .Select(n => PasteItem.GetString(n))
            .OfType<string>()
            .ToList() ?? [];
        // A missing hash becomes "" and a missing size becomes 0.
        string hash = PasteItem.GetString(obj["hash"]) ?? "";
        long size = PasteItem.GetLong(obj["size"]) ?? 0;

        switch (type)
        {
            case PasteType.Text:
            {
                string? txt = PasteItem.GetString(obj["text"]);
                // For the four string payload types, a missing payload key rejects the whole item.
                if (txt is null) return null;
                return new PasteItem { Type = type, Identifiers = identifiers, Hash = hash, Size = size, Text = txt };
            }
            case PasteType.Url:
            {
                string? u = PasteItem.GetString(obj["url"]);
                if (u is null) return null;
                string? title = PasteItem.GetString((obj["extraInfo"] as JsonObject)?["title"]);
                return new PasteItem
                {
                    Type = type, Identifiers = identifiers, Hash = hash, Size = size,
                    Url = u, UrlTitle = title
                };
            }
            case PasteType.Html:
            {
                string? h = PasteItem.GetString(obj["html"]);
                if (h is null) return null;
                return new PasteItem { Type = type, Identifiers = identifiers, Hash = hash, Size = size, Html = h };
            }
            case PasteType.Rtf:
            {
                string? r = PasteItem.GetString(obj["rtf"]);
                if (r is null) return null;
                return new PasteItem { Type = type, Identifiers = identifiers, Hash = hash, Size = size, Rtf = r };
            }
            case PasteType.Color:
            {
                int? c = PasteItem.GetInt(obj["color"]);
                if (c is null) return null;
                var item = PasteItem.MakeColor(c.Value, identifiers);
                // The wire size is not applied here. The wire hash replaces the one MakeColor
                // produced only when it is non-empty, so "" keeps MakeColor's value.
                return hash.Length > 0 ? item with { Hash = hash } : item;
            }
            case PasteType.File or PasteType.Image:
            {
                // Unlike the other missing keys, this one throws instead of rejecting the item.
                var map = obj["fileInfoTreeMap"] as JsonObject
                    ?? throw new JsonException("fileInfoTreeMap missing");
                var rels = (obj["relativePathList"] as JsonArray)?
                    .Select(n => PasteItem.GetString(n))
                    .OfType<string>()
                    .ToList() ?? [];
                var treeMap = new Dictionary<string, FileInfoTree>();
                foreach (var (key, value) in map)
                {
                    // Map values that are not objects are skipped.
                    if (value is JsonObject o) treeMap[key] = FileInfoTree.FromJson(o);
                }
                // The wire count key is not read back. Hash, size and relative paths go to
                // MakeFiles as received.
                return PasteItem.MakeFiles(type, hash, size, treeMap, rels, identifiers);
            }
            default:
                // A serial name whose type has no case above also rejects the item.
                return null;
        }
    }
}
