/*
 * Opens a SQLite database, either from a file path or as a uniquely named in-memory database with
 * shared cache, and brings its schema up to date in the constructor before anyone can use it.
 * Callers get their own connections from Open, each with foreign keys enabled, and must dispose
 * them. The instance keeps a connection only in the in-memory case, and Dispose releases it.
 * Execute and ExecuteScalar bind named parameters for the migration and for the rest of the
 * assembly.
 */
namespace AnyPaste.Core.Database;

using Microsoft.Data.Sqlite;

// SQLite 持久化层。与 macOS 侧 AppDatabase(dbQueue, DatabaseMigrator) 对齐：
// 显式迁移建表（不依赖 SchemaBuilder）、连接串开启共享缓存、内存实现走同一路径。
public sealed class AppDatabase : IDisposable
{
    private readonly string _connectionString;
    /// <summary>
    /// Set only by InMemory. It stays null for file databases, so Dispose does nothing for them.
    /// </summary>
    private SqliteConnection? _pinned;

    public AppDatabase(string path)
    {
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Cache = SqliteCacheMode.Shared
        }.ToString();
        // Runs before the constructor returns, so every instance starts at the latest schema
        // version.
        Migrate();
    }

    /// <summary>
    /// Each call makes a new instance and reruns Migrate, which does nothing once user_version is
    /// 2.
    /// </summary>
    public static AppDatabase Shared() => new(AppPaths.DatabasePath);

    public static AppDatabase InMemory()
    {
        // The N format writes 32 hex digits with no dashes. Each instance gets its own database
        // name, so two InMemory instances never share tables even with shared cache.
        string uri = $"anypaste-mem-{Guid.NewGuid():N}";
        var db = new AppDatabase($"file:{uri}?mode=memory&cache=shared");
        db._pinned = db.Open(); // 钉住，避免 pooling 回收后丢内存库
        return db;
    }

    public SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // SQLite enforcement of foreign keys is off by default and is set per connection. Without
        // this, the ON DELETE CASCADE rules on paste_tag would not fire.
        cmd.CommandText = "PRAGMA foreign_keys = ON;";
        cmd.ExecuteNonQuery();
        return conn;
    }

    private void Migrate()
    {
        using var conn = Open();
        // The version is read once and both checks compare against it. A fresh database (0) runs
        // v1 and then v2, a v1 database runs only v2, and a v2 database runs neither.
        long version = (long)(ExecuteScalar(conn, "PRAGMA user_version;") ?? 0L);
        if (version < 1)
        {
            // v1：初始 schema，与 Swift DatabaseMigrator 的 "v1" 对齐（数值映射旧 GRDB 整型枚举）
            Execute(conn, """
                CREATE TABLE paste_data (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    appInstanceId TEXT NOT NULL,
                    favorite INTEGER NOT NULL DEFAULT 0,
                    pasteAppearItem TEXT,
                    pasteCollection TEXT NOT NULL DEFAULT '[]',
                    pasteType INTEGER NOT NULL,
                    source TEXT,
                    size INTEGER NOT NULL,
                    hash TEXT NOT NULL,
                    createTime INTEGER NOT NULL,
                    pasteSearchContent TEXT,
                    pasteState INTEGER NOT NULL DEFAULT 1,
                    remote INTEGER NOT NULL DEFAULT 0
                );
                CREATE INDEX idx_paste_data_createTime ON paste_data(createTime);
                CREATE INDEX idx_paste_data_hash_type ON paste_data(hash, pasteType);
                CREATE INDEX idx_paste_data_type ON paste_data(pasteType);

                CREATE TABLE tag (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    name TEXT NOT NULL UNIQUE,
                    createTime INTEGER NOT NULL
                );

                CREATE TABLE paste_tag (
                    pasteId INTEGER NOT NULL REFERENCES paste_data(id) ON DELETE CASCADE,
                    tagId INTEGER NOT NULL REFERENCES tag(id) ON DELETE CASCADE,
                    PRIMARY KEY (pasteId, tagId)
                );

                CREATE TABLE sync_device (
                    appInstanceId TEXT PRIMARY KEY,
                    appVersion TEXT NOT NULL DEFAULT '',
                    userName TEXT NOT NULL DEFAULT '',
                    deviceId TEXT NOT NULL DEFAULT '',
                    deviceName TEXT NOT NULL DEFAULT '',
                    platformName TEXT NOT NULL DEFAULT '',
                    platformVersion TEXT NOT NULL DEFAULT '',
                    hostInfoJSON TEXT NOT NULL DEFAULT '[]',
                    port INTEGER NOT NULL DEFAULT 0,
                    allowSend INTEGER NOT NULL DEFAULT 1,
                    allowReceive INTEGER NOT NULL DEFAULT 1,
                    connectState INTEGER NOT NULL DEFAULT 0,
                    modifyTime INTEGER NOT NULL DEFAULT 0
                );
                PRAGMA user_version = 1;
                """);
        }

        // Each step sets user_version as the last statement of its own batch, so a finished step
        // is skipped on the next start.
        if (version < 2)
        {
            Execute(conn, """
                CREATE TABLE peer_key (
                    appInstanceId TEXT PRIMARY KEY,
                    signPublicKey BLOB NOT NULL,
                    cryptPublicKey BLOB NOT NULL,
                    createTime INTEGER NOT NULL
                );
                PRAGMA user_version = 2;
                """);
        }
    }

    /// <summary>
    /// Arguments are name/value pairs that match placeholders in sql, for example ("$id", 5). A
    /// null value is bound as DBNull.Value so that it reaches SQLite as NULL.
    /// </summary>
    internal static void Execute(SqliteConnection db, string sql, params (string, object?)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    internal static object? ExecuteScalar(SqliteConnection db, string sql, params (string, object?)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// Connections handed out by Open are not tracked here and stay the caller's to close.
    /// </summary>
    public void Dispose()
    {
        _pinned?.Dispose();
        _pinned = null;
    }
}
