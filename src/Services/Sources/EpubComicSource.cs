using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolnoLix.Models;
using SolnoLix.Services.Epub;
using SkiaSharp;

namespace SolnoLix.Services.Sources;

/// <summary>Fuente de cómic para un EPUB cuyo contenido es imagen (standup /
/// manga con wrapper XHTML). Los archivos de texto del EPUB nunca llegan acá:
/// el rail los enruta al lector de libros. Esta fuente sólo expone los
/// manifest items `image/*` en orden de `&lt;spine&gt;` — el orden natural de
/// lectura del libro — para que el paginador, precache y toggles del
/// comic reader funcionen igual que con un CBZ.</summary>
public sealed class EpubComicSource : IComicSource
{
    private readonly EpubBook _book;
    private readonly IReadOnlyList<string> _entries;
    private bool _disposed;

    public string FilePath => _book.FilePath;
    public IReadOnlyList<ComicPage> Pages { get; }
    public IReadOnlyList<ChapterInfo> Chapters { get; }
    public ComicMetadata? Metadata => _book.Metadata;
    /// <summary>Los EPUBs viven en un ZIP abierto completo (vía EpubBook, que
    /// mantiene sus propios handles) — nunca hay stream secuencial, así que
    /// el precache post-navegación nunca se suprime por test de solid-stream.</summary>
    public bool IsSolidStream => false;

    public EpubComicSource(EpubBook book)
    {
        _book = book;
        // Page index i always maps to _entries[i], so this list fixes the page order.
        _entries = book.ComicImageEntries;

        var pages = new List<ComicPage>(_entries.Count);
        for (var i = 0; i < _entries.Count; i++)
        {
            var normalized = ComicSourceHelpers.NormalizeRelativePath(_entries[i]);
            pages.Add(new ComicPage(
                Index: i,
                Name: ComicSourceHelpers.GetFileName(normalized),
                Folder: ComicSourceHelpers.GetFolder(normalized),
                RelativePath: normalized,
                EntryKey: _entries[i]));
        }
        Pages = pages;
        Chapters = ComicSourceHelpers.BuildChapters(Pages);
    }

    public Task<byte[]?> GetPageBytesAsync(int index, CancellationToken ct = default)
    {
        // An out-of-range index, or a call after Dispose, returns null instead of throwing.
        if (_disposed || index < 0 || index >= _entries.Count)
            return Task.FromResult<byte[]?>(null);
        // This method is not async, so cancellation throws synchronously, and only before the
        // read; the read itself cannot be cancelled.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(_book.ReadResourceBytes(_entries[index]));
    }

    public async Task<SKBitmap?> DecodePageAsync(int index, CancellationToken ct = default)
    {
        var bytes = await GetPageBytesAsync(index, ct).ConfigureAwait(false);
        return bytes is null ? null : ComicSourceHelpers.DecodeBitmap(bytes);
    }

    public async Task<ImageMetadataInfo?> GetPageInfoAsync(int index, CancellationToken ct = default)
    {
        var bytes = await GetPageBytesAsync(index, ct).ConfigureAwait(false);
        return bytes is null ? null : ComicSourceHelpers.IdentifyImage(bytes);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _book.Dispose();
    }
}
