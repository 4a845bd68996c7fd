/*
 * Named choices for comic reader and library settings: page layout, fitting, resuming,
 * end-of-comic handling, thumbnails and sort order.
 */
namespace SolnoLix.Models;

public enum ViewMode { Single, Double, Webtoon }
public enum FitMode { FitWidth, FitHeight, Original }
public enum ContinueBehavior { Ask, Auto, Begin }
public enum ThumbSizePreset { Small, Normal, Large }
public enum EndOfComicBehavior { Ask, Auto, None }
public enum LibrarySortMode { Recent, Name, Progress }

/// <summary>
/// EPUB reader options: page flow, color theme and typeface.
/// </summary>
public enum EpubReadingMode { Scroll, Paginated }
public enum EpubTheme { Dark, Light, Sepia, Custom }
public enum EpubFontFamily { Serif, Sans, Mono }
