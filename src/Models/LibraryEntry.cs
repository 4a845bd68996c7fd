/*
 * Mutable library item. LastOpenedUtc defaults to the time of creation, and the cover, image
 * settings and metadata stay null until set.
 */
namespace SolnoLix.Models;

public sealed class LibraryEntry
{
    public string FilePath  { get; set; } = "";
    public string Title     { get; set; } = "";
    public int    CurrentPage { get; set; }
    public int    TotalPages  { get; set; }
    public DateTime LastOpenedUtc { get; set; } = DateTime.UtcNow;

    public byte[]? CoverBytes    { get; set; }

    public ComicImageSettings? ImageSettings { get; set; }

    public ComicMetadata? Metadata { get; set; }
}
