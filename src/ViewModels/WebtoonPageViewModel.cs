/*
 * Loads one webtoon page with the chosen auto-levels and auto-crop effects from the shared page
 * cache and posts it to the UI thread. Reload only marks the page stale, and the next EnsureLoaded
 * starts the new load.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SolnoLix.Models;
using SolnoLix.Services;
using SkiaSharp;

namespace SolnoLix.ViewModels;

public sealed partial class WebtoonPageViewModel : ViewModelBase
{
    private readonly PageCacheManager _cache;
    private ComicImageSettings _filters;
    private bool _loading;
    private bool _stale;

    [ObservableProperty] private Bitmap? _pageBitmap;

    public int Index { get; }

    public WebtoonPageViewModel(int index, PageCacheManager cache, ComicImageSettings filters)
    {
        Index = index;
        _cache = cache;
        _filters = filters;
    }

    /// <summary>
    /// The page loads again with these effects when next in view; the bitmap on screen stays
    /// until the new one replaces it.
    /// </summary>
    public void Reload(ComicImageSettings filters)
    {
        _filters = filters;
        _stale = true;
    }

    public void EnsureLoaded()
    {
        // Loads when there is no bitmap or the current one is stale, unless a load is already
        // running.
        if ((PageBitmap is not null && !_stale) || _loading) return;
        _loading = true;
        // Cleared before loading, so a Reload during this load marks the page stale again for a
        // later load.
        _stale = false;
        Task.Run(async () =>
        {
            SharedBitmap? shared = null;
            try
            {
                shared = await _cache.GetPageBitmapAsync(Index, _filters.AutoLevels, _filters.AutoCrop).ConfigureAwait(false);
                var skBmp = shared?.Bitmap;
                if (skBmp is null) return;

                using var img = SKImage.FromBitmap(skBmp);
                // Re-encoded as lossless PNG so an Avalonia bitmap can be built from the Skia one.
                using var encoded = img.Encode(SKEncodedImageFormat.Png, 100);
                using var ms = new MemoryStream(encoded.ToArray());
                var avBmp = new Bitmap(ms);
                Dispatcher.UIThread.Post(() => PageBitmap = avBmp);
            }
            catch { }
            finally
            {
                // Returns the shared bitmap to the cache after copying, even when the load fails.
                shared?.Release();
                _loading = false;
            }
        });
    }
}
