/*
 * Runs the main window's tab workspace, where each tab shows either the library, a comic reader or
 * an EPUB text reader. A path from the library, a picker, the command line or a saved session is
 * first matched against open tabs, then loaded off the UI thread by OpenComicInTabAsync, which
 * builds the reader view model, wires its events and installs it in a tab. Tab list, active tab
 * and reading positions are written through PersistSession after most changes, and
 * _isRestoringSession holds those writes back while InitializeSessionAsync rebuilds tabs. Window
 * actions reach the view only through events and picker delegates, and the continue,
 * adjacent-comic and alert prompts are held here as observable flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolnoLix.Data;
using SolnoLix.Models;
using SolnoLix.Services;
using SolnoLix.Services.Epub;
using SolnoLix.Services.Sources;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SolnoLix.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private readonly SettingsRepository _settingsRepo;
    private readonly LibraryRepository _libraryRepo;
    private readonly ThumbnailCacheRepository _thumbCacheRepo;
    private readonly SessionRepository _sessionRepo;
    private readonly ImageProcessingService _imgProc;
    private readonly LocalizationService _loc;
    private readonly AppSettings _settings;
    /// <summary>
    /// While true, PersistSession writes nothing, so a restore that opens tabs one by one does not
    /// overwrite the saved session with a half-built list.
    /// </summary>
    private bool _isRestoringSession;

    /// <summary>
    /// Zero-based page or chapter index applied if the user accepts the continue prompt; it pairs
    /// with whichever of the two pending readers below is set.
    /// </summary>
    private int _continueSavedPage;
    /// <summary>
    /// The Ask branches set exactly one of these two and clear the other, and both continue
    /// commands clear them.
    /// </summary>
    private ReaderViewModel? _pendingContinueReader;
    private EpubReaderViewModel? _pendingContinueEpub;

    public LocalizationService Loc => _loc;
    public AppSettings Settings => _settings;
    public LibraryViewModel Library { get; }
    public SettingsViewModel SettingsVm { get; }
    public HelpDialogViewModel HelpVm { get; }
    public ExportDialogViewModel ExportVm { get; }

    /// <summary>
    /// These derive from ActiveTab and raise no notifications of their own, so the code calls
    /// OnPropertyChanged for them by hand whenever the tab or its reader changes.
    /// </summary>
    public bool IsReaderActive => ActiveTab?.IsReaderMode == true;
    public bool IsEpubActive => ActiveTab?.IsEpubMode == true;
    public bool IsAnyReaderActive => ActiveTab?.IsAnyReaderMode == true;
    public bool ShowTabsBar => !IsFullscreen;

    /// <summary>
    /// Supplied by the view; while a delegate is null, the matching open command returns without
    /// doing anything.
    /// </summary>
    public Func<Task<string?>>? RequestOpenFilePathAsync { get; set; }
    public Func<Task<string?>>? RequestOpenFolderPathAsync { get; set; }

    public event Action<string>? ThemeApplyRequested;
    public event Action? FullscreenToggleRequested;
    public event Action? MinimizeRequested;
    public event Action? MaximizeRestoreRequested;
    public event Action? CloseWindowRequested;

    public ObservableCollection<TabViewModel> Tabs { get; } = new();

    [ObservableProperty]
    private TabViewModel? _activeTab;

    [ObservableProperty]
    private bool _isFullscreen;

    [ObservableProperty]
    private bool _isMaximized;

    [ObservableProperty]
    private bool _barsHidden;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _loadingMessage = "";

    [ObservableProperty]
    private bool _isContinueDialogOpen;

    [ObservableProperty]
    private string _continuePromptText = "";

    [ObservableProperty]
    private bool _isAdjacentComicDialogOpen;

    [ObservableProperty]
    private string _adjacentComicPromptText = "";

    [ObservableProperty]
    private string _adjacentComicName = "";

    /// <summary>
    /// Sibling comic waiting for confirmation in the adjacent-comic prompt; it is cleared on both
    /// confirm and cancel.
    /// </summary>
    private string? _pendingAdjacentComicPath;

    [ObservableProperty]
    private bool _isAlertOpen;

    [ObservableProperty]
    private string _alertText = "";

    [ObservableProperty]
    private bool _nightFilterEnabled;

    /// <summary>
    /// Replaced in the constructor by UpdateNightOverlay, so this starting value is not what the
    /// view first sees.
    /// </summary>
    [ObservableProperty]
    private double _nightOverlayOpacity = 0.25;

    public MainWindowViewModel(
        SettingsRepository settingsRepo,
        LibraryRepository libraryRepo,
        ThumbnailCacheRepository thumbCacheRepo,
        SessionRepository sessionRepo,
        ImageProcessingService imgProc,
        LocalizationService loc,
        AppSettings settings,
        LibraryViewModel library,
        SettingsViewModel settingsVm,
        HelpDialogViewModel helpVm,
        ExportDialogViewModel exportVm)
    {
        _settingsRepo = settingsRepo;
        _libraryRepo = libraryRepo;
        _thumbCacheRepo = thumbCacheRepo;
        _sessionRepo = sessionRepo;
        _imgProc = imgProc;
        _loc = loc;
        _settings = settings;
        Library = library;
        SettingsVm = settingsVm;
        HelpVm = helpVm;
        ExportVm = exportVm;

        // The language is set before any localized text is built, including the tab created below.
        _loc.SetLanguage(_settings.Language);
        UpdateNightOverlay();

        // Fire-and-forget: the returned bool is dropped, and load failures surface through
        // ShowAlert inside the open path.
        Library.ComicOpenRequested += fp => _ = OpenComicAsync(fp);
        SettingsVm.ThemeChanged += theme =>
        {
            ThemeApplyRequested?.Invoke(theme);
            ActiveTab?.Reader?.ApplyReaderBackground();
        };
        // Card scale is synced both ways: settings push the index into the library, and library
        // changes make the settings view reload from AppSettings.
        SettingsVm.LibraryCardScaleChanged += idx => Library.SetCardScaleIndex(idx, persist: false);
        Library.CardScaleChanged += () => SettingsVm.LoadFromAppSettings();
        SettingsVm.NightFilterChanged += UpdateNightOverlay;
        ExportVm.ShowNotification = ShowAlert;

        // The workspace starts with one tab, which session restore reuses for the first saved
        // file; assigning ActiveTab runs OnActiveTabChanged.
        var firstTab = new TabViewModel(_loc) { IsActive = true };
        Tabs.Add(firstTab);
        ActiveTab = firstTab;
        Library.Refresh();
    }

    private void UpdateNightOverlay()
    {
        NightFilterEnabled = _settings.NightFilter;
        // Intensity is scaled to at most 0.65 and then clamped: 50 gives 0.325, 100 gives 0.65
        // clamped to 0.55, and 0 gives 0.03, so visibility depends on NightFilterEnabled.
        NightOverlayOpacity = Math.Clamp(_settings.NightFilterIntensity / 100.0 * 0.65, 0.03, 0.55);
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void NewTab()
    {
        // Progress of the tab being left is saved before the new empty tab takes focus.
        ActiveTab?.Reader?.SaveProgressNow();
        ActiveTab?.EpubReader?.SaveProgressNow();
        var tab = new TabViewModel(_loc);
        Tabs.Add(tab);
        ActivateTab(tab);
        Library.Refresh();
    }

    /// <summary>
    /// Meant to run once after construction: rebuilds saved tabs first, then opens an optional
    /// command-line path on top of them.
    /// </summary>
    public async Task InitializeSessionAsync(string? initialCliFile)
    {
        var savedTabs = _sessionRepo.GetTabs();
        if (savedTabs.Count > 0)
        {
            _isRestoringSession = true;
            try
            {
                bool firstUsed = false;
                TabViewModel? targetActive = null;
                foreach (var st in savedTabs)
                {
                    // Entries whose file or folder no longer exists are skipped without any
                    // message.
                    if (File.Exists(st.FilePath) || Directory.Exists(st.FilePath))
                    {
                        TabViewModel tab;
                        if (!firstUsed)
                        {
                            tab = Tabs[0];
                            firstUsed = true;
                        }
                        else
                        {
                            tab = new TabViewModel(_loc);
                            Tabs.Add(tab);
                        }

                        // Restore opens without activating, skips error alerts, and uses forcePage
                        // so the saved position is used directly and no continue prompt appears.
                        var success = await OpenComicInTabAsync(st.FilePath, tab, forcePage: st.CurrentPage, silentErrors: true, activate: false);
                        if (success && st.IsActive)
                        {
                            targetActive = tab;
                        }
                        else if (!success && Tabs.Count > 1)
                        {
                            // A failed open drops its tab unless it is the only one, so a failure
                            // in the reused first tab leaves it as an empty library tab.
                            Tabs.Remove(tab);
                        }
                    }
                }

                if (targetActive != null)
                {
                    // ActivateTab returns early for the tab that is already active, so that case
                    // needs an explicit refresh to attach and render the restored reader.
                    if (ActiveTab == targetActive)
                        RefreshActiveTabView();
                    else
                        ActivateTab(targetActive);
                }
                else if (Tabs.Count > 0)
                {
                    if (ActiveTab == Tabs[0])
                        RefreshActiveTabView();
                    else
                        ActivateTab(Tabs[0]);
                }
            }
            finally
            {
                // Runs even if an open throws: the flag is cleared first, then one write records
                // the tabs that survived.
                _isRestoringSession = false;
                PersistSession();
            }
        }

        if (!string.IsNullOrWhiteSpace(initialCliFile) && (File.Exists(initialCliFile) || Directory.Exists(initialCliFile)))
        {
            // Only comic tabs are matched here; OpenComicAsync below also checks EPUB tabs by book
            // path.
            var existing = Tabs.FirstOrDefault(t => t.IsReaderMode && string.Equals(t.Reader?.ComicPath, initialCliFile, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                ActivateTab(existing);
            }
            else
            {
                // Keeps a restored comic or book open by giving the command-line file its own tab.
                if (ActiveTab?.IsAnyReaderMode == true)
                {
                    NewTab();
                }

                await OpenComicAsync(initialCliFile);
            }
        }
    }

    /// <summary>
    /// Brings the settings panel, window state and HUD flags in line with the current tab; only a
    /// comic reader is attached to settings, and the page render is fire-and-forget.
    /// </summary>
    private void RefreshActiveTabView()
    {
        var tab = ActiveTab;
        SettingsVm.AttachReader(tab?.Reader);
        if (tab?.Reader != null)
        {
            tab.Reader.SetWindowVisualState(IsFullscreen, BarsHidden);
            tab.Reader.ApplyReaderBackground();
            _ = tab.Reader.RenderCurrentPageAsync();
        }
        else if (tab?.EpubReader != null)
        {
            tab.EpubReader.SetWindowVisualState(IsFullscreen, BarsHidden);
        }

        OnPropertyChanged(nameof(IsReaderActive));
        OnPropertyChanged(nameof(IsEpubActive));
        OnPropertyChanged(nameof(IsAnyReaderActive));
    }

    public void ActivateTab(TabViewModel tab)
    {
        // Reselecting the current tab saves and persists nothing.
        if (ActiveTab == tab)
            return;

        ActiveTab?.Reader?.SaveProgressNow();
        ActiveTab?.EpubReader?.SaveProgressNow();
        // Assigning ActiveTab runs OnActiveTabChanged, which updates tab flags and refreshes the
        // view before the session is written.
        ActiveTab = tab;
        PersistSession();
    }

    // Note: ActiveTab change also triggers RefreshActiveTabView.
    partial void OnActiveTabChanged(TabViewModel? value)
    {
        // Each tab's IsActive flag mirrors ActiveTab.
        foreach (var t in Tabs)
            t.IsActive = t == value;
        RefreshActiveTabView();
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void SelectTab(TabViewModel tab) => ActivateTab(tab);

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void CloseTab(TabViewModel? tab)
    {
        // A null argument closes the active tab.
        tab ??= ActiveTab;
        if (tab == null)
            return;

        var idx = Tabs.IndexOf(tab);
        if (idx < 0)
            return;

        var wasActive = tab == ActiveTab;
        Tabs.Remove(tab);
        tab.Dispose();

        // Closing the last tab creates a fresh library tab, so Tabs is never left empty.
        if (Tabs.Count == 0)
        {
            var newTab = new TabViewModel(_loc);
            Tabs.Add(newTab);
            ActivateTab(newTab);
            Library.Refresh();
        }
        else if (wasActive)
        {
            // The tab that slid into the closed slot is chosen, or the new last tab: closing the
            // active C in A,B,C gives Min(2, 1) = 1, so B.
            var next = Tabs[Math.Min(idx, Tabs.Count - 1)];
            ActivateTab(next);
        }

        PersistSession();
    }

    public void SwitchRelativeTab(int delta)
    {
        if (Tabs.Count <= 1 || ActiveTab == null) return;
        var idx = Tabs.IndexOf(ActiveTab);
        // Adding Tabs.Count keeps the index non-negative before wrapping: with 3 tabs at index 0
        // and delta -1, (0 - 1 + 3) % 3 = 2, the last tab.
        var next = (idx + delta + Tabs.Count) % Tabs.Count;
        ActivateTab(Tabs[next]);
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public async Task OpenFileDialogAsync()
    {
        if (RequestOpenFilePathAsync == null)
            return;
        var path = await RequestOpenFilePathAsync();
        if (!string.IsNullOrWhiteSpace(path))
            await OpenComicAsync(path);
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public async Task OpenFolderDialogAsync()
    {
        if (RequestOpenFolderPathAsync == null)
            return;
        var path = await RequestOpenFolderPathAsync();
        if (!string.IsNullOrWhiteSpace(path))
            await OpenComicAsync(path);
    }

    /// <summary>
    /// Moves the active comic tab to a sibling comic found relative to its path; EPUB and library
    /// tabs are ignored.
    /// </summary>
    public async Task OpenAdjacentComicAsync(int delta)
    {
        var reader = ActiveTab?.Reader;
        if (reader == null)
            return;

        var nextPath = ComicSourceHelpers.FindSiblingComic(reader.ComicPath, delta);
        if (string.IsNullOrEmpty(nextPath))
        {
            reader.ShowHud(_loc[delta > 0 ? "hud.noNextComic" : "hud.noPrevComic"], force: true);
            return;
        }

        var existing = Tabs.FirstOrDefault(t => t.IsReaderMode && string.Equals(t.Reader?.ComicPath, nextPath, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            ActivateTab(existing);
            return;
        }

        // The sibling replaces the current tab's comic instead of opening a new tab; ActiveTab is
        // non-null because the reader came from it.
        await OpenComicInTabAsync(nextPath, ActiveTab!);
    }

    public async Task<bool> OpenComicAsync(string filePath, bool openInNewTabIfReading = false)
    {
        // Because && binds tighter than ||, a tab matches if it is a comic tab with this ComicPath
        // or an EPUB tab with this BookPath, compared case-insensitively.
        var existingTab = Tabs.FirstOrDefault(
            t => t.IsReaderMode && string.Equals(t.Reader?.ComicPath, filePath, StringComparison.OrdinalIgnoreCase)
                 || (t.IsEpubMode && string.Equals(t.EpubReader?.BookPath, filePath, StringComparison.OrdinalIgnoreCase)));
        if (existingTab != null)
        {
            ActivateTab(existingTab);
            return true;
        }

        // By default the file replaces whatever the active tab shows; the flag keeps an open
        // reader by creating a new tab first.
        if (openInNewTabIfReading && (ActiveTab?.IsAnyReaderMode == true))
            NewTab();

        var targetTab = ActiveTab ?? Tabs[0];
        return await OpenComicInTabAsync(filePath, targetTab);
    }

    /// <summary>
    /// Returns true once a reader is installed in the tab, and false if the path is missing,
    /// loading fails or the tab was closed while loading.
    /// </summary>
    private async Task<bool> OpenComicInTabAsync(string filePath, TabViewModel targetTab, int? forcePage = null, bool silentErrors = false, bool activate = true)
    {
        if (!File.Exists(filePath) && !Directory.Exists(filePath))
        {
            if (!silentErrors)
                ShowAlert(_loc.Translate("err.open", ("error", filePath)));
            return false;
        }

        LoadingMessage = _loc["loading.extracting"];
        IsLoading = true;
        IComicSource? source = null;
        EpubBook? epubBook = null;
        try
        {
            // A comic-like EPUB is wrapped as a page source and epubBook is nulled, so it takes
            // the comic path below and is not disposed twice on failure.
            if (ComicSourceHelpers.IsEbookFile(filePath))
            {
                epubBook = await Task.Run(() => EpubBook.OpenDocument(filePath));
                if (epubBook.IsComicLike)
                {
                    source = new EpubComicSource(epubBook);
                    epubBook = null;
                }
                else if (epubBook.Chapters.Count == 0)
                    throw new InvalidOperationException(_loc["err.noPages"]);
            }
            else
            {
                // Archive or folder reading runs on a worker thread so the loading overlay stays
                // responsive.
                source = await Task.Run(() => ComicSourceFactory.Open(filePath));
                if (source.Pages.Count == 0)
                    throw new InvalidOperationException(_loc["err.noPages"]);
            }
        }
        catch (Exception ex)
        {
            // Whichever object was created before the failure is disposed here, since no reader
            // took ownership of it.
            source?.Dispose();
            epubBook?.Dispose();
            IsLoading = false;
            if (!silentErrors)
                ShowAlert(_loc.Translate("err.open", ("error", ex.Message)));
            return false;
        }
        IsLoading = false;

        // The tab may have been closed during the awaits above; the loaded content is then
        // discarded instead of installed.
        if (!Tabs.Contains(targetTab))
        {
            source?.Dispose();
            epubBook?.Dispose();
            return false;
        }

        if (epubBook != null)
            return OpenEpubInTab(epubBook, filePath, targetTab, forcePage, activate);

        var existing = _libraryRepo.GetByPath(filePath);
        // Start position precedence: forced page, then the stored page from the library, then 0.
        var savedPage = forcePage ?? existing?.CurrentPage ?? 0;
        // The stored per-comic image settings are cloned for the reader; comics without a record
        // start from the app defaults.
        var imgSettings = existing?.ImageSettings?.Clone() ?? ComicImageSettings.FromDefaults(_settings);
        // Records the open with page count, image settings and metadata; Pages.Count is at least 1
        // here, so the clamps below have a valid range.
        _libraryRepo.TouchOpened(filePath, source!.Pages.Count, imgSettings, source.Metadata);
        Library.Refresh();

        // Forced pages and Auto mode resume at the clamped saved page, and other modes start at 0:
        // a saved page of 120 in a 100-page comic clamps to 99.
        var startPage = forcePage.HasValue
            ? Math.Clamp(savedPage, 0, source.Pages.Count - 1)
            : (_settings.ContinuePrevious == ContinueBehavior.Auto) ? Math.Clamp(savedPage, 0, source.Pages.Count - 1) : 0;

        var reader = new ReaderViewModel(source, _imgProc, _libraryRepo, _thumbCacheRepo, _settings, _loc, imgSettings, startPage,
            onSessionChanged: PersistSession);
        // Export reads the active tab's reader at the moment of the request, not necessarily the
        // reader this handler was attached to.
        reader.ExportRequested += () =>
        {
            var r = ActiveTab?.Reader;
            if (r != null)
                ExportVm.OpenForComic(r.Source, r.ComicTitle, r.ComicImage);
        };
        reader.SettingsRequested += () => SettingsVm.Toggle();
        reader.HelpRequested += () => HelpVm.Open();
        reader.FullscreenRequested += ToggleFullscreen;
        // Thumbnail size and panel width are stored on each change and then reloaded into the
        // settings view.
        reader.ThumbSettingsChanged += () =>
        {
            _settingsRepo.Set("ThumbSize", _settings.ThumbSize);
            _settingsRepo.Set("ThumbPanelWidth", _settings.ThumbPanelWidth);
            SettingsVm.LoadFromAppSettings();
        };
        reader.BoundaryReached += delta => HandleComicBoundary(reader, delta);

        targetTab.SetReader(reader);
        PersistSession();
        // Without activation nothing is rendered here; RefreshActiveTabView renders when the tab
        // later becomes active.
        if (!activate)
            return true;
        // An already-active tab gets no ActiveTab change notification, so the refresh steps are
        // repeated by hand; the page render follows below.
        if (ActiveTab == targetTab)
        {
            SettingsVm.AttachReader(reader);
            reader.SetWindowVisualState(IsFullscreen, BarsHidden);
            OnPropertyChanged(nameof(IsReaderActive));
            OnPropertyChanged(nameof(IsEpubActive));
            OnPropertyChanged(nameof(IsAnyReaderActive));
        }
        else
            ActivateTab(targetTab);

        // In Ask mode the reader sits on page 0 and renders while the prompt is open, and the
        // prompt shows a 1-based number: saved index 4 reads as page 5.
        if (!forcePage.HasValue && savedPage > 0 && _settings.ContinuePrevious == ContinueBehavior.Ask)
        {
            _continueSavedPage = Math.Clamp(savedPage, 0, source.Pages.Count - 1);
            _pendingContinueReader = reader;
            _pendingContinueEpub = null;
            ContinuePromptText = _loc.Translate("continue.prompt", ("page", _continueSavedPage + 1));
            IsContinueDialogOpen = true;
            await reader.RenderCurrentPageAsync();
        }
        else
        {
            await reader.RenderCurrentPageAsync();
        }
        return true;
    }

    /// <summary>
    /// Mirrors the comic path for text EPUBs, with chapter indexes stored in the library record's
    /// CurrentPage field.
    /// </summary>
    private bool OpenEpubInTab(EpubBook book, string filePath, TabViewModel targetTab, int? forceChapter, bool activate)
    {
        var existing = _libraryRepo.GetByPath(filePath);
        var savedPage = forceChapter ?? existing?.CurrentPage ?? 0;
        var imgSettings = existing?.ImageSettings?.Clone() ?? ComicImageSettings.FromDefaults(_settings);
        _libraryRepo.TouchOpened(filePath, book.Chapters.Count, imgSettings, book.Metadata);
        // The stored cover is kept when present; otherwise the book's own cover is written to the
        // library only if one exists.
        var coverBytes = existing?.CoverBytes;
        if (coverBytes == null || coverBytes.Length == 0)
        {
            coverBytes = book.CoverBytes;
            if (coverBytes != null && coverBytes.Length > 0)
                _libraryRepo.UpdateCoverIfMissing(filePath, book.CoverBytes);
        }

        Library.Refresh();

        // Math.Max keeps the clamp's upper bound at 0 or above even for a book without chapters.
        var startChapter = forceChapter.HasValue
            ? Math.Clamp(savedPage, 0, Math.Max(0, book.Chapters.Count - 1))
            : (_settings.ContinuePrevious == ContinueBehavior.Auto)
                ? Math.Clamp(savedPage, 0, Math.Max(0, book.Chapters.Count - 1))
                : 0;

        var reader = new EpubReaderViewModel(book, _libraryRepo, _settingsRepo, _settings, _loc, startChapter, onSessionChanged: PersistSession);
        reader.SettingsRequested += () => SettingsVm.Toggle();
        reader.HelpRequested += () => HelpVm.Open();
        reader.FullscreenRequested += ToggleFullscreen;

        targetTab.SetEpubReader(reader);
        PersistSession();
        if (!activate)
            return true;
        if (ActiveTab == targetTab)
        {
            // EPUB readers are never attached to the settings panel, so the comic reader it last
            // held is detached.
            SettingsVm.AttachReader(null);
            reader.SetWindowVisualState(IsFullscreen, BarsHidden);
            OnPropertyChanged(nameof(IsReaderActive));
            OnPropertyChanged(nameof(IsEpubActive));
            OnPropertyChanged(nameof(IsAnyReaderActive));
        }
        else
            ActivateTab(targetTab);

        // Unlike the comic path, nothing is rendered here; the prompt opens over the first
        // chapter.
        if (!forceChapter.HasValue && savedPage > 0 && _settings.ContinuePrevious == ContinueBehavior.Ask)
        {
            _continueSavedPage = Math.Clamp(savedPage, 0, Math.Max(0, book.Chapters.Count - 1));
            _pendingContinueReader = null;
            _pendingContinueEpub = reader;
            ContinuePromptText = _loc.Translate("continue.prompt", ("page", _continueSavedPage + 1));
            IsContinueDialogOpen = true;
        }

        return true;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void ContinueFromSaved()
    {
        IsContinueDialogOpen = false;
        // The comic reader is checked first, and each branch clears its pending reader so a second
        // click does nothing.
        if (_pendingContinueReader != null)
        {
            _pendingContinueReader.GoToPage(_continueSavedPage);
            _pendingContinueReader = null;
            return;
        }
        if (_pendingContinueEpub != null)
        {
            // The chapter jump passes persist: false.
            _pendingContinueEpub.GoToChapter(_continueSavedPage, persist: false);
            _pendingContinueEpub = null;
        }
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void ContinueFromBeginning()
    {
        IsContinueDialogOpen = false;
        // Declining leaves the reader at the start position it was opened with, which is 0 in Ask
        // mode.
        _pendingContinueReader = null;
        _pendingContinueEpub = null;
    }

    private void HandleComicBoundary(ReaderViewModel reader, int delta)
    {
        // None disables boundary handling, and any open prompt or load in progress ignores the
        // event so prompts never stack.
        if (_settings.EndOfComicAction == EndOfComicBehavior.None)
            return;
        if (IsAdjacentComicDialogOpen || IsContinueDialogOpen || IsAlertOpen || IsLoading)
            return;

        // A null result means no sibling exists in that direction, and the HUD reports it.
        var next = ComicSourceHelpers.FindSiblingComic(reader.ComicPath, delta);
        if (next == null)
        {
            reader.ShowHud(_loc[delta > 0 ? "hud.noNextComic" : "hud.noPrevComic"], force: true);
            return;
        }

        if (_settings.EndOfComicAction == EndOfComicBehavior.Auto)
        {
            // Auto mode goes through OpenComicAsync, so the sibling replaces the active tab's
            // comic, or an already open tab with it is activated.
            _ = OpenComicAsync(next);
            return;
        }

        // Any other mode holds the path and shows the prompt; ConfirmAdjacentComicAsync or
        // CancelAdjacentComic then consumes it.
        _pendingAdjacentComicPath = next;
        AdjacentComicPromptText = _loc[delta > 0 ? "adjacent.nextMsg" : "adjacent.prevMsg"];
        AdjacentComicName = Path.GetFileName(next);
        IsAdjacentComicDialogOpen = true;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task ConfirmAdjacentComicAsync()
    {
        IsAdjacentComicDialogOpen = false;
        // The path is taken and cleared before the await, so a second confirm cannot open it
        // again.
        var path = _pendingAdjacentComicPath;
        _pendingAdjacentComicPath = null;
        if (!string.IsNullOrEmpty(path))
            await OpenComicAsync(path);
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void CancelAdjacentComic()
    {
        IsAdjacentComicDialogOpen = false;
        _pendingAdjacentComicPath = null;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void ToggleTheme()
    {
        // Any stored theme other than "dark" toggles to "dark".
        var next = _settings.Theme == "dark" ? "light" : "dark";
        _settings.Theme = next;
        _settingsRepo.Set("Theme", next);
        SettingsVm.LoadFromAppSettings();
        ThemeApplyRequested?.Invoke(next);
        ActiveTab?.Reader?.ApplyReaderBackground();
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void ToggleNightFilter()
    {
        // The new value is stored and pushed to the active comic reader only; EPUB tabs rely on
        // the window overlay updated below.
        _settings.NightFilter = !_settings.NightFilter;
        _settingsRepo.Set("NightFilter", _settings.NightFilter);
        var r = ActiveTab?.Reader;
        if (r != null)
            r.NightFilter = _settings.NightFilter;
        SettingsVm.LoadFromAppSettings();
        UpdateNightOverlay();
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void ToggleFullscreen() => FullscreenToggleRequested?.Invoke();

    public void OnWindowFullscreenChanged(bool isFullscreen)
    {
        IsFullscreen = isFullscreen;
        // ShowTabsBar depends on IsFullscreen but is not generated, so it is notified by hand.
        OnPropertyChanged(nameof(ShowTabsBar));
        ActiveTab?.Reader?.SetWindowVisualState(IsFullscreen, BarsHidden);
        ActiveTab?.EpubReader?.SetWindowVisualState(IsFullscreen, BarsHidden);
        if (isFullscreen && IsReaderActive)
            ActiveTab?.Reader?.ShowHud(_loc["hud.fullscreen"]);
        else if (isFullscreen && IsEpubActive)
            ActiveTab?.EpubReader?.ShowHud(_loc["hud.fullscreen"]);
    }

    public void ToggleBarsVisibility()
    {
        // Bars can only be toggled while a reader is shown outside fullscreen.
        if (!IsAnyReaderActive || IsFullscreen)
            return;
        BarsHidden = !BarsHidden;
        ActiveTab?.Reader?.SetWindowVisualState(IsFullscreen, BarsHidden);
        ActiveTab?.Reader?.ShowHud(_loc[BarsHidden ? "hud.barsHidden" : "hud.barsShown"], force: true);
        ActiveTab?.EpubReader?.SetWindowVisualState(IsFullscreen, BarsHidden);
        ActiveTab?.EpubReader?.ShowHud(_loc[BarsHidden ? "hud.barsHidden" : "hud.barsShown"], force: true);
    }

    public void ReturnActiveTabToLibrary()
    {
        if (ActiveTab == null || !ActiveTab.IsAnyReaderMode)
            return;
        // Going back to the library always shows the bars again.
        BarsHidden = false;
        ActiveTab.ResetToLibrary();
        SettingsVm.AttachReader(null);
        OnPropertyChanged(nameof(IsReaderActive));
        OnPropertyChanged(nameof(IsEpubActive));
        OnPropertyChanged(nameof(IsAnyReaderActive));
        Library.Refresh();
        PersistSession();
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void MinimizeWindow() => MinimizeRequested?.Invoke();

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void MaximizeRestoreWindow() => MaximizeRestoreRequested?.Invoke();

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void CloseWindow() => CloseWindowRequested?.Invoke();

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void CloseAlert() => IsAlertOpen = false;

    public void ShowAlert(string message)
    {
        // Posted to the UI thread so callers on background threads can use it; a second alert
        // before dismissal replaces the text.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            AlertText = message;
            IsAlertOpen = true;
        });
    }

    public void PersistSession()
    {
        // During restore the single write happens in InitializeSessionAsync's finally block.
        if (_isRestoringSession)
            return;

        // Library tabs are not saved, and OrderIndex counts only saved entries, so indexes stay
        // contiguous: library, comic, book gives 0 and 1.
        var entries = new System.Collections.Generic.List<SessionTabEntry>();
        int order = 0;
        foreach (var t in Tabs)
        {
            if (t.IsReaderMode && t.Reader != null)
            {
                entries.Add(new SessionTabEntry
                {
                    OrderIndex = order++,
                    FilePath = t.Reader.ComicPath,
                    CurrentPage = t.Reader.CurrentIndex,
                    IsActive = t == ActiveTab,
                });
            }
            else if (t.IsEpubMode && t.EpubReader != null)
            {
                entries.Add(new SessionTabEntry
                {
                    OrderIndex = order++,
                    FilePath = t.EpubReader.BookPath,
                    CurrentPage = t.EpubReader.CurrentChapterIndex,
                    IsActive = t == ActiveTab,
                });
            }
        }
        _sessionRepo.SaveTabs(entries);
    }

    public void SaveAllOnShutdown()
    {
        // Every tab's reading position is saved before the session and all settings are written.
        foreach (var tab in Tabs)
        {
            tab.Reader?.SaveProgressNow();
            tab.EpubReader?.SaveProgressNow();
        }
        PersistSession();
        _settingsRepo.SaveAll(_settings);
    }
}
