using CommunityToolkit.Mvvm.ComponentModel;

namespace SolnoLix.Services.Epub;

/// <summary>
/// Represents a single chapter (spine item) in an EPUB document.
/// </summary>
public sealed record EpubChapterInfo(
    int Index,
    string Id,
    string Href,
    string Title);

/// <summary>
/// Represents a node in the navigation table-of-contents.
/// </summary>
public sealed partial class EpubTocItem : ObservableObject
{
    /// <summary>
    /// The toolkit generates an IsActive property that raises change notifications, letting views
    /// track the current table-of-contents node.
    /// </summary>
    [ObservableProperty]
    private bool _isActive;

    public string Title { get; }
    public string Href { get; }
    public int ChapterIndex { get; }
    public System.Collections.ObjectModel.ObservableCollection<EpubTocItem> Children { get; } = new();

    public EpubTocItem(string title, string href, int chapterIndex)
    {
        Title = title;
        Href = href;
        ChapterIndex = chapterIndex;
    }
}
