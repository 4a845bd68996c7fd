/*
 * Per-comic image adjustments, using the same defaults as the matching AppSettings fields. Clone
 * gives an independent copy of every field, so edits to the copy do not reach the original.
 * FromDefaults starts a new instance from the app-wide values.
 */
namespace SolnoLix.Models;

public sealed class ComicImageSettings
{
    public int    Brightness  { get; set; } = 100;
    public int    Contrast    { get; set; } = 100;
    public int    Sharp       { get; set; } = 0;
    public bool   AutoLevels  { get; set; } = false;
    public bool   AutoCrop    { get; set; } = false;

    public string ReaderBg { get; set; } = "default";

    /// <summary>
    /// FromDefaults does not set this, so it stays null for settings seeded from the defaults.
    /// </summary>
    public int? ThumbColumns { get; set; }

    public ComicImageSettings Clone()
        => new ComicImageSettings
        {
            Brightness  = this.Brightness,
            Contrast    = this.Contrast,
            Sharp       = this.Sharp,
            AutoLevels  = this.AutoLevels,
            AutoCrop    = this.AutoCrop,
            ReaderBg    = this.ReaderBg,
            ThumbColumns= this.ThumbColumns
        };

    public static ComicImageSettings FromDefaults(AppSettings s)
        => new ComicImageSettings
        {
            Brightness = s.Brightness,
            Contrast   = s.Contrast,
            Sharp      = s.Sharp,
            AutoLevels = s.AutoLevels,
            AutoCrop   = s.AutoCrop,
            ReaderBg   = string.IsNullOrWhiteSpace(s.ReaderBg) ? "default" : s.ReaderBg
        };
}
