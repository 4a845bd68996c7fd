/*
 * Stores and reads per-comic library rows in the SQLite Library table, keyed by FilePath, for a
 * shared AppDatabase. Each public method takes the instance lock, opens a fresh connection, runs
 * one statement or one transaction, and disposes everything before returning. TouchOpened creates
 * or refreshes a row when a comic opens, UpdateProgress records the page, and the cover and
 * settings updates change only rows that already exist. Readers rebuild LibraryEntry objects,
 * turning the JSON columns back into settings and metadata and deriving Title from the path.
 * Remove also clears ThumbnailCache rows for the same path.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SolnoLix.Models;

namespace SolnoLix.Data;

public sealed class LibraryRepository
{
    private readonly AppDatabase _db;
    /// <summary>
    /// Serializes every call made through this instance, so two threads sharing one repository
    /// never run statements at the same time; a second LibraryRepository over the same AppDatabase
    /// has its own lock.
    /// </summary>
    private readonly object _lock = new();

    public LibraryRepository(AppDatabase db) { _db = db; }

    /// <summary>
    /// Returns at most the 200 most recently opened entries, newest first. LastOpenedUtc is
    /// compared as text, which follows time order because the writers store it in round-trip "O"
    /// form.
    /// </summary>
    public List<LibraryEntry> GetAll()
    {
        var result = new List<LibraryEntry>();
        lock (_lock)
        {
            using var conn = _db.CreateConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT FilePath, CurrentPage, TotalPages, CoverBlob, ImageSettingsJson, LastOpenedUtc, MetadataJson
FROM Library
ORDER BY LastOpenedUtc DESC
LIMIT 200;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var path = r.GetString(0);
                // CoverBlob may be NULL until a cover is saved; the non-null value is read back as
                // the byte array that the update methods wrote.
                var cover = r.IsDBNull(3) ? null : (byte[])r.GetValue(3);
                var isText = r.IsDBNull(4) ? null : r.GetString(4);
                var lastUtc = r.GetString(5);
                var meta = r.IsDBNull(6) ? null : r.GetString(6);
                ComicImageSettings? settings = null;
                if (!string.IsNullOrWhiteSpace(isText))
                {
                    // Malformed JSON is swallowed, so a corrupt settings or metadata column yields
                    // null instead of failing the whole listing.
                    try { settings = JsonSerializer.Deserialize<ComicImageSettings>(isText); }
                    catch { }
                }
                ComicMetadata? metadata = null;
                if (!string.IsNullOrWhiteSpace(meta))
                {
                    try { metadata = JsonSerializer.Deserialize<ComicMetadata>(meta); }
                    catch { }
                }
                // A timestamp that won't parse falls back to the current time, which sorts that
                // entry as just opened in the returned list.
                if (!DateTime.TryParse(lastUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var utc))
                    utc = DateTime.UtcNow;
                result.Add(new LibraryEntry
                {
                    FilePath = path,
                    Title = Directory.Exists(path)
                        ? Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                        : Path.GetFileNameWithoutExtension(path),
                    CurrentPage = r.GetInt32(1),
                    TotalPages = r.GetInt32(2),
                    CoverBytes = cover,
                    ImageSettings = settings,
                    Metadata = metadata,
                    LastOpenedUtc = utc,
                });
            }
        }
        return result;
    }

    /// <summary>
    /// Looks up a single row by exact FilePath and returns null when there is none, decoding it the
    /// same way as GetAll.
    /// </summary>
    public LibraryEntry? GetByPath(string filePath)
    {
        lock (_lock)
        {
            using var conn = _db.CreateConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT FilePath, CurrentPage, TotalPages, CoverBlob, ImageSettingsJson, LastOpenedUtc, MetadataJson
FROM Library WHERE FilePath = $fp;";
            cmd.Parameters.AddWithValue("$fp", filePath);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            var cover = r.IsDBNull(3) ? null : (byte[])r.GetValue(3);
            var isText = r.IsDBNull(4) ? null : r.GetString(4);
            var meta = r.IsDBNull(6) ? null : r.GetString(6);
            ComicImageSettings? settings = null;
            if (!string.IsNullOrWhiteSpace(isText))
            {
                try { settings = JsonSerializer.Deserialize<ComicImageSettings>(isText); }
                catch { }
            }
            ComicMetadata? metadata = null;
            if (!string.IsNullOrWhiteSpace(meta))
            {
                try { metadata = JsonSerializer.Deserialize<ComicMetadata>(meta); }
                catch { }
            }
            // The return value is ignored here; if parsing fails, utc keeps the default DateTime
            // value rather than the current time.
            DateTime.TryParse(r.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var utc);
            return new LibraryEntry
            {
                FilePath = filePath,
                Title = Directory.Exists(filePath)
                    ? Path.GetFileName(filePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                    : Path.GetFileNameWithoutExtension(filePath),
                CurrentPage = r.GetInt32(1),
                TotalPages = r.GetInt32(2),
                CoverBytes = cover,
                ImageSettings = settings,
                Metadata = metadata,
                LastOpenedUtc = utc,
            };
        }
    }

    /// <summary>
    /// Upserts the row for an opened comic. A new row starts at page 0 with the given defaults. An
    /// existing row keeps its CurrentPage and cover, gets the new TotalPages and timestamp, keeps
    /// its saved image settings if any, and replaces metadata only when a non-null value is passed.
    /// </summary>
    public void TouchOpened(string filePath, int totalPages, ComicImageSettings defaultImageSettings, ComicMetadata? metadata = null)
    {
        lock (_lock)
        {
            using var conn = _db.CreateConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO Library (FilePath, CurrentPage, TotalPages, ImageSettingsJson, MetadataJson, LastOpenedUtc)
VALUES ($fp, 0, $total, $json, $meta, $now)
ON CONFLICT(FilePath) DO UPDATE SET
    TotalPages = excluded.TotalPages,
    LastOpenedUtc = excluded.LastOpenedUtc,
    ImageSettingsJson = COALESCE(Library.ImageSettingsJson, excluded.ImageSettingsJson),
    MetadataJson = COALESCE(excluded.MetadataJson, Library.MetadataJson);";
            cmd.Parameters.AddWithValue("$fp", filePath);
            cmd.Parameters.AddWithValue("$total", totalPages);
            cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(defaultImageSettings));
            cmd.Parameters.AddWithValue("$meta", metadata != null ? JsonSerializer.Serialize(metadata) : (object)DBNull.Value);
            // Written in round-trip "O" form with invariant culture so the readers' RoundtripKind
            // parsing and the text ordering in GetAll both work.
            cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Upserts page progress and refreshes the open time. If no row exists, one is created with
    /// NULL cover, settings and metadata, which TouchOpened can fill in later.
    /// </summary>
    public void UpdateProgress(string filePath, int currentPage, int totalPages)
    {
        lock (_lock)
        {
            using var conn = _db.CreateConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO Library (FilePath, CurrentPage, TotalPages, LastOpenedUtc)
VALUES ($fp, $page, $total, $now)
ON CONFLICT(FilePath) DO UPDATE SET
    CurrentPage = excluded.CurrentPage,
    TotalPages = excluded.TotalPages,
    LastOpenedUtc = excluded.LastOpenedUtc;";
            cmd.Parameters.AddWithValue("$fp", filePath);
            cmd.Parameters.AddWithValue("$page", currentPage);
            cmd.Parameters.AddWithValue("$total", totalPages);
            cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Sets the cover only when the row exists and has none yet, so an already stored cover is
    /// never replaced; a missing row makes this a no-op.
    /// </summary>
    public void UpdateCoverIfMissing(string filePath, byte[] coverJpegBytes)
    {
        lock (_lock)
        {
            using var conn = _db.CreateConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE Library
SET CoverBlob = $blob
WHERE FilePath = $fp AND CoverBlob IS NULL;";
            cmd.Parameters.AddWithValue("$fp", filePath);
            cmd.Parameters.Add("$blob", SqliteType.Blob).Value = coverJpegBytes;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Overwrites the cover unconditionally, but only for an existing row.
    /// </summary>
    public void UpdateCover(string filePath, byte[] coverJpegBytes)
    {
        lock (_lock)
        {
            using var conn = _db.CreateConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE Library
SET CoverBlob = $blob
WHERE FilePath = $fp;";
            cmd.Parameters.AddWithValue("$fp", filePath);
            cmd.Parameters.Add("$blob", SqliteType.Blob).Value = coverJpegBytes;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Updates only an existing row. A null settings value stores NULL, after which the next
    /// TouchOpened fills in its defaults through COALESCE.
    /// </summary>
    public void SaveImageSettings(string filePath, ComicImageSettings settings)
    {
        lock (_lock)
        {
            using var conn = _db.CreateConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE Library
SET ImageSettingsJson = $json
WHERE FilePath = $fp;";
            cmd.Parameters.AddWithValue("$fp", filePath);
            cmd.Parameters.AddWithValue("$json", settings != null ? JsonSerializer.Serialize(settings) : (object)DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Deletes the library row and its thumbnail cache rows in one transaction, so both are removed
    /// together; if either delete throws, the transaction is disposed uncommitted and neither
    /// change is kept.
    /// </summary>
    public void Remove(string filePath)
    {
        lock (_lock)
        {
            using var conn = _db.CreateConnection();
            using var tx = conn.BeginTransaction();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM Library WHERE FilePath = $fp;";
                cmd.Parameters.AddWithValue("$fp", filePath);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM ThumbnailCache WHERE FilePath = $fp;";
                cmd.Parameters.AddWithValue("$fp", filePath);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }
}
