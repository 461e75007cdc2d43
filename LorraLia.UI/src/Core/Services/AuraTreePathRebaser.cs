/*
 * Rewrites an AuraTreeConfig in place when part of a tree is moved or re-identified. One public
 * entry point moves folders and auras under one path prefix to another, and the other gives the
 * items that hold one id a new id and updates the links to it. Both write straight into the config
 * and return nothing. They share only the static logger.
 */
using System;
using System.IO;
using System.Linq;
using LorraLia.Shared;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Prism.Modularity;
using Humanizer;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Services;

internal sealed partial class AuraTreePathRebaser
{
    private static readonly IFluentLog Log = typeof(AuraTreePathRebaser).PrepareLogger();

    public static void RebaseTreePaths(string sourcePath, string targetPath, AuraTreeConfig config)
    {
        RebasePaths(Log, sourcePath, targetPath, config);
    }

    public static void RebaseTreePathsWithLog(string sourcePath, string targetPath, AuraTreeConfig config)
    {
        RebasePathsWithLog(Log, sourcePath, targetPath, config);
    }

    /// <summary>
    /// Gives the new id to every folder and aura of the tree that holds the old one, and moves the
    /// links to the old id in the triggers, actions and cores of the tree's auras to the new one,
    /// so items imported together stay linked to each other.
    /// </summary>
    private static void RebasePathsWithLog(IFluentLog log, string sourceId, string targetId, AuraTreeConfig config)
    {
        // All matching items are renamed before the links are moved, and both passes use the same
        // pair of ids.
        foreach (var item in config.AllItems.OfType<AuraPropertiesBase>().Where(x => x.Id == sourceId))
        {
            log.Debug(() => $"Changing id of {item}: {sourceId} -> {targetId}");
            item.Id = targetId;
        }

        // EmptyIfNull lets a null aura list or a null property collection count as empty. Only
        // property values that implement IHasLinkedAuraIds are touched.
        foreach (var links in config.Auras.EmptyIfNull()
                     .SelectMany(x => new[] { x.TriggerProperties, x.OnEnterActionProperties, x.WhileActiveActionProperties, x.OnExitActionProperties, x.CoresProperties })
                     .SelectMany(x => x.EmptyIfNull())
                     .Select(x => x.Value)
                     .OfType<IHasLinkedAuraIds>())
        {
            links.ReplaceId(sourceId, targetId);
        }
    }

    private static void RebasePaths(IFluentLog log, string sourcePath, string targetPath, AuraTreeConfig config)
    {
        // Equal paths leave the config unchanged and log nothing.
        if (sourcePath == targetPath)
        {
            return;
        }

        log = log.WithSuffix($"SourcePath: {sourcePath}, TargetPath: {targetPath}");

        log.Debug($"Processing prefixFix, entities in config: {"aura".ToQuantity(config.Auras.Count)} and {"folder".ToQuantity(config.Folders.Count)}");

        if (config.Folders.Any())
        {
            foreach (var folder in config.Folders)
            {
                // Folders outside sourcePath keep their paths.
                if (!PathUtils.IsDirOrSubDir(sourcePath, folder.FullPath))
                {
                    continue;
                }

                log.Debug(() => $"Processing folder: {folder} p: {folder.Path}");
                // For example, sourcePath "A/B" and FullPath "A/B/C" give "/C", which trims to "C"
                // and combines with target "X" into "X/C". A folder whose path equals sourcePath
                // trims to "" and becomes targetPath itself.
                var folderNameWithoutPrefix = folder.FullPath.Substring(sourcePath.Length).Trim('\\', '/');
                folder.FullPath = Path.Combine(targetPath, folderNameWithoutPrefix);
            }
        }

        if (config.Auras.Any())
        {
            foreach (var aura in config.Auras)
            {
                if (!PathUtils.IsDirOrSubDir(sourcePath, aura.FullPath))
                {
                    continue;
                }

                log.Debug(() => $"Processing aura: {aura}");
                // Auras go through the same prefix swap as folders.
                var nameWithoutPrefix = aura.FullPath.Substring(sourcePath.Length).Trim('\\', '/');
                aura.FullPath = Path.Combine(targetPath, nameWithoutPrefix);
            }
        }
    }
}
