// Stand-in for the maker's PoeShared library (not served by any registry): unpacks an archive
// (7z, zip and the other formats SharpCompress reads) with its folder structure.
using System.IO;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace PoeShared.Services;

public sealed class SevenZipWrapper : ISevenZipWrapper
{
    public void ExtractArchive(FileInfo archive, DirectoryInfo outputDirectory)
    {
        outputDirectory.Create();
        using var archiveReader = ArchiveFactory.Open(archive.FullName);
        archiveReader.WriteToDirectory(outputDirectory.FullName, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
    }
}
