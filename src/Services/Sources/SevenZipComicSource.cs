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
    /// Opens a generic non-seekable stream (SharpCompress auto-detects the archive format).
    /// </summary>
    protected override IReader OpenSequentialReader(Stream stream) => ReaderFactory.OpenReader(stream);
}
