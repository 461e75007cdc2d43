// Stand-in for the maker's PoeShared library (not served by any registry): the folder that the
// loader's module package is unpacked to.
using System;
using System.IO;

namespace PoeShared.Native;

public static class PlusUnpacker
{
    public static DirectoryInfo ExtractionDir { get; } = new(Path.Combine(AppContext.BaseDirectory, "Plus"));
}
