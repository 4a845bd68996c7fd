/*
 * Mutable set of user preferences. Property initializers supply the defaults, and enum properties
 * without an initializer start at their enum's zero value. The image adjustment fields match
 * ComicImageSettings, whose FromDefaults copies them to seed per-comic settings. The export fields
 * mirror ExportOptions except for the thread count.
 */
namespace SolnoLix.Models;

public sealed class AppSettings
{

    public string  Language               { get; set; } = "auto";

    public string  Theme                  { get; set; } = "dark";

    /// <summary>
    /// With no initializer, this and the other enum properties default to their enum's first
    /// zero-valued member.
    /// </summary>
    public ViewMode     ViewMode          { get; set; }
    public FitMode      FitMode           { get; set; }
    public bool         MangaMode         { get; set; } = false;
    public bool         NightFilter       { get; set; } = false;
    /// <summary>
    /// Unlike the on/off flag above, this is an integer level, 30 by default.
    /// </summary>
    public int          NightFilterIntensity { get; set; } = 30;
    public bool         DoubleCoverOffset { get; set; } = true;
    public string       ReaderBg          { get; set; } = "default";
    public ContinueBehavior ContinuePrevious { get; set; }

    /// <summary>
    /// Brightness and Contrast default to 100, the same values ComicImageSettings starts with.
    /// </summary>
    public int    Brightness              { get; set; } = 100;
    public int    Contrast                { get; set; } = 100;
    public int    Sharp                   { get; set; } = 0;
    public bool   AutoLevels              { get; set; } = false;
    public bool   AutoCrop                { get; set; } = false;
    public int    Rotation                { get; set; } = 0;

    public int    PrecachePages           { get; set; } = 30;
    public EndOfComicBehavior EndOfComicAction { get; set; }

    public bool   EnableThumbnailCache    { get; set; } = true;
    /// <summary>
    /// The thumbnail cache setting is paired with a page count, 30 by default, stored next to the
    /// enable flag.
    /// </summary>
    public int    ThumbnailCacheMinPages  { get; set; } = 30;

    public ThumbSizePreset ThumbSize      { get; set; } = ThumbSizePreset.Normal;

    public double ThumbPanelWidth         { get; set; } = 220.0;
    public int    MagnifierSize           { get; set; } = 220;
    public double MagnifierZoom           { get; set; } = 2.5;

    public string ExportFormat            { get; set; } = "webp";
    public int    ExportQuality           { get; set; } = 78;
    public string ExportScaleMode         { get; set; } = "original";
    public int    ExportScaleValue        { get; set; } = 75;
    /// <summary>
    /// This defaults to 0, while ExportOptions.Threads defaults to 1.
    /// </summary>
    public int    ExportThreads           { get; set; }

    public double WindowWidth             { get; set; } = 1280;
    public double WindowHeight            { get; set; } = 800;
    /// <summary>
    /// Nullable, so a window position that was never stored can be told apart from a real zero
    /// coordinate.
    /// </summary>
    public int?   WindowX                 { get; set; } = null;
    public int?   WindowY                 { get; set; } = null;
    public bool   WindowMaximized         { get; set; } = false;
    /// <summary>
    /// This index defaults to 1, not 0.
    /// </summary>
    public int    LibraryCardScaleIndex   { get; set; } = 1;

    public EpubReadingMode  EpubReadingMode   { get; set; }
    public EpubTheme        EpubTheme         { get; set; }
    public string           EpubFontKey       { get; set; } = "preset:serif";
    public EpubFontFamily   EpubFontFamily    { get; set; }
    /// <summary>
    /// Custom EPUB colours are stored as hex colour strings.
    /// </summary>
    public string           EpubCustomBg      { get; set; } = "#FAF9F5";
    public string           EpubCustomFg      { get; set; } = "#1F1F24";
    /// <summary>
    /// EPUB font size, line height, width and margins are doubles with non-zero defaults.
    /// </summary>
    public double           EpubFontSize      { get; set; } = 18.0;
    public double           EpubLineHeight    { get; set; } = 1.6;
    public double           EpubMaxWidth      { get; set; } = 740.0;
    public double           EpubMarginTop     { get; set; } = 28.0;
    public double           EpubMarginBottom  { get; set; } = 28.0;
    public double           EpubMarginLeft    { get; set; } = 36.0;
    public double           EpubMarginRight   { get; set; } = 36.0;
    public bool             EpubJustify       { get; set; } = false;
    public double           EpubTocWidth      { get; set; } = 280.0;
}
