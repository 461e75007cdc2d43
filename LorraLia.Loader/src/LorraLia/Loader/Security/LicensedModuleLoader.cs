/*
 * Loads licensed modules from encrypted files once the licensing service supplies their keys. At
 * construction it indexes encrypted assemblies found anywhere under the application base directory
 * and encrypted archives in its modules folder, each keyed by file name without its extension. For
 * each key added by the licence, both indexes are searched: an assembly is decrypted and loaded on
 * the UI scheduler with a bounded wait, while an archive is decrypted and unpacked, and its inner
 * encrypted assembly is loaded the same way. Load failures are logged and remove the entry from
 * its index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DynamicData;
using LorraLia.Loader.Hub;
using Unity;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Security;
using LorraLia.Shared.Services;
using log4net;
using Prism.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Security
{
    internal sealed class LicensedModuleLoader : DisposableReactiveObject, ILicensedModuleLoader
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LicensedModuleLoader));

        /// <summary>
        /// Longest wait for the UI scheduler to finish loading one assembly before
        /// LoadEncryptedModule throws TimeoutException.
        /// </summary>
        private static readonly TimeSpan ModuleLoadTimeout = TimeSpan.FromSeconds(30);
        private static readonly string ModulesFolderName = "modules";
        private static readonly string EncryptedCompressedModuleExtension = ".7z.enc";
        private static readonly string EncryptedModuleExtension = ".dll.enc";
        /// <summary>
        /// Searched with all subdirectories, so any .dll.enc file below the base directory,
        /// including the modules folder, is indexed.
        /// </summary>
        private static readonly DirectoryInfo EncryptedModulesDirectory = new(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// Only the top level of this folder is searched for archives.
        /// </summary>
        private static readonly DirectoryInfo EncryptedCompressedModulesDirectory = new(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ModulesFolderName));
        
        private readonly IModuleCatalog moduleCatalog;
        private readonly IAppModuleLoader appModuleLoader;
        private readonly ICryptoProcessor cryptoProcessor;
        private readonly System.Reactive.Concurrency.IScheduler uiScheduler;
        /// <summary>
        /// Compared case-insensitively; a name is added only after its load wait succeeds.
        /// </summary>
        private readonly ISet<string> loadedModuleByAssemblyName;
        /// <summary>
        /// Both indexes are built once at construction, so files added later are not seen; failed
        /// loads remove their entry.
        /// </summary>
        private readonly IDictionary<string, FileInfo> modulePathByAssemblyName;
        private readonly IDictionary<string, FileInfo> compressedModulePathByAssemblyName;

        public LicensedModuleLoader(
            IModuleCatalog moduleCatalog,
            IAppModuleLoader appModuleLoader,
            ICryptoProcessor cryptoProcessor,
            ILicensingService licensingService,
            [Dependency("UiScheduler")] System.Reactive.Concurrency.IScheduler uiScheduler)
        {
            this.moduleCatalog = moduleCatalog;
            this.appModuleLoader = appModuleLoader;
            this.cryptoProcessor = cryptoProcessor;
            this.uiScheduler = uiScheduler;
            loadedModuleByAssemblyName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The indexes are built before subscribing because Connect first emits the keys
            // already present as Add changes, and those must find their files.
            modulePathByAssemblyName = LoadEncryptedModules();
            compressedModulePathByAssemblyName = LoadEncryptedCompressedModules();

            // Each module key that the licence brings loads its module once.
            licensingService.AssemblyKeyByName
                .Connect()
                .WhereReasonsAre(ChangeReason.Add)
                .Flatten()
                .Subscribe(x => LoadModuleIfNeeded(x.Current))
                .AddTo(Anchors);
        }
        
        /// <summary>
        /// Maps each name minus .dll.enc to its file, e.g. Foo.Module.dll.enc becomes Foo.Module;
        /// two files with one name in different folders make ToDictionary throw, and a missing
        /// directory yields an empty map.
        /// </summary>
        private static IDictionary<string, FileInfo> LoadEncryptedModules()
        {
            if (!EncryptedModulesDirectory.Exists)
            {
                return new Dictionary<string, FileInfo>();
            }

            var allFiles = EncryptedModulesDirectory.GetFiles($"*{EncryptedModuleExtension}", SearchOption.AllDirectories);
            return allFiles.ToDictionary(x => x.Name.Replace(EncryptedModuleExtension, string.Empty), x => x);
        }

        /// <summary>
        /// Logs the loaded set and passes the name and key on; an exception from LoadModule is not
        /// caught here.
        /// </summary>
        private void LoadModuleIfNeeded(AssemblyEncryptionInfo encryptionInfo)
        {
            Log.Debug($"Loading module: {encryptionInfo.AssemblyName}, loaded modules: {loadedModuleByAssemblyName.DumpToTextRaw()}");

            LoadModule(encryptionInfo.AssemblyName, encryptionInfo.EncryptionKey);
        }

        /// <summary>
        /// True only when the catalog has no entry for the name and the name is in
        /// loadedModuleByAssemblyName.
        /// </summary>
        private bool IsLoaded(string assemblyName)
        {
            return !moduleCatalog.Exists(assemblyName) && 
                   loadedModuleByAssemblyName.Contains(assemblyName);
        }

        /// <summary>
        /// Tries a plain assembly first, then an archive, with the same key, so a name present in
        /// both is loaded from each and a name in neither is only logged; load errors are caught
        /// inside the two helpers.
        /// </summary>
        private void LoadModule(string assemblyName, string key)
        {
            if (IsLoaded(assemblyName))
            {
                throw new InvalidOperationException($"Module {assemblyName} is already loaded");
            }

            if (modulePathByAssemblyName.TryGetValue(assemblyName, out var moduleFile))
            {
                LoadEncryptedModule(key, moduleFile);
            }
            else
            {
                Log.Debug($"Assembly {assemblyName} not found in encrypted assembly list: {modulePathByAssemblyName.Keys.DumpToTextRaw()}");
            }

            if (compressedModulePathByAssemblyName.TryGetValue(assemblyName, out var compressedModuleFile))
            {
                LoadEncryptedCompressedModule(key, compressedModuleFile);
            }
            else
            {
                Log.Debug($"Assembly {assemblyName} not found in encrypted compressed assembly list: {compressedModulePathByAssemblyName.Keys.DumpToTextRaw()}");
            }
        }

        /// <summary>
        /// Decrypts the whole archive in memory, unpacks it through appModuleLoader and expects
        /// assemblyName.dll.enc in the returned folder, e.g. Foo.Module.7z.enc must yield
        /// Foo.Module.dll.enc.
        /// </summary>
        private void LoadEncryptedCompressedModule(string key, FileInfo compressedModule)
        {
            try
            {
                if (!compressedModule.Exists)
                {
                    Log.Warn($"Compressed module {compressedModule.Name} not found, expected path: {compressedModule}");
                    return;
                }

                var assemblyName = compressedModule.Name.Replace(EncryptedCompressedModuleExtension, string.Empty);
                var encryptedCompressedData = File.ReadAllBytes(compressedModule.FullName);
                Log.Debug($"Decrypting compressed module {assemblyName} (encrypted size: {encryptedCompressedData.Length}b)");
                var compressedData = cryptoProcessor.Decrypt(key, encryptedCompressedData);

                Log.Debug($"Awaiting for compressed module {assemblyName} (decrypted size: {compressedData.Length}b) to be loaded, timeout: {ModuleLoadTimeout}...");
                var uncompressed = appModuleLoader.UnzipCompressedModule(assemblyName, compressedData);
                Log.Debug($"Uncompressed module {compressedModule.Name} to directory {uncompressed}");

                var encryptedAssembly = new FileInfo(Path.Combine(uncompressed.FullName, assemblyName + EncryptedModuleExtension));
                if (!encryptedAssembly.Exists)
                {
                    throw new ApplicationException($"Failed to find encrypted assembly {encryptedAssembly} inside {uncompressed}");
                }
                
                // Failures of the inner assembly are caught inside LoadEncryptedModule, so they do
                // not stop the archive deletion below.
                LoadEncryptedModule(key, encryptedAssembly);
                
                Log.Debug($"Removing uncompressed module {compressedModule}");
                // The archive file is deleted once the inner load call returns, so a later start
                // finds no archive for this name.
                compressedModule.Delete();
            }
            catch (Exception e)
            {
                Log.Error($"Failed to load compressed protected assembly {compressedModule.Name}", e);
                Log.Warn($"Removing compressed {compressedModule.Name} from known encrypted compressed modules list: {compressedModulePathByAssemblyName.Keys.DumpToTextRaw()}");
                // A failure in decrypting, unpacking or finding the inner file removes the name
                // from the archive index and leaves the archive file in place.
                compressedModulePathByAssemblyName.Remove(compressedModule.Name.Replace(EncryptedCompressedModuleExtension, string.Empty));
            }
        }

        /// <summary>
        /// Reads and decrypts on the calling thread, then hands the bytes to appModuleLoader on the
        /// UI scheduler and blocks until the event is signalled or the timeout passes.
        /// </summary>
        private void LoadEncryptedModule(string key, FileInfo assemblyInfo)
        {
            try
            {
                if (!assemblyInfo.Exists)
                {
                    Log.Warn($"Assembly {assemblyInfo.Name} not found, expected path: {assemblyInfo}");
                    return;
                }
                var encryptedData = File.ReadAllBytes(assemblyInfo.FullName);
                Log.Debug($"Decrypting assembly {assemblyInfo.Name} (encrypted size: {encryptedData.Length}b)");
                var decryptedAssemblyData = cryptoProcessor.Decrypt(key, encryptedData);
                Log.Debug($"Awaiting for assembly {assemblyInfo.Name} (decrypted size: {decryptedAssemblyData.Length}b) to be loaded, timeout: {ModuleLoadTimeout}...");
                
                // Passed to the Schedule call below as its state; WaitOne returns false if it is
                // not signalled within ModuleLoadTimeout.
                var assemblyLoadedMutex = new ManualResetEvent(false);

                // The returned disposable is tied to Anchors, so it is released with the loader.
                uiScheduler
                    .Schedule(
                        () =>
                        {
                            Log.Debug($"Loading assembly {assemblyInfo.Name} on UI thread");
                            appModuleLoader.LoadModulesFromBytes(decryptedAssemblyData, assemblyInfo);
                        }, 
                        assemblyLoadedMutex)
                    .AddTo(Anchors);
                // A timeout throws into the catch below, which removes the name from the assembly
                // index.
                if (!assemblyLoadedMutex.WaitOne(ModuleLoadTimeout))
                {
                    throw new TimeoutException($"Failed to load assembly {assemblyInfo.Name} - timeout");
                }

                Log.Info($"Module {assemblyInfo.Name} successfully loaded");
                // Recorded only after the wait has succeeded.
                loadedModuleByAssemblyName.Add(assemblyInfo.Name);
            }
            catch (Exception e)
            {
                Log.Error($"Failed to load protected assembly {assemblyInfo.Name}", e);
                Log.Warn($"Removing assembly {assemblyInfo.Name} from known encrypted modules list: {modulePathByAssemblyName.Keys.DumpToTextRaw()}");
                // Uses the same extension-stripped name as the index key, so a later key for this
                // name finds no plain assembly and is only logged.
                modulePathByAssemblyName.Remove(assemblyInfo.Name.Replace(EncryptedModuleExtension, string.Empty));
            }
        }

        /// <summary>
        /// Same keying as LoadEncryptedModules with .7z.enc stripped; a missing modules folder
        /// gives an empty map.
        /// </summary>
        private static IDictionary<string, FileInfo> LoadEncryptedCompressedModules()
        {
            if (!EncryptedCompressedModulesDirectory.Exists)
            {
                return new Dictionary<string, FileInfo>();
            }

            var allFiles = EncryptedCompressedModulesDirectory.GetFiles($"*{EncryptedCompressedModuleExtension}", SearchOption.TopDirectoryOnly);
            return allFiles.ToDictionary(x => x.Name.Replace(EncryptedCompressedModuleExtension, string.Empty), x => x);
        }
    }
}
