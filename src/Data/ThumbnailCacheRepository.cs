using Microsoft.Data.Sqlite;

namespace SolnoLix.Data;

/// <summary>
/// Page thumbnails per comic file, kept across sessions. Calls are serialized per instance by the
/// lock, and each one uses its own connection.
/// </summary>
public sealed class ThumbnailCacheRepository
{
    private readonly AppDatabase _db;
    private readonly object _lock = new();

    public ThumbnailCacheRepository(AppDatabase db) { _db = db; }

    public byte[]? GetThumbnail(string filePath, int pageIndex)
    {
        lock (_lock)
        {
            using var conn = _db.CreateConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT ThumbBlob FROM ThumbnailCache WHERE FilePath = $fp AND PageIndex = $idx;";
            cmd.Parameters.AddWithValue("$fp", filePath);
            cmd.Parameters.AddWithValue("$idx", pageIndex);
            return cmd.ExecuteScalar() as byte[];
        }
    }

    public void SaveThumbnail(string filePath, int pageIndex, byte[] data)
    {
        lock (_lock)
        {
            using var conn = _db.CreateConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT OR REPLACE INTO ThumbnailCache (FilePath, PageIndex, ThumbBlob) VALUES ($fp, $idx, $blob);";
            cmd.Parameters.AddWithValue("$fp", filePath);
            cmd.Parameters.AddWithValue("$idx", pageIndex);
            cmd.Parameters.Add("$blob", SqliteType.Blob).Value = data;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Drops the thumbnails of files that are no longer in the library.
    /// </summary>
    public void PurgeOrphansNotInLibrary()
    {
        lock (_lock)
        {
            using var conn = _db.CreateConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM ThumbnailCache WHERE FilePath NOT IN (SELECT FilePath FROM Library);";
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns the number of thumbnails removed.
    /// </summary>
    public int ClearAll()
    {
        lock (_lock)
        {
            using var conn = _db.CreateConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM ThumbnailCache;";
            return cmd.ExecuteNonQuery();
        }
    }
}
