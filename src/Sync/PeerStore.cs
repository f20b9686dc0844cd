/*
 * Stores pairing state in two SQLite tables keyed by appInstanceId: peer_key holds each peer's
 * signing and encryption public keys, and sync_device holds its endpoint details and send/receive
 * flags. Each public method opens its own connection from AppDatabase, runs its statements and
 * disposes it, so no connection is held between calls. Writes are upserts on appInstanceId, so
 * pairing or refreshing again replaces the row instead of adding one. A device counts as paired
 * only while it has a peer_key row. Each public write method raises Changed after its statements.
 */
using AnyPaste.Core.Database;
using Microsoft.Data.Sqlite;

namespace AnyPaste.Core.Sync;

/// <summary>
/// A paired device (sync_device row).
/// </summary>
public sealed record SyncDeviceRecord
{
    /// <summary>
    /// Join key to peer_key and the conflict target of both upserts, so it must match the id used
    /// in SaveTrust.
    /// </summary>
    public required string AppInstanceId { get; init; }
    public string AppVersion { get; init; } = "";
    public string UserName { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string PlatformName { get; init; } = "";
    public string PlatformVersion { get; init; } = "";
    /// <summary>
    /// Serialized host list; the "[]" default parses to an empty list in HostInfoList.
    /// </summary>
    public string HostInfoJson { get; init; } = "[]";
    public int Port { get; init; }
    /// <summary>
    /// Both flags default to true, matching the 1, 1 that UpsertDevice inserts for a new row.
    /// </summary>
    public bool AllowSend { get; init; } = true;
    public bool AllowReceive { get; init; } = true;

    /// <summary>
    /// Parsed again on every read, so changes to the returned list are never stored; a null parse
    /// result becomes an empty list.
    /// </summary>
    public List<WireHostInfo> HostInfoList =>
        Wire.Parse<List<WireHostInfo>>(HostInfoJson) ?? [];

    /// <summary>Build a device row from a peer's handshake.</summary>
    public static SyncDeviceRecord From(WireSyncInfo syncInfo) => new()
    {
        AppInstanceId = syncInfo.AppInfo.AppInstanceId,
        AppVersion = syncInfo.AppInfo.AppVersion,
        UserName = syncInfo.AppInfo.UserName,
        DeviceId = syncInfo.EndpointInfo.DeviceId,
        DeviceName = syncInfo.EndpointInfo.DeviceName,
        PlatformName = syncInfo.EndpointInfo.Platform.Name,
        PlatformVersion = syncInfo.EndpointInfo.Platform.Version,
        HostInfoJson = Wire.Json(syncInfo.EndpointInfo.HostInfoList),
        Port = syncInfo.EndpointInfo.Port,
    };
}

/// <summary>
/// Trusted peer keys (peer_key) and paired devices (sync_device).
/// </summary>
public sealed class PeerStore(AppDatabase database)
{
    /// <summary>
    /// Raised synchronously with no payload, so listeners must query again to see what changed.
    /// </summary>
    public event Action? Changed;

    /// <summary>The trusted key for a device, or null if untrusted.</summary>
    public PeerKeyRecord? TrustedKey(string appInstanceId)
    {
        // appInstanceId is an ON CONFLICT target in SaveTrust, so it has a unique constraint and
        // at most one row can match.
        using var db = database.Open();
        using var query = db.CreateCommand();
        query.CommandText =
            "SELECT signPublicKey, cryptPublicKey FROM peer_key WHERE appInstanceId = $id";
        query.Parameters.AddWithValue("$id", appInstanceId);
        using var reader = query.ExecuteReader();
        if (!reader.Read()) return null;
        // The columns are cast straight to byte[], so they must hold BLOBs; a NULL or text value
        // would throw InvalidCastException.
        return new PeerKeyRecord(
            appInstanceId, (byte[])reader[0], (byte[])reader[1]);
    }

    /// <summary>
    /// Runs the full key lookup and keeps only whether a row exists.
    /// </summary>
    public bool IsTrusted(string appInstanceId) =>
        TrustedKey(appInstanceId) is not null;

    /// <summary>Persist a confirmed pairing (and optionally the device row).</summary>
    public void SaveTrust(PeerKeyRecord record, WireSyncInfo? syncInfo)
    {
        using var db = database.Open();
        // On a repeat pairing the conflict branch overwrites both keys and resets createTime, so
        // createTime reflects the latest save, not the first.
        AppDatabase.Execute(db,
            """
            INSERT INTO peer_key (appInstanceId, signPublicKey, cryptPublicKey, createTime)
            VALUES ($id, $sign, $crypt, $now)
            ON CONFLICT(appInstanceId) DO UPDATE SET
                signPublicKey = $sign, cryptPublicKey = $crypt, createTime = $now
            """,
            ("$id", record.AppInstanceId), ("$sign", record.SignPublicKey),
            ("$crypt", record.CryptPublicKey), ("$now", PasteData.NowMillis()));
        // With a null syncInfo only peer_key changes; the device then stays out of PairedDevices
        // until a sync_device row is written.
        if (syncInfo is not null) UpsertDevice(db, SyncDeviceRecord.From(syncInfo));
        Changed?.Invoke();
    }

    /// <summary>Refresh a paired device's endpoint info.</summary>
    public void UpdateDevice(WireSyncInfo syncInfo)
    {
        using var db = database.Open();
        // Does not check peer_key, so for an unpaired id this inserts a sync_device row that
        // PairedDevices skips until a key is saved.
        UpsertDevice(db, SyncDeviceRecord.From(syncInfo));
        Changed?.Invoke();
    }

    private static void UpsertDevice(SqliteConnection db, SyncDeviceRecord record)
    {
        // A new row starts with allowSend 1, allowReceive 1 and connectState 0; the update branch
        // leaves those three columns untouched, so values set by SetPermissions survive endpoint
        // refreshes.
        AppDatabase.Execute(db,
            """
            INSERT INTO sync_device
                (appInstanceId, appVersion, userName, deviceId, deviceName,
                 platformName, platformVersion, hostInfoJSON, port,
                 allowSend, allowReceive, connectState, modifyTime)
            VALUES ($id, $version, $user, $deviceId, $deviceName,
                    $platform, $platformVersion, $hosts, $port, 1, 1, 0, $now)
            ON CONFLICT(appInstanceId) DO UPDATE SET
                appVersion = $version, userName = $user, deviceId = $deviceId,
                deviceName = $deviceName, platformName = $platform,
                platformVersion = $platformVersion, hostInfoJSON = $hosts,
                port = $port, modifyTime = $now
            """,
            ("$id", record.AppInstanceId), ("$version", record.AppVersion),
            ("$user", record.UserName), ("$deviceId", record.DeviceId),
            ("$deviceName", record.DeviceName), ("$platform", record.PlatformName),
            ("$platformVersion", record.PlatformVersion), ("$hosts", record.HostInfoJson),
            ("$port", record.Port), ("$now", PasteData.NowMillis()));
    }

    /// <summary>Paired devices = those that have a trusted key.</summary>
    public List<SyncDeviceRecord> PairedDevices()
    {
        using var db = database.Open();
        using var query = db.CreateCommand();
        // The IN subquery drops sync_device rows with no peer_key row; equal device names come
        // back in an unspecified order.
        query.CommandText =
            """
            SELECT d.* FROM sync_device d
            WHERE d.appInstanceId IN (SELECT appInstanceId FROM peer_key)
            ORDER BY d.deviceName
            """;
        var result = new List<SyncDeviceRecord>();
        using var reader = query.ExecuteReader();
        while (reader.Read())
        {
            // Columns are looked up by name because the query selects d.*; SQLite integers are
            // read as Int64, so port is narrowed to int and any nonzero flag reads as true.
            result.Add(new SyncDeviceRecord
            {
                AppInstanceId = reader.GetString(reader.GetOrdinal("appInstanceId")),
                AppVersion = reader.GetString(reader.GetOrdinal("appVersion")),
                UserName = reader.GetString(reader.GetOrdinal("userName")),
                DeviceId = reader.GetString(reader.GetOrdinal("deviceId")),
                DeviceName = reader.GetString(reader.GetOrdinal("deviceName")),
                PlatformName = reader.GetString(reader.GetOrdinal("platformName")),
                PlatformVersion = reader.GetString(reader.GetOrdinal("platformVersion")),
                HostInfoJson = reader.GetString(reader.GetOrdinal("hostInfoJSON")),
                Port = (int)reader.GetInt64(reader.GetOrdinal("port")),
                AllowSend = reader.GetInt64(reader.GetOrdinal("allowSend")) != 0,
                AllowReceive = reader.GetInt64(reader.GetOrdinal("allowReceive")) != 0,
            });
        }
        return result;
    }

    public void SetPermissions(string appInstanceId, bool allowSend, bool allowReceive)
    {
        using var db = database.Open();
        // Changes only an existing sync_device row; for an unknown id nothing is updated, yet
        // Changed still fires.
        AppDatabase.Execute(db,
            "UPDATE sync_device SET allowSend = $send, allowReceive = $receive WHERE appInstanceId = $id",
            ("$send", allowSend ? 1 : 0), ("$receive", allowReceive ? 1 : 0),
            ("$id", appInstanceId));
        Changed?.Invoke();
    }

    public void RemoveTrust(string appInstanceId)
    {
        using var db = database.Open();
        // Either delete alone would drop the device from PairedDevices; both run so no orphan row
        // is left behind.
        AppDatabase.Execute(db, "DELETE FROM peer_key WHERE appInstanceId = $id",
            ("$id", appInstanceId));
        AppDatabase.Execute(db, "DELETE FROM sync_device WHERE appInstanceId = $id",
            ("$id", appInstanceId));
        Changed?.Invoke();
    }
}
