/*
 * Finds encrypted module assemblies and key files on disk, decrypts an assembly with a given key,
 * and hands the decrypted bytes to the application's module loader. It also exposes the known
 * assembly keys as an observable cache. File discovery builds dictionaries keyed by file name with
 * the extension part removed. LoadAssembly reads, decrypts and loads one file. It skips names
 * already loaded outside the module catalog and logs any load failure.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using DynamicData;
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Security;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using Prism.Modularity;
using PropertyBinder;
using ReactiveUI;
using Application = System.Windows.Application;

namespace LorraLia.Loader.Security;

internal sealed class ModuleKeyLoader : DisposableReactiveObject, IAssemblyKeyProvider
{
    private static readonly IFluentLog Log = typeof(ModuleKeyLoader).PrepareLogger();
    private static readonly TimeSpan DefaultTimeout;

    private static readonly string AssemblyExtension;
    private static readonly string KeyFileExtension;
    private static readonly string AssemblyFileSuffix;
    private static readonly DirectoryInfo AssemblyDirectory;
    private static readonly DirectoryInfo KeyDirectory;

    private readonly IModuleCatalog moduleCatalog;
    private readonly IAppModuleLoader moduleLoader;
    private readonly AssemblyDecryptor assemblyDecryptor;
    private readonly IScheduler scheduler;

    /// <summary>
    /// Names recorded as loaded; IsLoadedOutsideCatalog checks this set together with the catalog.
    /// </summary>
    private readonly ISet<string> loadedAssemblies;

    /// <summary>
    /// Keyed by file name with AssemblyFileSuffix removed, as built by GetAssemblyFiles.
    /// </summary>
    private readonly IDictionary<string, FileInfo> assemblyFilesByName;
    private readonly IDictionary<string, FileInfo> keyFilesByName;
    private readonly SourceCache<AssemblyEncryptionInfo, string> assemblyKeyByName;

    private static IDictionary<string, FileInfo> GetAssemblyFiles()
    {
        // A missing directory yields an empty dictionary rather than an exception.
        if (!AssemblyDirectory.Exists)
        {
            return new Dictionary<string, FileInfo>();
        }

        // Subdirectories are searched too, and ToDictionary throws if two files share a stripped
        // name. Replace removes every occurrence of the suffix, so a file named Name plus the
        // suffix is keyed as Name.
        return AssemblyDirectory
            .GetFiles(ResourceStrings.GetString(29771) + AssemblyFileSuffix, SearchOption.AllDirectories)
            .ToDictionary(x => x.Name.Replace(AssemblyFileSuffix, string.Empty), x => x);
    }

    private static IDictionary<string, FileInfo> GetKeyFiles()
    {
        if (!KeyDirectory.Exists)
        {
            return new Dictionary<string, FileInfo>();
        }

        // Unlike assemblies, key files are taken only from the top directory, keyed by name minus
        // KeyFileExtension.
        return KeyDirectory
            .GetFiles(ResourceStrings.GetString(29773) + KeyFileExtension, SearchOption.TopDirectoryOnly)
            .ToDictionary(x => x.Name.Replace(KeyFileExtension, string.Empty), x => x);
    }

    private bool IsLoadedOutsideCatalog(string assemblyName)
    {
        // True only when the catalog does not know the name but loadedAssemblies already contains
        // it.
        return !moduleCatalog.Exists(assemblyName) && loadedAssemblies.Contains(assemblyName);
    }

    private void LoadAssembly(string key, FileInfo assemblyFile)
    {
        if (!assemblyFile.Exists)
        {
            Log.Warn(ResourceStrings.GetString(30538) + assemblyFile.Name + ResourceStrings.GetString(30530) + assemblyFile);
            return;
        }

        // Reading and decryption sit outside the try block, so their exceptions reach the caller
        // instead of the catch below.
        var bytes = File.ReadAllBytes(assemblyFile.FullName);
        var decryptedBytes = assemblyDecryptor.qmrwqavlip(key, bytes);
        try
        {
            Log.Debug(() => ResourceStrings.GetString(30582));
            // When the assembly is already loaded outside the catalog, the name is recorded and
            // the decrypted bytes are not loaded again.
            if (IsLoadedOutsideCatalog(assemblyFile.Name))
            {
                Log.Debug(() => ResourceStrings.GetString(30600));
                loadedAssemblies.Add(assemblyFile.Name);
                return;
            }

            moduleLoader.LoadModulesFromBytes(decryptedBytes, assemblyFile);
            Log.Info(ResourceStrings.GetString(30612) + assemblyFile.Name + ResourceStrings.GetString(30574));
            return;
        }
        catch (Exception e)
        {
            // A failing load is logged, the file name is removed from assemblyFilesByName, and the
            // remaining keys are logged; the exception is not rethrown.
            Log.Error(ResourceStrings.GetString(30508) + assemblyFile.Name, e);
            assemblyFilesByName.Remove(assemblyFile.Name);
            Log.Warn(ResourceStrings.GetString(30535) + assemblyFile.Name + ResourceStrings.GetString(30544) +
                            assemblyFilesByName.Keys.DumpToString());
            return;
        }
    }

    /// <summary>
    /// Read-only view of the key cache; callers can observe changes but not edit entries.
    /// </summary>
    public IObservableCache<AssemblyEncryptionInfo, string> AssemblyKeyByName => assemblyKeyByName;
}
