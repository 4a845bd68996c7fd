/*
 * Contract for an open comic file: pages, chapters, metadata and async per-index loading of raw
 * bytes, decoded bitmaps or image details.
 */
using SolnoLix.Models;
using SkiaSharp;

namespace SolnoLix.Services.Sources;

public interface IComicSource : IDisposable
{
    string FilePath { get; }
    IReadOnlyList<ComicPage> Pages { get; }
    IReadOnlyList<ChapterInfo> Chapters { get; }
    ComicMetadata Metadata { get; }
    bool IsSolidStream { get; }

    Task<byte[]> GetPageBytesAsync(int index, CancellationToken ct = default);
    /// <summary>
    /// The result may be null, so callers must check it.
    /// </summary>
    Task<SKBitmap?> DecodePageAsync(int index, CancellationToken ct = default);
    Task<ImageMetadataInfo?> GetPageInfoAsync(int index, CancellationToken ct = default);
}
