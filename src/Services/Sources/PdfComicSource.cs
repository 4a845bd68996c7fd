using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SolnoLix.Models;
using PDFtoImage;
using SkiaSharp;

namespace SolnoLix.Services.Sources;

/// <inheritdoc />
/// <remarks>
/// Renders each page on demand via PDFtoImage (PDFium). No full-document rasterization at open time.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class PdfComicSource : IComicSource
{
    /// <summary>
    /// PDFium rendering is only permitted on the three desktop platforms; the constructor fails
    /// early with PlatformNotSupportedException anywhere else.
    /// </summary>
    private static void EnsureDesktopPlatformSupported()
    {
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException(
                "PDF rendering is only supported on Windows, Linux, and macOS.");
        }
    }

    private readonly byte[] _pdfBytes;
    private readonly SemaphoreSlim _renderLock = new(1, 1);
    private bool _disposed;

    public string FilePath { get; }

    public IReadOnlyList<ComicPage> Pages { get; }

    public IReadOnlyList<ChapterInfo> Chapters { get; }

    public ComicMetadata? Metadata => null;

    public bool IsSolidStream => false;

    /// <summary>
    /// Opens a PDF file and builds a page table-of-contents from the document page count.
    /// No rendering or extraction is performed here — rendering happens on demand.
    /// </summary>
    public PdfComicSource(string filePath)
    {
        EnsureDesktopPlatformSupported();
        FilePath = filePath;
        // The whole file is held in memory and handed to every PDFium call, so no file handle
        // stays open after construction.
        _pdfBytes = System.IO.File.ReadAllBytes(filePath);

        int pageCount = Conversion.GetPageCount(_pdfBytes);
        // Page numbers are zero-padded to at least four digits so names sort in page order. For
        // example, 12 pages give page_0001.png and 12345 pages give page_12345.png.
        int pad = Math.Max(4, pageCount.ToString().Length);
        var pages = new List<ComicPage>(pageCount);
        for (int i = 0; i < pageCount; i++)
        {
            string name = "page_" + (i + 1).ToString().PadLeft(pad, '0') + ".png";
            // The entry key is the zero-based page index as text, and PDF pages have no folder.
            pages.Add(new ComicPage(i, name, name, "", i.ToString()));
        }

        Pages = pages;
        Chapters = ComicSourceHelpers.BuildChapters(pages);
    }

    /// <summary>
    /// Renders a single PDF page to an <see cref="SKBitmap"/>.
    /// Raster scale is chosen so the longest edge is capped at ~2800px — a reasonable
    /// quality/performance default for reading. PDFium renders with antialiasing enabled.
    /// </summary>
    public async Task<SKBitmap?> DecodePageAsync(int index, CancellationToken ct = default)
    {
        if (_disposed || index < 0 || index >= Pages.Count)
            return null;

        // Serialize renders defensively (the async wrapper hands work to a thread pool thread).
        // Dispose may dispose the lock at any moment, and a call that meets it then returns null.
        try { await _renderLock.WaitAsync(ct).ConfigureAwait(false); }
        catch (ObjectDisposedException) { return null; }
        try
        {
            // This is checked again after the wait, because disposal or cancellation may have
            // happened while this call was queued.
            if (_disposed || ct.IsCancellationRequested)
                return null;

            return await Task.Run(() =>
            {
                Index pageIndex = index;
                var size = Conversion.GetPageSize(_pdfBytes, pageIndex);
                var maxDim = Math.Max(size.Width, size.Height);
                var scale = 144;
                // Page sizes are in PDF points (72 per inch), so 144 DPI doubles them. Only pages
                // whose 144 DPI raster would exceed 2800px are scaled down: a 2000pt edge gives
                // floor(2800/2000*72) = 100 DPI. Because of the 72 DPI floor, edges over 2800pt
                // still exceed 2800px.
                if (maxDim > 0 && maxDim * 2f > 2800)
                    scale = Math.Max(72, (int)Math.Floor(2800f / maxDim * 72f));

                return Conversion.ToImage(_pdfBytes, pageIndex, options: new RenderOptions(scale));
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            try { _renderLock.Release(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Renders a PDF page and re-encodes it as PNG (lossless) via <see cref="SKImage.Encode"/>.
    /// </summary>
    public async Task<byte[]?> GetPageBytesAsync(int index, CancellationToken ct = default)
    {
        using var bmp = await DecodePageAsync(index, ct).ConfigureAwait(false);
        if (bmp == null) return null;
        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Returns pixel dimensions for a PDF page by rendering the raster at the chosen scale.
    /// </summary>
    public async Task<ImageMetadataInfo?> GetPageInfoAsync(int index, CancellationToken ct = default)
    {
        // Dimensions come from a full render, so they reflect the chosen DPI rather than the page
        // size in points.
        using var bmp = await DecodePageAsync(index, ct).ConfigureAwait(false);
        if (bmp == null) return null;
        return new ImageMetadataInfo(bmp.Width, bmp.Height, bmp.BytesPerPixel * 8, "PDF");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _renderLock.Dispose();
    }
}
