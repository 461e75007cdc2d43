/*
 * Maps assembly names to module files found on disk and routes a received password to the matching
 * files. Two static scans build the lookups. One walks ModulesPath recursively for files ending in
 * FilePattern, and the other reads only the top level of LegacyModulesPath for RsaFilePattern.
 * Each lookup is keyed by the file name with the pattern removed. When a password arrives,
 * SetAssemblyPassword first requires the name to be known to the module catalog or to
 * modulesRegisteredInCatalog, then queues the deps file and the rsa file independently, logging
 * whichever is absent. The two report methods describe the scan results for logging.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Security;
using LorraLia.Shared.Services;
using Prism.Modularity;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using Unity;

namespace LorraLia.Loader.Security
{
    internal sealed partial class AssemblyKeyProvider : DisposableReactiveObject, IAssemblyKeyProvider
    {
        private static readonly IFluentLog Log = typeof(AssemblyKeyProvider).PrepareLogger();
        
        private static readonly TimeSpan WaitForDepsTimeout;
        
        private static readonly string FilePattern;
        private static readonly string RsaFilePattern;
        private static readonly string EmbeddingPath;
        private static readonly DirectoryInfo ModulesPath;
        private static readonly DirectoryInfo LegacyModulesPath;
        
        private readonly IModuleCatalog moduleCatalog;
        private readonly IAppModuleLoader appModuleLoader;
        private readonly KeyPolicy keyPolicy;
        private readonly IScheduler commonThreadPool;
        /// <summary>
        /// Names that count as known modules even when moduleCatalog.Exists returns false for them.
        /// </summary>
        private readonly ISet<string> modulesRegisteredInCatalog;
        private readonly IDictionary<string, FileInfo> embeddedDepsFiles;
        private readonly IDictionary<string, FileInfo> embeddedRsaFiles;
        private readonly SourceCache<AssemblyEncryptionInfo, string> assemblyKeyByNameSource;

        private static IDictionary<string, FileInfo> GetEmbeddedPasswordFiles()
        {
            // A missing modules directory yields an empty lookup rather than an exception, so
            // later TryGetValue calls simply miss.
            if (!ModulesPath.Exists)
            {
                return new Dictionary<string, FileInfo>();
            }
            // Subfolders are searched too, so two files with the same name in different folders
            // make ToDictionary throw on the duplicate key.
            return ModulesPath.GetFiles("*" + FilePattern, SearchOption.AllDirectories)
                .ToDictionary(x => x.Name.Replace(FilePattern, string.Empty), x => x);
        }

        private static IDictionary<string, FileInfo> GetRsaPasswordFiles()
        {
            if (!LegacyModulesPath.Exists)
            {
                return new Dictionary<string, FileInfo>();
            }

            // Only the top level is scanned here, unlike the recursive search used for the deps
            // files.
            return LegacyModulesPath.GetFiles("*" + RsaFilePattern, SearchOption.TopDirectoryOnly)
                .ToDictionary(x => x.Name.Replace(RsaFilePattern, string.Empty), x => x);
        }

        private void OnAssemblyPasswordWasSet(AssemblyEncryptionInfo x)
        {
            Log.Debug($"Assembly process password was set for {x.AssemblyName}, modules were registered: {modulesRegisteredInCatalog.DumpToString()}");
            SetAssemblyPassword(x.AssemblyName, x.EncryptionKey);
        }

        private bool IsMissingDependencyModule(string name)
        {
            // True only when the name is absent from both the catalog and
            // modulesRegisteredInCatalog; a hit in either one counts as known.
            return !moduleCatalog.Exists(name) ? !modulesRegisteredInCatalog.Contains(name) : false;
        }
        
        private void SetAssemblyPassword(string assemblyName, string password)
        {
            var waitForDep = IsMissingDependencyModule(assemblyName);
            while (waitForDep)
            {
                // An unknown name throws here, before either file is queued.
                throw new InvalidOperationException($"Unknown module {assemblyName}, can't apply password it");
            }
            
            if (embeddedDepsFiles.TryGetValue(assemblyName, out var depsFile))
            {
                EnqueueLoadEmbeddedFile(password, depsFile);
            }
            else
            {
                Log.Debug($"Can't find .deps file for {assemblyName}, embedded files: {embeddedDepsFiles.Keys.DumpToString()}");
            }
            
            // Checked independently of the deps lookup, so one assembly can queue both files, one
            // of them, or neither.
            if (embeddedRsaFiles.TryGetValue(assemblyName, out var rsaFile))
            {
                EnqueueLoadRsaFile(password, rsaFile);
            }
            else
            {
                Log.Debug($"Can't find .rsa file for {assemblyName}, embedded files: {embeddedRsaFiles.Keys.DumpToString()}");
            }
        }

        /// <summary>
        /// Exposes the source cache through its read-only interface.
        /// </summary>
        public IObservableCache<AssemblyEncryptionInfo, string> AssemblyKeyByName => assemblyKeyByNameSource;

        private string GetDependenciesReport()
        {
            if (!embeddedDepsFiles.Any())
            {
                return $"Modules were not found in {ModulesPath}";
            }
            
            // Renders one row per entry with its assembly name and full path, with columns
            // separated by " | ".
            return $"Modules were loaded from {ModulesPath}:\n{embeddedDepsFiles.Select(x => new {Name = x.Key, File = x.Value.FullName}).ToStringTable(" | ")}";
        }
        
        private string GetRsaDepsReport()
        {
            if (!embeddedRsaFiles.Any())
            {
                return $"Legacy .rsa modules were not found in {LegacyModulesPath}";
            }
            
            return $"Legacy .rsa modules were loaded from {LegacyModulesPath}:\n{embeddedRsaFiles.Select(x => new {Name = x.Key, File = x.Value.FullName}).DumpToString()}";
        }
    }
}
