/*
 * Moves the stored paths of an aura tree from one root directory to another by rewriting the
 * FullPath of each folder and aura that lies at or under the old root, keeping the part below the
 * root. The quiet variant instead gives a new Id to the items whose Id matches the old one. Both
 * public methods pass the class logger to a private overload that does the work and changes the
 * tree in place.
 */
using System.IO;
using System.Linq;
using LorraLia.UI.Prism.Modularity;
using Humanizer;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Services
{
    internal sealed partial class AuraTreePathUpdater
{
    public static void RebaseAuraTreePaths(string oldPath, string newPath, AuraTreeConfig tree)
    {
        RebaseAuraTreePaths(Log, oldPath, newPath, tree);
    }

    public static void RebaseAuraTreePathsQuietly(string oldPath, string newPath, AuraTreeConfig tree)
    {
        RebaseAuraTreePathsQuietly(Log, oldPath, newPath, tree);
    }

    private static void RebaseAuraTreePaths(IFluentLog log, string oldPath, string newPath, AuraTreeConfig tree)
    {
        // string.Equals compares ordinally and case-sensitively, so paths differing only in letter
        // case still go through the rewrite.
        if (string.Equals(oldPath, newPath))
        {
            return;
        }

        // The suffix tags every later message with the old-to-new mapping.
        log = log.WithSuffix($"{oldPath} ===>  {newPath}");
        log.Debug($"Original config tree: {"aura".ToQuantity(tree.Auras.Count, ShowQuantityAs.Numeric)}, {"folder".ToQuantity(tree.Folders.Count, ShowQuantityAs.Numeric)}");
        if (tree.Folders.Any())
        {
            foreach (var folder in tree.Folders)
            {
                if (PoeShared.Scaffolding.PathUtils.IsDirOrSubDir(oldPath, folder.FullPath))
                {
                    log.Debug(() => $"Converting folder: {folder}");

                    var folderFullPathRef = folder.FullPath;
                    var oldPathLengthRef = oldPath.Length;
                    // Example: oldPath "C:\A", FullPath "C:\A\B\C" and newPath "D:\X" give the
                    // remainder "B\C", so the result is "D:\X\B\C"; a folder equal to oldPath gets
                    // an empty remainder and becomes newPath itself.
                    var newFolderFullPathRef = folderFullPathRef.Substring(oldPathLengthRef, folderFullPathRef.Length - oldPathLengthRef).Trim('\\', '/');
                    folder.FullPath = Path.Combine(newPath, newFolderFullPathRef);
                }
            }
        }

        if (tree.Auras.Any())
        {
            foreach (var aura in tree.Auras)
            {
                if (PoeShared.Scaffolding.PathUtils.IsDirOrSubDir(oldPath, aura.FullPath))
                {
                    log.Debug(() => $"Converting aura: {aura}");
                    // Auras are sliced and rejoined the same way as folders.
                    var newFilePath = aura.FullPath.Substring(oldPath.Length, aura.FullPath.Length - oldPath.Length).Trim('\\', '/');
                    aura.FullPath = Path.Combine(newPath, newFilePath);
                }
            }
        }
    }

    /// <summary>
    /// Gives the new id to every folder and aura of the tree that holds the old one.
    /// </summary>
    private static void RebaseAuraTreePathsQuietly(IFluentLog log, string oldId, string newId, AuraTreeConfig tree)
    {
        // OfType skips items that are not AuraPropertiesBase, and Ids must match exactly.
        foreach (var item in tree.AllItems.OfType<LorraLia.Shared.AuraPropertiesBase>().Where(x => x.Id == oldId))
        {
            log.Debug(() => $"Changing id of {item}: {oldId} -> {newId}");
            item.Id = newId;
        }
    }

    static readonly IFluentLog Log = typeof(AuraTreePathUpdater).PrepareLogger();
}
}
