using System.IO;
using SharpCompress.Archives.Rar;
using SharpCompress.Readers;
using SharpCompress.Readers.Rar;

namespace SolnoLix.Services.Sources;

/// <inheritdoc />
public sealed class RarComicSource : SharpCompressComicSource
{
    /// <summary>
    /// Opens a RAR/CBR archive using SharpCompress.
    /// </summary>
    public RarComicSource(string filePath)
        : base(filePath, RarArchive.OpenArchive(filePath))
    {
    }

    /// <summary>
    /// Opens a non-seekable stream of the RAR archive for sequential reading (solid RAR archives).
    /// </summary>
    protected override IReader OpenSequentialReader(Stream stream) => RarReader.OpenReader(stream);
}
