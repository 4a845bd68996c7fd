using System.IO;
using SharpCompress.Archives;
using SharpCompress.Readers;

namespace SolnoLix.Services.Sources;

/// <inheritdoc />
public sealed class TarComicSource : SharpCompressComicSource
{
    /// <summary>
    /// Opens a TAR archive using SharpCompress.
    /// </summary>
    public TarComicSource(string filePath)
        : base(filePath, ArchiveFactory.OpenArchive(filePath))
    {
    }

    /// <summary>
    /// Opens a non-seekable stream for sequential reading.
    /// </summary>
    protected override IReader OpenSequentialReader(Stream stream) => ReaderFactory.OpenReader(stream);
}
