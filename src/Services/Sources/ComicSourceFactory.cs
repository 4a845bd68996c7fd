using System;
using SolnoLix.Services.Epub;

namespace SolnoLix.Services.Sources;

public static class ComicSourceFactory
{
    public static IComicSource Open(string filePath)
    {
        // Checked before the extension, so a folder whose name ends in ".cbz" still opens as a
        // folder.
        if (System.IO.Directory.Exists(filePath))
            return new FolderComicSource(filePath);

        // Chosen only by the lower-cased extension; file contents are not inspected. Unknown
        // extensions throw.
        var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".cbz" or ".zip" => new ZipComicSource(filePath),
            ".cbr" or ".rar" => new RarComicSource(filePath),
            ".cb7" or ".7z" => new SevenZipComicSource(filePath),
            ".tar" or ".cbt" => new TarComicSource(filePath),
            ".pdf" => OperatingSystem.IsWindows() || OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()
                ? new PdfComicSource(filePath)
                : throw new PlatformNotSupportedException("PDF rendering is only supported on Windows, Linux, and macOS."),
            ".epub" => OpenEpubAsComic(filePath),
            _ => throw new NotSupportedException("Formato no soportado: " + ext)
        };
    }

    /// <summary>Abre un EPUB desde el rail "Leer comic" (File > Open /
    /// drag-and-drop / explorador). Sólo aceptamos EPUBs cuyo contenido es
    /// imagen: los EPUBs de texto tienen su lector dedicado y abrirlos acá
    /// rompería la taxonomía (un feed con texto suelto).</summary>
    private static EpubComicSource OpenEpubAsComic(string filePath)
    {
        var book = EpubBook.Open(filePath);
        if (!book.IsComicLike)
        {
            // The rejected book is disposed before throwing, because the caller never receives it.
            book.Dispose();
            throw new NotSupportedException("El archivo EPUB contiene texto y debe abrirse en el lector de libros.");
        }
        return new EpubComicSource(book);
    }
}
