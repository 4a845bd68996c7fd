/*
 * Keeps decoded page bitmaps for one comic source in reference-counted caches, so repeated
 * requests and background precaching share one decode per page. GetPageBitmapAsync first looks in
 * the raw or processed cache. On a miss it waits on a gate that admits two loads at a time,
 * decodes through the source, stores the raw bitmap and its size, and derives an
 * auto-levels/auto-crop bitmap that is cached separately. StartPrecache evicts pages far from the
 * reading position and loads nearby pages in the background through the same method. Each cache
 * entry holds one reference that removal releases, and every bitmap handed out carries an extra
 * reference the caller must release.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using SolnoLix.Models;
using SolnoLix.Services.Sources;

namespace SolnoLix.Services;

/// <summary>Pipeline de 4 niveles compartido por todos los lectores:
///   1. Raw bitmap (SharedBitmap + RefCount)
///   2. Processed bitmap (auto-crop/auto-levels)
///   3. Dimensiones (lecas para layout)
///   4. Encoded bytes (owned por el proveedor)</summary>
public sealed class PageCacheManager : IDisposable
{
    private readonly IComicSource _source;
    private readonly ImageProcessingService _imgProc;
    private readonly ConcurrentDictionary<int, SharedBitmap> _rawBitmaps = new();
    private readonly ConcurrentDictionary<int, SharedBitmap> _processedBitmaps = new();
    /// <summary>
    /// Width and height per page, overwritten by raw decodes and added only if absent by metadata
    /// lookups, so TryGetSize can answer without decoding.
    /// </summary>
    private readonly ConcurrentDictionary<int, (int Width, int Height)> _sizeCache = new();
    private readonly ConcurrentDictionary<int, ImageMetadataInfo> _infoCache = new();
    /// <summary>
    /// Allows at most two decodes or processing runs at once; cache hits return before reaching it.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(2, 2);
    /// <summary>
    /// Each StartPrecache call replaces this source, which cancels the previous background run.
    /// </summary>
    private CancellationTokenSource? _precacheCts;
    private bool _disposed;

    public PageCacheManager(IComicSource source, ImageProcessingService imgProc)
    {
        _source = source;
        _imgProc = imgProc;
    }

    public bool TryGetSize(int index, out (int Width, int Height) size) =>
        _sizeCache.TryGetValue(index, out size);

    /// <summary>Pide una página SHARED. El llamador DEBE invocar .Release() en
    /// el bitmap retornado.</summary>
    public async Task<SharedBitmap?> GetPageBitmapAsync(
        int index, bool autoLevels, bool autoCrop,
        CancellationToken ct = default)
    {
        if (_disposed) return null;
        if (index < 0 || index >= _source.Pages.Count) return null;

        // A failed TryAddRef on a cached entry falls through to the gated load instead of
        // returning that entry.
        bool needsProcessing = autoLevels || autoCrop;

        // Output cacheado
        if (needsProcessing && _processedBitmaps.TryGetValue(index, out var cachedOut) && cachedOut.TryAddRef())
            return cachedOut;

        if (!needsProcessing && _rawBitmaps.TryGetValue(index, out var cachedRaw) && cachedRaw.TryAddRef())
            return cachedRaw;

        // The caches are checked again after the wait, because another call may have produced the
        // page while this one was queued. A gate that Dispose has already disposed gives null.
        try { await _loadGate.WaitAsync(ct).ConfigureAwait(false); }
        catch (ObjectDisposedException) { return null; }
        try
        {
            if (_disposed || ct.IsCancellationRequested) return null;

            // A reused raw entry gets its own reference here. The finally below releases it after
            // processing, or it passes to the caller when no processing is asked for.
            if (!_rawBitmaps.TryGetValue(index, out var raw) || !raw.TryAddRef())
            {
                var decoded = await _source.DecodePageAsync(index, ct).ConfigureAwait(false);
                if (decoded is null) return null;
                raw = new SharedBitmap(decoded);
                // If another load stored the same page first, the new bitmap is dropped and the
                // stored one is used; if that one cannot be referenced either, the call gives
                // null.
                if (!_rawBitmaps.TryAdd(index, raw))
                {
                    raw.Release();
                    if (!_rawBitmaps.TryGetValue(index, out raw) || !raw.TryAddRef())
                        return null;
                }
                else
                {
                    _sizeCache[index] = (raw.Width, raw.Height);
                    // The constructor's reference stays with the dictionary entry; this extra one
                    // belongs to the caller or to the processing step below.
                    raw.TryAddRef();
                    // Dispose may have emptied the cache during the decode; the entry is then
                    // taken out again so its bitmap is released with this call's reference.
                    if (_disposed && _rawBitmaps.TryRemove(index, out var late)) late.Release();
                }
            }

            if (!needsProcessing) return raw;

            // The raw reference is not needed once a processed bitmap exists, so it is released
            // before returning.
            if (_processedBitmaps.TryGetValue(index, out var cachedP) && cachedP.TryAddRef())
            {
                raw.Release();
                return cachedP;
            }

            try
            {
                var src = raw.Bitmap;
                if (src is null) return null;
                var work = src;
                SkiaSharp.SKBitmap? levels = null;
                if (autoLevels) { levels = _imgProc.ApplyAutoLevels(work); work = levels; }
                // With both flags, the levels bitmap is only an intermediate, disposed once the
                // crop is made from it. With auto-levels alone, the levels bitmap itself becomes
                // the processed page.
                if (autoCrop) { var cropped = _imgProc.ApplyAutoCrop(work); levels?.Dispose(); work = cropped; }
                else if (levels is null) work = src.Copy();
                var processed = new SharedBitmap(work);
                if (!_processedBitmaps.TryAdd(index, processed))
                {
                    processed.Release();
                    if (_processedBitmaps.TryGetValue(index, out var existing) && existing.TryAddRef())
                        return existing;
                    return null;
                }
                // As with raw entries, the dictionary keeps the first reference and the caller
                // gets this one.
                processed.TryAddRef();
                if (_disposed && _processedBitmaps.TryRemove(index, out var lateOut)) lateOut.Release();
                return processed;
            }
            finally { raw.Release(); }
        }
        // Dispose may have disposed the gate while this load held it.
        finally { try { _loadGate.Release(); } catch (ObjectDisposedException) { } }
    }

    public async Task<ImageMetadataInfo?> GetPageInfoAsync(int index, CancellationToken ct = default)
    {
        if (_disposed) return null;
        if (index < 0 || index >= _source.Pages.Count) return null;
        if (_infoCache.TryGetValue(index, out var info)) return info;
        info = await _source.GetPageInfoAsync(index, ct).ConfigureAwait(false);
        if (info is not null)
        {
            _infoCache[index] = info;
            // TryAdd keeps any size already taken from a decoded bitmap.
            _sizeCache.TryAdd(index, (info.Width, info.Height));
        }
        return info;
    }

    /// <summary>Invalida caches de proceso (auto-crop/levels) sin tocar raw.</summary>
    public void InvalidateProcessedCache()
    {
        // Raw bitmaps stay cached, so the next processed request reprocesses without decoding
        // again.
        foreach (var kv in _processedBitmaps)
        {
            if (_processedBitmaps.TryRemove(kv.Key, out var sb))
                sb.Release();
        }
    }

    public void StartPrecache(int currentIndex, int precacheCount, bool autoLevels, bool autoCrop)
    {
        if (_disposed) return;
        _precacheCts?.Cancel();
        _precacheCts?.Dispose();
        _precacheCts = new CancellationTokenSource();
        var ct = _precacheCts.Token;

        int total = _source.Pages.Count;
        if (total == 0) return;

        // Precache reaches 5 to 200 pages forward and always 5 back, and eviction keeps 5 extra
        // pages on each side. For currentIndex 20 and precacheCount 3, ahead is 5, so pages 10 to
        // 30 stay cached and pages 21 to 25, then 19 down to 15, are loaded.
        int ahead = Math.Clamp(precacheCount, 5, 200);
        int behind = 5;
        EvictOutside(Math.Max(0, currentIndex - behind - 5), Math.Min(total - 1, currentIndex + ahead + 5));

        _ = Task.Run(async () =>
        {
            try
            {
                // The short delay lets quick successive page turns cancel a run before it decodes
                // anything.
                await Task.Delay(250, ct).ConfigureAwait(false);
                // Forward-priority: producir lo más adelantado primero, luego
                // atrás.
                var order = new System.Collections.Generic.List<int>(ahead + behind);
                for (int off = 1; off <= ahead && currentIndex + off < total; off++)
                    order.Add(currentIndex + off);
                for (int off = 1; off <= behind && currentIndex - off >= 0; off++)
                    order.Add(currentIndex - off);

                foreach (int i in order)
                {
                    if (ct.IsCancellationRequested || _disposed) break;
                    var bmp = await GetPageBitmapAsync(i, autoLevels, autoCrop, ct).ConfigureAwait(false);
                    // Precache only warms the caches, so the returned reference is released at
                    // once.
                    bmp?.Release();
                }
            }
            catch (OperationCanceledException) { }
        }, ct);
    }

    /// <summary>
    /// Removing entries while iterating a ConcurrentDictionary's keys is allowed. Only the cache's
    /// own reference is released, so bitmaps held by callers keep their references.
    /// </summary>
    private void EvictOutside(int minKeep, int maxKeep)
    {
        foreach (var k in _rawBitmaps.Keys)
        {
            if (k < minKeep || k > maxKeep)
            {
                if (_rawBitmaps.TryRemove(k, out var sb)) sb.Release();
            }
        }
        foreach (var k in _processedBitmaps.Keys)
        {
            if (k < minKeep || k > maxKeep)
            {
                if (_processedBitmaps.TryRemove(k, out var sb)) sb.Release();
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before the caches are emptied, so loads that finish afterwards remove
        // their own late entries. The gate is disposed last, and in-flight loads tolerate that.
        _disposed = true;
        _precacheCts?.Cancel();
        _precacheCts?.Dispose();
        foreach (var kv in _processedBitmaps)
            if (_processedBitmaps.TryRemove(kv.Key, out var sb)) sb.Release();
        foreach (var kv in _rawBitmaps)
            if (_rawBitmaps.TryRemove(kv.Key, out var sb)) sb.Release();
        _loadGate.Dispose();
    }
}
