/*
 * Keeps every aura folder in one source cache keyed by Id and derives read-only views from it:
 * folders by id, folders by full path, and a tree whose parent links come from the directory part
 * of each path. Creation runs through FindFolders, which for each properties object fills in a
 * missing id and creation time, rejects a duplicate id or path, and can check the edit mode of the
 * nearest existing folder at or above the path. It then adds any missing ancestor folders before
 * building the folder with the factory. Deleting removes a folder together with the folders under
 * its path. The aura cache is not built here; it is handed in once through SetAurasCache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData;
using DynamicData.Kernel;
using LorraLia.Shared;
using Humanizer;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Services;
using LorraLia.UI.Scaffolding;
using PropertyBinder;

namespace LorraLia.UI.Core.Services;

internal sealed partial class AuraFolderService : DisposableReactiveObject, IAuraCatalog, IAuraFolderService
{
    // ReSharper disable once InconsistentNaming
    private static readonly IFluentLog Log = typeof(AuraFolderService).PrepareLogger();
    /// <summary>
    /// Supplies CreatedAt when the caller left it at its default value.
    /// </summary>
    private readonly IClock clock;
    private readonly IFactory<IAuraFolderModel, AuraFolderProperties> folderFactory;
    /// <summary>
    /// Held around each add and remove so that the duplicate checks and the writes to folderSource
    /// happen together.
    /// </summary>
    private readonly NamedLock foldersUpdateLock;
    private readonly SourceCache<IAuraFolderModel, string> folderSource;
    private readonly IUniqueIdGenerator idGenerator;

    /// <summary>
    /// Not set by the constructor, so it stays null until SetAurasCache is called.
    /// </summary>
    private IObservableCache<IAuraViewModel, string> aurasById;
    private readonly IObservableCache<Node<IAuraItemModel, string>, string> auraTree;
    private readonly IObservableCache<IAuraFolderModel, string> foldersById;
    private readonly IObservableCache<IAuraFolderModel, string> foldersByPath;

    public AuraFolderService(IClock clock, IFactory<IAuraFolderModel, AuraFolderProperties> folderFactory, IUniqueIdGenerator idGenerator)
    {
        this.clock = clock;
        this.folderFactory = folderFactory;
        this.idGenerator = idGenerator;
        foldersUpdateLock = new NamedLock("FoldersUpdate");
        folderSource = new SourceCache<IAuraFolderModel, string>(x => x.Id).AddTo(Anchors);
        // A removed folder is disposed, and so is every folder left when the service goes away.
        folderSource.Connect().DisposeMany().Subscribe().AddTo(Anchors);
        foldersById = folderSource.AsObservableCache().AddTo(Anchors);
        // Same folders as folderSource, but keyed by FullPath instead of Id, so path lookups need
        // no scan.
        foldersByPath = folderSource.Connect().ChangeKeyOnChange(x => x.FullPath).AsObservableCache().AddTo(Anchors);
        // The tree of the folders; each folder's parent is the folder at its Path.
        auraTree = folderSource.Connect().Transform(x => (IAuraItemModel) x).ChangeKeyOnChange(x => x.FullPath)
            .TransformToTree(x => Path.GetDirectoryName(x.FullPath))
            .AsObservableCache()
            .AddTo(Anchors);
    }

    public IObservableCache<IAuraViewModel, string> AurasById => aurasById;

    public IObservableCache<Node<IAuraItemModel, string>, string> AuraTree => auraTree;
    
    public IObservableCache<IAuraFolderModel, string> FoldersById => foldersById;

    public IObservableCache<IAuraFolderModel, string> FoldersByPath => foldersByPath;

    public void SetAurasCache(IObservableCache<IAuraViewModel, string> auraStorage)
    {
        // The cache may be set only once; a second call throws.
        if (AurasById != default)
        {
            throw new InvalidOperationException("Aura storage has already been set");
        }

        aurasById = auraStorage;
    }

    public IAuraFolderModel CreateFolder(AuraFolderProperties properties)
    {
        // Single throws unless the options yield exactly one folder.
        return FindFolders(new FolderImportOptions(properties)).Single();
    }
    
    public IAuraFolderModel GetFolderById(string folderFullName)
    {
        // MayBeCreateFolderAt accepts only paths no folder uses yet, and the returned name is then
        // created as a new folder.
        var validName = PathUtils.GenerateValidName(folderFullName, MayBeCreateFolderAt);
        return CreateFolder(new AuraFolderProperties()
        {
            FullPath = validName,
        });
    }

    public void DeleteFolder(string folderFullName)
    {
        // Throws ArgumentException when no folder exists at that path.
        var folder = GetExistingFolder(folderFullName);
        RemoveFolderRecursively(folder);
    }

    public IAuraFolderModel GetFolderByName(string folderPath)
    {
        if (string.IsNullOrEmpty(folderPath))
        {
            return default;
        }

        // The key is the full path, not the Id.
        return FoldersByPath.Lookup(folderPath).ValueOrDefault();
    }

    public IAuraFolderModel GetOrCreateFolder(string path)
    {
        // Checks the path itself first, then each parent in turn, and returns the first folder
        // found. For a/b/c where only a exists, the result is folder a. It never creates anything
        // and returns null if no level matches.
        var parentPath = path;
        do
        {
            var folder = GetFolderByName(parentPath);
            if (folder != default)
            {
                return folder;
            }

            parentPath = Path.GetDirectoryName(parentPath);
        } while (!string.IsNullOrEmpty(parentPath));

        return default;
    }

    public IAuraFolderModel GetFolderByPath(string folderPath)
    {
        if (string.IsNullOrEmpty(folderPath))
        {
            return default;
        }

        // An existing folder at the exact path is reused; otherwise creation goes through the full
        // add, including the permission check and missing parents.
        var existingFolder = GetFolderByName(folderPath);
        if (existingFolder != default)
        {
            return existingFolder;
        }
        Log.Debug(() => $"Creating folder at path: {folderPath}");
        var newFolderProperties = new AuraFolderProperties()
        {
            FullPath = folderPath,
        };
        return CreateFolder(newFolderProperties);
    }

    public IAuraFolderModel RestoreFolder(string folderId)
    {
        if (string.IsNullOrEmpty(folderId))
        {
            return default;
        }

        // Looks up by Id, unlike GetFolderByName, which uses the path.
        return folderSource.Lookup(folderId).ValueOrDefault();
    }
    
    /// <summary>
    /// Yields only the ancestors, nearest first, and not the path itself: for a/b/c it gives a/b,
    /// then a, then stops at the empty parent.
    /// </summary>
    private static IEnumerable<string> PathParts(string path)
    {
        while (true)
        {
            path = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(path))
            {
                break;
            }
            yield return path;
        }
    }

    public IAuraFolderModel GetExistingFolder(string folderPath)
    {
        var result = GetFolderByName(folderPath);
        if (result == default)
        {
            throw new ArgumentException($"Folder not found at {folderPath}");
        }

        return result;
    }

    private IAuraFolderModel AddFolderOrGetExistingOrNull(
        AuraFolderProperties newFolderProperties,
        bool ignorePermissionChecks)
    {
        Log.Info(() => $"Adding new folder: {newFolderProperties}");
        // The lock is held for the whole add, including the recursive calls that add missing
        // parents.
        using var usageScope = foldersUpdateLock.Enter();
        if (string.IsNullOrEmpty(newFolderProperties.Id))
        {
            Log.Info(() => "Generating new folder ID");
            newFolderProperties.Id = idGenerator.Next(nameof(IAuraFolderModel));
        }
        
        if (newFolderProperties.CreatedAt == default)
        {
            Log.Info(() => "Setting CreatedAt");
            newFolderProperties.CreatedAt = clock.UtcNow;
        }

        // A duplicate id or path is rejected with ArgumentException rather than returned.
        var existingById = RestoreFolder(newFolderProperties.Id);
        if (existingById != default)
        {
            throw new ArgumentException($"Folder with same ID already exists: {existingById}");
        }

        var existingByPath = GetFolderByName(newFolderProperties.FullPath);
        if (existingByPath != default)
        {
            throw new ArgumentException($"Folder with same path already exists: {existingByPath}");
        }

        if (!ignorePermissionChecks)
        {
            Log.Info(() => "Checking folder permissions");
            // Finds the nearest existing folder at or above the new path; creation is refused if
            // that folder's EditMode or EffectiveEditMode is not Default.
            var folderPanel = GetOrCreateFolder(newFolderProperties.FullPath);
            if (folderPanel != default && (folderPanel.EffectiveEditMode != AuraEditMode.Default || folderPanel.EditMode != AuraEditMode.Default))
            {
                throw new ArgumentException($"New folder cannot be created or moved at {newFolderProperties.FullPath}, parent folder {folderPanel}");
            }
        }

        Log.Info(() => "Ensuring folder existence");
        // Reverse puts the missing ancestors top-down so each parent exists before its child. For
        // a new a/b/c with none existing, this adds a and then a/b, each passing the same
        // ignorePermissionChecks flag.
        var subpathsToCreate = PathParts(newFolderProperties.FullPath).Where(x => GetFolderByName(x) == null).Reverse().ToArray();
        if (subpathsToCreate.Any())
        {
            Log.Info(() => $"Folders {"sub-folder".ToQuantity(subpathsToCreate.Length)}  are missing in the folder path, adding them..");
            foreach (var subpathToCreate in subpathsToCreate)
            {
                Log.Info(() => $"Creating missing folder: {subpathToCreate} for {newFolderProperties.Path}");
                AddFolderOrGetExistingOrNull(new AuraFolderProperties
                {
                    FullPath = subpathToCreate,
                }, ignorePermissionChecks);
            }
        }

        Log.Info(() => $"Creating new folder instance with properties {newFolderProperties}");
        // Only happens after every check has passed and the ancestors exist.
        var result = folderFactory.Create(newFolderProperties);
        Log.Info(() => $"New folder instance: {result}");
        // Adding to the source cache updates the derived by-id, by-path and tree caches.
        folderSource.AddOrUpdate(result);
        return result;
    }

    /// <summary>
    /// Adds the folders, with any missing parents, and returns them in the order given.
    /// </summary>
    public IAuraFolderModel[] FindFolders(FolderImportOptions options)
    {
        // Folders are added one after another. If one throws, the folders added before it stay and
        // the rest are not added.
        return options.Folders.Select(x => AddFolderOrGetExistingOrNull(x, options.IgnorePermissionChecks)).ToArray();
    }

    /// <summary>
    /// Removes the folder and every folder below it.
    /// </summary>
    private void RemoveFolderRecursively(IAuraFolderModel folder)
    {
        using var usageScope = foldersUpdateLock.Enter();
        // Everything is removed in one call while the lock is held. The DisposeMany subscription
        // then disposes each removed folder.
        folderSource.Remove(folderSource.Items.Where(x => PathUtils.IsDirOrSubDir(folder.FullPath, x.FullPath)).ToArray());
    }

    private bool MayBeCreateFolderAt(string folderPath)
    {
        // Used by GetFolderById to accept only paths that no folder occupies yet.
        return GetFolderByName(folderPath) == default;
    }
}
