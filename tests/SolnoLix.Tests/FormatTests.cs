/*
 * Format tests with no UI. Comic sources (zip, folder, tar, 7z, PDF, image EPUB) are opened
 * through ComicSourceFactory, and text books (EPUB, FB2, zipped FB2, Markdown, plain text) through
 * EpubBook.OpenDocument. The tests check page order, decoded sizes, chapters, contents and styled
 * spans. They also check that loads still running when their source or cache is disposed end
 * quietly, and that a cancelled wait does not spoil a later read.
 */
using SkiaSharp;
using SolnoLix.Services;
using SolnoLix.Services.Epub;
using SolnoLix.Services.Sources;
using Xunit;

namespace SolnoLix.Tests;

/// <summary>
/// xUnit makes a new instance for each test and calls Dispose afterwards, so every test gets fresh
/// TestData files.
/// </summary>
public class FormatTests : IDisposable
{
    private readonly TestData _data = new();
    public void Dispose() => _data.Dispose();

    [Theory]
    [InlineData("cbz")]
    [InlineData("folder")]
    [InlineData("cbt")]
    [InlineData("cb7")]
    public async Task Comic_pages_come_in_natural_order_and_decode(string kind)
    {
        // The default arm builds the CB7, whose builder can return null.
        var path = kind switch
        {
            "cbz" => _data.Cbz(),
            "folder" => _data.Folder(),
            "cbt" => _data.Tar(),
            _ => _data.SevenZip(),
        };
        // Only the 7z builder can give null here; the message names the tool it needs.
        Assert.True(path != null, "7-Zip (7zz or 7z) must be installed to make a CB7");

        using var source = ComicSourceFactory.Open(path!);

        // Natural order puts p10 after p2, where plain string order would put it second.
        Assert.Equal(new[] { "p1.png", "p2.png", "p10.png" }, source.Pages.Select(p => p.Name));
        using var page = await source.DecodePageAsync(1);
        // Index 1 is p2, expected 22 px wide.
        Assert.Equal(22, page!.Width);
    }

    [Fact]
    public async Task Pdf_page_renders()
    {
        using var source = ComicSourceFactory.Open(_data.Pdf());

        Assert.Single(source.Pages);
        // 200 x 300 points at 144 DPI.
        using var page = await source.DecodePageAsync(0);
        // 144 / 72 points per inch = 2, so 200 x 300 points become 400 x 600 pixels.
        Assert.Equal((400, 600), (page!.Width, page.Height));
    }

    [Fact]
    public async Task A_page_still_loading_when_its_source_or_cache_closes_ends_without_error()
    {
        // The source is disposed while its render is still pending. Awaiting it must not throw; a
        // result that did arrive is disposed.
        var source = ComicSourceFactory.Open(_data.Pdf());
        var render = source.DecodePageAsync(0);
        source.Dispose();
        (await render)?.Dispose();

        using var open = ComicSourceFactory.Open(_data.Pdf());
        // The same check at the cache level: the cache is disposed under a pending load, and any
        // bitmap that came back is released.
        var cache = new PageCacheManager(open, new ImageProcessingService());
        var load = cache.GetPageBitmapAsync(0, autoLevels: false, autoCrop: false);
        cache.Dispose();
        (await load)?.Release();
    }

    [Fact]
    public async Task A_cancelled_wait_for_a_solid_archive_page_leaves_the_page_to_other_callers()
    {
        // A large page of noise, so the archive's reader is still on its way to it.
        using var noise = new SKBitmap(600, 600, isOpaque: true);
        // Random pixels barely compress, so the PNG stays large and the solid archive's reader
        // takes a while to reach it.
        Random.Shared.NextBytes(noise.GetPixelSpan());
        var path = _data.SevenZip(SKImage.FromBitmap(noise).Encode(SKEncodedImageFormat.Png, 100).ToArray());
        Assert.True(path != null, "7-Zip (7zz or 7z) must be installed to make a CB7");
        using var source = ComicSourceFactory.Open(path!);
        // The test only exercises the solid-archive path if the source reports a solid stream.
        Assert.True(source.IsSolidStream);

        // The token is already cancelled. The call may throw OperationCanceledException or return,
        // and either is accepted.
        try { await source.GetPageBytesAsync(3, new CancellationToken(true)); }
        catch (OperationCanceledException) { }

        // After the cancelled wait, a plain read of the same page must still get its bytes.
        Assert.NotNull(await source.GetPageBytesAsync(3));
    }

    [Fact]
    public async Task Image_epub_opens_as_a_comic_in_spine_order()
    {
        using var source = ComicSourceFactory.Open(_data.Epub(images: true));

        // Pages follow the spine, and index 1 is p2, again 22 px wide.
        Assert.Equal(new[] { "p1.png", "p2.png" }, source.Pages.Select(p => p.Name));
        using var page = await source.DecodePageAsync(1);
        Assert.Equal(22, page!.Width);
    }

    [Fact]
    public void Text_epub_is_refused_as_a_comic()
    {
        // An EPUB of text, not images, is refused by the comic factory with NotSupportedException.
        Assert.Throws<NotSupportedException>(() => ComicSourceFactory.Open(_data.Epub()));
    }

    /// <summary>
    /// Plain text comes with chapter titles "Chapter 1" and "Chapter 2"; the other formats use
    /// "First Chapter" and "Second Chapter".
    /// </summary>
    [Theory]
    [InlineData("epub", "First Chapter", "Second Chapter")]
    [InlineData("fb2", "First Chapter", "Second Chapter")]
    [InlineData("fb2.zip", "First Chapter", "Second Chapter")]
    [InlineData("md", "First Chapter", "Second Chapter")]
    [InlineData("txt", "Chapter 1", "Chapter 2")]
    public void Ebook_opens_with_chapters_text_and_contents(string kind, string first, string second)
    {
        var path = kind switch
        {
            "epub" => _data.Epub(),
            "fb2" => _data.Fb2(),
            "fb2.zip" => _data.Fb2Zip(),
            "md" => _data.Markdown(),
            _ => _data.Text(),
        };

        using var book = EpubBook.OpenDocument(path);

        Assert.False(book.IsComicLike);
        Assert.Equal(new[] { first, second }, book.Chapters.Select(c => c.Title));
        Assert.Equal(new[] { first, second }, book.Toc.Select(t => t.Title));
        // Each contents entry must point at its own chapter index, 0 and 1.
        Assert.Equal(new[] { 0, 1 }, book.Toc.Select(t => t.ChapterIndex));
        Assert.Contains("It was a dark night.", Text(book.ReadChapterBlocks(0)));
        Assert.Contains("Morning came.", Text(book.ReadChapterBlocks(1)));
        // Chapter 0's blocks must stop before the second chapter's text.
        Assert.DoesNotContain("Morning", Text(book.ReadChapterBlocks(0)));
    }

    [Fact]
    public void Bold_run_keeps_its_style()
    {
        using var book = EpubBook.OpenDocument(_data.Epub());
        var spans = book.ReadChapterBlocks(0).SelectMany(b => b.Inlines);
        // "dark" must come out as its own span with Bold set.
        Assert.Contains(spans, s => s.Bold && s.Text == "dark");
    }

    /// <summary>
    /// Joins each block's span texts and puts a newline between blocks; it is internal so other
    /// test classes can use it.
    /// </summary>
    internal static string Text(IEnumerable<EpubContentBlock> blocks) =>
        string.Join("\n", blocks.Select(b => string.Concat(b.Inlines.Select(i => i.Text))));
}
