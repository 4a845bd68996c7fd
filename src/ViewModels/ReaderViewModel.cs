/*
 * Drives the comic reader: it holds the page index, view and fit modes, the per-comic image
 * effects and the thumbnail panel layout as observable properties, and turns navigation into
 * bitmap loads from a PageCacheManager built over the comic source. Navigation methods clamp the
 * index and call RenderCurrentPageAsync, which picks the spread's pages, assigns them to
 * LeftBitmap and RightBitmap (their change handlers release the old bitmaps), starts precaching
 * and may save a cover. Progress is saved after a short debounce. Effect and background properties
 * write through to ComicImageSettings and the library repository, except while
 * _suppressEffectsSync is set as values are pushed in. Dispose cancels pending work and disposes
 * the cache, the source and the thumbnail gate.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolnoLix.Data;
using SolnoLix.Models;
using SolnoLix.Services;
using SolnoLix.Services.Sources;

namespace SolnoLix.ViewModels;

public sealed partial class ReaderViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Width-to-height ratio above which a page counts as panoramic. For example, a 2000×1300 page
    /// gives about 1.54 and is panoramic, while a 1400×1000 page gives 1.4 and is not.
    /// </summary>
    private const double PanoramicRatio = 1.45;

    private readonly IComicSource _source;
    private readonly PageCacheManager _cache;
    private readonly ImageProcessingService _imgProc;
    private readonly LibraryRepository _libraryRepo;
    private readonly ThumbnailCacheRepository _thumbCacheRepo;
    private readonly AppSettings _settings;
    private readonly LocalizationService _loc;
    private readonly Action _onSessionChanged;

    /// <summary>
    /// Each non-webtoon render cancels and replaces this, so a slower earlier render cannot
    /// overwrite the bitmaps of a newer one.
    /// </summary>
    private CancellationTokenSource? _renderCts;
    /// <summary>Counts info lookups, so only the latest one sets the info text.</summary>
    private int _infoVersion;
    /// <summary>
    /// Each page change cancels the pending progress save and starts a new 500 ms wait, so only the
    /// last page reached is written.
    /// </summary>
    private CancellationTokenSource? _saveDebounceCts;
    /// <summary>
    /// A new HUD message cancels the pending hide, so the latest message stays up for the full
    /// delay.
    /// </summary>
    private CancellationTokenSource? _hudCts;
    /// <summary>
    /// Count of thumbnail loads in progress. It is changed only through Interlocked in
    /// OnThumbLoadingChanged and drives IsLoadingThumbnails.
    /// </summary>
    private int _activeThumbLoads;
    private bool _disposed;
    /// <summary>
    /// The same instance is handed to every ThumbnailItemViewModel. A count of 3 lets at most three
    /// holders in at a time.
    /// </summary>
    private readonly SemaphoreSlim _thumbLoadGate = new(3, 3);

    public IComicSource Source => _source;
    public LocalizationService Loc => _loc;
    public string ComicPath => _source.FilePath;
    public string ComicTitle { get; }

    /// <summary>
    /// Replaced as a whole only by ApplyUpdatedComicImageSettings. Otherwise the effect and
    /// background handlers change it in place and save it for this comic's path.
    /// </summary>
    public ComicImageSettings ComicImage { get; private set; }

    [ObservableProperty] private int _currentIndex;
    [ObservableProperty] private int _totalPages;
    [ObservableProperty] private string _pageInputText = "1";
    [ObservableProperty] private double _progressPercent;

    /// <summary>
    /// Each slot property holds one reference to its bitmap. Assigning a new value releases the
    /// previous one through OnLeftBitmapChanged or OnRightBitmapChanged.
    /// </summary>
    [ObservableProperty] private SharedBitmap? _leftBitmap;
    [ObservableProperty] private SharedBitmap? _rightBitmap;
    [ObservableProperty] private ViewMode _viewMode;
    [ObservableProperty] private FitMode _fitMode;
    [ObservableProperty] private double _zoomFactor = 1.0;
    [ObservableProperty] private string _zoomLabel = "100%";
    [ObservableProperty] private int _rotation;
    [ObservableProperty] private bool _mangaMode;

    [ObservableProperty] private int _brightness = 100;
    [ObservableProperty] private int _contrast = 100;
    [ObservableProperty] private int _sharp;
    [ObservableProperty] private bool _autoLevels;
    [ObservableProperty] private bool _autoCrop;
    [ObservableProperty] private Color _readerBgColor = Color.Parse("#0d0d16");
    [ObservableProperty] private bool _isEffectsOpen;
    [ObservableProperty] private int _comicReaderBgIndex;
    [ObservableProperty] private Color _comicReaderBgColor = Color.Parse("#0d0d16");
    [ObservableProperty] private bool _magnifierActive;
    [ObservableProperty] private int _magnifierSize = 220;
    [ObservableProperty] private double _magnifierZoom = 2.5;
    /// <summary>
    /// Set while values are copied from ComicImage into the effect properties, so their change
    /// handlers neither save them back nor reload pages.
    /// </summary>
    private bool _suppressEffectsSync;

    [ObservableProperty] private bool _thumbsVisible;
    [ObservableProperty] private bool _isLoadingThumbnails;
    [ObservableProperty] private int _thumbWidth = 155;
    [ObservableProperty] private int _thumbHeight = 219;
    [ObservableProperty] private int _thumbSizeIndex = 1;
    [ObservableProperty] private double _thumbPanelWidth = 220;
    [ObservableProperty] private int _thumbColumns = 3;
    [ObservableProperty] private bool _hasMultipleChapters;
    /// <summary>
    /// Set while ApplyThumbSizeLayout assigns ThumbSizeIndex, so OnThumbSizeIndexChanged does not
    /// run the layout again from inside itself.
    /// </summary>
    private bool _suppressThumbSync;
    [ObservableProperty] private string _imageInfoText = "";
    [ObservableProperty] private string _hudMessage = "";
    [ObservableProperty] private bool _isHudVisible;
    [ObservableProperty] private bool _nightFilter;

    [ObservableProperty] private bool _isFullscreen;
    [ObservableProperty] private bool _barsHidden;

    /// <summary>
    /// Index 5 is the custom-colour entry. OnComicReaderBgIndexChanged maps 1 to 4 to black, gray,
    /// white and cream, and any other value to "default".
    /// </summary>
    public bool IsComicReaderBgCustom => ComicReaderBgIndex == 5;
    /// <summary>
    /// Setting IsFullscreen or BarsHidden does not raise a change for this computed value, so
    /// SetWindowVisualState and SyncFromSettings raise it by hand.
    /// </summary>
    public bool ShowBars => !IsFullscreen && !BarsHidden;

    public ObservableCollection<ThumbnailItemViewModel> Thumbnails { get; } = new();
    public ObservableCollection<ChapterItemViewModel> Chapters { get; } = new();
    public ObservableCollection<WebtoonPageViewModel> WebtoonPages { get; } = new();

    /// <summary>
    /// These computed flags are also not raised by the generated setters, so SyncFromSettings,
    /// SetViewMode and SetFitMode raise them explicitly after changing the mode.
    /// </summary>
    public bool IsWebtoonMode => ViewMode == ViewMode.Webtoon;
    public bool IsSingleMode => ViewMode == ViewMode.Single;
    public bool IsDoubleMode => ViewMode == ViewMode.Double;
    public bool IsFitWidth => FitMode == FitMode.FitWidth;
    public bool IsFitHeight => FitMode == FitMode.FitHeight;
    public bool IsFitOriginal => FitMode == FitMode.Original;

    public event Action? ExportRequested;
    public event Action? SettingsRequested;
    public event Action? HelpRequested;
    public event Action? FullscreenRequested;
    public event Action? ThumbSettingsChanged;
    /// <summary>
    /// NextPage raises this with +1 when the last page is already on screen, and PrevPage raises it
    /// with -1 when the first page is.
    /// </summary>
    public event Action<int>? BoundaryReached;

    public ReaderViewModel(
        IComicSource source,
        ImageProcessingService imgProc,
        LibraryRepository libraryRepo,
        ThumbnailCacheRepository thumbCacheRepo,
        AppSettings settings,
        LocalizationService loc,
        ComicImageSettings comicImage,
        int initialPage,
        Action onSessionChanged)
    {
        _source = source;
        _imgProc = imgProc;
        _libraryRepo = libraryRepo;
        _thumbCacheRepo = thumbCacheRepo;
        _settings = settings;
        _loc = loc;
        _onSessionChanged = onSessionChanged;

        // The cache belongs to this view model and is disposed in Dispose.
        _cache = new PageCacheManager(source, imgProc);
        // For a folder the title is its last path segment. Trailing separators are trimmed first,
        // so "Comics/Vol1/" gives "Vol1" rather than an empty name. For a file the title is its
        // name without the extension.
        ComicTitle = Directory.Exists(source.FilePath)
            ? Path.GetFileName(source.FilePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            : Path.GetFileNameWithoutExtension(source.FilePath);
        ComicImage = comicImage;

        TotalPages = source.Pages.Count;
        // An out-of-range starting page is clamped into 0..TotalPages-1. A comic with no pages
        // starts at 0.
        CurrentIndex = TotalPages > 0 ? Math.Clamp(initialPage, 0, TotalPages - 1) : 0;

        // SyncFromSettings must run before BuildChaptersAndThumbnails, because the latter reads
        // ViewMode to decide whether to build the webtoon list.
        SyncFromSettings();
        BuildChaptersAndThumbnails();
    }

    /// <summary>
    /// Copies the global reader settings and this comic's effect values into the bound properties.
    /// The effect values are assigned under _suppressEffectsSync, so this does not save them again
    /// or reload the pages. The computed mode flags are then raised, because the generated setters
    /// do not raise them.
    /// </summary>
    public void SyncFromSettings()
    {
        ViewMode = _settings.ViewMode;
        FitMode = _settings.FitMode;
        Rotation = _settings.Rotation;
        MangaMode = _settings.MangaMode;
        NightFilter = _settings.NightFilter;
        MagnifierSize = _settings.MagnifierSize;
        MagnifierZoom = _settings.MagnifierZoom;
        _suppressEffectsSync = true;
        Brightness = ComicImage.Brightness;
        Contrast = ComicImage.Contrast;
        Sharp = ComicImage.Sharp;
        AutoLevels = ComicImage.AutoLevels;
        AutoCrop = ComicImage.AutoCrop;
        SyncEffectsBackgroundFields();
        _suppressEffectsSync = false;
        ApplyReaderBackground();
        ApplyThumbSizeLayout(false);
        OnPropertyChanged(nameof(IsWebtoonMode));
        OnPropertyChanged(nameof(IsSingleMode));
        OnPropertyChanged(nameof(IsDoubleMode));
        OnPropertyChanged(nameof(IsFitWidth));
        OnPropertyChanged(nameof(IsFitHeight));
        OnPropertyChanged(nameof(IsFitOriginal));
        OnPropertyChanged(nameof(ShowBars));
    }

    /// <summary>
    /// A per-comic background wins unless it is blank or "default". After that the global setting
    /// is used, and then "default". A hex value is accepted only with length 7 or 9 (#RRGGBB or
    /// #AARRGGBB). For example, "#12345" falls to the theme default. If the parse fails,
    /// ReaderBgColor is left unchanged.
    /// </summary>
    public void ApplyReaderBackground()
    {
        var bg = !string.IsNullOrWhiteSpace(ComicImage.ReaderBg) && ComicImage.ReaderBg != "default"
            ? ComicImage.ReaderBg
            : _settings.ReaderBg ?? "default";

        string hex = bg switch
        {
            "black" => "#000000",
            "gray" => "#404040",
            "white" => "#ffffff",
            "cream" => "#f5f0e1",
            "default" => _settings.Theme == "light" ? "#d0d0d8" : "#0d0d16",
            _ when bg.StartsWith('#') && (bg.Length == 7 || bg.Length == 9) => bg,
            _ => _settings.Theme == "light" ? "#d0d0d8" : "#0d0d16"
        };

        if (Color.TryParse(hex, out var c))
            ReaderBgColor = c;
    }

    public static (int Width, int Height) GetThumbDimensions(ThumbSizePreset preset)
    {
        // Any preset other than Small or Large, Medium included, gets 155×219.
        return preset switch
        {
            ThumbSizePreset.Small => (77, 109),
            ThumbSizePreset.Large => (310, 438),
            _ => (155, 219),
        };
    }

    public static int GetDefaultThumbColumns(ThumbSizePreset preset)
    {
        return preset switch
        {
            ThumbSizePreset.Small => 5,
            ThumbSizePreset.Large => 2,
            _ => 3,
        };
    }

    /// <summary>
    /// Every column count in this class is clamped to 1..this value for the current preset.
    /// </summary>
    public static int GetMaxThumbColumns(ThumbSizePreset preset)
    {
        return preset switch
        {
            ThumbSizePreset.Small => 10,
            ThumbSizePreset.Large => 3,
            _ => 5,
        };
    }

    public static double GetThumbSlotWidth(ThumbSizePreset preset)
    {
        var dims = GetThumbDimensions(preset);
        // The slot is the thumbnail width plus 18 px. For Medium that is 155 + 18 = 173.
        return dims.Width + 18;
    }

    public static double CalculateThumbPanelWidth(ThumbSizePreset preset, int columns)
    {
        var clampedColumns = Math.Clamp(columns, 1, GetMaxThumbColumns(preset));
        // Columns are clamped before use, then 32 px is added. For example, Medium with 3 columns
        // gives 3 × 173 + 32 = 551.
        return clampedColumns * GetThumbSlotWidth(preset) + 32;
    }

    /// <summary>
    /// Snaps a free panel width to a column count. It counts the whole slots that fit, then adds
    /// one more when the part still missing for the next slot is under half a thumbnail. Medium at
    /// 400 px gives content 368, two slots and 22 px left over; 151 is not under 77.5, so the
    /// result is 2. At 480 px, 102 px is left over; 71 is under 77.5, so the result is 3.
    /// </summary>
    public static int CalculateColumnsForPanelWidth(ThumbSizePreset preset, double currentPanelWidth)
    {
        var dims = GetThumbDimensions(preset);
        var slotWidth = dims.Width + 18;
        var contentWidth = Math.Max(0, currentPanelWidth - 32);
        var currentCount = (int)Math.Floor(contentWidth / slotWidth);
        var remainder = contentWidth - currentCount * slotWidth;
        var snappedCount = slotWidth - remainder < dims.Width / 2.0 ? currentCount + 1 : currentCount;
        return Math.Clamp(snappedCount, 1, GetMaxThumbColumns(preset));
    }

    public static int CalculateDragColumns(ThumbSizePreset preset, double desiredWidth)
    {
        var slotWidth = GetThumbSlotWidth(preset);
        // Rounds to the nearest count. For example, Medium with 500 px gives (500 − 32) / 173 ≈
        // 2.71, which becomes 3 before clamping.
        var rawCount = (int)Math.Round((desiredWidth - 32) / slotWidth);
        return Math.Clamp(rawCount, 1, GetMaxThumbColumns(preset));
    }

    public void ApplyThumbSizeLayout(bool adaptFromCurrentWidth = false)
    {
        var dims = GetThumbDimensions(_settings.ThumbSize);
        var width = dims.Width;
        var height = dims.Height;
        // The columns come from the current panel width when that is asked for and the width is
        // positive. Otherwise they come from this comic's stored count, clamped to the preset's
        // maximum, or else from the preset default.
        var columns = adaptFromCurrentWidth && ThumbPanelWidth > 0
            ? CalculateColumnsForPanelWidth(_settings.ThumbSize, ThumbPanelWidth)
            : ComicImage.ThumbColumns is int perComicColumns
                ? Math.Clamp(perComicColumns, 1, GetMaxThumbColumns(_settings.ThumbSize))
                : GetDefaultThumbColumns(_settings.ThumbSize);

        _suppressThumbSync = true;
        ThumbSizeIndex = (int)_settings.ThumbSize;
        ThumbWidth = width;
        ThumbHeight = height;
        ThumbColumns = columns;
        ThumbPanelWidth = CalculateThumbPanelWidth(_settings.ThumbSize, columns);
        _suppressThumbSync = false;

        // Saving happens whenever adaptFromCurrentWidth is true, even when the width was 0 and the
        // columns came from the stored or default value.
        if (adaptFromCurrentWidth)
        {
            ComicImage.ThumbColumns = columns;
            _libraryRepo.SaveImageSettings(ComicPath, ComicImage);
        }
    }

    public void SetThumbColumns(int columns, bool persist)
    {
        // Clamped to 1..max, and the panel width is recomputed to match. Drag previews pass
        // persist=false so nothing is saved mid-drag.
        var clamped = Math.Clamp(columns, 1, GetMaxThumbColumns(_settings.ThumbSize));
        ThumbColumns = clamped;
        ThumbPanelWidth = CalculateThumbPanelWidth(_settings.ThumbSize, clamped);
        if (persist)
        {
            ComicImage.ThumbColumns = clamped;
            _libraryRepo.SaveImageSettings(ComicPath, ComicImage);
        }
    }

    public void PreviewThumbResize(double desiredWidth)
    {
        SetThumbColumns(CalculateDragColumns(_settings.ThumbSize, desiredWidth), false);
    }

    public void CommitThumbResize(double desiredWidth, int startColumns, double delta)
    {
        var resultColumns = CalculateDragColumns(_settings.ThumbSize, desiredWidth);
        // A drag of at least 16 px that did not reach a new rounded count still steps one column
        // in the drag's direction. For example, start 3 with delta +20 and a result still 3 gives
        // 4, clamped to the maximum.
        if (resultColumns == startColumns && Math.Abs(delta) >= 16)
        {
            resultColumns = Math.Clamp(startColumns + (delta > 0 ? 1 : -1), 1, GetMaxThumbColumns(_settings.ThumbSize));
        }
        SetThumbColumns(resultColumns, true);
    }

    /// <summary>
    /// Rebuilds the chapter list and one thumbnail view model per page from the source. The webtoon
    /// list is built here only when webtoon mode is active; otherwise it waits until that mode is
    /// entered.
    /// </summary>
    private void BuildChaptersAndThumbnails()
    {
        Chapters.Clear();
        foreach (var ch in _source.Chapters)
            Chapters.Add(new ChapterItemViewModel(ch, _loc));
        HasMultipleChapters = Chapters.Count > 1;

        Thumbnails.Clear();
        for (int i = 0; i < TotalPages; i++)
        {
            Thumbnails.Add(new ThumbnailItemViewModel(i, _source, _imgProc, _thumbCacheRepo, _settings, TotalPages, _thumbLoadGate, OnThumbLoadingChanged));
        }

        if (ViewMode == ViewMode.Webtoon)
            BuildWebtoonList();
    }

    private void OnThumbLoadingChanged(bool isStarting)
    {
        // Only the value used for the flag is floored at 0. The flag is posted to
        // Dispatcher.UIThread, so the bound property is changed on the UI thread whichever thread
        // reports the change.
        var cur = isStarting
            ? Interlocked.Increment(ref _activeThumbLoads)
            : Math.Max(0, Interlocked.Decrement(ref _activeThumbLoads));
        var loading = cur > 0;
        Dispatcher.UIThread.Post(() => IsLoadingThumbnails = loading);
    }

    private void BuildWebtoonList()
    {
        // When the count already matches, the existing page view models are kept.
        // ReloadProcessedPages refreshes them instead of rebuilding them.
        if (WebtoonPages.Count == TotalPages)
            return;

        WebtoonPages.Clear();
        for (int i = 0; i < TotalPages; i++)
        {
            WebtoonPages.Add(new WebtoonPageViewModel(i, _cache, ComicImage));
        }

    }

    public void EnsureWebtoonRangeLoaded(int startIndex, int ahead = 4)
    {
        if (WebtoonPages.Count == 0)
            return;

        // Loads startIndex through startIndex+ahead, cut to the list. For example, start 8 with
        // ahead 4 and 10 pages loads 8 and 9. A negative start begins at 0.
        var end = Math.Min(WebtoonPages.Count - 1, startIndex + ahead);
        for (int i = Math.Max(0, startIndex); i <= end; i++)
        {
            WebtoonPages[i].EnsureLoaded();
        }
    }

    public void SetWindowVisualState(bool isFullscreen, bool barsHidden)
    {
        IsFullscreen = isFullscreen;
        BarsHidden = barsHidden;
        OnPropertyChanged(nameof(ShowBars));
    }

    public void ShowHud(string message, bool force = false)
    {
        // Without force, the HUD appears only in fullscreen or when the bars are hidden, because
        // otherwise the bars already show the state.
        if (!force && !IsFullscreen && !BarsHidden)
            return;

        HudMessage = message;
        IsHudVisible = true;

        _hudCts?.Cancel();
        _hudCts?.Dispose();
        _hudCts = new CancellationTokenSource();
        var ct = _hudCts.Token;

        // Hides the HUD after 1400 ms. Cancellation by a newer message is swallowed, so only the
        // newest timer hides it.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(1400, ct).ConfigureAwait(false);
                Dispatcher.UIThread.Post(() => IsHudVisible = false);
            }
            catch (OperationCanceledException)
            {
            }
        }, ct);
    }

    /// <summary>
    /// Updates progress and highlights, then either drives the webtoon list or loads the one or two
    /// slot bitmaps for the current spread. Fire-and-forget callers depend on it never throwing on
    /// cancellation, because OperationCanceledException is caught here.
    /// </summary>
    public async Task RenderCurrentPageAsync()
    {
        if (_disposed || TotalPages == 0)
            return;

        UpdateProgressBindings();
        UpdateHighlights();

        if (ViewMode == ViewMode.Webtoon)
        {
            // Webtoon mode uses no slot bitmaps. It loads the visible range, shows info for the
            // current page alone (right index -1), precaches, and returns before touching
            // _renderCts.
            BuildWebtoonList();
            EnsureWebtoonRangeLoaded(CurrentIndex);
            _ = UpdateImageInfoAsync(CurrentIndex, -1);
            _cache.StartPrecache(CurrentIndex, _settings.PrecachePages, AutoLevels, AutoCrop);
            return;
        }

        _renderCts?.Cancel();
        _renderCts?.Dispose();
        _renderCts = new CancellationTokenSource();
        var ct = _renderCts.Token;

        int currentIdx = CurrentIndex;
        // Manga mode puts the later page of the spread in the left slot.
        int partner = SpreadPartner(currentIdx);
        // For example, in Double mode with the cover offset on and current index 3, the partner is
        // 4. The left slot gets 3 and the right gets 4, or 4 and 3 in manga mode. With no partner,
        // only the left slot is filled.
        int leftSlotIdx = partner < 0 ? currentIdx : MangaMode ? Math.Max(currentIdx, partner) : Math.Min(currentIdx, partner);
        int rightSlotIdx = partner < 0 ? -1 : MangaMode ? Math.Min(currentIdx, partner) : Math.Max(currentIdx, partner);

        SharedBitmap? leftBitmap = null;
        SharedBitmap? rightBitmap = null;
        try
        {
            // Loads are awaited one after another. If the token is cancelled while waiting, an
            // OperationCanceledException is caught below and the references already obtained are
            // released.
            leftBitmap = await _cache.GetPageBitmapAsync(leftSlotIdx, AutoLevels, AutoCrop, ct);

            if (rightSlotIdx >= 0)
                rightBitmap = await _cache.GetPageBitmapAsync(rightSlotIdx, AutoLevels, AutoCrop, ct);
            else
                rightBitmap = null;

            // A newer render or Dispose has taken over, so the references obtained here are
            // released rather than assigned.
            if (ct.IsCancellationRequested || _disposed)
            {
                leftBitmap?.Release();
                rightBitmap?.Release();
                return;
            }

            // IsPanoramic returns false while a page's size is unknown, so the check is repeated
            // once both pages have been loaded, and the current page is then shown alone.
            if (ViewMode == ViewMode.Double && rightBitmap != null && (IsPanoramic(leftSlotIdx) || IsPanoramic(rightSlotIdx)))
            {
                // Keeps the current page's bitmap and releases the other one, moving the current
                // page into the left slot when needed.
                if (leftSlotIdx == currentIdx)
                    rightBitmap.Release();
                else
                {
                    leftBitmap?.Release();
                    leftBitmap = rightBitmap;
                    leftSlotIdx = currentIdx;
                }
                rightBitmap = null;
                rightSlotIdx = -1;
            }

            // These assignments release the previously shown bitmaps through the change handlers.
            LeftBitmap = leftBitmap;
            RightBitmap = rightBitmap;

            _ = UpdateImageInfoAsync(leftSlotIdx, rightSlotIdx);
            _cache.StartPrecache(currentIdx, _settings.PrecachePages, AutoLevels, AutoCrop);

            // A cover is considered only while page 0 is shown, using whichever slot holds it.
            if (currentIdx == 0 && (leftSlotIdx == 0 ? leftBitmap : rightBitmap) is { } cover)
                TrySaveCover(cover);
        }
        catch (OperationCanceledException)
        {
            // Releases whatever was loaded before the cancellation, so no reference is left
            // behind.
            leftBitmap?.Release();
            rightBitmap?.Release();
        }
    }

    // Pairing follows page parity after the cover offset: with the offset on, pages 2|3, 4|5 and
    // so on share a spread and page 1 shows alone as a cover. A panoramic page never shares one.
    // Returns the other page of index's spread, or -1 when index shows alone.
    private int SpreadPartner(int index)
    {
        // The cover offset shifts the parity. For example, with the offset on, index 2 gives
        // adjusted 1, which is odd, so the partner is 1. Index 0 gives adjusted -1 and shows
        // alone.
        int adjusted = index - (_settings.DoubleCoverOffset ? 1 : 0);
        if (ViewMode != ViewMode.Double || adjusted < 0 || IsPanoramic(index))
            return -1;
        int partner = adjusted % 2 == 0 ? index + 1 : index - 1;
        // A partner past the last page, or a panoramic one, leaves the page alone. index - 1 is
        // never negative here, because an odd adjusted value means index ≥ 1.
        return partner < TotalPages && !IsPanoramic(partner) ? partner : -1;
    }

    /// <summary>
    /// Drops the cached processed pages, has the webtoon pages load again with the current
    /// effects, and re-renders.
    /// </summary>
    private void ReloadProcessedPages()
    {
        _cache.InvalidateProcessedCache();
        foreach (var page in WebtoonPages)
            page.Reload(ComicImage);
        _ = RenderCurrentPageAsync();
    }

    private bool IsPanoramic(int index)
    {
        // A page is not panoramic while its size is not cached or its height is not positive.
        if (!_cache.TryGetSize(index, out var dims) || dims.Height <= 0)
            return false;
        return (double)dims.Width / dims.Height > PanoramicRatio;
    }

    /// <summary>
    /// Builds the size, depth and format text for the shown page or pages. The version is taken
    /// before the awaits and checked on the UI thread, so an older lookup that finishes late cannot
    /// replace newer text. Nothing is shown when the left page's info is null.
    /// </summary>
    private async Task UpdateImageInfoAsync(int leftIdx, int rightIdx)
    {
        int version = ++_infoVersion;
        var infoL = await _cache.GetPageInfoAsync(leftIdx);
        var infoR = rightIdx >= 0 ? await _cache.GetPageInfoAsync(rightIdx) : null;

        if (infoL == null)
            return;

        string text;
        if (infoR != null)
        {
            // When both pages share depth and format, those values are written once. Otherwise
            // each page gets its own value in brackets.
            if (infoL.BitsPerPixel == infoR.BitsPerPixel && infoL.Format == infoR.Format)
                text = $"{infoL.Width}×{infoL.Height} | {infoR.Width}×{infoR.Height} · {infoL.BitsPerPixel} bits · {infoL.Format}";
            else
                text = $"{infoL.Width}×{infoL.Height} ({infoL.BitsPerPixel}b {infoL.Format}) | {infoR.Width}×{infoR.Height} ({infoR.BitsPerPixel}b {infoR.Format})";
        }
        else
        {
            text = $"{infoL.Width}×{infoL.Height} · {infoL.BitsPerPixel} bits · {infoL.Format}";
        }

        Dispatcher.UIThread.Post(() => { if (version == _infoVersion) ImageInfoText = text; });
    }

    private void TrySaveCover(SharedBitmap shared)
    {
        // The existing cover's width is read by identifying the stored bytes. It is 0 when there
        // is no cover or the bytes cannot be identified.
        var entry = _libraryRepo.GetByPath(ComicPath);
        int existingWidth = entry?.CoverBytes is { Length: > 0 } bytes
            ? ComicSourceHelpers.IdentifyImage(bytes!)?.Width ?? 0
            : 0;

        // A stored cover 500 px wide or more is kept, and no work is started.
        if (existingWidth >= 500) return;

        // Aseguramos que no se libere mientras hacemos el Task.Run
        if (!shared.TryAddRef()) return;

        _ = Task.Run(() =>
        {
            try
            {
                // Accedemos al bitmap directamente
                var src = shared.Bitmap;
                if (src == null) return;

                // Si ya tenemos una portada decente, ignoramos
                if (existingWidth > 0 && src.Width <= existingWidth) return;

                // Produces a JPEG from the source with the arguments 540, 720 and quality 85.
                var cover = _imgProc.CreateCoverJpeg(src, 540, 720, 85);
                // With no cover stored, only the call that fills a missing cover is used.
                // Otherwise the existing cover is overwritten.
                if (existingWidth == 0)
                    _libraryRepo.UpdateCoverIfMissing(ComicPath, cover);
                else
                    _libraryRepo.UpdateCover(ComicPath, cover);
            }
            catch { }
            finally
            {
                // Balances the TryAddRef above, whether the work returns early, succeeds or
                // throws.
                shared.Release();
            }
        });
    }

    private void UpdateProgressBindings()
    {
        PageInputText = (CurrentIndex + 1).ToString();
        // Maps the index onto 0..100 across the first to last page. For example, index 4 of 9
        // pages gives 4 × 100 / 8 = 50. A single-page comic shows 0.
        ProgressPercent = TotalPages > 1
            ? (CurrentIndex * 100.0) / (TotalPages - 1)
            : 0;
    }

    private void UpdateHighlights()
    {
        for (int i = 0; i < Thumbnails.Count; i++)
            Thumbnails[i].IsActive = i == CurrentIndex;

        // The active chapter is the last one in list order whose FirstIndex is at or before the
        // current page. If none is, chapter 0 stays active.
        int activeChapter = 0;
        for (int i = 0; i < Chapters.Count; i++)
        {
            if (Chapters[i].FirstIndex <= CurrentIndex)
                activeChapter = i;
        }

        for (int i = 0; i < Chapters.Count; i++)
            Chapters[i].IsActive = i == activeChapter;
    }

    public void UpdateEffectiveScale(double scale)
    {
        // For example, a scale of 1.234 gives "123%".
        ZoomLabel = $"{Math.Round(scale * 100)}%";
    }

    /// <summary>
    /// Clamps the index, starts a render without awaiting it, and schedules a debounced progress
    /// save. Calls are ignored when the comic has no pages.
    /// </summary>
    public void GoToPage(int index)
    {
        if (TotalPages == 0)
            return;

        CurrentIndex = Math.Clamp(index, 0, TotalPages - 1);
        _ = RenderCurrentPageAsync();
        ScheduleSaveProgress();
    }

    [RelayCommand] public void FirstPage() => GoToPage(0);
    [RelayCommand] public void LastPage() => GoToPage(TotalPages - 1);

    [RelayCommand]
    public void NextPage()
    {
        if (ViewMode == ViewMode.Webtoon)
            return;
        // Double mode moves past both pages of the spread on screen. Once the last page is on
        // screen, the boundary event fires instead of moving.
        int last = Math.Max(CurrentIndex, SpreadPartner(CurrentIndex));
        if (TotalPages == 0 || last >= TotalPages - 1)
        {
            BoundaryReached?.Invoke(1);
            return;
        }
        GoToPage(last + 1);
    }

    [RelayCommand]
    public void PrevPage()
    {
        if (ViewMode == ViewMode.Webtoon)
            return;
        int partner = SpreadPartner(CurrentIndex);
        // The step back lands before the first page of the spread on screen. For example, in
        // Double mode with the offset on and index 2, the partner is 1, so the target is 0.
        int first = partner < 0 ? CurrentIndex : Math.Min(CurrentIndex, partner);
        if (first <= 0)
        {
            BoundaryReached?.Invoke(-1);
            return;
        }
        GoToPage(first - 1);
    }

    public void JumpToPageText(string text)
    {
        // The text is 1-based, and anything that does not parse is ignored. Out-of-range numbers
        // are clamped by GoToPage.
        if (int.TryParse(text, out var page))
            GoToPage(page - 1);
    }

    public void SetProgressRatio(double ratio)
    {
        if (TotalPages <= 1)
            return;
        // For example, a ratio of 0.5 with 11 pages gives index 5. Ratios outside 0..1 are clamped
        // first.
        var index = (int)Math.Round(Math.Clamp(ratio, 0, 1) * (TotalPages - 1));
        GoToPage(index);
    }

    public string? GetChapterNameForPage(int pageIndex)
    {
        // Returns null for single-chapter comics, and also when the page comes before the first
        // chapter's FirstIndex.
        if (!HasMultipleChapters || Chapters.Count <= 1)
            return null;

        string? current = null;
        for (int i = 0; i < Chapters.Count; i++)
        {
            if (Chapters[i].FirstIndex > pageIndex)
                break;
            current = Chapters[i].DisplayName;
        }

        return current;
    }

    [RelayCommand]
    private void SetFitMode(string modeName)
    {
        // The name is parsed ignoring case, and unknown names are ignored. Changing the fit mode
        // resets the zoom to 1.0 and writes the mode to the global settings.
        if (Enum.TryParse<FitMode>(modeName, true, out var mode))
        {
            ZoomFactor = 1.0;
            FitMode = mode;
            _settings.FitMode = mode;
            OnPropertyChanged(nameof(IsFitWidth));
            OnPropertyChanged(nameof(IsFitHeight));
            OnPropertyChanged(nameof(IsFitOriginal));
        }
    }

    [RelayCommand]
    private void SetViewMode(string modeName)
    {
        if (Enum.TryParse<ViewMode>(modeName, true, out var mode))
        {
            ViewMode = mode;
            _settings.ViewMode = mode;

            // The webtoon list is built before rendering so the visible range can be loaded
            // straight away.
            if (mode == ViewMode.Webtoon)
                BuildWebtoonList();

            OnPropertyChanged(nameof(IsWebtoonMode));
            OnPropertyChanged(nameof(IsSingleMode));
            OnPropertyChanged(nameof(IsDoubleMode));
            _ = RenderCurrentPageAsync();
        }
    }

    [RelayCommand]
    public void ToggleManga()
    {
        // Stored in the global settings, so manga mode carries over to other comics.
        MangaMode = !MangaMode;
        _settings.MangaMode = MangaMode;
        _ = RenderCurrentPageAsync();
        ShowHud(_loc[MangaMode ? "hud.mangaOn" : "hud.mangaOff"]);
    }

    [RelayCommand]
    public void ToggleThumbs()
    {
        ThumbsVisible = !ThumbsVisible;
        if (ThumbsVisible)
        {
            // When the panel opens, only the first 20 thumbnails are asked to load.
            for (int i = 0; i < Math.Min(20, Thumbnails.Count); i++)
                Thumbnails[i].EnsureLoaded();
        }
        ShowHud(_loc[ThumbsVisible ? "hud.thumbsShown" : "hud.thumbsHidden"]);
    }

    [RelayCommand]
    public void ToggleAutoLevels()
    {
        // The AutoLevels change handler saves the value and reloads the processed pages.
        AutoLevels = !AutoLevels;
        ShowHud(_loc[AutoLevels ? "hud.autoLevelsOn" : "hud.autoLevelsOff"]);
    }

    [RelayCommand]
    public void ToggleAutoCrop()
    {
        // The AutoCrop change handler saves the value and reloads the pages. No HUD message is
        // shown for this toggle.
        AutoCrop = !AutoCrop;
    }

    [RelayCommand]
    public void ToggleEffects() => IsEffectsOpen = !IsEffectsOpen;

    [RelayCommand]
    public void CloseEffects() => IsEffectsOpen = false;

    [RelayCommand]
    private void ResetEffectSlider(string? key)
    {
        // Unknown keys do nothing. Each reset goes through its property's change handler and is
        // saved for this comic.
        switch (key)
        {
            case "Brightness":
                Brightness = 100;
                break;
            case "Contrast":
                Contrast = 100;
                break;
            case "Sharp":
                Sharp = 0;
                break;
        }
    }

    [RelayCommand]
    private void ResetComicEffects()
    {
        // Builds values from the global defaults and passes null to drop this comic's saved
        // record. It then applies the values and reloads the pages.
        var fromGlobal = ComicImageSettings.FromDefaults(_settings);
        _libraryRepo.SaveImageSettings(ComicPath, null);
        ApplyUpdatedComicImageSettings(fromGlobal, reRenderPages: true);
    }

    private void SyncEffectsBackgroundFields()
    {
        // A blank per-comic value falls back to the global background. Any name not listed, such
        // as a hex string, maps to the custom index 5.
        var reader = string.IsNullOrWhiteSpace(ComicImage.ReaderBg) ? _settings.ReaderBg : ComicImage.ReaderBg;
        ComicReaderBgIndex = reader switch
        {
            "default" or "" or null => 0,
            "black" => 1,
            "gray" => 2,
            "white" => 3,
            "cream" => 4,
            _ => 5,
        };

        var resolvedHex = reader switch
        {
            "black" => "#000000",
            "gray" => "#404040",
            "white" => "#FFFFFF",
            "cream" => "#F5F0E1",
            "default" or "" or null => _settings.Theme == "light" ? "#e8e8ee" : "#0d0d16",
            _ when reader.StartsWith('#') => reader,
            _ => "#0d0d16",
        };

        // If the parse fails, the swatch falls back to the dark default colour.
        ComicReaderBgColor = Color.TryParse(resolvedHex, out var co) ? co : Color.Parse("#0d0d16");
        OnPropertyChanged(nameof(IsComicReaderBgCustom));
    }

    [RelayCommand]
    public void ZoomIn()
    {
        // Each step multiplies or divides by 1.15 within 0.25..4. For example, 1.0 becomes 1.15
        // and then about 1.32.
        ZoomFactor = Math.Clamp(ZoomFactor * 1.15, 0.25, 4);
        ShowHud(_loc.Translate("hud.zoom", ("pct", Math.Round(ZoomFactor * 100))));
    }

    [RelayCommand]
    public void ZoomOut()
    {
        ZoomFactor = Math.Clamp(ZoomFactor / 1.15, 0.25, 4);
        ShowHud(_loc.Translate("hud.zoom", ("pct", Math.Round(ZoomFactor * 100))));
    }

    public void ResetZoom()
    {
        ZoomFactor = 1.0;
        ShowHud(_loc.Translate("hud.zoom", ("pct", 100)));
    }

    [RelayCommand]
    public void Rotate90()
    {
        // Cycles through 0, 90, 180 and 270 and stores the value in the global settings.
        Rotation = (Rotation + 90) % 360;
        _settings.Rotation = Rotation;
        ShowHud(_loc.Translate("hud.rotation", ("deg", Rotation)));
    }

    [RelayCommand] private void RequestExport() => ExportRequested?.Invoke();
    [RelayCommand] private void RequestSettings() => SettingsRequested?.Invoke();
    [RelayCommand] private void RequestHelp() => HelpRequested?.Invoke();
    [RelayCommand] private void RequestFullscreen() => FullscreenRequested?.Invoke();

    public void CycleViewMode()
    {
        // Cycles Single, then Double, then Webtoon, then back to Single.
        var next = ViewMode switch
        {
            ViewMode.Single => ViewMode.Double,
            ViewMode.Double => ViewMode.Webtoon,
            _ => ViewMode.Single
        };
        // SetViewMode stores the mode and re-renders, so only the HUD text is chosen here.
        SetViewMode(next.ToString());
        var key = next switch
        {
            ViewMode.Single => "hud.viewSingle",
            ViewMode.Double => "hud.viewDouble",
            _ => "hud.viewWebtoon"
        };
        ShowHud(_loc[key]);
    }

    public void CycleFitMode()
    {
        // Cycles FitWidth, then FitHeight, then Original, then back to FitWidth.
        var next = FitMode switch
        {
            FitMode.FitWidth => FitMode.FitHeight,
            FitMode.FitHeight => FitMode.Original,
            _ => FitMode.FitWidth
        };
        SetFitMode(next.ToString());
        var key = next switch
        {
            FitMode.FitWidth => "hud.fitWidth",
            FitMode.FitHeight => "hud.fitHeight",
            _ => "hud.fitOriginal"
        };
        ShowHud(_loc[key]);
    }

    /// <summary>
    /// Replaces ComicImage and copies its values into the bound properties under suppression, so
    /// nothing is saved back. With reRenderPages, the processed pages are dropped and rendered
    /// again.
    /// </summary>
    public void ApplyUpdatedComicImageSettings(ComicImageSettings updated, bool reRenderPages)
    {
        ComicImage = updated;
        _suppressEffectsSync = true;
        Brightness = updated.Brightness;
        Contrast = updated.Contrast;
        Sharp = updated.Sharp;
        AutoLevels = updated.AutoLevels;
        AutoCrop = updated.AutoCrop;
        SyncEffectsBackgroundFields();
        _suppressEffectsSync = false;
        ApplyReaderBackground();
        if (reRenderPages)
        {
            ReloadProcessedPages();
        }
    }

    private void ScheduleSaveProgress()
    {
        _saveDebounceCts?.Cancel();
        _saveDebounceCts?.Dispose();
        _saveDebounceCts = new CancellationTokenSource();
        var ct = _saveDebounceCts.Token;

        // Runs the save on the thread pool after 500 ms. Cancellation from a newer page change is
        // swallowed.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(500, ct).ConfigureAwait(false);
                SaveProgressNow();
            }
            catch (OperationCanceledException)
            {
            }
        }, ct);
    }

    /// <summary>
    /// Writes the current index and page count to the library for this path, then calls the session
    /// callback. It does nothing after Dispose or for an empty comic.
    /// </summary>
    public void SaveProgressNow()
    {
        if (_disposed || TotalPages == 0)
            return;

        _libraryRepo.UpdateProgress(ComicPath, CurrentIndex, TotalPages);
        _onSessionChanged();
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed)
            return;

        _disposed = true;
        // Pending work is cancelled before the resources it uses are disposed.
        _renderCts?.Cancel();
        _renderCts?.Dispose();
        _saveDebounceCts?.Cancel();
        _saveDebounceCts?.Dispose();
        _hudCts?.Cancel();
        _hudCts?.Dispose();
        // Clearing the slots releases their bitmaps through the change handlers before the cache
        // is disposed.
        LeftBitmap = null;
        RightBitmap = null;
        _cache.Dispose();
        _source.Dispose();
        _thumbLoadGate.Dispose();
    }

    /// <summary>
    /// Releases the reference held by the replaced value. The new value's reference passes to the
    /// property.
    /// </summary>
    partial void OnLeftBitmapChanged(SharedBitmap? oldValue, SharedBitmap? newValue) => oldValue?.Release();
    partial void OnRightBitmapChanged(SharedBitmap? oldValue, SharedBitmap? newValue) => oldValue?.Release();

    /// <summary>
    /// Saves every change for this comic. Unlike AutoLevels and AutoCrop, it does not reload the
    /// processed pages.
    /// </summary>
    partial void OnBrightnessChanged(int value)
    {
        if (_suppressEffectsSync)
            return;
        ComicImage.Brightness = value;
        _libraryRepo.SaveImageSettings(ComicPath, ComicImage);
    }

    partial void OnContrastChanged(int value)
    {
        if (_suppressEffectsSync)
            return;
        ComicImage.Contrast = value;
        _libraryRepo.SaveImageSettings(ComicPath, ComicImage);
    }

    partial void OnSharpChanged(int value)
    {
        if (_suppressEffectsSync)
            return;
        ComicImage.Sharp = value;
        _libraryRepo.SaveImageSettings(ComicPath, ComicImage);
    }

    /// <summary>
    /// Auto-levels is passed to every GetPageBitmapAsync call, so the cached processed pages are
    /// dropped and rendered again.
    /// </summary>
    partial void OnAutoLevelsChanged(bool value)
    {
        if (_suppressEffectsSync)
            return;
        ComicImage.AutoLevels = value;
        _libraryRepo.SaveImageSettings(ComicPath, ComicImage);
        ReloadProcessedPages();
    }

    partial void OnComicReaderBgColorChanged(Color value)
    {
        if (_suppressEffectsSync)
            return;
        // Keeps only R, G and B as #RRGGBB; alpha is not stored.
        var hex = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
        // The index is moved to the custom entry under suppression, so its handler does not save
        // the colour as well.
        _suppressEffectsSync = true;
        ComicReaderBgIndex = 5;
        _suppressEffectsSync = false;
        OnPropertyChanged(nameof(IsComicReaderBgCustom));
        ComicImage.ReaderBg = hex;
        _libraryRepo.SaveImageSettings(ComicPath, ComicImage);
        ApplyReaderBackground();
    }

    partial void OnComicReaderBgIndexChanged(int value)
    {
        // Raised even while suppressed, because the custom flag depends on this index whoever
        // changes it.
        OnPropertyChanged(nameof(IsComicReaderBgCustom));
        if (_suppressEffectsSync)
            return;
        if (value == 5)
        {
            // Choosing the custom entry saves the colour the swatch is showing now.
            var hex = $"#{ComicReaderBgColor.R:X2}{ComicReaderBgColor.G:X2}{ComicReaderBgColor.B:X2}";
            ComicImage.ReaderBg = hex;
            _libraryRepo.SaveImageSettings(ComicPath, ComicImage);
            ApplyReaderBackground();
            return;
        }

        var opt = value switch
        {
            1 => "black",
            2 => "gray",
            3 => "white",
            4 => "cream",
            _ => "default",
        };
        ComicImage.ReaderBg = opt;
        _libraryRepo.SaveImageSettings(ComicPath, ComicImage);
        ApplyReaderBackground();
        // Refreshes the swatch to the chosen preset's colour under suppression, so the colour
        // handler does not save it back as a custom hex.
        _suppressEffectsSync = true;
        SyncEffectsBackgroundFields();
        _suppressEffectsSync = false;
    }

    partial void OnAutoCropChanged(bool value)
    {
        if (_suppressEffectsSync)
            return;
        ComicImage.AutoCrop = value;
        _libraryRepo.SaveImageSettings(ComicPath, ComicImage);
        ReloadProcessedPages();
    }

    partial void OnThumbSizeIndexChanged(int value)
    {
        if (_suppressThumbSync)
            return;

        // The index is clamped to 0..2 before it becomes a preset. It is stored in the global
        // settings, the columns are adapted from the current panel width and saved for this comic,
        // and listeners are then notified.
        var preset = (ThumbSizePreset)Math.Clamp(value, 0, 2);
        _settings.ThumbSize = preset;
        ApplyThumbSizeLayout(adaptFromCurrentWidth: true);
        ThumbSettingsChanged?.Invoke();
    }
}
