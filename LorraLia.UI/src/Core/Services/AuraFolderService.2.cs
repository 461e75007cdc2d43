/*
 * Looks up, creates and removes aura folders by full path or by id, and holds the aura cache that
 * is supplied once through InitializeAuras. Path lookups read the FoldersByPath cache. FindFolder
 * climbs parent directories until some registered folder matches, while FindOrCreateFolder creates
 * a folder only for the exact path when none exists. Creating a folder sends one request through
 * CreateFolders and takes its single result, and name generation uses IsPathFree to avoid paths
 * already present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using LorraLia.Shared;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Services;

namespace LorraLia.UI.Core.Services
{
    internal sealed partial class AuraFolderService : DisposableReactiveObject, IAuraFolderService, AuraFolderService2
    {
        private static readonly IFluentLog Log = typeof(AuraFolderService).PrepareLogger();

        private readonly IClock clock;
        private readonly IFactory<IAuraFolderModel, AuraFolderProperties> auraFolderModelFactory;
        private readonly NamedLock rootLock;
        /// <summary>
        /// Writable id-keyed source cache, read directly by FindFolderById; the public FoldersById
        /// exposes the separate foldersById1 cache instead.
        /// </summary>
        private readonly SourceCache<IAuraFolderModel, string> foldersById;

        private readonly IUniqueIdGenerator guidGenerator;
        private IObservableCache<IAuraViewModel, string> aurasById;
        private readonly IObservableCache<Node<IAuraItemModel, string>, string> auraTree;
        private readonly IObservableCache<IAuraFolderModel, string> foldersById1;
        private readonly IObservableCache<IAuraFolderModel, string> foldersByPath;
        public IObservableCache<IAuraViewModel, string> AurasById => aurasById;

        public IObservableCache<Node<IAuraItemModel, string>, string> AuraTree => auraTree;

        public IObservableCache<IAuraFolderModel, string> FoldersById => foldersById1;
    
        public IObservableCache<IAuraFolderModel, string> FoldersByPath => foldersByPath;

        public void InitializeAuras(IObservableCache<IAuraViewModel, string> source)
        {
            // Once a non-null cache has been stored, any further call throws; storing null leaves
            // the service still uninitialized.
            if (AurasById != null)
            {
                throw new InvalidOperationException("Aura folders already initialized");
            }

            aurasById = source;
        }

        public IAuraFolderModel CreateFolder(AuraFolderProperties properties)
        {
            var createdFolders = CreateFolders(new FolderImportRequest(properties));

            // Single throws unless the request yields exactly one folder.
            return createdFolders.Single();
        }

        public IAuraFolderModel CreateFolderWithName(string path)
        {
            // IsPathFree is handed over as the test for whether a candidate name is already taken.
            var validFolderName = PathUtils.GenerateValidName(path, IsPathFree);
            return CreateFolder(new AuraFolderProperties
            {
                FullPath = validFolderName
            });
        }

        public void RemoveFolder(string path)
        {
            var folder = GetFolderByPath(path);
            // GetFolderByPath throws for an unknown path, so nothing is removed in that case.
            RemoveFolder(folder);
        }

        public IAuraFolderModel LookupByPath(string path)
        {
            // Null or empty paths return null without touching the cache.
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            return FoldersByPath.Lookup(path).ValueOrDefault();
        }

        public IAuraFolderModel FindFolder(string path)
        {
            var current = path;
            while (!string.IsNullOrEmpty(current))
            {
                var matchedFolder = LookupByPath(current);
                if (matchedFolder != null)
                {
                    return matchedFolder;
                }
                // For "a/b/c" with only "a" registered, this tries "a/b/c", then "a/b", then "a"
                // and returns it; GetDirectoryName of "a" is empty, which ends the loop.
                current = Path.GetDirectoryName(current);
            }

            return null;
        }

        public IAuraFolderModel FindOrCreateFolder(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // Only the exact path is matched here; an existing ancestor does not satisfy the
            // request.
            var matchedFolder = LookupByPath(path);
            if (matchedFolder != null)
            {
                return matchedFolder;
            }
        
            Log.Debug(() => $"Creating new folder for path {path}");
            var properties = new AuraFolderProperties
            {
                FullPath = path
            };
        
            return CreateFolder(properties); 
        }

        public IAuraFolderModel FindFolderById(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            return foldersById.Lookup(id).ValueOrDefault();
        }
    
        private static IEnumerable<string> EnumeratePaths(string path)
        {
            // Yields ancestors nearest first, excluding the path itself: "a/b/c" gives "a/b" then
            // "a".
            var current = Path.GetDirectoryName(path);
            while (!string.IsNullOrEmpty(current))
            {
                yield return current;
                current = Path.GetDirectoryName(current);
            }
        }

        public IAuraFolderModel GetFolderByPath(string path)
        {
            var item = LookupByPath(path);
            if (item == null)
            {
                // Also reached for null or empty paths, since LookupByPath returns null for them.
                throw new ArgumentException($"Could not find aura folder at specified path '{path}'");
            }
            return item;
        }

        /// <summary>
        /// Null or empty paths count as free, because LookupByPath returns null for them.
        /// </summary>
        private bool IsPathFree(string folderPath) => LookupByPath(folderPath) == null;
    }
}
