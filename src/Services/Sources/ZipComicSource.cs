using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolnoLix.Models;
using SkiaSharp;

namespace SolnoLix.Services.Sources;

/// <summary>
/// Comic source backed by a ZIP/CBZ archive.
/// Extraction is done per page on demand against a seekable <see cref="FileStream"/>.
/// </summary>
public sealed class ZipComicSource : IComicSource
{
    private readonly FileStream _stream;
    private readonly ZipArchive _archive;
    private readonly SemaphoreSlim _ioLock = new(1, 1);
    private bool _disposed;

    /// <summary>
    /// Opens a ZIP/CBZ archive, discovers image pages, and parses ComicInfo.xml if present.
    /// </summary>
    public ZipComicSource(string filePath)
    {
        FilePath = filePath;
        _stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Because leaveOpen is false, disposing _archive also closes _stream. A file that is no zip
        // throws here, and the stream is closed before the error goes on.
        try { _archive = new ZipArchive(_stream, ZipArchiveMode.Read, leaveOpen: false); }
        catch { _stream.Dispose(); throw; }

        // Name is empty for directory entries. The first ComicInfo.xml in entry order is used,
        // whatever its folder, and a parse failure leaves Metadata null.
        var xmlEntry = _archive.Entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.Name) && string.Equals(e.Name, "ComicInfo.xml", StringComparison.OrdinalIgnoreCase));
        if (xmlEntry != null)
        {
            try
            {
                using var entryStream = xmlEntry.Open();
                Metadata = ComicInfoParser.Parse(entryStream);
            }
            catch { }
        }

        var imageEntries = _archive.Entries
            .Where(e => !string.IsNullOrEmpty(e.Name) && ComicSourceHelpers.IsImageFile(e.FullName) && !ComicSourceHelpers.IsMacOsMetadataPath(e.FullName))
            .Select(e => (e, rel: ComicSourceHelpers.NormalizeRelativePath(e.FullName)))
            .OrderBy(x => x.rel, NaturalSortComparer.Instance)
            .ToList();

        var pages = new List<ComicPage>(imageEntries.Count);
        for (int i = 0; i < imageEntries.Count; i++)
        {
            var (entry, rel) = imageEntries[i];
            pages.Add(new ComicPage(
                i,
                ComicSourceHelpers.GetFileName(rel),
                rel,
                ComicSourceHelpers.GetFolder(rel),
                entry.FullName));
        }

        Pages = pages;
        Chapters = ComicSourceHelpers.BuildChapters(pages);
    }

    public string FilePath { get; }
    public IReadOnlyList<ComicPage> Pages { get; }
    public IReadOnlyList<ChapterInfo> Chapters { get; }
    public ComicMetadata? Metadata { get; }
    public bool IsSolidStream => false;

    public async Task<byte[]?> GetPageBytesAsync(int index, CancellationToken ct = default)
    {
        if (_disposed || index < 0 || index >= Pages.Count)
            return null;

        var entryKey = Pages[index].EntryKey;
        // ZipArchive reads all entries through one FileStream, so reads are serialized. The lock
        // also keeps Dispose from closing the archive mid-read. A call that meets the lock already
        // disposed returns null.
        try { await _ioLock.WaitAsync(ct).ConfigureAwait(false); }
        catch (ObjectDisposedException) { return null; }
        try
        {
            // This is checked again because Dispose may have run while this call waited.
            if (_disposed)
                return null;

            var entry = _archive.GetEntry(entryKey);
            if (entry == null)
                return null;

            await using var entryStream = entry.Open();
            // Capacity follows the uncompressed length. Zero-length or oversized entries start at
            // 64 KiB and grow.
            using var ms = new MemoryStream(entry.Length > 0 && entry.Length < int.MaxValue ? (int)entry.Length : 65536);
            await entryStream.CopyToAsync(ms, ct).ConfigureAwait(false);
            return ms.ToArray();
        }
        finally
        {
            // Dispose hands the lock to one waiting read just before disposing it.
            try { _ioLock.Release(); }
            catch (ObjectDisposedException) { }
        }
    }

    public async Task<SKBitmap?> DecodePageAsync(int index, CancellationToken ct = default)
    {
        var data = await GetPageBytesAsync(index, ct).ConfigureAwait(false);
        if (data == null || ct.IsCancellationRequested)
            return null;

        return ComicSourceHelpers.DecodeBitmap(data);
    }

    public async Task<ImageMetadataInfo?> GetPageInfoAsync(int index, CancellationToken ct = default)
    {
        var data = await GetPageBytesAsync(index, ct).ConfigureAwait(false);
        return data != null ? ComicSourceHelpers.IdentifyImage(data) : null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // This waits for an in-flight read to finish before disposing.
        _ioLock.Wait();
        try
        {
            _archive.Dispose();
        }
        finally
        {
            _ioLock.Release();
            _ioLock.Dispose();
        }
    }
}
