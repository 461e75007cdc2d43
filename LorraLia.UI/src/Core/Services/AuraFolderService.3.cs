/*
 * Keeps a cache of folder models keyed by id, offers lookups by id and by path, and adds or
 * removes folders while keeping each folder's ancestor chain present. Every add goes through
 * AddFolderCore, which holds a named lock, fills in a missing id and creation time, and rejects a
 * duplicate id or path. Unless checks are skipped, it also requires the nearest existing ancestor
 * to be in Edit mode. It then creates any missing parent folders, top level first, and stores the
 * factory-built model. Removal deletes every folder at or below a path, deepest first, and the
 * aura view cache can be attached only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Runtime.CompilerServices;
using DynamicData;
using DynamicData.Kernel;
using LorraLia.Shared;
using Humanizer;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Services;

namespace LorraLia.UI.Core.Services;

internal sealed partial class AuraFolderService : DisposableReactiveObject, IAuraViewCacheAware, AuraFolderContext
{
    private readonly IClock clock;
    private readonly IFactory<IAuraFolderModel, AuraFolderProperties> folderFactory;
    private readonly NamedLock foldersLock;
    private readonly SourceCache<IAuraFolderModel, string> foldersSource;
    private readonly IUniqueIdGenerator idGenerator;
    private IObservableCache<IAuraViewModel, string> aurasById;

    public IObservableCache<IAuraViewModel, string> AurasById
    {
        get => aurasById;
        private set
        {
            // Assigning the same cache instance again raises no change notification.
            if (Equals(AurasById, value))
            {
                return;
            }

            aurasById = value;

            RaisePropertyChanged();
        }
    }

    private static readonly IFluentLog Log = typeof(AuraFolderService).PrepareLogger();
    public IObservableCache<Node<IAuraItemModel, string>, string> AuraTree { get; }

    public IObservableCache<IAuraFolderModel, string> FoldersById { get; }
    
    public IObservableCache<IAuraFolderModel, string> FoldersByPath { get; }

    public void AttachAurasCache(IObservableCache<IAuraViewModel, string> aurasCache)
    {
        // A second attach throws, even when it passes the same cache instance.
        if (AurasById != default)
        {
            throw new InvalidOperationException(StringTable.GetString(3283));
        }

        AurasById = aurasCache;
    }

    public IAuraFolderModel AddFolderFromProperties(AuraFolderProperties properties)
    {
        // Single throws unless AddFolders yields exactly one model.
        return AddFolders(new AddFoldersRequest(properties)).Single();
    }

    public IAuraFolderModel AddUniqueFolder(string path)
    {
        // IsFolderPathAvailable is passed in so that candidate names can be tested against folders
        // already in the cache.
        var nonExistingPath = PathUtils.GenerateValidName(path, IsFolderPathAvailable);

        return AddFolderFromProperties(new AuraFolderProperties { FullPath = nonExistingPath });
    }
    
    public void RemoveFolderByPath(string path)
    {
        var folderToRemove = GetFolderByPath(path);
        // GetFolderByPath throws ArgumentException for an unknown path, so removing a missing
        // folder fails instead of doing nothing.
        RemoveFolderAndChildren(folderToRemove);
    }

    public IAuraFolderModel FindFolderByPath(string path)
    {
        // A null or empty path returns null without touching the cache.
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        return FoldersByPath.Lookup(path).ValueOrDefault();
    }

    public IAuraFolderModel FindNearestParentFolder(string folderPath)
    {
        var path = folderPath;

        // The path itself is checked first, then each ancestor. For "a/b/c" the order is "a/b/c",
        // "a/b", "a", and the loop ends with null once GetDirectoryName returns empty.
        while (!string.IsNullOrEmpty(path))
        {
            var folderCandidate = FindFolderByPath(path);
            if (folderCandidate != null)
            {
                return folderCandidate;
            }

            path = Path.GetDirectoryName(path);
        }

        return null;
    }

    public IAuraFolderModel GetOrCreateFolderByPath(string path)
    {
        // Every path through the body returns, so the loop body runs only once.
        while (true)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            var existingFolder = FindFolderByPath(path);
            if (existingFolder != null)
            {
                return existingFolder;
            }

            Log.Debug(() => StringTable.GetString(13041) + path);
            var folderProperties = new AuraFolderProperties()
            {
                FullPath = path
            };
            // Going through the normal add path means permission checks and parent creation also
            // apply here.
            return AddFolderFromProperties(folderProperties);
        }
    }

    public IAuraFolderModel FindFolderById(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        return foldersSource.Lookup(id).ValueOrDefault();
    }

    /// <summary>
    /// Yields ancestors nearest first and excludes the path itself, so "a/b/c" gives "a/b" and then
    /// "a".
    /// </summary>
    private static IEnumerable<string> EnumerateParentPaths(string path)
    {
        while (true)
        {
            var parentFolder = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(parentFolder))
            {
                break;
            }
            yield return parentFolder;
            path = parentFolder;
        }
    }

    public void RemoveFolderAndChildren(IAuraFolderModel rootFolder)
    {
        // Sorting by descending Depth removes children before their parents.
        var affectedFolders = foldersSource.Items
            .Where(x => PathUtils.IsDirOrSubDir(rootFolder.FullPath, x.FullPath))
            .OrderByDescending(x => x.Depth)
            .ToArray();
        Log.Info(() => $@"Removing folder {rootFolder.Path}, affecting {affectedFolders.Length} items");

        foreach (var folder in affectedFolders)
        {
            Log.Info(() => $@"Removing folder {folder.Path} for parent folder {rootFolder.Path}");
            foldersSource.Remove(folder);
        }

        Log.Info(() => $@"Removed folder {rootFolder.Path}");
        // The root is removed separately even if the path filter above did not include it.
        foldersSource.Remove(rootFolder);
    }

    public IAuraFolderModel GetFolderByPath(string path)
    {
        var existingFolder = FindFolderByPath(path);
        if (existingFolder == default)
        {
            throw new ArgumentException(StringTable.GetString(3072) + path);
        }

        return existingFolder;
    }

    private IAuraFolderModel AddFolderCore(AuraFolderProperties properties, bool ignorePermissionChecks)
    {
        // The lock spans the whole add, including the recursive calls that create parent folders.
        using var folderLock = foldersLock.Enter();
        Log.Info(() => $@"Add Folder {properties}");
        // Filling in Id and CreatedAt changes the caller's properties object.
        if (string.IsNullOrEmpty(properties.Id))
        {
            Log.Info(() => StringTable.GetString(13155));
            properties.Id = idGenerator.Next(StringTable.GetString(3103));
        }

        if (properties.CreatedAt == default)
        {
            Log.Info(() => StringTable.GetString(12928));
            properties.CreatedAt = clock.UtcNow;
        }

        // The cache is keyed by id, so a reused id is rejected before the path check runs.
        var existingFolderWithId = FindFolderById(properties.Id);
        if (existingFolderWithId != default)
        {
            throw new ArgumentException($@"{StringTable.GetString(3105)}{existingFolderWithId}");
        }

        var existingFolder = FindFolderByPath(properties.FullPath);
        if (existingFolder != null)
        {
            throw new ArgumentException($@"{StringTable.GetString(3146)}{existingFolder}");
        }

        if (!ignorePermissionChecks)
        {
            Log.Info(() => StringTable.GetString(12948));
            // With no existing ancestor, no permission rule applies.
            var parentFolder = FindNearestParentFolder(properties.FullPath);
            if (parentFolder != null)
            {
                // Both the effective and the folder's own edit mode must be Edit, or the add
                // throws.
                if (parentFolder.EffectiveEditMode != AuraEditMode.Edit || parentFolder.EditMode != AuraEditMode.Edit)
                {
                    throw new ArgumentException($@"{StringTable.GetString(3189)}{properties.FullPath}{StringTable.GetString(13198)}{parentFolder}");
                }
            }
        }

        Log.Info(() => StringTable.GetString(12977));
        // Reverse turns the nearest-first list into top-level-first order. For "a/b/c" with
        // neither "a" nor "a/b" present, "a" is created before "a/b", so each recursive call finds
        // its own parents already in place.
        var parentFolders = EnumerateParentPaths(properties.FullPath).Where(x => FindFolderByPath(x) == null).Reverse().ToArray();
        if (parentFolders.Any())
        {
            Log.Info(() => StringTable.GetString(3195));
            foreach (var parentFolder in parentFolders)
            {
                Log.Info(() => StringTable.GetString(12736) + parentFolder + StringTable.GetString(12760) + properties.Path);
                AddFolderCore(new AuraFolderProperties { FullPath = parentFolder }, ignorePermissionChecks);
            }
        }

        Log.Info(() => StringTable.GetString(3221));

        var folderModel = folderFactory.Create(properties);
        Log.Info(() => StringTable.GetString(3252) + folderModel);
        // The duplicate checks above mean this call always inserts and never replaces.
        foldersSource.AddOrUpdate(folderModel);
        return folderModel;
    }

    /// <summary>
    /// Serves as the availability test for generated unique folder names.
    /// </summary>
    private bool IsFolderPathAvailable(string path)
    {
        return FindFolderByPath(path) == null;
    }
}
