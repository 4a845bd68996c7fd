/*
 * Loads one page thumbnail in the background and posts it to the UI thread. EnsureLoaded first
 * tries the disk cache, but only when caching is enabled and the comic has enough pages. On a miss
 * it waits on a semaphore shared with other items, then decodes, shrinks and JPEG-encodes the
 * page, may store it, and shows it. A callback reports the start and end of each load attempt.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SolnoLix.Data;
using SolnoLix.Models;
using SolnoLix.Services;
using SolnoLix.Services.Sources;
using SkiaSharp;

namespace SolnoLix.ViewModels;

public sealed partial class ThumbnailItemViewModel : ViewModelBase
{
    private readonly IComicSource _source;
    private readonly ImageProcessingService _imgProc;
    private readonly ThumbnailCacheRepository _thumbCache;
    private readonly AppSettings _settings;
    private readonly int _totalPages;

    /// <summary>
    /// Shared across items to limit how many page decodes run at once; it is released only if this
    /// load acquired it.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    /// <summary>
    /// Called with true when a load starts and false when it ends, including on cache hits and
    /// failures.
    /// </summary>
    private readonly Action<bool> _onLoadingChanged;
    private bool _loading;

    [ObservableProperty] private Bitmap? _thumbnailBitmap;
    [ObservableProperty] private bool _isActive;

    public int Index { get; }
    public int DisplayNumber => Index + 1;

    public ThumbnailItemViewModel(int index, IComicSource source,
        ImageProcessingService imgProc, ThumbnailCacheRepository thumbCache,
        AppSettings settings, int totalPages,
        SemaphoreSlim gate, Action<bool> onLoadingChanged)
    {
        Index = index;
        _source = source;
        _imgProc = imgProc;
        _thumbCache = thumbCache;
        _settings = settings;
        _totalPages = totalPages;
        _gate = gate;
        _onLoadingChanged = onLoadingChanged;
    }

    public void EnsureLoaded()
    {
        // Repeated calls while a bitmap exists or a load is running do nothing.
        if (ThumbnailBitmap is not null || _loading) return;
        _loading = true;
        _onLoadingChanged(true);

        Task.Run(async () =>
        {
            bool acquired = false;
            try
            {
                // Example: with caching on and a minimum of 50 pages, a 30-page comic never reads
                // or writes the disk cache.
                bool useDiskCache = _settings.EnableThumbnailCache &&
                                    _totalPages >= _settings.ThumbnailCacheMinPages;

                // Try disk thumbnail cache before acquiring the decode gate.
                if (useDiskCache)
                {
                    var cached = _thumbCache.GetThumbnail(_source.FilePath, Index);
                    if (cached is { Length: > 0 })
                    {
                        using var ms = new MemoryStream(cached);
                        var bmp = new Bitmap(ms);
                        Dispatcher.UIThread.Post(() => ThumbnailBitmap = bmp);
                        // Returning here still runs finally, which reports the end of loading; the
                        // gate was never taken.
                        return;
                    }
                }

                await _gate.WaitAsync().ConfigureAwait(false);
                acquired = true;

                using var raw = await _source.DecodePageAsync(Index).ConfigureAwait(false);
                if (raw is null) return;
                // The thumbnail is made at 310 by 438 and then encoded as JPEG quality 80. The
                // same bytes are cached and shown.
                using var resized = _imgProc.CreateThumbnail(raw, 310, 438);
                using var img = SKImage.FromBitmap(resized);
                using var encoded = img.Encode(SKEncodedImageFormat.Jpeg, 80);
                var jpegBytes = encoded.ToArray();

                if (useDiskCache)
                    _thumbCache.SaveThumbnail(_source.FilePath, Index, jpegBytes);

                using var jpegStream = new MemoryStream(jpegBytes);
                var avBmp = new Bitmap(jpegStream);
                Dispatcher.UIThread.Post(() => ThumbnailBitmap = avBmp);
            }
            catch { }
            finally
            {
                if (acquired) _gate.Release();
                // Cleared even after failure, so a later call can retry when no bitmap was set.
                _loading = false;
                _onLoadingChanged(false);
            }
        });
    }
}
