/*
 * Builds the comic library shelf: LibraryViewModel loads entries from the repository and keeps
 * them in a cache. It filters them by title, sorts them and wraps each one in a
 * LibraryCardViewModel. Each card gets two callbacks: opening raises ComicOpenRequested, and
 * removing deletes the entry and reloads the list. Search, sort and language changes rebuild the
 * cards from the cache, while only Refresh reads the repository again. The card size index drives
 * the derived card dimensions and can be saved to settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolnoLix.Data;
using SolnoLix.Models;
using SolnoLix.Services;
using SolnoLix.Services.Sources;

namespace SolnoLix.ViewModels;

/// <summary>ViewModel de uma capa da estante.</summary>
public sealed partial class LibraryCardViewModel : ViewModelBase
{
    public string FilePath { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public bool HasSubtitle => !string.IsNullOrEmpty(Subtitle);
    public string CardToolTip { get; }
    public int ProgressPercent { get; }
    /// <summary>0–1, para a barra de progresso.</summary>
    public double ProgressFraction => ProgressPercent / 100.0;
    public string ProgressLabel { get; }
    public Bitmap? CoverImage { get; }
    public bool HasCover => CoverImage != null;
    /// <summary>
    /// Landscape covers are shown whole (Uniform); portrait or square covers fill the frame and get
    /// cropped.
    /// </summary>
    public Stretch CoverStretch =>
        CoverImage != null && CoverImage.PixelSize.Width > CoverImage.PixelSize.Height
            ? Stretch.Uniform : Stretch.UniformToFill;

    private readonly Action<string> _openAction;
    private readonly Action<string> _removeAction;

    public LibraryCardViewModel(LibraryEntry entry, LocalizationService loc,
        Action<string> openAction, Action<string> removeAction)
    {
        FilePath = entry.FilePath;
        // A non-blank metadata title wins over the entry's own title.
        Title = !string.IsNullOrWhiteSpace(entry.Metadata?.Title) ? entry.Metadata!.Title! : entry.Title;
        Subtitle = entry.Metadata?.FormatSubtitle() ?? "";

        // The tooltip shows the file path, then only the metadata fields that are filled in, one
        // per line.
        var tip = new List<string> { entry.FilePath };
        if (entry.Metadata is { } m)
        {
            if (!string.IsNullOrWhiteSpace(m.Writer)) tip.Add($"{loc["meta.writer"]}: {m.Writer}");
            if (!string.IsNullOrWhiteSpace(m.Publisher)) tip.Add($"{loc["meta.publisher"]}: {m.Publisher}");
            if (m.Year.HasValue) tip.Add($"{loc["meta.year"]}: {m.Year}");
        }
        CardToolTip = string.Join("\n", tip);

        // With zero total pages the percentage is 0, so there is no division by zero. Math.Round
        // rounds halves to even: page 1 of 8 gives 12.5, which becomes 12.
        ProgressPercent = entry.TotalPages > 0
            ? (int)Math.Round(entry.CurrentPage * 100.0 / entry.TotalPages) : 0;
        // Progress that rounds to 0% is also shown as not started.
        ProgressLabel = ProgressPercent > 0
            ? loc.Translate("library.read", ("pct", ProgressPercent))
            : loc.Translate("library.notStarted");

        var blob = entry.CoverBytes;
        if (blob != null && blob.Length > 0)
        {
            // If decoding fails, the card simply has no cover, so HasCover is false.
            try { using var ms = new MemoryStream(blob); CoverImage = Bitmap.DecodeToWidth(ms, 600, BitmapInterpolationMode.HighQuality); }
            catch { CoverImage = null; }
        }

        _openAction = openAction;
        _removeAction = removeAction;
    }

    /// <summary>
    /// The card does nothing itself; the owner's callbacks decide what opening and removing mean.
    /// </summary>
    [RelayCommand] private void Open() => _openAction(FilePath);

    [RelayCommand]
    private void ShowInFolder() => PlatformService.ShowInFolder(FilePath);

    [RelayCommand] private void Remove() => _removeAction(FilePath);
}

/// <summary>ViewModel da estante.</summary>
public sealed partial class LibraryViewModel : ViewModelBase
{
    /// <summary>Níveis de tamanho das capas (S/M/L/XL).</summary>
    public static readonly double[] ScaleSteps = { 0.75, 1, 1.5, 2 };

    private readonly LibraryRepository _libraryRepo;
    private readonly SettingsRepository _settingsRepo;
    private readonly AppSettings _settings;
    private readonly LocalizationService _loc;
    /// <summary>
    /// Filtering and sorting work on this cache; only Refresh replaces it.
    /// </summary>
    private List<LibraryEntry> _allEntries = new();

    public ObservableCollection<LibraryCardViewModel> Cards { get; } = new();

    [ObservableProperty] private string _searchQuery = "";
    [ObservableProperty] private int _sortIndex;
    [ObservableProperty] private bool _isEmpty = true;
    [ObservableProperty] private int _cardScaleIndex;

    /// <summary>
    /// The index is clamped, so an out-of-range value still picks a valid step. At index 0 the
    /// scale is 0.75, which gives a width of 134 (133.5 rounded to even) and a cover height of 178.
    /// </summary>
    public double CardScale => ScaleSteps[Math.Clamp(CardScaleIndex, 0, ScaleSteps.Length - 1)];
    public double CardWidth => Math.Round(178 * CardScale);
    public double CoverHeight => Math.Round(238 * CardScale);
    /// <summary>
    /// The font scale is held to 0.9–1.25, so text changes less than the cover; at scale 0.75 the
    /// size is 11.7.
    /// </summary>
    public double CardTitleFontSize => Math.Round(13 * Math.Clamp(CardScale, 0.9, 1.25), 1);

    /// <summary>Pedido de abertura do gibi selecionado.</summary>
    public event Action<string>? ComicOpenRequested;

    /// <summary>Tamanho das capas mudou.</summary>
    public event Action? CardScaleChanged;

    public LocalizationService Loc => _loc;

    public LibraryViewModel(LibraryRepository libraryRepo, SettingsRepository settingsRepo,
        AppSettings settings, LocalizationService loc)
    {
        _libraryRepo = libraryRepo;
        _settingsRepo = settingsRepo;
        _settings = settings;
        _loc = loc;
        // Setting the field directly avoids change notifications during construction.
        _cardScaleIndex = Math.Clamp(_settings.LibraryCardScaleIndex, 0, ScaleSteps.Length - 1);
        // Labels and tooltips are translated once per card, so a language change has to rebuild
        // every card.
        _loc.PropertyChanged += (_, _) => RebuildCards();
    }

    /// <summary>Define o nível de tamanho (S/M/L/XL); persiste se pedido.</summary>
    public void SetCardScaleIndex(int index, bool persist = true)
    {
        // With persist false the view changes but settings do not; a later persisting call with
        // the same index still saves, because settings are checked on their own.
        var clamped = Math.Clamp(index, 0, ScaleSteps.Length - 1);
        if (CardScaleIndex != clamped)
            CardScaleIndex = clamped;

        if (persist && _settings.LibraryCardScaleIndex != clamped)
        {
            _settings.LibraryCardScaleIndex = clamped;
            // CardScaleChanged fires only when a value is actually saved.
            _settingsRepo.Set(nameof(_settings.LibraryCardScaleIndex), clamped);
            CardScaleChanged?.Invoke();
        }
    }

    /// <summary>Atalho – aumenta/diminui um nível.</summary>
    public void StepCardScale(int delta)
    {
        // Only the sign of delta counts, so each call moves one step at most. At index 3, a delta
        // of +5 stays at 3.
        if (delta == 0) return;
        int next = Math.Clamp(CardScaleIndex + (delta > 0 ? 1 : -1), 0, ScaleSteps.Length - 1);
        SetCardScaleIndex(next);
    }

    public void Refresh()
    {
        _allEntries = _libraryRepo.GetAll();
        RebuildCards();
    }

    private void RebuildCards()
    {
        // Cards are cleared before the empty check so that no stale cards remain.
        Cards.Clear();
        // IsEmpty reflects the whole library, not the search result, so a search with no matches
        // leaves it false.
        IsEmpty = _allEntries.Count == 0;
        if (IsEmpty) return;

        IEnumerable<LibraryEntry> entries = _allEntries;
        // Search matches only the entry title, not the metadata title, ignoring case.
        string q = SearchQuery.Trim();
        if (!string.IsNullOrEmpty(q))
            entries = entries.Where(e => e.Title.Contains(q, StringComparison.OrdinalIgnoreCase));

        // 1 sorts naturally by title, 2 by read fraction from highest to lowest, and any other
        // value by most recently opened first.
        entries = SortIndex switch
        {
            1 => entries.OrderBy(e => e.Title, NaturalSortComparer.Instance),
            2 => entries.OrderByDescending(e => e.TotalPages > 0 ? (double)e.CurrentPage / e.TotalPages : 0),
            _ => entries.OrderByDescending(e => e.LastOpenedUtc),
        };

        foreach (var entry in entries)
        {
            Cards.Add(new LibraryCardViewModel(entry, _loc,
                fp => ComicOpenRequested?.Invoke(fp),
                RemoveEntry));
        }
    }

    private void RemoveEntry(string filePath)
    {
        // After removal the cache is reloaded from the repository, not edited in place.
        _libraryRepo.Remove(filePath);
        Refresh();
    }

    /// <summary>
    /// Any change to search or sort rebuilds the whole card list.
    /// </summary>
    partial void OnSearchQueryChanged(string value) => RebuildCards();
    partial void OnSortIndexChanged(int value) => RebuildCards();

    partial void OnCardScaleIndexChanged(int value)
    {
        // As dimensões da capa são derivadas deste índice
        OnPropertyChanged(nameof(CardScale));
        OnPropertyChanged(nameof(CardWidth));
        OnPropertyChanged(nameof(CoverHeight));
        OnPropertyChanged(nameof(CardTitleFontSize));
    }
}
