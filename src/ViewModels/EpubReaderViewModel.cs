/*
 * Drives an EPUB reading view: it loads one chapter's content blocks from the book and shows them
 * whole in scroll mode, or split into pages sized to the viewport in paginated mode, while keeping
 * chapter and page progress and a status line. The constructor reads reader options from
 * AppSettings with saving suppressed. Afterwards each option's change handler writes the value
 * back through the settings repository and then either re-paginates or raises ContentUpdated. All
 * chapter navigation goes through GoToChapter and LoadChapter, and a chapter change schedules a
 * debounced progress save. The view reports viewport size and may supply PageHeightMeasurer for
 * pagination, and Dispose detaches the language handler, cancels pending timers and disposes the
 * book.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolnoLix.Data;
using SolnoLix.Models;
using SolnoLix.Services;
using SolnoLix.Services.Epub;

namespace SolnoLix.ViewModels;

public sealed partial class EpubReaderViewModel : ViewModelBase, IDisposable
{
    private readonly EpubBook _book;
    private readonly LibraryRepository _libraryRepo;
    private readonly SettingsRepository _settingsRepo;
    private readonly AppSettings _settings;
    private readonly LocalizationService _loc;
    /// <summary>
    /// Invoked after every progress write in SaveProgressNow.
    /// </summary>
    private readonly Action _onSessionChanged;
    /// <summary>
    /// Kept in a field so Dispose can unsubscribe the same delegate instance from the localization
    /// service.
    /// </summary>
    private readonly System.ComponentModel.PropertyChangedEventHandler _onLanguageChanged;
    /// <summary>
    /// All blocks of the current chapter; scroll mode shows them directly and pagination splits
    /// them into pages.
    /// </summary>
    private IReadOnlyList<EpubContentBlock> _chapterBlocks = Array.Empty<EpubContentBlock>();
    /// <summary>
    /// Starts as one empty page so indexing page 0 is valid before the first pagination.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<EpubContentBlock>> _paginatedPages = new[] { Array.Empty<EpubContentBlock>() };
    /// <summary>
    /// Timer for hiding the HUD; ShowHud cancels and replaces it on each call.
    /// </summary>
    private CancellationTokenSource? _hudCts;
    /// <summary>
    /// Token of the pending debounced progress save; replaced on every schedule.
    /// </summary>
    private CancellationTokenSource? _saveDebounceCts;
    private bool _disposed;
    /// <summary>
    /// True while the constructor loads stored settings, so change handlers update visuals but
    /// write nothing back to the repository.
    /// </summary>
    private bool _suppressOptionSave;
    /// <summary>
    /// Fallback viewport size used until UpdateViewportSize reports the real one.
    /// </summary>
    private double _viewportWidth = 820;
    private double _viewportHeight = 680;

    public EpubReaderViewModel(EpubBook book,
                               LibraryRepository libraryRepo,
                               SettingsRepository settingsRepo,
                               AppSettings settings,
                               LocalizationService loc,
                               int initialChapterIndex,
                               Action onSessionChanged)
    {
        _book = book;
        _libraryRepo = libraryRepo;
        _settingsRepo = settingsRepo;
        _settings = settings;
        _loc = loc;
        _onSessionChanged = onSessionChanged;

        foreach (var item in book.Toc)
            TocItems.Add(item);
        // Filled before FontChoiceIndex is resolved, because that index is looked up in this list.
        foreach (var f in EpubFontService.LoadFonts(null))
            AvailableFonts.Add(f);

        TotalChapters = book.Chapters.Count;
        // Example: a stored index of 12 in a 10-chapter book becomes 9; an empty book stays at 0.
        CurrentChapterIndex = TotalChapters > 0 ? Math.Clamp(initialChapterIndex, 0, TotalChapters - 1) : 0;

        _suppressOptionSave = true;

        // Cargamos los ajustes guardados del usuario.
        ReadingMode = _settings.EpubReadingMode;
        // ReadingMode is assigned directly because the index handler only fires when the index
        // differs from its default 0.
        ReadingModeIndex = (int)ReadingMode;
        ThemeIndex = (int)_settings.EpubTheme;
        // Resolves the stored font key, with the stored family name as a second input, to a
        // position in AvailableFonts.
        FontChoiceIndex = EpubFontService.FindFontIndex(_settings.EpubFontKey, AvailableFonts, _settings.EpubFontFamily);
        JustifyText = _settings.EpubJustify;
        // Unparseable stored colors fall back to the same colors the light theme uses.
        CustomBgColor = Color.TryParse(_settings.EpubCustomBg, out var bg) ? bg : Color.Parse("#FAF9F5");
        CustomFgColor = Color.TryParse(_settings.EpubCustomFg, out var fg) ? fg : Color.Parse("#1F1F24");
        // Stored values are clamped to the same ranges the handlers and commands use, so an
        // out-of-range setting can't break the layout.
        FontSize = Math.Clamp(_settings.EpubFontSize, 12, 36);
        LineHeight = Math.Clamp(_settings.EpubLineHeight, 1.2, 2.4);
        MaxReadingWidth = Math.Clamp(_settings.EpubMaxWidth, 480, 4000);
        MarginTop = Math.Clamp(_settings.EpubMarginTop, 0, 140);
        MarginBottom = Math.Clamp(_settings.EpubMarginBottom, 0, 140);
        MarginLeft = Math.Clamp(_settings.EpubMarginLeft, 0, 180);
        MarginRight = Math.Clamp(_settings.EpubMarginRight, 0, 180);
        TocWidth = Math.Clamp(_settings.EpubTocWidth, 180, 500);

        _suppressOptionSave = false;

        // Brushes, font and the first chapter are applied after suppression ends; pagination here
        // uses the fallback viewport size until the view reports its own.
        ApplyThemeBrushes();
        ApplyFontFamily();
        LoadChapter(CurrentChapterIndex, goToLastPage: false);

        // The status text embeds localized labels, so it is rebuilt on any language change.
        _onLanguageChanged = (_, _) => UpdateStatus();
        _loc.PropertyChanged += _onLanguageChanged;
    }

    // ---- Propiedades expuestas a la vista ----

    public EpubBook Book => _book;
    public LocalizationService Loc => _loc;
    public string BookPath => _book.FilePath;
    public string BookTitle => _book.Title;
    /// <summary>
    /// The blocks the view renders: the whole chapter in scroll mode, or one entry of
    /// _paginatedPages in paginated mode.
    /// </summary>
    public IReadOnlyList<EpubContentBlock> VisibleBlocks { get; private set; } = Array.Empty<EpubContentBlock>();
    public ObservableCollection<EpubTocItem> TocItems { get; } = new();
    public ObservableCollection<EpubFontChoice> AvailableFonts { get; } = new();

    [ObservableProperty] private int _currentChapterIndex;
    [ObservableProperty] private int _totalChapters;
    [ObservableProperty] private string _currentChapterTitle = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private EpubReadingMode _readingMode;
    [ObservableProperty] private int _readingModeIndex;
    [ObservableProperty] private int _currentPageInChapter;
    [ObservableProperty] private int _totalPagesInChapter = 1;
    [ObservableProperty] private bool _isTocVisible;
    [ObservableProperty] private double _tocWidth = 280;
    [ObservableProperty] private bool _isOptionsOpen;
    [ObservableProperty] private int _themeIndex;
    [ObservableProperty] private Color _customBgColor = Color.Parse("#FAF9F5");
    [ObservableProperty] private Color _customFgColor = Color.Parse("#1F1F24");
    [ObservableProperty] private int _fontChoiceIndex;
    [ObservableProperty] private double _fontSize = 18;
    [ObservableProperty] private double _lineHeight = 1.6;
    [ObservableProperty] private bool _justifyText = false;
    [ObservableProperty] private double _maxReadingWidth = 740;
    [ObservableProperty] private double _marginTop = 28;
    [ObservableProperty] private double _marginBottom = 28;
    [ObservableProperty] private double _marginLeft = 36;
    [ObservableProperty] private double _marginRight = 36;
    /// <summary>
    /// Width left for the column after margins and scrollbar reserve, never below 480; kept up to
    /// date by UpdateAvailableColumnWidth.
    /// </summary>
    [ObservableProperty] private double _maxAvailableColumnWidth = 1200;

    [ObservableProperty] private IBrush _pageBgBrush = new SolidColorBrush(Color.Parse("#12121a"), 1);
    [ObservableProperty] private IBrush _pageTextBrush = new SolidColorBrush(Color.Parse("#e6e6f0"), 1);
    [ObservableProperty] private IBrush _pageMutedBrush = new SolidColorBrush(Color.Parse("#9898b8"), 1);
    [ObservableProperty] private IBrush _pageQuoteBgBrush = new SolidColorBrush(Color.Parse("#1c1c2c"), 1);
    [ObservableProperty] private FontFamily _readerFontFamily = new("Georgia, Times New Roman, serif");

    [ObservableProperty] private string _hudMessage = "";
    [ObservableProperty] private bool _isHudVisible;
    [ObservableProperty] private bool _isFullscreen;
    [ObservableProperty] private bool _barsHidden;

    public Thickness PagePadding => new(MarginLeft, MarginTop, MarginRight, MarginBottom);
    // Ancho efectivo de columna, limitado por el ancho disponible de la ventana.
    public double EffectiveColumnWidth => Math.Clamp(MaxReadingWidth, 480d, Math.Max(480d, MaxAvailableColumnWidth));
    /// <summary>
    /// True for a chapter opening that is only an image (first chapter, first page, one image
    /// block); the panel then spans the usable viewport width instead of the text column.
    /// </summary>
    public bool IsFullPageFirstImage => CurrentChapterIndex == 0
                                        && CurrentPageInChapter == 0
                                        && VisibleBlocks.Count == 1
                                        && VisibleBlocks[0].Kind == EpubBlockKind.Image;
    /// <summary>
    /// Viewport height minus vertical margins, at least 140; the same formula RebuildPagination
    /// uses for page height.
    /// </summary>
    public double UsableViewportHeight => Math.Max(140, _viewportHeight - MarginTop - MarginBottom);
    /// <summary>
    /// The 18 px scrollbar reserve applies only in scroll mode.
    /// </summary>
    public double UsableViewportWidth => Math.Max(200, _viewportWidth - MarginLeft - MarginRight - (IsScrollMode ? 18 : 0));
    public double ActivePanelWidth => IsFullPageFirstImage ? UsableViewportWidth : EffectiveColumnWidth;
    public bool IsScrollMode => ReadingMode == EpubReadingMode.Scroll;
    public bool IsPaginatedMode => ReadingMode == EpubReadingMode.Paginated;
    /// <summary>
    /// Same index the custom color handlers check before reapplying brushes.
    /// </summary>
    public bool IsCustomTheme => ThemeIndex == 3;

    public bool ShowBars => !IsFullscreen && !BarsHidden;

    /// <summary>
    /// Optional callback from the view that measures the height of a set of blocks; handed to
    /// PaginateBlocks on every rebuild.
    /// </summary>
    public Func<IReadOnlyList<EpubContentBlock>, double>? PageHeightMeasurer { get; set; }

    // Eventos
    public event Action? ContentUpdated;
    public event Action? SettingsRequested;
    public event Action? HelpRequested;
    public event Action? FullscreenRequested;

    /// <summary>
    /// ShowBars is computed, so its change is raised by hand after both flags are set.
    /// </summary>
    public void SetWindowVisualState(bool isFullscreen, bool barsHidden)
    {
        IsFullscreen = isFullscreen;
        BarsHidden = barsHidden;
        OnPropertyChanged(nameof(ShowBars));
    }

    public void UpdateViewportSize(double width, double height)
    {
        // Zero or negative sizes are ignored. A change of 4 px or less still updates the metrics
        // but keeps the current pages, e.g. 820 to 823 wide.
        if (width <= 0 || height <= 0) return;
        var changed = Math.Abs(_viewportWidth - width) > 4 || Math.Abs(_viewportHeight - height) > 4;
        _viewportWidth = width; _viewportHeight = height;
        UpdateAvailableColumnWidth();
        NotifyLayoutMetricsChanged();
        if (changed && IsPaginatedMode) RebuildPagination(keepRatio: true);
    }

    /// <summary>
    /// Raises the computed layout properties that depend on viewport, margins, mode or current
    /// page.
    /// </summary>
    private void NotifyLayoutMetricsChanged()
    {
        OnPropertyChanged(nameof(IsFullPageFirstImage));
        OnPropertyChanged(nameof(UsableViewportHeight));
        OnPropertyChanged(nameof(UsableViewportWidth));
        OnPropertyChanged(nameof(ActivePanelWidth));
    }

    /// <summary>
    /// Example: viewport 1000, margins 36 and 36, scroll mode gives floor(1000-72-18) = 910. A
    /// difference of 1 px or less leaves the property unchanged.
    /// </summary>
    private void UpdateAvailableColumnWidth()
    {
        var scrollbarReserve = IsScrollMode ? 18d : 0d;
        var available = Math.Max(480, Math.Floor(_viewportWidth - MarginLeft - MarginRight - scrollbarReserve));
        if (Math.Abs(MaxAvailableColumnWidth - available) > 1)
            MaxAvailableColumnWidth = available;
        OnPropertyChanged(nameof(EffectiveColumnWidth));
        OnPropertyChanged(nameof(ActivePanelWidth));
    }

    // ---- Navegación ----

    public void GoToChapter(int index, bool goToLastPage = false, bool persist = true)
    {
        // Empty books ignore navigation; out-of-range indices are clamped rather than rejected.
        if (TotalChapters == 0) return;
        var target = Math.Clamp(index, 0, TotalChapters - 1);
        LoadChapter(target, goToLastPage);
        // With persist false the move happens without scheduling a progress save.
        if (persist) ScheduleSaveProgress();
    }

    public void GoToTocItem(EpubTocItem? item)
    {
        // Entries with a negative chapter index are ignored.
        if (item is null || item.ChapterIndex < 0) return;
        GoToChapter(item.ChapterIndex);
    }

    private void LoadChapter(int index, bool goToLastPage)
    {
        // Empty book: clear the content and notify the view so it renders nothing.
        if (TotalChapters == 0)
        {
            _chapterBlocks = Array.Empty<EpubContentBlock>();
            VisibleBlocks = Array.Empty<EpubContentBlock>();
            ContentUpdated?.Invoke();
            return;
        }
        CurrentChapterIndex = Math.Clamp(index, 0, TotalChapters - 1);
        var chapter = _book.Chapters[CurrentChapterIndex];
        CurrentChapterTitle = chapter.Title;
        UpdateTocHighlights(TocItems, CurrentChapterIndex);
        // Blocks are read from the book again on each chapter load.
        _chapterBlocks = _book.ReadChapterBlocks(CurrentChapterIndex);

        if (IsPaginatedMode)
        {
            // Pagination keeps the old page index only clamped; it is then replaced by 0 or by the
            // last page, so PrevStep from the next chapter lands on the last page.
            RebuildPagination(keepRatio: false);
            CurrentPageInChapter = goToLastPage ? Math.Max(0, TotalPagesInChapter - 1) : 0;
            VisibleBlocks = _paginatedPages[CurrentPageInChapter];
        }
        else
        {
            CurrentPageInChapter = 0;
            TotalPagesInChapter = 1;
            VisibleBlocks = _chapterBlocks;
        }
        UpdateStatus();
        NotifyLayoutMetricsChanged();

        ContentUpdated?.Invoke();
    }

    private void RebuildPagination(bool keepRatio)
    {
        // Position as a fraction of the chapter, taken before re-paginating. Example: index 2 of 5
        // pages gives 2/4 = 0.5; if the new layout has 9 pages, round(0.5*8) = 4, so page 5 is
        // shown. A single page gives 0.
        var ratio = TotalPagesInChapter > 1 ? CurrentPageInChapter / (double)(TotalPagesInChapter - 1) : 0;
        var usableHeight = Math.Max(140, _viewportHeight - MarginTop - MarginBottom);
        var usableWidth = EffectiveColumnWidth;
        // Pages depend on usable height, column width, font size and line height, so every change
        // to those runs this again.
        _paginatedPages = EpubHtmlParser.PaginateBlocks(_chapterBlocks, usableHeight, usableWidth, FontSize, LineHeight, PageHeightMeasurer);
        // TotalPagesInChapter never drops below 1.
        TotalPagesInChapter = Math.Max(1, _paginatedPages.Count);
        CurrentPageInChapter = keepRatio
            ? Math.Clamp((int)Math.Round(ratio * (TotalPagesInChapter - 1)), 0, TotalPagesInChapter - 1)
            : Math.Clamp(CurrentPageInChapter, 0, TotalPagesInChapter - 1);
        VisibleBlocks = _paginatedPages[CurrentPageInChapter];
        UpdateStatus();
        NotifyLayoutMetricsChanged();
        ContentUpdated?.Invoke();
    }

    /// <summary>
    /// Recurses into children so nested entries are marked too; every entry whose chapter index
    /// matches becomes active.
    /// </summary>
    private static void UpdateTocHighlights(IEnumerable<EpubTocItem> items, int activeChapter)
    {
        foreach (var item in items)
        {
            item.IsActive = item.ChapterIndex == activeChapter;
            if (item.Children.Count > 0) UpdateTocHighlights(item.Children, activeChapter);
        }
    }

    private void UpdateStatus()
    {
        if (TotalChapters == 0)
        {
            StatusText = "";
            ProgressPercent = 0;
            return;
        }
        if (IsPaginatedMode)
        {
            // Paginated progress adds the pages read in the current chapter as a fraction of one
            // chapter. Example: chapter index 2 of 10, page 3 of 4 gives (2 + 3/4)/10*100 = 27.5%.
            var pct = (CurrentChapterIndex + (CurrentPageInChapter + 1.0) / TotalPagesInChapter) / TotalChapters * 100;
            ProgressPercent = Math.Clamp(pct, 0, 100);
            StatusText = $"{_loc["epub.chapter"]} {CurrentChapterIndex + 1}/{TotalChapters} · {_loc["epub.page"]} {CurrentPageInChapter + 1}/{TotalPagesInChapter} ({Math.Round(ProgressPercent)}%)";
        }
        else
        {
            // Scroll progress counts chapters only: first is 0%, last is 100%, a one-chapter book
            // shows 100%. Example: index 4 of 11 gives 4*100/10 = 40%.
            var pct = TotalChapters > 1 ? CurrentChapterIndex * 100.0 / (TotalChapters - 1) : 100;
            ProgressPercent = pct;
            StatusText = $"{_loc["epub.chapter"]} {CurrentChapterIndex + 1}/{TotalChapters} ({Math.Round(pct)}%)";
        }
    }

    /// <summary>
    /// Paginated mode turns pages up to the chapter's last page and then opens the next chapter;
    /// scroll mode moves a whole chapter. At the end of the book nothing happens.
    /// </summary>
    [RelayCommand]
    public void NextStep()
    {
        if (TotalChapters == 0) return;
        if (IsPaginatedMode)
        {
            if (CurrentPageInChapter + 1 < TotalPagesInChapter)
            {
                CurrentPageInChapter++;
                // Turning a page stays inside the chapter, so no reload and no progress save
                // happen.
                VisibleBlocks = _paginatedPages[CurrentPageInChapter];
                UpdateStatus();
                NotifyLayoutMetricsChanged();
                ContentUpdated?.Invoke();
                return;
            }
            if (CurrentChapterIndex + 1 < TotalChapters) GoToChapter(CurrentChapterIndex + 1);
        }
        else if (CurrentChapterIndex + 1 < TotalChapters)
        {
            GoToChapter(CurrentChapterIndex + 1);
        }
    }

    [RelayCommand]
    public void PrevStep()
    {
        if (TotalChapters == 0) return;
        if (IsPaginatedMode && CurrentPageInChapter > 0)
        {
            CurrentPageInChapter--;
            VisibleBlocks = _paginatedPages[CurrentPageInChapter];
            UpdateStatus();
            NotifyLayoutMetricsChanged();
            ContentUpdated?.Invoke();
            return;
        }
        // Going back across a chapter boundary in paginated mode opens the previous chapter on its
        // last page.
        if (CurrentChapterIndex > 0) GoToChapter(CurrentChapterIndex - 1, goToLastPage: IsPaginatedMode);
    }

    [RelayCommand]
    public void FirstChapter() => GoToChapter(0);

    [RelayCommand]
    public void LastChapter() => GoToChapter(TotalChapters - 1, goToLastPage: IsPaginatedMode);

    [RelayCommand] public void ToggleToc() => IsTocVisible = !IsTocVisible;
    [RelayCommand] public void ToggleOptions() => IsOptionsOpen = !IsOptionsOpen;
    [RelayCommand] public void ToggleJustify() => JustifyText = !JustifyText;
    /// <summary>
    /// Steps of 40 px start from the effective width, not the stored one, so a press acts visibly
    /// even when the stored width exceeds the window; increases are capped at the available width.
    /// </summary>
    [RelayCommand] public void DecreaseColumnWidth() => MaxReadingWidth = Math.Max(480, EffectiveColumnWidth - 40);
    [RelayCommand] public void IncreaseColumnWidth() => MaxReadingWidth = Math.Min(MaxAvailableColumnWidth, EffectiveColumnWidth + 40);
    [RelayCommand] public void IncreaseFont() => FontSize = Math.Min(36, FontSize + 1);
    [RelayCommand] public void DecreaseFont() => FontSize = Math.Max(12, FontSize - 1);
    [RelayCommand] private void RequestSettings() => SettingsRequested?.Invoke();
    [RelayCommand] private void RequestHelp() => HelpRequested?.Invoke();
    [RelayCommand] private void RequestFullscreen() => FullscreenRequested?.Invoke();

    /// <summary>
    /// Maps a 0 to 1 slider position to a chapter index. Example: 0.5 with 11 chapters gives
    /// round(0.5*10) = 5.
    /// </summary>
    public void SetProgressRatio(double ratio)
    {
        if (TotalChapters <= 0) return;
        var chapter = (int)Math.Round(Math.Clamp(ratio, 0d, 1d) * Math.Max(0, TotalChapters - 1));
        GoToChapter(Math.Clamp(chapter, 0, TotalChapters - 1));
    }

    /// <summary>
    /// The in-memory setting is always updated; the repository is written only when persist is set.
    /// </summary>
    public void SetTocWidth(double width, bool persist)
    {
        var clamped = Math.Clamp(width, 180d, 500d);
        TocWidth = clamped;
        _settings.EpubTocWidth = clamped;
        if (persist)
            _settingsRepo.Set("EpubTocWidth", clamped);
    }

    // ---- Tema ----

    partial void OnThemeIndexChanged(int value)
    {
        // Clamped so an index outside 0 to 3 still maps to a theme.
        var theme = (EpubTheme)Math.Clamp(value, 0, 3);
        OnPropertyChanged(nameof(IsCustomTheme));
        if (!_suppressOptionSave)
        {
            _settings.EpubTheme = theme;
            _settingsRepo.Set("EpubTheme", theme);
        }
        ApplyThemeBrushes();
        ContentUpdated?.Invoke();
    }

    partial void OnCustomBgColorChanged(Color value)
    {
        // Stored as #RRGGBB, so alpha is dropped; brushes are rebuilt only while the custom theme
        // is active.
        var hex = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
        if (!_suppressOptionSave) { _settings.EpubCustomBg = hex; _settingsRepo.Set("EpubCustomBg", hex); }
        if (ThemeIndex == 3) { ApplyThemeBrushes(); ContentUpdated?.Invoke(); }
    }

    partial void OnCustomFgColorChanged(Color value)
    {
        var hex = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
        if (!_suppressOptionSave) { _settings.EpubCustomFg = hex; _settingsRepo.Set("EpubCustomFg", hex); }
        if (ThemeIndex == 3) { ApplyThemeBrushes(); ContentUpdated?.Invoke(); }
    }

    /// <summary>
    /// Each theme replaces all four brushes; the custom theme derives muted text and quote
    /// background from its two colors.
    /// </summary>
    private void ApplyThemeBrushes()
    {
        switch ((EpubTheme)Math.Clamp(ThemeIndex, 0, 3))
        {
            case EpubTheme.Light:
                PageBgBrush = new SolidColorBrush(Color.Parse("#FAF9F5"));
                PageTextBrush = new SolidColorBrush(Color.Parse("#1F1F24"));
                PageMutedBrush = new SolidColorBrush(Color.Parse("#606070"));
                PageQuoteBgBrush = new SolidColorBrush(Color.Parse("#EFECE4"));
                break;
            case EpubTheme.Sepia:
                PageBgBrush = new SolidColorBrush(Color.Parse("#F4ECD8"));
                PageTextBrush = new SolidColorBrush(Color.Parse("#3B2F23"));
                PageMutedBrush = new SolidColorBrush(Color.Parse("#7A6752"));
                PageQuoteBgBrush = new SolidColorBrush(Color.Parse("#EADEC3"));
                break;
            case EpubTheme.Custom:
                PageBgBrush = new SolidColorBrush(CustomBgColor);
                PageTextBrush = new SolidColorBrush(CustomFgColor);
                // Muted text is 55% foreground over background, while the quote background is only
                // an 8% tint.
                PageMutedBrush = new SolidColorBrush(BlendColor(CustomFgColor, CustomBgColor, 0.55));
                PageQuoteBgBrush = new SolidColorBrush(BlendColor(CustomFgColor, CustomBgColor, 0.08));
                break;
            default:
                PageBgBrush = new SolidColorBrush(Color.Parse("#12121A"));
                PageTextBrush = new SolidColorBrush(Color.Parse("#E6E6F0"));
                PageMutedBrush = new SolidColorBrush(Color.Parse("#9494B0"));
                PageQuoteBgBrush = new SolidColorBrush(Color.Parse("#1B1B2B"));
                break;
        }
    }

    /// <summary>
    /// Linear per-channel mix with an opaque result. Example: fg 200, bg 100, weight 0.55 gives
    /// 200*0.55 + 100*0.45 = 155.
    /// </summary>
    private static Color BlendColor(Color fg, Color bg, double fgWeight)
    {
        byte Mix(byte a, byte b) =>
            (byte)Math.Clamp(Math.Round(a * fgWeight + b * (1d - fgWeight)), 0d, 255d);
        return Color.FromArgb(255, Mix(fg.R, bg.R), Mix(fg.G, bg.G), Mix(fg.B, bg.B));
    }

    // ---- Fuente ----

    partial void OnFontChoiceIndexChanged(int value)
    {
        // Indices outside the list, such as -1, are ignored and leave both the font and the
        // setting unchanged.
        if (value < 0 || value >= AvailableFonts.Count) return;
        var key = AvailableFonts[value].Key;
        if (!_suppressOptionSave) { _settings.EpubFontKey = key; _settingsRepo.Set("EpubFontKey", key); }
        ApplyFontFamily();
        // Font metrics move page breaks, so paginated mode re-paginates at the same relative
        // position, while scroll mode only redraws.
        if (IsPaginatedMode) RebuildPagination(keepRatio: true);
        else ContentUpdated?.Invoke();
    }

    partial void OnJustifyTextChanged(bool value)
    {
        if (!_suppressOptionSave) { _settings.EpubJustify = value; _settingsRepo.Set("EpubJustify", value); }
        // Justification can change line wrapping, so pages are rebuilt the same way.
        if (IsPaginatedMode) RebuildPagination(keepRatio: true);
        else ContentUpdated?.Invoke();
    }

    partial void OnFontSizeChanged(double value)
    {
        // The stored setting is clamped and rounded to whole points.
        var clamped = Math.Round(Math.Clamp(value, 12, 36), 0);
        if (!_suppressOptionSave) { _settings.EpubFontSize = clamped; _settingsRepo.Set("EpubFontSize", clamped); }
        if (IsPaginatedMode) RebuildPagination(keepRatio: true);
        else ContentUpdated?.Invoke();
    }

    partial void OnLineHeightChanged(double value)
    {
        // The stored setting is clamped and rounded to two decimals.
        var clamped = Math.Round(Math.Clamp(value, 1.2, 2.4), 2);
        if (!_suppressOptionSave) { _settings.EpubLineHeight = clamped; _settingsRepo.Set("EpubLineHeight", clamped); }
        if (IsPaginatedMode) RebuildPagination(keepRatio: true);
        else ContentUpdated?.Invoke();
    }

    partial void OnMaxReadingWidthChanged(double value)
    {
        var clamped = Math.Round(Math.Clamp(value, 480, 4000), 0);
        // Both computed widths depend on MaxReadingWidth.
        OnPropertyChanged(nameof(EffectiveColumnWidth));
        OnPropertyChanged(nameof(ActivePanelWidth));
        if (!_suppressOptionSave) { _settings.EpubMaxWidth = clamped; _settingsRepo.Set("EpubMaxWidth", clamped); }
        if (IsPaginatedMode) RebuildPagination(keepRatio: true);
        else ContentUpdated?.Invoke();
    }

    partial void OnMarginTopChanged(double value)
    {
        // Vertical margins change the usable page height, so pages are rebuilt; in scroll mode the
        // PagePadding change alone updates the view, and ContentUpdated is not raised.
        var clamped = Math.Round(Math.Clamp(value, 0, 140), 0);
        OnPropertyChanged(nameof(PagePadding));
        NotifyLayoutMetricsChanged();
        if (!_suppressOptionSave) { _settings.EpubMarginTop = clamped; _settingsRepo.Set("EpubMarginTop", clamped); }
        if (IsPaginatedMode) RebuildPagination(keepRatio: true);
    }

    partial void OnMarginBottomChanged(double value)
    {
        var clamped = Math.Round(Math.Clamp(value, 0, 140), 0);
        OnPropertyChanged(nameof(PagePadding));
        NotifyLayoutMetricsChanged();
        if (!_suppressOptionSave) { _settings.EpubMarginBottom = clamped; _settingsRepo.Set("EpubMarginBottom", clamped); }
        if (IsPaginatedMode) RebuildPagination(keepRatio: true);
    }

    partial void OnMarginLeftChanged(double value)
    {
        // Horizontal margins also shrink the available width, which is recomputed before
        // pagination reads EffectiveColumnWidth.
        var clamped = Math.Round(Math.Clamp(value, 0, 180), 0);
        OnPropertyChanged(nameof(PagePadding));
        UpdateAvailableColumnWidth();
        NotifyLayoutMetricsChanged();
        if (!_suppressOptionSave) { _settings.EpubMarginLeft = clamped; _settingsRepo.Set("EpubMarginLeft", clamped); }
        if (IsPaginatedMode) RebuildPagination(keepRatio: true);
    }

    partial void OnMarginRightChanged(double value)
    {
        var clamped = Math.Round(Math.Clamp(value, 0, 180), 0);
        OnPropertyChanged(nameof(PagePadding));
        UpdateAvailableColumnWidth();
        NotifyLayoutMetricsChanged();
        if (!_suppressOptionSave) { _settings.EpubMarginRight = clamped; _settingsRepo.Set("EpubMarginRight", clamped); }
        if (IsPaginatedMode) RebuildPagination(keepRatio: true);
    }

    partial void OnReadingModeIndexChanged(int value)
    {
        // Index 1 is paginated; any other value means scroll.
        var mode = value == 1 ? EpubReadingMode.Paginated : EpubReadingMode.Scroll;
        ReadingMode = mode;
        OnPropertyChanged(nameof(IsScrollMode));
        OnPropertyChanged(nameof(IsPaginatedMode));
        // Recomputed because the scrollbar reserve applies only in scroll mode.
        UpdateAvailableColumnWidth();
        if (!_suppressOptionSave)
        {
            _settings.EpubReadingMode = mode;
            _settingsRepo.Set("EpubReadingMode", mode);
        }
        if (IsPaginatedMode)
        {
            // Keeps the current page index, clamped to the new page count; going back to scroll
            // shows the whole chapter and progress ignores pages.
            RebuildPagination(keepRatio: false);
        }
        else
        {
            VisibleBlocks = _chapterBlocks;
            UpdateStatus();
            NotifyLayoutMetricsChanged();
            ContentUpdated?.Invoke();
        }
    }

    private void ApplyFontFamily()
    {
        // Uses the selected list entry when the index is valid; otherwise it resolves a family
        // from the stored key and family name.
        if (FontChoiceIndex >= 0 && FontChoiceIndex < AvailableFonts.Count)
            ReaderFontFamily = AvailableFonts[FontChoiceIndex].FontFamily;
        else
            ReaderFontFamily = EpubFontService.ResolveFontFamily(_settings.EpubFontKey, AvailableFonts, _settings.EpubFontFamily);
    }

    // ---- HUD de atajos (solo en pantalla completa, sin barras o forzado) ----

    public void ShowHud(string message, bool force = false)
    {
        // Hints appear only in fullscreen or with bars hidden, unless force is set.
        if (!force && !IsFullscreen && !BarsHidden) return;
        // Posted to the UI thread; each call cancels the previous timer, so the HUD stays 1.6 s
        // after the latest message.
        Dispatcher.UIThread.Post(() =>
        {
            HudMessage = message;
            IsHudVisible = true;
            _hudCts?.Cancel();
            _hudCts?.Dispose();
            _hudCts = new CancellationTokenSource();
            var ct = _hudCts.Token;
            Task.Delay(1600, ct).ContinueWith(_ =>
            {
                // The continuation also runs when the delay is canceled, so it checks the token
                // and hides the HUD only for the newest message, posting back to the UI thread.
                if (!ct.IsCancellationRequested) Dispatcher.UIThread.Post(() => IsHudVisible = false);
            }, TaskScheduler.Default);
        });
    }

    // ---- Progreso / autoguardado ----

    private void ScheduleSaveProgress()
    {
        // Each chapter change restarts a 500 ms timer, so quick navigation writes progress once,
        // for the chapter that is current when it fires.
        _saveDebounceCts?.Cancel();
        _saveDebounceCts?.Dispose();
        _saveDebounceCts = new CancellationTokenSource();
        var ct = _saveDebounceCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(500, ct).ConfigureAwait(false);
                // Runs on a thread-pool thread after the delay.
                SaveProgressNow();
            }
            catch (OperationCanceledException) { }
        }, ct);
    }

    public void SaveProgressNow()
    {
        // Stores only the chapter index and chapter count, not the page; a disposed or empty
        // reader writes nothing.
        if (_disposed || TotalChapters == 0) return;
        _libraryRepo.UpdateProgress(BookPath, CurrentChapterIndex, TotalChapters);
        _onSessionChanged();
    }

    public void Dispose()
    {
        // A second call does nothing, and _disposed also stops a pending save from writing.
        if (_disposed) return;
        _disposed = true;
        _loc.PropertyChanged -= _onLanguageChanged;
        _hudCts?.Cancel(); _hudCts?.Dispose();
        _saveDebounceCts?.Cancel(); _saveDebounceCts?.Dispose();
        // The view model owns the book and disposes it with itself.
        _book.Dispose();
    }
}
