/*
 * Indexes encrypted module files on disk once, at construction: a Modules folder searched with
 * subfolders and a LazyModules folder searched at top level only, both under the unpacker's
 * extraction directory, each keyed by file name with its module extension removed.
 * LoadAssemblyKeys takes assembly-name-to-key pairs and publishes each as an
 * AssemblyEncryptionInfo in an observable cache keyed by assembly name. For each name it reads the
 * matching file, has AssemblyPayloadDecryptor decrypt it by assembly name, and hands the bytes to
 * the app module loader. Loaded file names go into a case-insensitive set that later calls check
 * before loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using DynamicData;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Security;
using LorraLia.Shared.Security;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;
using Prism.Modularity;

namespace LorraLia.Loader.Security;

internal sealed class AssemblyLoader : DisposableReactiveObject, IAssemblyKeyStore
{
    private static readonly IFluentLog Log = typeof(AssemblyLoader).PrepareLogger();
    private static readonly TimeSpan LocalFileScanPeriod = TimeSpan.FromSeconds(10);

    private static readonly string CompressedFileFilter = $"*{RuntimeConstants.CompressedModuleExt}";
    private static readonly string LazyFileFilter = $"*{RuntimeConstants.LazyModuleExt}";
    private static readonly DirectoryInfo LocalScanDir = new(Path.Combine(PlusUnpacker.ExtractionDir.FullName, "Modules"));
    private static readonly DirectoryInfo LocalScanDirLazy = new(Path.Combine(PlusUnpacker.ExtractionDir.FullName, "LazyModules"));

    private readonly IModuleCatalog moduleCatalog;
    private readonly IAppModuleLoader appModuleLoader;
    private readonly AssemblyPayloadDecryptor plusDecryptionTool;
    private readonly IScheduler scheduler;

    /// <summary>
    /// Holds fileInfo.Name, extension included, for each file whose load returned without throwing;
    /// compared case-insensitively.
    /// </summary>
    private readonly ISet<string> remotelyDownloadedFiles;

    /// <summary>
    /// Filled once in the constructor and never rescanned, with default case-sensitive key
    /// comparison; entries are removed after failed or lazy load attempts.
    /// </summary>
    private readonly IDictionary<string, FileInfo> encryptedFileByFileName;
    private readonly IDictionary<string, FileInfo> encryptedFilesByFileNameLazy;

    private readonly SourceCache<AssemblyEncryptionInfo, string> assemblyKeyByName;

    /// <summary>
    /// Runs on ReactiveUI's main-thread scheduler (the WPF dispatcher in the app) when none is given.
    /// </summary>
    public AssemblyLoader(
        IModuleCatalog moduleCatalog,
        IAppModuleLoader appModuleLoader,
        AssemblyPayloadDecryptor plusDecryptionTool) : this(
        moduleCatalog,
        appModuleLoader, 
        plusDecryptionTool,
        ReactiveUI.RxApp.MainThreadScheduler)
    {
    }
    
    public AssemblyLoader(
        IModuleCatalog moduleCatalog,
        IAppModuleLoader appModuleLoader,
        AssemblyPayloadDecryptor plusDecryptionTool,
        IScheduler scheduler)
    {
        Log.Debug(() => $"Starting decryption tool with ExtractionDir {PlusUnpacker.ExtractionDir.FullName}. Init completed: {PlusUnpacker.ExtractionDir.Exists}, local path: {LocalScanDir}, filter: {CompressedFileFilter}. Lazy path: {LocalScanDirLazy} filter: {LazyFileFilter}");

        this.moduleCatalog = moduleCatalog;
        this.appModuleLoader = appModuleLoader;
        this.plusDecryptionTool = plusDecryptionTool;
        this.scheduler = scheduler;

        // Both indexes are built from disk here, before any key arrives, so files added later are
        // not seen.
        encryptedFileByFileName = InitializeInitiallyAvailable();
        encryptedFilesByFileNameLazy = InitializeInitiallyAvailableLazy();
        
        remotelyDownloadedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keyed by AssemblyName, so AddOrUpdate replaces an earlier key for the same assembly;
        // Anchors disposes the cache with this object.
        assemblyKeyByName = new SourceCache<AssemblyEncryptionInfo, string>(x => x.AssemblyName)
            .AddTo(Anchors);
    }

    /// <summary>
    /// Read-only view for subscribers, who receive DynamicData change sets as keys are added or
    /// replaced.
    /// </summary>
    public IObservableCache<AssemblyEncryptionInfo, string> AssemblyKeyByName => assemblyKeyByName;

    /// <summary>
    /// Keeps the keys the licence brings and loads each module file found for them on disk, from
    /// Modules or, failing that, from LazyModules.
    /// </summary>
    public void LoadAssemblyKeys(IDictionary<string, string> data)
    {
        foreach (var (assemblyName, key) in data)
        {
            // Stored before any file check, so the key is published even when no file exists or
            // loading fails.
            assemblyKeyByName.AddOrUpdate(new AssemblyEncryptionInfo { AssemblyName = assemblyName, EncryptionKey = key });
            // A true result skips file loading for this name only; its key stays stored.
            if (HandleClientReadyToStart(assemblyName))
            {
                continue;
            }

            // Modules wins when both indexes hold the name; a name found in neither only keeps its
            // key.
            if (encryptedFileByFileName.TryGetValue(assemblyName, out var file))
            {
                LoadModuleFromFile(assemblyName, file);
            }
            else if (encryptedFilesByFileNameLazy.TryGetValue(assemblyName, out var lazyFile))
            {
                LoadModuleFromFileLazy(assemblyName, lazyFile);
            }
        }
    }

    private static IDictionary<string, FileInfo> InitializeInitiallyAvailable()
    {
        if (LocalScanDir.Exists == false)
        {
            return new Dictionary<string, FileInfo>();
        }

        // Names must be unique across subfolders, since ToDictionary throws on a duplicate key and
        // construction would fail. Replace strips every occurrence of the extension text, so a
        // file named Alpha plus the extension gets the key Alpha.
        return LocalScanDir
            .GetFiles($"*{CompressedFileFilter}", SearchOption.AllDirectories)
            .ToDictionary(x => x.Name.Replace(RuntimeConstants.CompressedModuleExt, string.Empty), x => x);
    }
    
    private static IDictionary<string, FileInfo> InitializeInitiallyAvailableLazy()
    {
        if (LocalScanDirLazy.Exists == false)
        {
            return new Dictionary<string, FileInfo>();
        }

        // Only the top level is searched here, unlike the Modules scan.
        return LocalScanDirLazy
            .GetFiles($"*{LazyFileFilter}", SearchOption.TopDirectoryOnly)
            .ToDictionary(x => x.Name.Replace(RuntimeConstants.LazyModuleExt, string.Empty), x => x);
    }
    
    private bool HandleClientReadyToStart(string assemblyName)
    {
        // True only when the catalog has no module of that name while the set already holds it.
        return !moduleCatalog.Exists(assemblyName) && remotelyDownloadedFiles.Contains(assemblyName);
    }

    private void LoadModuleFromFile(string assemblyName, FileInfo fileInfo)
    {
        try
        {
            // The file may have vanished since the startup scan; it is logged and left in the
            // index.
            if (fileInfo.Exists == false)
            {
                Log.Warn($"Cant find locally available assembly {fileInfo.Name}, path: {fileInfo}");
                return;
            }
            var fileContent = File.ReadAllBytes(fileInfo.FullName);
            Log.Debug(() => $"Decrypting {fileInfo.Name}, encrypted size: {fileContent.Length}");
            var assemblyDecryptedBytes = plusDecryptionTool.DecryptBytes(assemblyName, fileContent);
            Log.Debug(() => $"Decrypted {fileInfo.Name}, decrypted size: {assemblyDecryptedBytes.Length}");
            appModuleLoader.LoadModulesFromBytes(assemblyDecryptedBytes, fileInfo); 
            Log.Info($"Loaded locally available remote-provided {fileInfo.Name} ({fileInfo})");
            // Reached only after LoadModulesFromBytes returns, so a throwing load leaves the file
            // unrecorded.
            remotelyDownloadedFiles.Add(fileInfo.Name);
        }
        catch (Exception e)
        {
            // Every exception from reading, decrypting or loading lands here and is not rethrown,
            // so LoadAssemblyKeys moves on to the next name.
            Log.Error($"Failed to load locally available assembly {fileInfo.Name}", e);
            Log.Warn($"Removing {fileInfo.Name} from module files: {encryptedFileByFileName.Keys.DumpToString()}");
            encryptedFileByFileName.Remove(fileInfo.Name);
        }
    }

    private void LoadModuleFromFileLazy(string assemblyName, FileInfo fileInfo)
    {
        try
        {
            if (fileInfo.Exists == false)
            {
                Log.Warn($"Cant find locally available assembly {assemblyName}, path: {fileInfo}. Lazy files available: {encryptedFilesByFileNameLazy.Keys}");
                return;
            }
            var fileContent = File.ReadAllBytes(fileInfo.FullName);
            var assemblyDecryptedBytes = plusDecryptionTool.DecryptBytes(assemblyName, fileContent);
            Log.Info($"Loaded lazy locally available remote-provided {fileInfo.Name} ({fileInfo})");
            appModuleLoader.LoadModulesFromBytes(assemblyDecryptedBytes, fileInfo); 
            remotelyDownloadedFiles.Add(fileInfo.Name);
        }
        catch (Exception e)
        {
            // As in LoadModuleFromFile, the exception is swallowed so the loop continues.
            Log.Error($"Failed to load lazy locally available assembly {fileInfo.Name}", e);
        }
        finally
        {
            Log.Debug(() => $"Tried to load lazy assemblies from path {LocalScanDir}, module files remaining: {encryptedFileByFileName.DumpToString()}");
            // Runs after every attempt, including the missing-file return, and removes from the
            // Modules index rather than the lazy one.
            encryptedFileByFileName.Remove(fileInfo.Name);
        }
    }
}
