using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolnoLix.Models;
using SkiaSharp;

namespace SolnoLix.Services.Sources;

public static class ComicSourceHelpers
{
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".gif"
    };

    /// <summary>
    /// Also lists text ebook formats, so IsSupportedComicFile accepts them and sibling navigation
    /// can land on them. IsEbookFile decides which reader opens them.
    /// </summary>
    public static readonly HashSet<string> SupportedArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cbz", ".zip", ".cbr", ".rar", ".cb7", ".7z", ".cbt", ".tar", ".pdf",
        ".epub", ".fb2", ".md", ".markdown", ".txt"
    };

    /// <summary>Subconjunto sólo texto: se usa para decidir qué abrir en el
    /// lector de libros en vez del lector de comics.</summary>
    private static readonly HashSet<string> EbookExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".epub", ".fb2", ".md", ".markdown", ".txt"
    };

    public static bool IsImageFile(string path)
    {
        var ext = System.IO.Path.GetExtension(path);
        return !string.IsNullOrEmpty(ext) && ImageExtensions.Contains(ext);
    }

    /// <summary>
    /// Examples: "__MACOSX/ch1/p1.jpg" and "ch1/._p1.jpg" both return true. The folder name matches
    /// in any case, but the "._" prefix is checked ordinally.
    /// </summary>
    public static bool IsMacOsMetadataPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;

        var parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            if (string.Equals(part, "__MACOSX", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        var fileName = parts.Length > 0 ? parts[^1] : "";
        return fileName.StartsWith("._", StringComparison.Ordinal);
    }

    /// <summary>Structural check only: the bytes must decode to an image with
    /// positive dimensions; no size or aspect-ratio heuristics.</summary>
    public static bool IsValidImageBytes(byte[] bytes)
    {
        if (bytes is null || bytes.Length == 0) return false;
        try
        {
            using var ms = new MemoryStream(bytes, writable: false);
            using var codec = SKCodec.Create(ms);
            return codec is not null && codec.Info.Width > 0 && codec.Info.Height > 0;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsSupportedComicFile(string path)
    {
        var ext = Path.GetExtension(path);
        return !string.IsNullOrEmpty(ext) && SupportedArchiveExtensions.Contains(ext);
    }

    /// <summary>True si la ruta es un EPUB/FB2/TXT/MD que debe ir al lector de
    /// libros. FB2.ZIP se trata como archivo FB2 aunque la extensión final sea
    /// `.zip` — by design, el wrapper ZIP no indica formato de imagen.</summary>
    public static bool IsEbookFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // This check must come before GetExtension, which would return only ".zip" for this name.
        if (path.EndsWith(".fb2.zip", StringComparison.OrdinalIgnoreCase)) return true;
        var ext = System.IO.Path.GetExtension(path);
        return !string.IsNullOrEmpty(ext) && EbookExtensions.Contains(ext);
    }

    /// <summary>
    /// Only the sign of delta matters: the result is always the adjacent file, or null at either
    /// end. A folder path is never among the enumerated files, so it yields null.
    /// </summary>
    public static string? FindSiblingComic(string? currentPath, int delta)
    {
        if (string.IsNullOrWhiteSpace(currentPath) || delta == 0)
            return null;

        try
        {
            string normalized = currentPath.TrimEnd(
                System.IO.Path.DirectorySeparatorChar,
                System.IO.Path.AltDirectorySeparatorChar);
            string? folder = System.IO.Path.GetDirectoryName(normalized);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return null;

            var siblings = Directory.EnumerateFiles(folder)
                .Where(IsSupportedComicFile)
                .OrderBy(p => System.IO.Path.GetFileName(p) ?? p, NaturalSortComparer.Instance)
                .ToList();
            int index = siblings.FindIndex(p =>
                string.Equals(p, normalized, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return null;

            int nextIndex = index + (delta > 0 ? 1 : -1);
            return nextIndex >= 0 && nextIndex < siblings.Count
                ? siblings[nextIndex]
                : null;
        }
        catch
        {
            // I/O or permission errors are treated as having no sibling.
            return null;
        }
    }

    /// <summary>Normaliza una ruta dentro de un archivo: separadores '/', sin
    /// '/' inicial.</summary>
    public static string NormalizeRelativePath(string rawPath) =>
        rawPath.Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// Example: "a/b/c.jpg" gives "a/b", and "c.jpg" gives "". The input is expected without a
    /// leading slash.
    /// </summary>
    public static string GetFolder(string normalizedRelativePath)
    {
        int slash = normalizedRelativePath.LastIndexOf('/');
        return slash > 0 ? normalizedRelativePath[..slash] : "";
    }

    /// <summary>
    /// Example: "a/b/c.jpg" gives "c.jpg". A path without a slash is returned unchanged.
    /// </summary>
    public static string GetFileName(string normalizedRelativePath)
    {
        int slash = normalizedRelativePath.LastIndexOf('/');
        return slash >= 0 ? normalizedRelativePath[(slash + 1)..] : normalizedRelativePath;
    }

    /// <summary>Construye la tabla de capítulos a partir de la carpeta de cada página.</summary>
    public static IReadOnlyList<ChapterInfo> BuildChapters(IReadOnlyList<ComicPage> pages)
    {
        // A chapter starts at the first page of each distinct folder. A folder that reappears
        // later in the page order does not start a second chapter.
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        var chapters = new List<ChapterInfo>();
        for (int i = 0; i < pages.Count; i++)
        {
            var folder = pages[i].Folder;
            if (!seen.ContainsKey(folder))
            {
                seen[folder] = i;
                chapters.Add(new ChapterInfo(folder, i, string.IsNullOrEmpty(folder)));
            }
        }
        return chapters;
    }

    /// <summary>Decodifica bytes a SKBitmap.
    /// Devuelve null si no se puede decodificar.</summary>
    public static SKBitmap? DecodeBitmap(byte[] bytes)
    {
        // Empty input returns null before SkiaSharp is called. Undecodable data also yields null
        // from Decode.
        if (bytes.Length == 0) return null;
        return SKBitmap.Decode(bytes);
    }

    /// <summary>Lee header de una imagen sin decodificar el bitmap entero.
    /// Devuelve null si el stream no es reconocido como imagen válida.</summary>
    public static ImageMetadataInfo? IdentifyImage(byte[] bytes)
    {
        if (bytes.Length == 0) return null;
        try
        {
            using var ms = new MemoryStream(bytes, writable: false);
            using var codec = SKCodec.Create(ms);
            if (codec is null) return null;
            var info = codec.Info;
            return new ImageMetadataInfo(
                info.Width,
                info.Height,
                info.BytesPerPixel * 8,
                codec.EncodedFormat.ToString().ToUpperInvariant());
        }
        catch
        {
            return null;
        }
    }
}
