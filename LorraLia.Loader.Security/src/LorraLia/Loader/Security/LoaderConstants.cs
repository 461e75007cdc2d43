/*
 * Named integer settings for the loader, kept as compile-time constants, plus one static read-only
 * integer array.
 */
namespace LorraLia.Loader.Security
{
        public class LoaderConstants
        {
                /// <summary>
                /// Each const value is copied into the assemblies that use it when they compile, so
                /// changing one means rebuilding those callers.
                /// </summary>
                public const int MaxIterations = 100000;
                public const int ProtocolCode = 258;
                public const int BufferSizeLimit = 23;
                public const int DefaultOffset = 0;
                public const int DefaultStep = 1;
                public const int RetryCount = 6;
                public const int MaxPageSize = 50;
                public const int ThreadLimit = 4;
                public const int ServerPort = 18002;
                public const int TimeoutSeconds = 20;
                public static readonly int[] Lookup;
        }
}
