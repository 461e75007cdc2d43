// Stand-in for the maker's PoeShared library (not served by any registry): process-wide constants;
// debug mode is the program's "--debugMode" argument.
using System;
using System.Linq;

namespace PoeShared.Logging;

public static class AppConstants
{
    public static bool IsDebugMode { get; } = Environment.GetCommandLineArgs().Contains("--debugMode", StringComparer.OrdinalIgnoreCase);
}
