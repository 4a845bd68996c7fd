/*
 * Presents a directory tree of loose image files as a comic. The constructor reads an optional
 * top-level ComicInfo.xml, collects every image file below the folder, skips macOS metadata
 * entries, and orders pages by natural sort of their relative paths; chapters are then built per
 * subfolder. Page reads go straight to disk using the absolute path kept in each page's EntryKey,
 * so nothing stays open and Dispose has nothing to release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolnoLix.Models;
using SkiaSharp;

namespace SolnoLix.Services.Sources;

public sealed class FolderComicSource : IComicSource
{
    public string FilePath { get; }
    public IReadOnlyList<ComicPage> Pages { get; }
    public IReadOnlyList<ChapterInfo> Chapters { get; }
    public ComicMetadata? Metadata { get; }
    /// <summary>Folders de archivos sueltos no son solid streams — cada page
    /// se lee desde disco independientemente, sin necesidad de extraer por
    /// chunks ni evitar precache.</summary>
    public bool IsSolidStream => false;

    public FolderComicSource(string folderPath)
    {
        FilePath = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // ComicInfo opcional a nivel raíz.
        var metaFile = Directory.EnumerateFiles(FilePath, "ComicInfo.xml", SearchOption.TopDirectoryOnly).FirstOrDefault();
        if (metaFile is not null)
        {
            try
            {
                using var fs = File.OpenRead(metaFile);
                // A ComicInfo.xml that cannot be read or parsed leaves Metadata null instead of
                // failing the open.
                Metadata = ComicInfoParser.Parse(fs);
            }
            catch { }
        }

        // Sorting on the normalized relative path keeps each subfolder's files together, so
        // BuildChapters starts one chapter per folder at its first page.
        var files = Directory.EnumerateFiles(FilePath, "*.*", SearchOption.AllDirectories)
            .Where(ComicSourceHelpers.IsImageFile)
            .Select(full => (Full: full, Rel: ComicSourceHelpers.NormalizeRelativePath(Path.GetRelativePath(FilePath, full))))
            .Where(x => !ComicSourceHelpers.IsMacOsMetadataPath(x.Rel))
            .OrderBy(x => x.Rel, NaturalSortComparer.Instance)
            .ToList();

        var pages = new List<ComicPage>(files.Count);
        for (int i = 0; i < files.Count; i++)
        {
            var (full, rel) = files[i];
            pages.Add(new ComicPage(
                Index: i,
                Name: ComicSourceHelpers.GetFileName(rel),
                RelativePath: rel,
                Folder: ComicSourceHelpers.GetFolder(rel),
                EntryKey: full));
        }

        Pages = pages;
        Chapters = ComicSourceHelpers.BuildChapters(pages);
    }

    public async Task<byte[]?> GetPageBytesAsync(int index, CancellationToken ct = default)
    {
        if (index < 0 || index >= Pages.Count) return null;
        string full = Pages[index].EntryKey;
        // A file removed since the listing gives null rather than an exception.
        if (!File.Exists(full)) return null;
        return await File.ReadAllBytesAsync(full, ct).ConfigureAwait(false);
    }

    public async Task<SKBitmap?> DecodePageAsync(int index, CancellationToken ct = default)
    {
        var bytes = await GetPageBytesAsync(index, ct).ConfigureAwait(false);
        // Cancellation after the read gives null instead of throwing, and the decode is skipped.
        if (bytes is null || ct.IsCancellationRequested) return null;
        return ComicSourceHelpers.DecodeBitmap(bytes);
    }

    public async Task<ImageMetadataInfo?> GetPageInfoAsync(int index, CancellationToken ct = default)
    {
        var bytes = await GetPageBytesAsync(index, ct).ConfigureAwait(false);
        return bytes is null ? null : ComicSourceHelpers.IdentifyImage(bytes);
    }

    public void Dispose() { /* nada que liberar */ }
}
