/*
 * Writes a comic's pages into a new zip file as uncompressed image entries, passing each page
 * through ProcessForExport. It first plans the entry names: macOS metadata paths are dropped and
 * names that clash are given a numeric suffix. Pages are then read, processed and written in
 * parallel, with a semaphore letting only one task write to the shared archive at a time. Each
 * written or skipped page advances a shared progress counter. If anything fails or is cancelled,
 * the partly written file is deleted and the exception is rethrown.
 */
using System.IO.Compression;
using SolnoLix.Models;
using SolnoLix.Services.Sources;
using System.Threading.Tasks;

namespace SolnoLix.Services;

public sealed class CbzExportService
{
    private readonly ImageProcessingService _imgProc;

    public CbzExportService(ImageProcessingService imgProc) => _imgProc = imgProc;

    public async Task ExportAsync(
        IComicSource source,
        ExportOptions options,
        IProgress<(int done, int total)>? progress,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(options.OutputPath))
            throw new ArgumentException("Ruta de salida inválida.", nameof(options));

        if (source.Pages.Count == 0)
            throw new InvalidOperationException("El cómic no tiene páginas.");

        int totalPages = source.Pages.Count;
        // Any format other than "png", in any letter case, gives ".webp".
        string ext = string.Equals(options.Format, "png", StringComparison.OrdinalIgnoreCase)
            ? ".png"
            : ".webp";

        // Names that differ only in letter case count as clashes.
        var usedEntryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var exportPlan = new List<(int Index, string EntryName)>(totalPages);

        for (int i = 0; i < totalPages; i++)
        {
            string relPath = source.Pages[i].RelativePath.Replace('\\', '/');
            if (ComicSourceHelpers.IsMacOsMetadataPath(relPath)) continue;

            int lastDot = relPath.LastIndexOf('.');
            int lastSlash = relPath.LastIndexOf('/');
            // The extension is cut only when the last dot comes after the last slash, so
            // "ch1/p01.jpg" becomes "ch1/p01", while "ch.1/p01" is left whole.
            string baseName = lastDot > lastSlash ? relPath[..lastDot] : relPath;
            string entryName = baseName + ext;

            // "p01.jpg" and "p01.png" both map to "p01.webp", so the second becomes "p01_2.webp",
            // or "p01_3.webp" if that is taken too.
            if (!usedEntryNames.Add(entryName))
            {
                int dupe = 2;
                while (!usedEntryNames.Add($"{baseName}_{dupe}{ext}")) dupe++;
                entryName = $"{baseName}_{dupe}{ext}";
            }

            exportPlan.Add((i, entryName));
        }

        if (exportPlan.Count == 0)
            throw new InvalidOperationException("El cómic no tiene páginas de imagen válidas.");

        int exportTotal = exportPlan.Count;
        // If Threads is 0 this gives 1, and if it is 64 on 8 cores it gives 8.
        int threadCount = Math.Clamp(options.Threads, 1, Math.Max(1, Environment.ProcessorCount));
        int completed = 0;

        using var zipLock = new SemaphoreSlim(1, 1);
        try
        {
            await using var outStream = new FileStream(options.OutputPath, FileMode.Create, FileAccess.Write, FileShare.None);
            using var archive = new ZipArchive(outStream, ZipArchiveMode.Create, leaveOpen: false);

            var parallelOpts = new ParallelOptions
            {
                MaxDegreeOfParallelism = threadCount,
                CancellationToken = ct
            };

            await Parallel.ForEachAsync(exportPlan, parallelOpts, async (item, token) =>
            {
                byte[] rawBytes = await source.GetPageBytesAsync(item.Index, token).ConfigureAwait(false);
                // Pages that are not valid images are left out of the archive but still counted,
                // so the progress count can reach exportTotal.
                if (!ComicSourceHelpers.IsValidImageBytes(rawBytes))
                {
                    int completedSkip = Interlocked.Increment(ref completed);
                    progress?.Report((completedSkip, exportTotal));
                    return;
                }

                byte[] outputBytes;
                try
                {
                    // An exception thrown here is swallowed, and the page is skipped like an
                    // invalid image.
                    outputBytes = _imgProc.ProcessForExport(rawBytes, options);
                }
                catch
                {
                    int completedSkip = Interlocked.Increment(ref completed);
                    progress?.Report((completedSkip, exportTotal));
                    return;
                }

                await zipLock.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    var entry = archive.CreateEntry(item.EntryName, CompressionLevel.NoCompression);
                    await using var es = entry.Open();
                    await es.WriteAsync(outputBytes, token).ConfigureAwait(false);
                }
                finally
                {
                    zipLock.Release();
                }

                int completedNow = Interlocked.Increment(ref completed);
                progress?.Report((completedNow, exportTotal));
            }).ConfigureAwait(false);
        }
        catch
        {
            // The archive and stream are declared inside the try, so they are disposed before this
            // runs. A failed delete is ignored so that the original exception is the one that
            // propagates.
            try { if (File.Exists(options.OutputPath)) File.Delete(options.OutputPath); } catch { }
            throw;
        }
    }
}
