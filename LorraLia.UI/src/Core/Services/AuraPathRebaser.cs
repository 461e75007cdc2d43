/*
 * Rewrites stored paths in an aura tree configuration after a directory moves from one path to
 * another. RebaseTreePaths hands the shared class logger to FixAuraFolderPaths, which walks the
 * folders and then the auras, changing FullPath in place wherever PathUtils.IsDirOrSubDir accepts
 * it against the old path. TryFixSourceIds only forwards to FixSourceIds. Nothing is returned;
 * callers see the changes through the config they passed in.
 */
using System.IO;
using System.Linq;
using LorraLia.Shared;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Prism.Modularity;
using Humanizer;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Services
{
    internal sealed partial class AuraPathRebaser
    {
        public static void RebaseTreePaths(string oldPath, string newPath, AuraTreeConfig config)
        {
            FixAuraFolderPaths(log, oldPath, newPath, config);
        }

        private static readonly IFluentLog log = typeof(AuraPathRebaser).PrepareLogger();

        public static void TryFixSourceIds(string oldSourceId, string newSourceId, AuraTreeConfig config)
        {
            FixSourceIds(log, oldSourceId, newSourceId, config);
        }

        private static void FixAuraFolderPaths(IFluentLog log, string oldPath, string newPath, AuraTreeConfig config)
        {
            // String equality here is ordinal and case-sensitive, so paths differing only in case
            // still get rebased.
            if (oldPath == newPath)
            {
                return;
            }
            
            // Reassigning the parameter only affects this call; the static logger stays
            // unsuffixed.
            log = log.WithSuffix($"old path:{oldPath}, new path:{newPath}");
            log.Debug($"Trying to fix links in {"aura".ToQuantity(config.Auras.Count)} and {"folder".ToQuantity(config.Folders.Count)}");
            
            if (config.Folders.Any())
            {
                foreach (var auraFolderProperties in config.Folders)
                {
                    if (!PathUtils.IsDirOrSubDir(oldPath, auraFolderProperties.FullPath))
                    {
                        continue;
                    }
                    
                    log.Debug(() => $"Altering folder Id: [Current:{auraFolderProperties.FullPath}, ");
                    var currentFullPath = auraFolderProperties.FullPath;
                    // The old prefix is cut by length, which relies on the IsDirOrSubDir check
                    // above. Example: old "C:\A", new "D:\X", FullPath "C:\A\B\c" gives "\B\c",
                    // trimmed to "B\c", giving "D:\X\B\c".
                    var oldParentPathStartIndex = oldPath.Length;
                    var relativePath = currentFullPath.Substring(oldParentPathStartIndex, currentFullPath.Length - oldParentPathStartIndex)
                        .Trim('\\', '/');
                    // When FullPath equals oldPath, relativePath is empty and Path.Combine yields
                    // newPath itself.
                    auraFolderProperties.FullPath = Path.Combine(newPath, relativePath);
                }
            }
            
            if (config.Auras.Any())
            {
                // Auras use the same prefix-replacement steps as folders.
                foreach (var aura in config.Auras)
                {
                    if (!PathUtils.IsDirOrSubDir(oldPath, aura.FullPath))
                    {
                        continue;
                    }
                    log.Debug(() => $"Altering aura Id: [Current:{aura.FullPath}, ");
                    var currentFullPath = aura.FullPath;
                    var oldParentPathStartIndex = oldPath.Length;
                    var relativePath = currentFullPath.Substring(oldParentPathStartIndex, currentFullPath.Length - oldParentPathStartIndex)
                        .Trim('\\', '/');
                    aura.FullPath = Path.Combine(newPath, relativePath);
                }
            }
        }
    }
}
