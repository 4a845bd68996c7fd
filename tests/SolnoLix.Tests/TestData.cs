/*
 * Builds every test input inside one temporary folder that Dispose deletes, so each TestData
 * instance keeps its files apart from other tests. Png draws one small page whose width and colour
 * identify it. The archive and folder builders all lay out the same Pages list. SevenZip reuses
 * Folder's output and Fb2Zip reuses Fb2's file, so these reuse steps rely on files already written
 * to Dir. Database connections are released before the folder is removed.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using SkiaSharp;

namespace SolnoLix.Tests;

/// <summary>
/// Builds the files the tests open, in a temporary folder of their own: small PNG pages drawn with
/// SkiaSharp, the archives and documents that hold them, and a database path.
/// </summary>
public sealed class TestData : IDisposable
{
    /// <summary>
    /// Created once per instance, when the instance is constructed; every path the builders return
    /// lies under this folder.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("solnolix-test-").FullName;

    /// <summary>
    /// Only a path: nothing here creates the file, so whatever opens it first makes it.
    /// </summary>
    public string DbPath => System.IO.Path.Combine(Dir, "test.db");

    /// <summary>Page n is (20 + n) px wide and (40n, 120, 40n) in colour, so a decoded or drawn page tells which one it is.</summary>
    public static byte[] Png(int n)
    {
        // For example, Png(2) is 22×30 and (80, 120, 80). The byte cast wraps for n ≥ 7, so
        // Png(10) is 30 px wide and (144, 120, 144), still distinct from pages 1 and 2.
        using var bmp = new SKBitmap(20 + n, 30);
        using (var canvas = new SKCanvas(bmp))
            canvas.Clear(new SKColor((byte)(n * 40), 120, (byte)(n * 40)));
        // The bitmap is wrapped as an image because the PNG encoder works on images. The canvas
        // block closes first so the fill is done before encoding.
        using var img = SKImage.FromBitmap(bmp);
        return img.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    /// <summary>Written out of order, so natural sorting must put p2 before p10; a macOS metadata entry is no page.</summary>
    public static readonly (string Name, int N)[] Pages = { ("p10.png", 10), ("p1.png", 1), ("__MACOSX/._p1.png", 1), ("p2.png", 2) };

    /// <summary>
    /// Puts a file name directly under Dir; names with folders, such as the __MACOSX entry, keep
    /// their subfolder.
    /// </summary>
    public string At(string name) => System.IO.Path.Combine(Dir, name);

    /// <summary>
    /// Entries are written in the given order and never sorted here, so readers see p10 first. A
    /// null pages list falls back to the shared Pages layout.
    /// </summary>
    public string Cbz(string name = "book.cbz", IEnumerable<(string Name, int N)>? pages = null)
    {
        var path = At(name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, n) in pages ?? Pages)
            Write(zip, entry, Png(n));
        return path;
    }

    /// <summary>
    /// Each PAX entry takes its bytes from a fresh MemoryStream of the page, written in Pages order
    /// like the CBZ.
    /// </summary>
    public string Tar()
    {
        var path = At("book.cbt");
        using var fs = File.Create(path);
        using var tar = new TarWriter(fs);
        foreach (var (entry, n) in Pages)
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, entry) { DataStream = new MemoryStream(Png(n)) });
        return path;
    }

    /// <summary>
    /// The folder counterpart of Cbz: one file per Pages entry, inside "folder" under Dir.
    /// </summary>
    public string Folder()
    {
        var dir = Directory.CreateDirectory(At("folder")).FullName;
        foreach (var (entry, n) in Pages)
        {
            // The __MACOSX entry needs its subfolder made first, since WriteAllBytes does not
            // create directories.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.Combine(dir, entry))!);
            File.WriteAllBytes(System.IO.Path.Combine(dir, entry), Png(n));
        }
        return dir;
    }

    /// <summary>Made with Debian's 7-Zip (7zz, or p7zip's 7z), with a last page p11.png if one is given; null where neither is installed.</summary>
    public string? SevenZip(byte[]? lastPage = null)
    {
        // The archive is built from Folder's files, so it holds the same pages plus the optional
        // p11.png.
        var folder = Folder();
        if (lastPage != null) File.WriteAllBytes(System.IO.Path.Combine(folder, "p11.png"), lastPage);
        // The archive goes in Dir, outside the folder being packed, so it never tries to include
        // itself.
        var path = At("book.cb7");
        foreach (var tool in new[] { "7zz", "7z" })
        {
            try
            {
                // The working directory is the folder and the source is ".", so entry names are
                // relative (p1.png, __MACOSX/._p1.png) rather than full paths.
                var psi = new System.Diagnostics.ProcessStartInfo(tool) { WorkingDirectory = folder, RedirectStandardOutput = true };
                foreach (var a in new[] { "a", path, "." }) psi.ArgumentList.Add(a);
                using var p = System.Diagnostics.Process.Start(psi)!;
                // Output is read to the end before waiting, so a full stdout pipe cannot stall the
                // tool while the test waits for it to exit.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // A non-zero exit falls through to try the next tool name; a missing executable
                // raises Win32Exception, which is caught the same way.
                if (p.ExitCode == 0) return path;
            }
            catch (System.ComponentModel.Win32Exception) { }
        }
        return null;
    }

    /// <summary>A one-page PDF written as text, with a filled square on it.</summary>
    public string Pdf()
    {
        // Four objects numbered 1–4 in array order: catalog, page tree, page, content stream. The
        // /Length 26 counts the 25-character drawing line plus its newline.
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 300] /Contents 4 0 R >>",
            "<< /Length 26 >>\nstream\n0 0 1 rg 20 20 80 80 re f\nendstream",
        };
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            // The file is pure ASCII, so the string length so far equals the object's byte offset,
            // which the xref table needs.
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = sb.Length;
        // Entry 0 is the required free head of the list. Each entry is exactly 20 bytes
        // ("nnnnnnnnnn ggggg n \n"), as the cross-reference format expects.
        sb.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        var path = At("book.pdf");
        File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
        return path;
    }

    /// <summary>
    /// An EPUB 3 with a nav document and two chapters. With images, each chapter is one page
    /// picture and the book reads as a comic; without, it is text, the first chapter lengthened by
    /// the extra paragraphs.
    /// </summary>
    public string Epub(string name = "book.epub", bool images = false, int extraParagraphs = 0)
    {
        // EPUB chapters reference pages as img/p1.png relative to OEBPS, where the images are
        // stored.
        var path = At(name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // mimetype is written as the first entry, where EPUB readers look for it.
        Write(zip, "mimetype", Encoding.ASCII.GetBytes("application/epub+zip"));
        Write(zip, "META-INF/container.xml", Encoding.UTF8.GetBytes(
            "<?xml version=\"1.0\"?><container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\">" +
            "<rootfiles><rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>"));
        Write(zip, "OEBPS/content.opf", Encoding.UTF8.GetBytes(
            "<?xml version=\"1.0\"?><package xmlns=\"http://www.idpf.org/2007/opf\" version=\"3.0\">" +
            "<metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title>Test Book</dc:title></metadata><manifest>" +
            "<item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/>" +
            "<item id=\"c1\" href=\"c1.xhtml\" media-type=\"application/xhtml+xml\"/>" +
            "<item id=\"c2\" href=\"c2.xhtml\" media-type=\"application/xhtml+xml\"/>" +
            (images ? "<item id=\"i1\" href=\"img/p1.png\" media-type=\"image/png\"/><item id=\"i2\" href=\"img/p2.png\" media-type=\"image/png\"/>" : "") +
            "</manifest><spine><itemref idref=\"c1\"/><itemref idref=\"c2\"/></spine></package>"));
        Write(zip, "OEBPS/nav.xhtml", Encoding.UTF8.GetBytes(Xhtml(
            "<nav epub:type=\"toc\"><ol><li><a href=\"c1.xhtml\">First Chapter</a></li><li><a href=\"c2.xhtml\">Second Chapter</a></li></ol></nav>")));
        if (images)
        {
            Write(zip, "OEBPS/c1.xhtml", Encoding.UTF8.GetBytes(Xhtml("<img src=\"img/p1.png\" alt=\"\"/>")));
            Write(zip, "OEBPS/c2.xhtml", Encoding.UTF8.GetBytes(Xhtml("<img src=\"img/p2.png\" alt=\"\"/>")));
            Write(zip, "OEBPS/img/p1.png", Png(1));
            Write(zip, "OEBPS/img/p2.png", Png(2));
        }
        else
        {
            // With extraParagraphs at 0 the range is empty and nothing is added.
            var extra = string.Concat(Enumerable.Range(1, extraParagraphs).Select(i =>
                $"<p>Paragraph {i} goes on about the road, the rain and the long night that would not end before morning.</p>"));
            Write(zip, "OEBPS/c1.xhtml", Encoding.UTF8.GetBytes(Xhtml("<h1>First Chapter</h1><p>It was a <b>dark</b> night.</p>" + extra)));
            Write(zip, "OEBPS/c2.xhtml", Encoding.UTF8.GetBytes(Xhtml("<h1>Second Chapter</h1><p>Morning came.</p>")));
        }
        return path;
    }

    private static string Xhtml(string body) =>
        "<?xml version=\"1.0\" encoding=\"utf-8\"?><html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\">" +
        "<head><title>t</title></head><body>" + body + "</body></html>";

    public string Fb2()
    {
        var path = At("book.fb2");
        File.WriteAllText(path,
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><FictionBook xmlns=\"http://www.gribuser.ru/xml/fictionbook/2.0\">" +
            "<description><title-info><book-title>Test Book</book-title></title-info></description><body>" +
            "<section><title><p>First Chapter</p></title><p>It was a <strong>dark</strong> night.</p></section>" +
            "<section><title><p>Second Chapter</p></title><p>Morning came.</p></section></body></FictionBook>");
        return path;
    }

    public string Fb2Zip()
    {
        var path = At("book.fb2.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Calls Fb2() first, which writes book.fb2 into Dir; its contents are then added as the
        // archive's only entry.
        zip.CreateEntryFromFile(Fb2(), "book.fb2");
        return path;
    }

    public string Markdown()
    {
        var path = At("book.md");
        File.WriteAllText(path, "# First Chapter\n\nIt was a **dark** night.\n\n# Second Chapter\n\nMorning came.\n");
        return path;
    }

    public string Text()
    {
        var path = At("book.txt");
        File.WriteAllText(path, "Chapter 1\n\nIt was a dark night.\n\nChapter 2\n\nMorning came.\n");
        return path;
    }

    private static void Write(ZipArchive zip, string name, byte[] data)
    {
        using var s = zip.CreateEntry(name).Open();
        s.Write(data);
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep test.db open; clearing them lets the folder be
        // deleted. Any deletion failure is ignored so disposal never fails a test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch { }
    }
}
