using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolnoLix.Models;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
using SkiaSharp;

namespace SolnoLix.Services.Sources;

/// <summary>
/// Comic source backed by a SharpCompress archive (supports RAR, 7z, tar, gz, bz2, xz and all other
/// formats SharpCompress can read generically).
/// <para>
/// Performance designed for large RAR archives:
/// <list type="bullet">
/// <item>The archive index is built once at open time.</item>
/// <item>Non-solid archives are read per page by random access to the entry.</item>
/// <item>Solid archives are read forward once by a single background reader that caches each page.</item>
/// <item>ComicInfo.xml is parsed from non-solid archives without extracting the entire archive.</item>
/// </list>
/// </para>
/// </summary>
public abstract class SharpCompressComicSource : IComicSource
{
    private readonly IArchive _archive;
    private readonly SemaphoreSlim _ioLock = new(1, 1);
    private readonly ConcurrentDictionary<int, byte[]> _solidCache = new();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<byte[]?>> _solidWaiters = new();
    private readonly CancellationTokenSource _bgCts = new();
    private readonly Task? _bgTask;
    private volatile bool _bgFinished;
    private readonly Dictionary<string, int> _relToIndex;
    private bool _disposed;

    protected SharpCompressComicSource(string filePath, IArchive archive)
    {
        FilePath = filePath;
        _archive = archive;
        IsSolidStream = archive.IsSolid;

        // Non-solid archives: use direct random access seek in GetPageBytesAsync.
        if (!IsSolidStream)
        {
            // Try to extract ComicInfo.xml metadata (cheap for non-solid archives).
            var xmlEntry = archive.Entries.FirstOrDefault(e => !e.IsDirectory && !string.IsNullOrEmpty(e.Key) && Path.GetFileName(e.Key!).Equals("ComicInfo.xml", StringComparison.OrdinalIgnoreCase));
            // ComicInfo.xml is read only for non-solid archives, since in a solid archive reaching
            // it would mean decompressing every entry before it. A parse failure leaves Metadata
            // null.
            if (xmlEntry != null)
            {
                try
                {
                    using var entryStream = xmlEntry.OpenEntryStream();
                    Metadata = ComicInfoParser.Parse(entryStream);
                }
                catch { }
            }
        }

        // Identify all image entries, sort them naturally.
        var imageEntries = archive.Entries
            .Where(e => !e.IsDirectory && !string.IsNullOrEmpty(e.Key) && ComicSourceHelpers.IsImageFile(e.Key!) && !ComicSourceHelpers.IsMacOsMetadataPath(e.Key!))
            .Select(e => (e, rel: ComicSourceHelpers.NormalizeRelativePath(e.Key!)))
            .OrderBy(x => x.rel, NaturalSortComparer.Instance)
            .ToList();

        var pages = new List<ComicPage>(imageEntries.Count);
        // Keys are normalized paths compared ignoring case. This map routes each entry the
        // background reader streams to its page index, and if two entries normalize to the same
        // key, the later index wins.
        _relToIndex = new Dictionary<string, int>(imageEntries.Count, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < imageEntries.Count; i++)
        {
            var (entry, rel) = imageEntries[i];
            pages.Add(new ComicPage(
                i,
                ComicSourceHelpers.GetFileName(rel),
                rel,
                ComicSourceHelpers.GetFolder(rel),
                entry.Key!));
            _relToIndex[rel] = i;
        }

        Pages = pages;
        Chapters = ComicSourceHelpers.BuildChapters(pages);

        // Start a single background task reading solid stream entries forward if needed.
        if (IsSolidStream && pages.Count > 0)
        {
            // The reader is started only for solid archives that have pages, so _bgTask stays null
            // otherwise.
            _bgTask = Task.Run(() => RunSolidBackgroundReader(_bgCts.Token));
        }
    }

    protected abstract IReader OpenSequentialReader(Stream stream);

    public string FilePath { get; }
    public IReadOnlyList<ComicPage> Pages { get; }
    public IReadOnlyList<ChapterInfo> Chapters { get; }
    public ComicMetadata? Metadata { get; }
    public bool IsSolidStream { get; }

    private void RunSolidBackgroundReader(CancellationToken ct)
    {
        try
        {
            // The forward reader opens its own file stream, so it never touches _archive or takes
            // _ioLock.
            using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = OpenSequentialReader(stream);
            // Entries arrive in archive order, not page order. Every page read is kept in
            // _solidCache until disposal.
            while (!ct.IsCancellationRequested && reader.MoveToNextEntry())
            {
                if (reader.Entry.IsDirectory || string.IsNullOrEmpty(reader.Entry.Key))
                    continue;

                var rel = ComicSourceHelpers.NormalizeRelativePath(reader.Entry.Key!);
                if (!_relToIndex.TryGetValue(rel, out var pIndex))
                    continue; // not an image page or not in our ordered collection

                using var entryStream = reader.OpenEntryStream();
                // Capacity follows the declared size. Entries whose size is unknown (zero or
                // negative) or too large for an int start at 64 KiB and grow.
                using var ms = new MemoryStream(reader.Entry.Size > 0 && reader.Entry.Size < int.MaxValue ? (int)reader.Entry.Size : 65536);
                entryStream.CopyTo(ms);
                var bytes = ms.ToArray();

                // The cache is written before the waiter is removed. Together with the re-check
                // after a waiter is registered in GetPageBytesAsync, this means a page finished in
                // between is never missed.
                _solidCache[pIndex] = bytes;

                // If there is a waiter queue for this index, release it immediately.
                if (_solidWaiters.TryRemove(pIndex, out var tcs))
                {
                    tcs.TrySetResult(bytes);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Even if the stream reader throws (corrupt archive), break any waiting readers.
        }
        finally
        {
            // The flag is set before the sweep, so a waiter registered after the sweep sees it.
            _bgFinished = true;
            // Cancel any remaining waiters so they don't hang forever.
            foreach (var kvp in _solidWaiters)
            {
                // Waiters still registered when the reader stops get the cached bytes if there are
                // any, otherwise null.
                if (_solidWaiters.TryRemove(kvp.Key, out var tcs))
                    tcs.TrySetResult(_solidCache.GetValueOrDefault(kvp.Key));
            }
        }
    }

    public async Task<byte[]?> GetPageBytesAsync(int index, CancellationToken ct = default)
    {
        if (_disposed || index < 0 || index >= Pages.Count)
            return null;

        if (IsSolidStream)
        {
            if (_solidCache.TryGetValue(index, out var cached))
                return cached;

            // Callers asking for the same index share one waiter. Continuations run asynchronously
            // so that TrySetResult does not run caller code on the background reader thread.
            var waiter = _solidWaiters.GetOrAdd(index, _ => new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously));

            // Re-check cache after waiter registered (avoid race)
            if (_solidCache.TryGetValue(index, out cached))
                return cached;

            // Solid stream forward reader died without ever indexing this page.
            if (_bgTask != null && _bgFinished)
                return _solidCache.GetValueOrDefault(index);

            // A caller's token cancels only its own wait; the shared waiter stays for the others.
            return await waiter.Task.WaitAsync(ct).ConfigureAwait(false);
        }
        else
        {
            // Non-solid path: random-access indexed seek.
            var entryKey = Pages[index].EntryKey;
            // The lock serializes entry reads and keeps Dispose from closing the archive during a
            // read. A call that meets the lock already disposed returns null.
            try { await _ioLock.WaitAsync(ct).ConfigureAwait(false); }
            catch (ObjectDisposedException) { return null; }
            try
            {
                if (_disposed) return null;
                var entry = _archive.Entries.FirstOrDefault(e => !e.IsDirectory && string.Equals(e.Key, entryKey, StringComparison.Ordinal));
                if (entry == null) return null;
                await using var entryStream = entry.OpenEntryStream();
                using var ms = new MemoryStream(entry.Size > 0 && entry.Size < int.MaxValue ? (int)entry.Size : 65536);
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
    }

    public async Task<SKBitmap?> DecodePageAsync(int index, CancellationToken ct = default)
    {
        var data = await GetPageBytesAsync(index, ct).ConfigureAwait(false);
        // A page fetched after cancellation is dropped rather than decoded.
        if (data == null || ct.IsCancellationRequested) return null;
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

        // Cancelling stops the forward reader between entries, but the reader itself is not
        // awaited.
        _bgCts.Cancel();

        foreach (var kvp in _solidWaiters)
        {
            // Pending solid-archive callers observe cancellation instead of a null result.
            if (_solidWaiters.TryRemove(kvp.Key, out var tcs))
                tcs.TrySetCanceled();
        }

        // This waits for any in-flight non-solid read before disposing the archive.
        _ioLock.Wait();
        try
        {
            _archive.Dispose();
        }
        finally
        {
            _ioLock.Release();
            _ioLock.Dispose();
            _bgCts.Dispose();
        }
    }
}
