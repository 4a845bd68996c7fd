using System.IO;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Readers;

namespace SolnoLix.Services.Sources;

/// <inheritdoc />
public sealed class SevenZipComicSource : SharpCompressComicSource
{
    /// <summary>
    /// Opens a 7z/CB7 archive using SharpCompress.
    /// </summary>
    public SevenZipComicSource(string filePath)
        : base(filePath, SevenZipArchive.OpenArchive(filePath))
    {
    }

    /// <summary>
    /// Reads the archive forward from its own stream. ReaderFactory has no 7z reader, so the entries
    /// come from the archive's own forward extraction.
    /// </summary>
    protected override IReader OpenSequentialReader(Stream stream) => SevenZipArchive.OpenArchive(stream).ExtractAllEntries();
}
