/*
 * Opens or creates a SQLite database file at a caller-given path or under the user's
 * ApplicationData folder, and builds a shared-cache connection string that may create the file.
 * Construction also switches the file to WAL journaling and creates the Settings, Library,
 * SessionTabs and ThumbnailCache tables if they are missing, so an instance is ready as soon as it
 * exists. CreateConnection hands out connections that are already open. The static helpers, the
 * size query and compaction all work on the same three files: the main file and its -wal and -shm
 * companions.
 */
using System.Data.Common;
using SolnoLix.Models;
using Microsoft.Data.Sqlite;

namespace SolnoLix.Data;

public sealed class AppDatabase
{
    private readonly string _connectionString;
    public string DatabasePath { get; }

    public AppDatabase(string? customDbPath = null)
    {
        // A whitespace-only path counts as no path, so the default location is used.
        if (!string.IsNullOrWhiteSpace(customDbPath))
        {
            DatabasePath = customDbPath;
        }
        else
        {
            DatabasePath = GetDefaultDatabasePath();
            Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        }

        // A custom path that is a bare file name gives an empty directory, so the create step is
        // skipped.
        var dbDir = Path.GetDirectoryName(DatabasePath);
        if (!string.IsNullOrEmpty(dbDir))
            Directory.CreateDirectory(dbDir);

        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode       = SqliteOpenMode.ReadWriteCreate,
            Cache      = SqliteCacheMode.Shared
        };
        _connectionString = csb.ToString();

        // Runs last because it opens a connection with the connection string built just above.
        Initialize();
    }

    public static string GetDefaultDatabasePath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var appDir  = Path.Combine(appData, "SolnoLix");
        return Path.Combine(appDir, "solnolix.db");
    }

    public static void DeleteDatabaseFiles(string? dbPath = null)
    {
        var path = string.IsNullOrWhiteSpace(dbPath)
            ? GetDefaultDatabasePath()
            : dbPath;

        // Pooled connections would otherwise keep the files open while they are being deleted.
        SqliteConnection.ClearAllPools();

        foreach (var file in new[] { path, path + "-wal", path + "-shm" })
        {
            // Each file's failure is swallowed, so a locked or missing file does not stop deletion
            // of the others.
            try { if (File.Exists(file)) File.Delete(file); }
            catch { }
        }
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it.
    /// </summary>
    public SqliteConnection CreateConnection()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    public double GetDatabaseSizeMb()
    {
        long total = 0;
        foreach (var file in new[] { DatabasePath, DatabasePath + "-wal", DatabasePath + "-shm" })
        {
            // A file that cannot be read adds nothing to the total.
            try { if (File.Exists(file)) total += new FileInfo(file).Length; }
            catch { }
        }
        // For example, 3,145,728 bytes across the three files gives 3.0.
        return total / (1024.0 * 1024.0);
    }

    public void CompactDatabase()
    {
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        // The TRUNCATE checkpoint empties the WAL file first. In WAL mode VACUUM writes the
        // rebuilt database into the WAL, so a second checkpoint moves it into the main file, which
        // shrinks, and empties the WAL again.
        cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE); VACUUM; PRAGMA wal_checkpoint(TRUNCATE);";
        cmd.ExecuteNonQuery();
    }

    private void Initialize()
    {
        using var conn = CreateConnection();

        using (var cmd = conn.CreateCommand())
        {
            // IF NOT EXISTS makes the script safe to rerun on every start, and the WAL journal
            // mode is stored in the file itself.
            cmd.CommandText = @"
PRAGMA journal_mode=WAL;

CREATE TABLE IF NOT EXISTS Settings (
    Key   TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Library (
    FilePath          TEXT PRIMARY KEY,
    CurrentPage       INTEGER NOT NULL DEFAULT 0,
    TotalPages        INTEGER NOT NULL DEFAULT 0,
    CoverBlob         BLOB NULL,
    ImageSettingsJson TEXT NULL,
    MetadataJson      TEXT NULL,
    LastOpenedUtc     TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS SessionTabs (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    OrderIndex  INTEGER NOT NULL,
    FilePath    TEXT NOT NULL,
    CurrentPage INTEGER NOT NULL DEFAULT 0,
    IsActive    INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS ThumbnailCache (
    FilePath  TEXT NOT NULL,
    PageIndex INTEGER NOT NULL,
    ThumbBlob BLOB NOT NULL,
    PRIMARY KEY (FilePath, PageIndex)
);";
            cmd.ExecuteNonQuery();
        }

        // CREATE TABLE IF NOT EXISTS leaves an existing Library table unchanged, so a table
        // without MetadataJson has the column added here.
        EnsureColumnExists(conn, "Library", "MetadataJson", "TEXT NULL");
    }

    private static void EnsureColumnExists(SqliteConnection conn, string table, string column, string definition)
    {
        using var pragma = conn.CreateCommand();
        pragma.CommandText = $"PRAGMA table_info({table});";
        using var reader = pragma.ExecuteReader();

        while (reader.Read())
        {
            // Column 1 of table_info is the column name, and the case-insensitive match follows
            // SQLite's own identifier rules.
            var name = reader.GetString(1);
            if (string.Equals(name, column, StringComparison.OrdinalIgnoreCase))
                return;
        }

        using var alterCmd = conn.CreateCommand();
        // Table and column names are identifiers, which cannot be bound as parameters, so they are
        // inserted into the SQL text as given.
        alterCmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
        alterCmd.ExecuteNonQuery();
    }
}
