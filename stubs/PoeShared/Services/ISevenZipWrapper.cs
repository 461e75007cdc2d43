// Stand-in for the maker's PoeShared library (not served by any registry): unpacks a module
// archive into a folder.
using System.IO;

namespace PoeShared.Services;

public interface ISevenZipWrapper
{
    void ExtractArchive(FileInfo archive, DirectoryInfo outputDirectory);
}
