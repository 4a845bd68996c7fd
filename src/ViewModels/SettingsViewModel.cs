/*
 * Backs a settings side panel by mirroring a shared AppSettings object in observable properties.
 * Each property's generated change hook writes the new value back to AppSettings, persists it
 * through SettingsRepository, and in some cases also pushes it to the attached reader or raises an
 * event. The _suppressSave flag is raised while values are loaded or synchronised from code, so
 * those assignments do not loop back into saves. The Comic* properties are per comic: AttachReader
 * copies a reader's image settings in, and their hooks save changes per comic path through
 * LibraryRepository. Maintenance commands compact the database or clear the thumbnail cache on a
 * background task, and IsDatabaseBusy blocks overlapping runs.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolnoLix.Data;
using SolnoLix.Models;
using SolnoLix.Services;
using SolnoLix.Services.Epub;
using LanguageChoice = SolnoLix.Services.LanguageOption;

namespace SolnoLix.ViewModels;

/// <summary>
/// Painel lateral de configurações: abas Comic Reader, Aparência, Leitura, Páginas (EPUB) e Interface.
/// </summary>
public sealed partial class SettingsViewModel : ViewModelBase
{
    private readonly SettingsRepository _settingsRepo;
    private readonly LibraryRepository _libraryRepo;
    private readonly AppDatabase _db;
    private readonly ThumbnailCacheRepository _thumbCacheRepo;
    private readonly LocalizationService _loc;
    private readonly AppSettings _settings;
    /// <summary>
    /// Reader the comic controls act on, or null; it is set only in AttachReader, and every
    /// per-comic hook does nothing while it is null.
    /// </summary>
    private ReaderViewModel? _activeReader;
    /// <summary>
    /// While true, every change hook returns before saving. It is a plain flag rather than a
    /// counter, so each block that sets it also clears it when done.
    /// </summary>
    private bool _suppressSave;

    public LocalizationService Loc => _loc;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _hasActiveComic;
    /// <summary>
    /// Toggle resets this to 1 on opening. SelectTab clamps its argument to 1 to 4, so that command
    /// never selects 0, and AttachReader moves away from 0 when the reader is detached.
    /// </summary>
    [ObservableProperty] private int _selectedTabIndex = 1; // 0 Comic, 1 Aparência, 2 Leitura, 3 Páginas (EPUB), 4 Interface

    // Abas Comic Reader
    [ObservableProperty] private int _comicBrightness = 100;
    [ObservableProperty] private int _comicContrast = 100;
    [ObservableProperty] private int _comicSharp;
    [ObservableProperty] private bool _comicAutoLevels;
    [ObservableProperty] private bool _comicAutoCrop;
    [ObservableProperty] private int _comicReaderBgIndex;
    /// <summary>
    /// Swatch colour used when the comic background index is 5 (custom). Choosing a preset moves
    /// this swatch to the preset's colour.
    /// </summary>
    [ObservableProperty] private Avalonia.Media.Color _comicReaderBgColor = Avalonia.Media.Color.Parse("#0d0d16");

    // Aba Aparência
    [ObservableProperty] private int _themeIndex;
    /// <summary>
    /// Kept within 0 to 3 both on load and on save.
    /// </summary>
    [ObservableProperty] private int _libraryCardScaleIndex = 1;
    [ObservableProperty] private int _globalReaderBgIndex;
    [ObservableProperty] private Avalonia.Media.Color _globalReaderBgColor = Avalonia.Media.Color.Parse("#0d0d16");
    [ObservableProperty] private bool _nightFilter;
    /// <summary>
    /// Same value that ResetSlider restores for NightFilterIntensity.
    /// </summary>
    [ObservableProperty] private int _nightFilterIntensity = 30;
    
    // Default settings para novos quadrinhos
    [ObservableProperty] private int _defaultBrightness = 100;
    /// <summary>
    /// Global defaults: unlike the Comic* properties, their hooks write only to AppSettings, which
    /// ResetComicImage later reads through ComicImageSettings.FromDefaults.
    /// </summary>
    [ObservableProperty] private int _defaultContrast = 100;
    [ObservableProperty] private int _defaultSharp;
    [ObservableProperty] private bool _defaultAutoLevels;
    [ObservableProperty] private bool _defaultAutoCrop;
    [ObservableProperty] private bool _mangaMode;
    [ObservableProperty] private bool _doubleCoverOffset = true;

    // Aba Reading
    [ObservableProperty] private int _continueBehaviorIndex;
    /// <summary>
    /// Converted to EndOfComicBehavior after clamping to 0 to 2 in its hook.
    /// </summary>
    [ObservableProperty] private int _endOfComicActionIndex;
    
    // Aba Preload
    [ObservableProperty] private int _precachePages = 30;
    [ObservableProperty] private bool _enableThumbnailCache = true;
    /// <summary>
    /// Stored clamped to 1 to 500; the property itself keeps whatever value was entered.
    /// </summary>
    [ObservableProperty] private int _thumbnailCacheMinPages = 30;

    // Aba Interface
    [ObservableProperty] private int _languageIndex;
    [ObservableProperty] private int _thumbSizeIndex = 1;
    /// <summary>
    /// Equal to the lower bound of the 220 to 660 clamp in OnMagnifierSizeChanged and to
    /// ResetSlider's value.
    /// </summary>
    [ObservableProperty] private int _magnifierSize = 220;
    /// <summary>
    /// Lies inside the 1.5 to 8.0 clamp range and matches ResetSlider.
    /// </summary>
    [ObservableProperty] private double _magnifierZoom = 2.5;
    [ObservableProperty] private int _selectedComicSubTabIndex;

    // Aba Páginas (EPUB)
    [ObservableProperty] private int _epubReadingModeIndex;
    [ObservableProperty] private int _epubThemeIndex;
    /// <summary>
    /// Also used as the fallback when the stored custom background string fails to parse.
    /// </summary>
    [ObservableProperty] private Avalonia.Media.Color _epubCustomBgColor = Avalonia.Media.Color.Parse("#FAF9F5");
    /// <summary>
    /// Fallback for an unparsable stored foreground string as well.
    /// </summary>
    [ObservableProperty] private Avalonia.Media.Color _epubCustomFgColor = Avalonia.Media.Color.Parse("#1F1F24");
    [ObservableProperty] private int _epubFontChoiceIndex;
    /// <summary>
    /// These initial EPUB layout values match ResetSlider and fall inside the clamp ranges of their
    /// hooks.
    /// </summary>
    [ObservableProperty] private double _epubFontSize = 18;
    [ObservableProperty] private double _epubLineHeight = 1.6;
    [ObservableProperty] private double _epubMaxWidth = 740;
    [ObservableProperty] private double _epubMarginTop = 28;
    [ObservableProperty] private double _epubMarginBottom = 28;
    [ObservableProperty] private double _epubMarginLeft = 36;
    [ObservableProperty] private double _epubMarginRight = 36;
    [ObservableProperty] private bool _epubJustify;
    [ObservableProperty] private int _selectedEpubSubTabIndex;

    // Aba Aparência (Manutenção)
    [ObservableProperty] private string _databaseSizeText = "";
    /// <summary>
    /// Cleared each time the panel is opened through Toggle.
    /// </summary>
    [ObservableProperty] private string _databaseStatusMessage = "";
    /// <summary>
    /// Guard shared by both maintenance commands, so only one of them runs at a time.
    /// </summary>
    [ObservableProperty] private bool _isDatabaseBusy;

    /// <summary>
    /// Rebuilt whenever the localization service raises PropertyChanged. Entry 0 is always "auto".
    /// </summary>
    public ObservableCollection<LanguageChoice> Languages { get; } = new();
    /// <summary>
    /// Filled once in the constructor; EpubFontChoiceIndex indexes into this list.
    /// </summary>
    public ObservableCollection<EpubFontChoice> EpubFonts { get; } = new();

    public SettingsViewModel(
        SettingsRepository settingsRepo,
        LibraryRepository libraryRepo,
        AppDatabase db,
        ThumbnailCacheRepository thumbCacheRepo,
        LocalizationService loc,
        AppSettings settings)
    {
        _settingsRepo = settingsRepo;
        _libraryRepo = libraryRepo;
        _db = db;
        _thumbCacheRepo = thumbCacheRepo;
        _loc = loc;
        _settings = settings;

        // Fonts must be loaded before LoadFromAppSettings, because FindFontIndex searches this
        // list for the stored font.
        foreach (var f in EpubFontService.LoadFonts(null))
            EpubFonts.Add(f);

        // RebuildLanguageChoices selects LanguageIndex itself, so it runs before the other values
        // are loaded.
        RebuildLanguageChoices();
        LoadFromAppSettings();

        // Any property change on the localization service rebuilds the list, so the translated
        // "auto" label follows the current language.
        _loc.PropertyChanged += (_, _) => RebuildLanguageChoices();
    }

    /// <summary>
    /// ThemeChanged passes "light" or "dark". LibraryCardScaleChanged passes the clamped index.
    /// </summary>
    public event Action<string>? ThemeChanged;
    public event Action<int>? LibraryCardScaleChanged;
    public event Action? NightFilterChanged;
    public event Action? ThumbLayoutChanged;
    public event Action? ReaderSettingsChanged;

    /// <summary>
    /// Refills the list with "auto" first, followed by every supported language, then selects the
    /// entry whose code matches _settings.Language, or index 0 when none matches. Saving is
    /// suppressed throughout, so clearing the list and setting LanguageIndex never reaches
    /// OnLanguageIndexChanged's save and SetLanguage call.
    /// </summary>
    private void RebuildLanguageChoices()
    {
        _suppressSave = true;
        Languages.Clear();
        Languages.Add(new LanguageChoice("auto", _loc["language.auto"]));
        foreach (var lang in LocalizationService.SupportedLanguages)
            Languages.Add(new LanguageChoice(lang.Code, lang.Name));
        var index = 0;
        for (var i = 0; i < Languages.Count; i++)
        {
            // The comparison ignores case, so a stored code that differs only in letter case still
            // selects its entry.
            if (string.Equals(Languages[i].Code, _settings.Language, StringComparison.OrdinalIgnoreCase))
            {
                index = i;
                break;
            }
        }
        LanguageIndex = index;
        _suppressSave = false;
    }

    /// <summary>
    /// Copies every stored value into the bound properties with saving suppressed, so no hook
    /// writes back, notifies the reader or raises an event. The method is public and can be called
    /// again to resync the panel from _settings.
    /// </summary>
    public void LoadFromAppSettings()
    {
        _suppressSave = true;
        // Any theme other than "light", including an empty one, selects index 0 (dark).
        ThemeIndex = _settings.Theme == "light" ? 1 : 0;
        // A stored 7 becomes 3 here. Because saving is suppressed, the corrected value is not
        // written back.
        LibraryCardScaleIndex = System.Math.Clamp(_settings.LibraryCardScaleIndex, 0, 3);
        // The index and the swatch come from the same key. A custom hex key such as "#336699"
        // gives index 5 and that colour.
        GlobalReaderBgIndex = BgKeyToIndex(_settings.ReaderBg);
        GlobalReaderBgColor = BgKeyToColor(_settings.ReaderBg, _settings.Theme);
        NightFilter = _settings.NightFilter;
        NightFilterIntensity = _settings.NightFilterIntensity;
        
        DefaultBrightness = _settings.Brightness;
        DefaultContrast = _settings.Contrast;
        DefaultSharp = _settings.Sharp;
        DefaultAutoLevels = _settings.AutoLevels;
        DefaultAutoCrop = _settings.AutoCrop;
        MangaMode = _settings.MangaMode;
        DoubleCoverOffset = _settings.DoubleCoverOffset;

        // Enum values are cast straight to selector indices; the hooks clamp them again on the way
        // back.
        ContinueBehaviorIndex = (int)_settings.ContinuePrevious;
        EndOfComicActionIndex = (int)_settings.EndOfComicAction;

        PrecachePages = _settings.PrecachePages;
        EnableThumbnailCache = _settings.EnableThumbnailCache;
        ThumbnailCacheMinPages = _settings.ThumbnailCacheMinPages;
        ThumbSizeIndex = (int)_settings.ThumbSize;
        MagnifierSize = _settings.MagnifierSize;
        MagnifierZoom = _settings.MagnifierZoom;

        EpubReadingModeIndex = (int)_settings.EpubReadingMode;
        EpubThemeIndex = (int)_settings.EpubTheme;
        EpubCustomBgColor = Avalonia.Media.Color.TryParse(_settings.EpubCustomBg, out var cbg) ? cbg : Avalonia.Media.Color.Parse("#FAF9F5");
        EpubCustomFgColor = Avalonia.Media.Color.TryParse(_settings.EpubCustomFg, out var cfg) ? cfg : Avalonia.Media.Color.Parse("#1F1F24");
        // The index is looked up by the stored font key, with the stored family name passed as an
        // extra argument.
        EpubFontChoiceIndex = EpubFontService.FindFontIndex(_settings.EpubFontKey, EpubFonts, _settings.EpubFontFamily);
        EpubFontSize = _settings.EpubFontSize;
        EpubLineHeight = _settings.EpubLineHeight;
        EpubMaxWidth = _settings.EpubMaxWidth;
        EpubMarginTop = _settings.EpubMarginTop;
        EpubMarginBottom = _settings.EpubMarginBottom;
        EpubMarginLeft = _settings.EpubMarginLeft;
        EpubMarginRight = _settings.EpubMarginRight;
        EpubJustify = _settings.EpubJustify;

        RefreshDatabaseSize();
        _suppressSave = false;
        // Raised explicitly because the index hook skips notification when the loaded index equals
        // the current one.
        OnPropertyChanged(nameof(IsGlobalReaderBgCustom));
    }

    /// <summary>
    /// The comic tab counts as selected only while a comic is attached.
    /// </summary>
    public bool IsComicTabSelected => SelectedTabIndex == 0 && HasActiveComic;
    /// <summary>
    /// True for both index 0 and index 1. IsSimpleTabSelected adds tab 4 to this.
    /// </summary>
    public bool IsAppearanceTabSelected => SelectedTabIndex == 1 || SelectedTabIndex == 0;
    public bool IsReadingTabSelected => SelectedTabIndex == 2;
    public bool IsEpubTabSelected => SelectedTabIndex == 3;
    public bool IsInterfaceTabSelected => SelectedTabIndex == 4;
    public bool IsSimpleTabSelected => IsAppearanceTabSelected || IsInterfaceTabSelected;

    /// <summary>
    /// EPUB theme index 3 and background index 5 are the custom entries that show the colour
    /// pickers.
    /// </summary>
    public bool IsEpubCustomTheme => EpubThemeIndex == 3;
    public bool IsComicReaderBgCustom => ComicReaderBgIndex == 5;
    public bool IsGlobalReaderBgCustom => GlobalReaderBgIndex == 5;

    public bool IsComicSubReading => SelectedComicSubTabIndex == 0;
    public bool IsComicSubPreload => SelectedComicSubTabIndex == 1;
    public bool IsComicSubEffects => SelectedComicSubTabIndex == 2;
    public bool IsComicSubMagnifier => SelectedComicSubTabIndex == 3;
    public bool IsEpubSubReading => SelectedEpubSubTabIndex == 0;
    public bool IsEpubSubPage => SelectedEpubSubTabIndex == 1;

    /// <summary>
    /// Binds or unbinds the reader. With a reader, its per-comic image settings are copied into the
    /// Comic* properties under suppression, so ApplyComicSetting does not save them straight back.
    /// With null, an active tab 0 is switched to Appearance. ResetComicImage calls this method
    /// again to reload the sliders.
    /// </summary>
    public void AttachReader(ReaderViewModel? reader)
    {
        _activeReader = reader;
        HasActiveComic = reader != null;

        if (reader != null)
        {
            _suppressSave = true;
            ComicBrightness = reader.ComicImage.Brightness;
            ComicContrast = reader.ComicImage.Contrast;
            ComicSharp = reader.ComicImage.Sharp;
            ComicAutoLevels = reader.ComicImage.AutoLevels;
            ComicAutoCrop = reader.ComicImage.AutoCrop;
            
            // An empty per-comic background falls back to the global one. For example, "" with a
            // global "black" gives index 1 and the colour #000000.
            var comicBg = string.IsNullOrWhiteSpace(reader.ComicImage.ReaderBg) ? _settings.ReaderBg : reader.ComicImage.ReaderBg;
            ComicReaderBgIndex = BgKeyToIndex(comicBg);
            ComicReaderBgColor = BgKeyToColor(comicBg, _settings.Theme);
            _suppressSave = false;
        }
        else if (SelectedTabIndex == 0)
        {
            SelectedTabIndex = 1;
        }

        // Notification is always needed because HasActiveComic feeds IsComicTabSelected even when
        // the tab index itself did not change.
        NotifyTabSelectionChanged();
    }

    partial void OnSelectedTabIndexChanged(int value) => NotifyTabSelectionChanged();

    /// <summary>
    /// Raises every tab flag derived from SelectedTabIndex and HasActiveComic. The view depends on
    /// these, because none of them is an observable field.
    /// </summary>
    private void NotifyTabSelectionChanged()
    {
        OnPropertyChanged(nameof(IsComicTabSelected));
        OnPropertyChanged(nameof(IsAppearanceTabSelected));
        OnPropertyChanged(nameof(IsReadingTabSelected));
        OnPropertyChanged(nameof(IsEpubTabSelected));
        OnPropertyChanged(nameof(IsInterfaceTabSelected));
        OnPropertyChanged(nameof(IsSimpleTabSelected));
        OnPropertyChanged(nameof(IsComicReaderBgCustom));
    }

    /// <summary>
    /// Opening always lands on tab 1, refreshes the database size and clears the previous status
    /// message. Closing changes nothing else.
    /// </summary>
    [RelayCommand]
    public void Toggle()
    {
        IsOpen = !IsOpen;
        if (IsOpen)
        {
            SelectedTabIndex = 1; // Default to Appearance tab
            // Needed when the index was already 1, because the generated setter then raises no
            // change and the hook does not run.
            NotifyTabSelectionChanged();
            RefreshDatabaseSize();
            DatabaseStatusMessage = "";
        }
    }

    [RelayCommand]
    public void Close()
    {
        IsOpen = false;
    }

    /// <summary>
    /// The argument is a command parameter string. Non-numeric text is ignored, and numbers are
    /// clamped to 0 to 1, so "5" selects 1.
    /// </summary>
    [RelayCommand]
    private void SelectEpubSubTab(string tabIdx)
    {
        if (int.TryParse(tabIdx, out var index))
        {
            SelectedEpubSubTabIndex = System.Math.Clamp(index, 0, 1);
            OnPropertyChanged(nameof(IsEpubSubReading));
            OnPropertyChanged(nameof(IsEpubSubPage));
        }
    }

    /// <summary>
    /// Same parsing as the EPUB sub-tabs, clamped to 0 to 3. The four flags are raised explicitly
    /// because they are computed.
    /// </summary>
    [RelayCommand]
    private void SelectComicSubTab(string tabIdx)
    {
        if (int.TryParse(tabIdx, out var index))
        {
            SelectedComicSubTabIndex = System.Math.Clamp(index, 0, 3);
            OnPropertyChanged(nameof(IsComicSubReading));
            OnPropertyChanged(nameof(IsComicSubPreload));
            OnPropertyChanged(nameof(IsComicSubEffects));
            OnPropertyChanged(nameof(IsComicSubMagnifier));
        }
    }

    /// <summary>
    /// Clamping to 1 to 4 means "0" selects Appearance, so the comic tab is never chosen by this
    /// command.
    /// </summary>
    [RelayCommand]
    private void SelectTab(string tabIdx)
    {
        if (int.TryParse(tabIdx, out var index))
        {
            SelectedTabIndex = System.Math.Clamp(index, 1, 4);
            NotifyTabSelectionChanged();
        }
    }

    /// <summary>
    /// Clones the reader's current image settings, lets the mutator change the clone, saves the
    /// clone for the comic's path, and then hands it to the reader. The early return is what keeps
    /// AttachReader's loading from saving. Callers pass reRenderPages true for auto-levels and
    /// auto-crop, and false for brightness, contrast, sharpness and background.
    /// </summary>
    private void ApplyComicSetting(Action<ComicImageSettings> mutator, bool reRenderPages)
    {
        if (_suppressSave || _activeReader is null) return;

        var updated = _activeReader.ComicImage.Clone();
        mutator(updated);
        _libraryRepo.SaveImageSettings(_activeReader.ComicPath, updated);
        _activeReader.ApplyUpdatedComicImageSettings(updated, reRenderPages);
    }

    /// <summary>
    /// Passes null to SaveImageSettings for this comic, then applies defaults built from the global
    /// settings with a full re-render. AttachReader runs last so the sliders show the defaults
    /// under suppression; setting them any other way would save them back as per-comic values.
    /// </summary>
    [RelayCommand]
    private void ResetComicImage()
    {
        if (_activeReader is null) return;
        var defaults = ComicImageSettings.FromDefaults(_settings);
        _libraryRepo.SaveImageSettings(_activeReader.ComicPath, null);
        _activeReader.ApplyUpdatedComicImageSettings(defaults, reRenderPages: true);
        AttachReader(_activeReader);
    }

    /// <summary>
    /// The key is a property name. Unknown keys do nothing. Each value equals the field's initial
    /// value, and the assignment runs the normal hook, so a reset is saved or applied just like a
    /// slider move.
    /// </summary>
    [RelayCommand]
    private void ResetSlider(string key)
    {
        switch (key)
        {
            case nameof(ComicBrightness): ComicBrightness = 100; break;
            case nameof(ComicContrast): ComicContrast = 100; break;
            case nameof(ComicSharp): ComicSharp = 0; break;
            case nameof(NightFilterIntensity): NightFilterIntensity = 30; break;
            case nameof(DefaultBrightness): DefaultBrightness = 100; break;
            case nameof(DefaultContrast): DefaultContrast = 100; break;
            case nameof(DefaultSharp): DefaultSharp = 0; break;
            case nameof(MagnifierSize): MagnifierSize = 220; break;
            case nameof(MagnifierZoom): MagnifierZoom = 2.5; break;
            case nameof(EpubFontSize): EpubFontSize = 18; break;
            case nameof(EpubLineHeight): EpubLineHeight = 1.6; break;
            case nameof(EpubMaxWidth): EpubMaxWidth = 740; break;
            case nameof(EpubMarginTop): EpubMarginTop = 28; break;
            case nameof(EpubMarginBottom): EpubMarginBottom = 28; break;
            case nameof(EpubMarginLeft): EpubMarginLeft = 36; break;
            case nameof(EpubMarginRight): EpubMarginRight = 36; break;
        }
    }

    /// <summary>
    /// Converte a chave de fundo do leitor em índice do seletor.
    /// "default"/vazio caem no item 0 (Padrão); chaves desconhecidas (cores) caem no item Custom.
    /// </summary>
    private static int BgKeyToIndex(string? key) => key switch
    {
        "black" => 1,
        "gray" => 2,
        "white" => 3,
        "cream" => 4,
        "default" or "" or null => 0,
        _ => 5
    };

    /// <summary>
    /// Inverse of BgKeyToIndex for 1 to 4. Index 0 and any other value give "default", so callers
    /// handle 5 (custom) before calling this.
    /// </summary>
    private static string IndexToBgKey(int index) => index switch
    {
        1 => "black",
        2 => "gray",
        3 => "white",
        4 => "cream",
        _ => "default"
    };

    /// <summary>
    /// Presets map to fixed colours. "default", empty or null depends on the theme, so "light"
    /// gives #e8e8ee and any other theme gives #0d0d16. Other keys are parsed when they start with
    /// '#'. Any key that cannot be parsed falls back to #0d0d16.
    /// </summary>
    private static Avalonia.Media.Color BgKeyToColor(string key, string theme)
    {
        var hex = key switch
        {
            "black" => "#000000",
            "gray" => "#404040",
            "white" => "#FFFFFF",
            "cream" => "#F5F0E1",
            "default" or "" or null => theme == "light" ? "#e8e8ee" : "#0d0d16",
            _ => key.StartsWith('#') ? key : "#0d0d16"
        };
        return Avalonia.Media.Color.TryParse(hex, out var color) ? color : Avalonia.Media.Color.Parse("#0d0d16");
    }

    public void RefreshDatabaseSize()
    {
        // The "0.##" format keeps up to two decimals, so 3.456 shows as "3.46 MB" and 12.0 as "12
        // MB".
        DatabaseSizeText = $"{_db.GetDatabaseSizeMb():0.##} MB";
    }

    /// <summary>
    /// Returns at once while another maintenance task runs. Purging and compacting happen on the
    /// thread pool, with the purge first so compaction covers the rows it removed. The finally
    /// block clears the busy flag even if an exception escapes; in that case the status message is
    /// not updated.
    /// </summary>
    [RelayCommand]
    private async Task CompactDatabaseAsync()
    {
        if (IsDatabaseBusy) return;
        IsDatabaseBusy = true;
        try
        {
            var before = $"{_db.GetDatabaseSizeMb():0.##} MB";
            await Task.Run(() =>
            {
                // Remove capas órfãs (quadrinho sumiu da biblioteca)
                _thumbCacheRepo.PurgeOrphansNotInLibrary();
                _db.CompactDatabase();
            });
            var after = $"{_db.GetDatabaseSizeMb():0.##} MB";
            DatabaseSizeText = after;
            DatabaseStatusMessage = _loc.Translate("settings.dbCompacted", ("before", before), ("after", after));
        }
        finally
        {
            IsDatabaseBusy = false;
        }
    }

    /// <summary>
    /// Uses the same busy guard as compaction. The number of entries returned by ClearAll is passed
    /// to the message as "count", along with the size before and after. This command does not
    /// compact the database.
    /// </summary>
    [RelayCommand]
    private async Task ClearThumbnailCacheAsync()
    {
        if (IsDatabaseBusy) return;
        IsDatabaseBusy = true;
        try
        {
            var before = $"{_db.GetDatabaseSizeMb():0.##} MB";
            var removed = await Task.Run(() => _thumbCacheRepo.ClearAll());
            var after = $"{_db.GetDatabaseSizeMb():0.##} MB";
            DatabaseSizeText = after;
            DatabaseStatusMessage = _loc.Translate("settings.dbCacheCleared",
                ("count", removed), ("before", before), ("after", after));
        }
        finally
        {
            IsDatabaseBusy = false;
        }
    }

    partial void OnComicBrightnessChanged(int value)
    {
        // Brightness, contrast and sharpness are applied without re-rendering the pages.
        ApplyComicSetting(c => c.Brightness = value, reRenderPages: false);
    }

    partial void OnComicContrastChanged(int value)
    {
        ApplyComicSetting(c => c.Contrast = value, reRenderPages: false);
    }

    partial void OnComicSharpChanged(int value)
    {
        ApplyComicSetting(c => c.Sharp = value, reRenderPages: false);
    }

    partial void OnComicAutoLevelsChanged(bool value)
    {
        // Auto-levels and auto-crop change the rendered page images, so the pages are rendered
        // again.
        ApplyComicSetting(c => c.AutoLevels = value, reRenderPages: true);
    }

    partial void OnComicAutoCropChanged(bool value)
    {
        ApplyComicSetting(c => c.AutoCrop = value, reRenderPages: true);
    }

    /// <summary>
    /// Notification comes before the suppression check, so the custom-picker visibility also
    /// follows changes made by AttachReader. Index 5 saves the current swatch as hex. A preset
    /// saves its key and moves the swatch to the preset's colour under suppression, so
    /// OnComicReaderBgColorChanged does not switch the index back to 5.
    /// </summary>
    partial void OnComicReaderBgIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsComicReaderBgCustom));
        if (_suppressSave) return;
        
        if (value == 5) // Custom selected
        {
            // Only the red, green and blue bytes are kept, as two uppercase hex digits each, so
            // 255, 128, 0 becomes "#FF8000".
            var hex = $"#{ComicReaderBgColor.R:X2}{ComicReaderBgColor.G:X2}{ComicReaderBgColor.B:X2}";
            ApplyComicSetting(c => c.ReaderBg = hex, reRenderPages: false);
        }
        else
        {
            var key = IndexToBgKey(value);
            ApplyComicSetting(c => c.ReaderBg = key, reRenderPages: false);
            
            // Update custom swatch to match preset
            _suppressSave = true;
            ComicReaderBgColor = BgKeyToColor(key, _settings.Theme);
            _suppressSave = false;
        }
    }

    /// <summary>
    /// Picking a colour forces index 5 under suppression, so the index hook does not save a second
    /// time. The hex colour is then saved once.
    /// </summary>
    partial void OnComicReaderBgColorChanged(Avalonia.Media.Color value)
    {
        if (_suppressSave) return;
        var hex = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
        _suppressSave = true;
        ComicReaderBgIndex = 5;
        _suppressSave = false;
        ApplyComicSetting(c => c.ReaderBg = hex, reRenderPages: false);
    }

    /// <summary>
    /// AppSettings is updated before ThemeChanged fires, so handlers that read _settings.Theme see
    /// the new value.
    /// </summary>
    partial void OnThemeIndexChanged(int value)
    {
        if (_suppressSave) return;
        var key = value == 1 ? "light" : "dark";
        _settings.Theme = key;
        _settingsRepo.Set("Theme", key);
        ThemeChanged?.Invoke(key);
    }

    /// <summary>
    /// An out-of-range value, such as 9, is saved and broadcast as 3.
    /// </summary>
    partial void OnLibraryCardScaleIndexChanged(int value)
    {
        if (_suppressSave) return;
        var clamped = System.Math.Clamp(value, 0, 3);
        _settings.LibraryCardScaleIndex = clamped;
        _settingsRepo.Set("LibraryCardScaleIndex", clamped);
        LibraryCardScaleChanged?.Invoke(clamped);
    }

    /// <summary>
    /// Mirrors the comic background logic but writes the global ReaderBg. After storing the value,
    /// it asks an attached reader to reapply its background.
    /// </summary>
    partial void OnGlobalReaderBgIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsGlobalReaderBgCustom));
        if (_suppressSave) return;

        if (value == 5) // Custom selected
        {
            var hex = $"#{GlobalReaderBgColor.R:X2}{GlobalReaderBgColor.G:X2}{GlobalReaderBgColor.B:X2}";
            _settings.ReaderBg = hex;
            _settingsRepo.Set("ReaderBg", hex);
            _activeReader?.ApplyReaderBackground();
        }
        else
        {
            var key = IndexToBgKey(value);
            _settings.ReaderBg = key;
            _settingsRepo.Set("ReaderBg", key);
            
            // Update custom swatch to match preset
            _suppressSave = true;
            GlobalReaderBgColor = BgKeyToColor(key, _settings.Theme);
            _suppressSave = false;

            _activeReader?.ApplyReaderBackground();
        }
    }

    /// <summary>
    /// Same pattern as the comic swatch: the index moves to 5 under suppression, and then the hex
    /// value is stored and applied.
    /// </summary>
    partial void OnGlobalReaderBgColorChanged(Avalonia.Media.Color value)
    {
        if (_suppressSave) return;
        var hex = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
        
        // Custom color selected
        _suppressSave = true;
        GlobalReaderBgIndex = 5;
        _suppressSave = false;

        _settings.ReaderBg = hex;
        _settingsRepo.Set("ReaderBg", hex);
        _activeReader?.ApplyReaderBackground();
    }

    /// <summary>
    /// Pushes the flag to an attached reader and raises NightFilterChanged. The intensity hook
    /// below raises only the event.
    /// </summary>
    partial void OnNightFilterChanged(bool value)
    {
        if (_suppressSave) return;
        _settings.NightFilter = value;
        _settingsRepo.Set("NightFilter", value);
        if (_activeReader != null)
            _activeReader.NightFilter = value;
        NightFilterChanged?.Invoke();
    }

    partial void OnNightFilterIntensityChanged(int value)
    {
        if (_suppressSave) return;
        _settings.NightFilterIntensity = value;
        _settingsRepo.Set("NightFilterIntensity", value);
        NightFilterChanged?.Invoke();
    }

    /// <summary>
    /// The default image settings change only AppSettings and never the comic that is currently
    /// open.
    /// </summary>
    partial void OnDefaultBrightnessChanged(int value)
    {
        if (!_suppressSave)
        {
            _settings.Brightness = value;
            _settingsRepo.Set("Brightness", value);
        }
    }

    partial void OnDefaultContrastChanged(int value)
    {
        if (!_suppressSave)
        {
            _settings.Contrast = value;
            _settingsRepo.Set("Contrast", value);
        }
    }

    partial void OnDefaultSharpChanged(int value)
    {
        if (!_suppressSave)
        {
            _settings.Sharp = value;
            _settingsRepo.Set("Sharp", value);
        }
    }

    partial void OnDefaultAutoLevelsChanged(bool value)
    {
        if (!_suppressSave)
        {
            _settings.AutoLevels = value;
            _settingsRepo.Set("AutoLevels", value);
        }
    }

    partial void OnDefaultAutoCropChanged(bool value)
    {
        if (!_suppressSave)
        {
            _settings.AutoCrop = value;
            _settingsRepo.Set("AutoCrop", value);
        }
    }

    /// <summary>
    /// Sets the reader's mode and re-renders the current page. DoubleCoverOffset below only
    /// triggers the re-render.
    /// </summary>
    partial void OnMangaModeChanged(bool value)
    {
        if (_suppressSave) return;
        _settings.MangaMode = value;
        _settingsRepo.Set("MangaMode", value);
        if (_activeReader != null)
        {
            _activeReader.MangaMode = value;
            _activeReader.RenderCurrentPageAsync();
        }
    }

    partial void OnDoubleCoverOffsetChanged(bool value)
    {
        if (_suppressSave) return;
        _settings.DoubleCoverOffset = value;
        _settingsRepo.Set("DoubleCoverOffset", value);
        if (_activeReader != null)
        {
            _activeReader.RenderCurrentPageAsync();
        }
    }

    /// <summary>
    /// The value is clamped to 0 to 2 before the enum cast, so index 5 stores value 2, while the
    /// property keeps 5 until the next load.
    /// </summary>
    partial void OnContinueBehaviorIndexChanged(int value)
    {
        if (_suppressSave) return;
        var v = (ContinueBehavior)System.Math.Clamp(value, 0, 2);
        _settings.ContinuePrevious = v;
        _settingsRepo.Set("ContinuePrevious", v);
    }

    partial void OnEndOfComicActionIndexChanged(int value)
    {
        if (_suppressSave) return;
        var v = (EndOfComicBehavior)System.Math.Clamp(value, 0, 2);
        _settings.EndOfComicAction = v;
        _settingsRepo.Set("EndOfComicAction", v);
    }

    /// <summary>
    /// An entry of 300 stores 200 and an entry of 2 stores 5.
    /// </summary>
    partial void OnPrecachePagesChanged(int value)
    {
        if (_suppressSave) return;
        _settings.PrecachePages = System.Math.Clamp(value, 5, 200);
        _settingsRepo.Set("PrecachePages", _settings.PrecachePages);
    }

    partial void OnEnableThumbnailCacheChanged(bool value)
    {
        if (_suppressSave) return;
        _settings.EnableThumbnailCache = value;
        _settingsRepo.Set("EnableThumbnailCache", value);
    }

    partial void OnThumbnailCacheMinPagesChanged(int value)
    {
        if (_suppressSave) return;
        _settings.ThumbnailCacheMinPages = System.Math.Clamp(value, 1, 500);
        _settingsRepo.Set("ThumbnailCacheMinPages", _settings.ThumbnailCacheMinPages);
    }

    /// <summary>
    /// Out-of-range indices, such as -1, are ignored. The language code, not the index, is stored
    /// and passed to SetLanguage.
    /// </summary>
    partial void OnLanguageIndexChanged(int value)
    {
        if (_suppressSave || value < 0 || value >= Languages.Count) return;
        var code = Languages[value].Code;
        _settings.Language = code;
        _settingsRepo.Set("Language", code);
        _loc.SetLanguage(code);
    }

    /// <summary>
    /// The value is clamped to 0 to 2 before the cast. An attached reader is asked to redo its
    /// thumbnail layout, and then ThumbLayoutChanged fires.
    /// </summary>
    partial void OnThumbSizeIndexChanged(int value)
    {
        if (_suppressSave) return;
        var size = (ThumbSizePreset)System.Math.Clamp(value, 0, 2);
        _settings.ThumbSize = size;
        _settingsRepo.Set("ThumbSize", size);
        _activeReader?.ApplyThumbSizeLayout(true);
        ThumbLayoutChanged?.Invoke();
    }

    /// <summary>
    /// The reader receives the clamped value, not the raw slider value.
    /// </summary>
    partial void OnMagnifierSizeChanged(int value)
    {
        if (_suppressSave) return;
        _settings.MagnifierSize = System.Math.Clamp(value, 220, 660);
        _settingsRepo.Set("MagnifierSize", _settings.MagnifierSize);
        if (_activeReader != null)
            _activeReader.MagnifierSize = _settings.MagnifierSize;
        ReaderSettingsChanged?.Invoke();
    }

    /// <summary>
    /// The value is clamped and then rounded to one decimal, so 3.14 becomes 3.1 and 9 becomes 8.0.
    /// </summary>
    partial void OnMagnifierZoomChanged(double value)
    {
        if (_suppressSave) return;
        _settings.MagnifierZoom = System.Math.Round(System.Math.Clamp(value, 1.5, 8.0), 1);
        _settingsRepo.Set("MagnifierZoom", _settings.MagnifierZoom);
        if (_activeReader != null)
            _activeReader.MagnifierZoom = _settings.MagnifierZoom;
        ReaderSettingsChanged?.Invoke();
    }

    // EPUB settings logic

    partial void OnEpubReadingModeIndexChanged(int value)
    {
        if (_suppressSave) return;
        // Index 1 maps to value 1, and any other index, negative ones included, maps to 0. None of
        // the EPUB hooks touch _activeReader or raise an event.
        var mode = (EpubReadingMode)(value == 1 ? 1 : 0);
        _settings.EpubReadingMode = mode;
        _settingsRepo.Set("EpubReadingMode", mode);
    }

    partial void OnEpubThemeIndexChanged(int value)
    {
        // Notified before the suppression check so the custom colour pickers also follow values
        // set by LoadFromAppSettings.
        OnPropertyChanged(nameof(IsEpubCustomTheme));
        if (_suppressSave) return;
        var theme = (EpubTheme)System.Math.Clamp(value, 0, 3);
        _settings.EpubTheme = theme;
        _settingsRepo.Set("EpubTheme", theme);
    }

    partial void OnEpubCustomBgColorChanged(Avalonia.Media.Color value)
    {
        if (_suppressSave) return;
        // The alpha channel is dropped, as with the background swatches.
        var hex = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
        _settings.EpubCustomBg = hex;
        _settingsRepo.Set("EpubCustomBg", hex);
    }

    partial void OnEpubCustomFgColorChanged(Avalonia.Media.Color value)
    {
        if (_suppressSave) return;
        var hex = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
        _settings.EpubCustomFg = hex;
        _settingsRepo.Set("EpubCustomFg", hex);
    }

    partial void OnEpubFontChoiceIndexChanged(int value)
    {
        // The font key is stored rather than the index, and LoadFromAppSettings finds the index
        // again through FindFontIndex.
        if (_suppressSave || value < 0 || value >= EpubFonts.Count) return;
        var key = EpubFonts[value].Key;
        _settings.EpubFontKey = key;
        _settingsRepo.Set("EpubFontKey", key);
    }

    partial void OnEpubFontSizeChanged(double value)
    {
        if (_suppressSave) return;
        // The value is clamped to 12 to 36 and rounded to a whole number. Math.Round rounds halves
        // to even, so 18.6 becomes 19 and 18.5 becomes 18.
        _settings.EpubFontSize = System.Math.Round(System.Math.Clamp(value, 12, 36));
        _settingsRepo.Set("EpubFontSize", _settings.EpubFontSize);
    }

    partial void OnEpubLineHeightChanged(double value)
    {
        if (_suppressSave) return;
        // The value is clamped to 1.2 to 2.4 and rounded to two decimals, so 1.657 becomes 1.66
        // and 3 becomes 2.4.
        _settings.EpubLineHeight = System.Math.Round(System.Math.Clamp(value, 1.2, 2.4), 2);
        _settingsRepo.Set("EpubLineHeight", _settings.EpubLineHeight);
    }

    partial void OnEpubMaxWidthChanged(double value)
    {
        if (_suppressSave) return;
        // The value is clamped to 480 to 4000 and rounded to a whole number.
        _settings.EpubMaxWidth = System.Math.Round(System.Math.Clamp(value, 480, 4000));
        _settingsRepo.Set("EpubMaxWidth", _settings.EpubMaxWidth);
    }

    partial void OnEpubMarginTopChanged(double value)
    {
        if (_suppressSave) return;
        // The top and bottom margins share a 0 to 140 range, and the left and right margins share
        // 0 to 180.
        _settings.EpubMarginTop = System.Math.Round(System.Math.Clamp(value, 0, 140));
        _settingsRepo.Set("EpubMarginTop", _settings.EpubMarginTop);
    }

    partial void OnEpubMarginBottomChanged(double value)
    {
        if (_suppressSave) return;
        _settings.EpubMarginBottom = System.Math.Round(System.Math.Clamp(value, 0, 140));
        _settingsRepo.Set("EpubMarginBottom", _settings.EpubMarginBottom);
    }

    partial void OnEpubMarginLeftChanged(double value)
    {
        if (_suppressSave) return;
        _settings.EpubMarginLeft = System.Math.Round(System.Math.Clamp(value, 0, 180));
        _settingsRepo.Set("EpubMarginLeft", _settings.EpubMarginLeft);
    }

    partial void OnEpubMarginRightChanged(double value)
    {
        if (_suppressSave) return;
        _settings.EpubMarginRight = System.Math.Round(System.Math.Clamp(value, 0, 180));
        _settingsRepo.Set("EpubMarginRight", _settings.EpubMarginRight);
    }

    partial void OnEpubJustifyChanged(bool value)
    {
        if (_suppressSave) return;
        _settings.EpubJustify = value;
        _settingsRepo.Set("EpubJustify", value);
    }
}
