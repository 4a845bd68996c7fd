using CommunityToolkit.Mvvm.ComponentModel;
using SolnoLix.Services;

namespace SolnoLix.ViewModels;

/// <summary>
/// Represents a single tab in the tabbed interface.
/// Each tab can be either a library or a reader instance.
/// </summary>
public sealed partial class TabViewModel : ViewModelBase, IDisposable
{
    private readonly LocalizationService _loc;
    private readonly System.ComponentModel.PropertyChangedEventHandler _onLanguageChanged;
    /// <summary>Whether this tab contains a reader (comic reading) or is a library.</summary>
    [ObservableProperty]
    private bool _isReaderMode;

    /// <summary>Whether this tab contains an EPUB reader.</summary>
    [ObservableProperty]
    private bool _isEpubMode;

    /// <summary>Whether this tab is the currently active (selected) tab.</summary>
    [ObservableProperty]
    private bool _isActive;

    /// <summary>Whether the tab is currently displaying a reader (comic or EPUB).</summary>
    public bool IsAnyReaderMode => IsReaderMode || IsEpubMode;

    /// <summary>The reader ViewModel when in reader mode. Null in library mode.</summary>
    [ObservableProperty]
    private ReaderViewModel? _reader;

    /// <summary>The EPUB reader ViewModel when in EPUB mode. Null otherwise.</summary>
    [ObservableProperty]
    private EpubReaderViewModel? _epubReader;

    /// <summary>Title displayed in the tab header.</summary>
    [ObservableProperty]
    private string _title;

    /// <summary>Tooltip text shown when hovering over the tab.</summary>
    [ObservableProperty]
    private string _toolTipText;

    /// <summary>Unique identifier for the tab.</summary>
    public string Id { get; } = Guid.NewGuid().ToString("N")[..8];

    public TabViewModel(LocalizationService loc)
    {
        _loc = loc;
        _title = loc["tabs.library"];
        _toolTipText = loc["tabs.library"];
        // Language changes retitle every tab that shows the library; a reader tab keeps its
        // comic or book title.
        _onLanguageChanged = (_, _) =>
        {
            if (!IsAnyReaderMode)
            {
                Title = _loc["tabs.library"];
                ToolTipText = _loc["tabs.library"];
            }
        };
        _loc.PropertyChanged += _onLanguageChanged;
    }

    /// <summary>
    /// Switch this tab from library mode to reader mode with the given reader.
    /// </summary>
    public void SetReader(ReaderViewModel reader)
    {
        // Both mode flags are cleared before the new reader is set, so only one mode is true at a
        // time.
        SaveAndDisposeReaders();
        EpubReader = null;
        IsEpubMode = false;
        Reader = reader;
        IsReaderMode = true;
        Title = reader.ComicTitle;
        ToolTipText = reader.ComicPath;
        // IsAnyReaderMode is computed rather than generated, so it needs its own notification
        // after both flags change.
        OnPropertyChanged(nameof(IsAnyReaderMode));
    }

    /// <summary>
    /// Switch this tab from library mode to EPUB reader mode.
    /// </summary>
    public void SetEpubReader(EpubReaderViewModel epubReader)
    {
        // Both readers are released before the new one is stored.
        SaveAndDisposeReaders();
        Reader = null;
        IsReaderMode = false;
        EpubReader = epubReader;
        IsEpubMode = true;
        Title = epubReader.BookTitle;
        ToolTipText = epubReader.BookPath;
        OnPropertyChanged(nameof(IsAnyReaderMode));
    }

    /// <summary>
    /// Switch this tab back to library mode.
    /// </summary>
    public void ResetToLibrary()
    {
        SaveAndDisposeReaders();
        Reader = null;
        IsReaderMode = false;
        EpubReader = null;
        IsEpubMode = false;
        Title = _loc["tabs.library"];
        ToolTipText = _loc["tabs.library"];
        OnPropertyChanged(nameof(IsAnyReaderMode));
    }

    /// <summary>
    /// Only the readers are released and their progress saved, and the tab stops following the
    /// language; the mode flags and title are left as they are.
    /// </summary>
    public void Dispose()
    {
        _loc.PropertyChanged -= _onLanguageChanged;
        SaveAndDisposeReaders();
        Reader = null;
        EpubReader = null;
    }

    /// <summary>
    /// Each reader saves its progress before it is disposed, so saving never runs on a disposed
    /// reader.
    /// </summary>
    private void SaveAndDisposeReaders()
    {
        Reader?.SaveProgressNow();
        Reader?.Dispose();
        EpubReader?.SaveProgressNow();
        EpubReader?.Dispose();
    }
}
