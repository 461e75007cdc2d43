/*
 * Discovers Prism modules in the application and modules directories and registers them with the
 * module catalog. `LoadAssembliesInModuleDomain` first prepares each module archive in
 * `ModulesDirectory` into its own subdirectory. It then parses candidate files with dnlib, without
 * loading them into the runtime, and finds concrete bootstrapper types. Each one becomes an
 * on-demand `ModuleInfo` and is loaded through the scheduler. Each `ModuleInfo.Ref` holds the
 * source file path, which `AssemblyResolveEventHandler` later turns into probing directories for
 * dependency lookups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using dnlib.DotNet;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Services;
using Prism.Modularity;
using ModuleInfo = Prism.Modularity.ModuleInfo;

namespace LorraLia.UI.Prism.Modularity;

internal sealed partial class AppModuleLoader : DisposableReactiveObject, IAppModuleLoader
{
    /// <summary>
    /// Used both as an archive extension in `ModuleExtensions` and as a suffix that
    /// `IsMatchingModule` strips before retrying a name match.
    /// </summary>
    private const string dllExtension = ".7z";
    private static readonly IFluentLog Log = typeof(AppModuleLoader).PrepareLogger();
    
    /// <summary>
    /// Matched against `FileInfo.Extension`, which includes the leading dot; case-insensitive, so
    /// ".EXE" also qualifies.
    /// </summary>
    private static readonly HashSet<string> ModuleExtensions = new(StringComparer.OrdinalIgnoreCase){dllExtension, ".exe"};
    /// <summary>
    /// Compared against the full name of each interface a type declares when finding bootstrappers.
    /// </summary>
    private static readonly string PrismBootstrapperTypeName;
    /// <summary>
    /// Search pattern for candidate module files in both scanned directories.
    /// </summary>
    private static readonly string ModuleFileSearchPattern;
    /// <summary>
    /// The only non-neutral culture the resolver will probe for; other satellite requests get null.
    /// </summary>
    private static readonly string SupportedCultureName;

    private readonly IUiSharedResourceLatch uiLatch;
    private readonly ISevenZipWrapper sevenZip;
    private readonly IModuleManager moduleLoader;
    private readonly IAppArguments appArguments;
    private readonly IScheduler scheduler;
    private readonly IModuleManager moduleManager;
    private readonly IModuleCatalog moduleCatalog;
    /// <summary>
    /// Prepended to every registered module's `DependsOn`, before the names taken from attributes.
    /// </summary>
    private readonly Collection<string> commonDependsOn;

    /// <summary>
    /// Must exist for `LoadModulesFromDirectory`, which throws otherwise; also scanned recursively
    /// for module files.
    /// </summary>
    public DirectoryInfo ModulesDirectory { get; }
    /// <summary>
    /// Scanned for module files at the top level only.
    /// </summary>
    public DirectoryInfo AppDomainDirectory { get; }

    public void LoadModulesFromBytes(byte[] dllFileData, FileInfo dllFile)
    {
        // Forwards the file's full path as the name for the byte overload.
        LoadModulesFromBytes(dllFileData, dllFile.FullName);
    }
    
    private Assembly AssemblyResolveEventHandler(AssemblyLoadContext loadContext, AssemblyName assemblyName)
    {
        // An empty `CultureName` means a neutral assembly and always passes this check.
        if (!string.IsNullOrEmpty(assemblyName.CultureName) &&
            !string.Equals(assemblyName.CultureName, SupportedCultureName, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        
        // Probing directories come from the file paths stored in `ModuleInfo.Ref` at registration.
        // For example, a `Ref` of `modules\Foo\Foo.dll` makes `modules\Foo` a probe location.
        var probingDirectories = moduleCatalog.Modules
                                              .Select(x => x.Ref)
                                              .Where(x => !string.IsNullOrEmpty(x))
                                              .Select(Path.GetDirectoryName)
                                              .Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x))
                                              .Distinct()
                                              .ToArray();

        for (var index = 0; index < probingDirectories.Length; index++)
        {
            var dllDir = probingDirectories[index];
            if (string.IsNullOrEmpty(dllDir))
            {
                continue;
            }
            
            // A request for assembly `Bar` becomes `<dir>\Bar.dll`; the first directory in catalog
            // order that has the file wins.
            var getPath = Path.Combine(dllDir, $"{assemblyName.Name}.dll");
            if (File.Exists(getPath))
            {
                return loadContext.LoadFromAssemblyPath(getPath);
            }
        }

        // Returning null leaves resolution to any other handler, or lets it fail.
        return null;
    }

    private void LoadModulesFromDirectory()
    {
        if (!ModulesDirectory.Exists)
        {
            throw new InvalidOperationException($"Modules directory {ModulesDirectory} does not exist");
        }
        
        Log.Info($"Loading modules..");
        
        Log.Debug(() => $"Plugins directory: {ModulesDirectory.Name}");

        // Top directory only, so files inside per-module subdirectories are not treated as
        // candidates here.
        var files = ModulesDirectory.GetFiles("*.*", SearchOption.TopDirectoryOnly).Where(x => ModuleExtensions.Contains(x.Extension)).ToArray();
        Log.Debug(() => $"Candidates ({files.Length}):\n{files.Select(x => x.Name).DumpToTable()}");
        
        for (var index = 0; index < files.Length; index++)
        {
            var dllFile = files[index];
            Log.Debug(() => $"Loading assembly {dllFile} into its own AppDomain");
            var moduleName = Path.GetFileNameWithoutExtension(dllFile.Name);
            // The directory is named after the file without its extension; for example, `Foo.7z`
            // maps to `ModulesDirectory\Foo`.
            var patchedDllDir = GetCumulativePatchDirectory(moduleName);
            if (patchedDllDir.Exists)
            {
                Log.Info($"Removing existing directory of module {moduleName}: {patchedDllDir}");
                patchedDllDir.Delete(true);
                // `DirectoryInfo` caches `Exists`, so without `Refresh` the check below would
                // still see the pre-delete state.
                patchedDllDir.Refresh();
                if (patchedDllDir.Exists)
                {
                    // Stops the whole load rather than preparing a module over leftover files.
                    throw new ApplicationException($"Failed to remove module directory {patchedDllDir}");
                }
            }

            LoadAssemblyPatch(sevenZip, moduleName, dllFile, patchedDllDir);
        }
    }

    private DirectoryInfo GetCumulativePatchDirectory(string assemblyName)
    {
        // Shared by the deletion step and the preparation step, so both act on the same path.
        return new DirectoryInfo(Path.Combine(ModulesDirectory.FullName, assemblyName));
    }

    private void LoadAssembliesInModuleDomain()
    {
        var loadedAssemblies = EnumerateLoadedAssemblies()
            .Select(x => new
            {
                x.FullName,
                x.Location,
                FileVersionInfo = !string.IsNullOrEmpty(x.Location) && File.Exists(x.Location) ? FileVersionInfo.GetVersionInfo(x.Location) : null
            })
            .Select(x => new
            {
                x.FullName,
                FileVersion = x.FileVersionInfo?.FileVersion,
                ProductVersion = x.FileVersionInfo?.ProductVersion,
                x.Location
            })
            .ToArray();
        Log.Debug(() => $"Loaded assemblies:\n{loadedAssemblies.DumpToTable("Assemblies")}");

        var knownModules = moduleCatalog.Modules.ToArray();
        Log.Debug(() => $"Known modules:\n{knownModules.Select(x => new { x.ModuleName, x.ModuleType, x.Ref, x.State, x.InitializationMode, x.DependsOn }).DumpToTable("Modules")}");

        if (ModulesDirectory.Exists)
        {
            // Runs before the scan below, so anything it writes under `ModulesDirectory` is picked
            // up by the recursive search.
            LoadModulesFromDirectory();
        }
        else
        {
            Log.Warn($"Modules directory {ModulesDirectory} does not exist");
        }

        // Application-directory files are listed before modules-directory files. When the same
        // bootstrapper type exists in both, the duplicate check below keeps the first one.
        var moduleFiles = (
            from dllFile in new IEnumerable<FileInfo>[]
                {
                    AppDomainDirectory.GetFiles(ModuleFileSearchPattern, SearchOption.TopDirectoryOnly),
                    ModulesDirectory.Exists
                        ? ModulesDirectory.GetFiles(ModuleFileSearchPattern, SearchOption.AllDirectories)
                        : Enumerable.Empty<FileInfo>()
                }.SelectMany(x => x)
            let loadedAssemblyFiles = loadedAssemblies
                                      .Where(x => !string.IsNullOrEmpty(x.Location))
                                      .Select(x => new FileInfo(x.Location))
                                      .Where(x => x.Exists)
                                      .ToArray()
            let moduleContext = ModuleDef.CreateModuleContext()
            let dllFileData = File.ReadAllBytes(dllFile.FullName)
            let module = LoadModule(dllFileData, moduleContext, dllFile.FullName)
            let isReferenceAssembly = module?.Assembly?.CustomAttributes?.IsDefined(typeof(ReferenceAssemblyAttribute).FullName) ?? false
            where module != null && !isReferenceAssembly
            select new { module, dllFile }).ToArray();

        var bootstrappers = moduleFiles
                            .SelectMany(x => GetPrismBoostrappers(x.module), (x, prismBootstrapper) => new { x.dllFile, x.module, prismBootstrapper })
                            .ToArray();
        Log.Debug(() => $"Bootstrappers ({bootstrappers.Length}):\n{bootstrappers.Select(x => new { x.dllFile.FullName, x.module.Metadata.VersionString, x.prismBootstrapper.AssemblyQualifiedName }).DumpToTable("Bootstrappers")}");

        for (var index = 0; index < bootstrappers.Length; index++)
        {
            var bootstrapper = bootstrappers[index];
            // Ignored bootstrappers are never added to the catalog, not just left unstarted.
            if (GetCustomAttributes<IgnoreOnDiscoveryModule>(bootstrapper.prismBootstrapper).Any())
            {
                Log.Debug(() => $"Bootstrapper {bootstrapper.prismBootstrapper.FullName} is ignored on discovery, skipping");
                continue;
            }

            Log.Debug(() => $"Processing bootstrapper {bootstrapper.prismBootstrapper.FullName} from {bootstrapper.dllFile.FullName}");
            // Duplicates are detected by assembly-qualified type name, so modules registered
            // elsewhere before this scan are not re-added.
            var existingModule = moduleCatalog.Modules.FirstOrDefault(x => x.ModuleType == bootstrapper.prismBootstrapper.AssemblyQualifiedName);
            if (existingModule != null)
            {
                Log.Debug(() => $"Module {existingModule.ModuleName} is already registered, skipping {bootstrapper.dllFile.FullName}");
                continue;
            }

            var moduleInfo = CreateModuleInfo(bootstrapper.prismBootstrapper, bootstrapper.dllFile);
            Log.Debug(() => $"Adding module {moduleInfo.ModuleName} to catalog");
            moduleCatalog.AddModule(moduleInfo);

            // In lazy mode the module stays registered, so it can still be loaded on demand or as
            // a dependency, but it is only started here if it was requested by name.
            if (appArguments.IsLazyMode && !appArguments.PrismModules.Any(x => IsMatchingModule(bootstrapper.prismBootstrapper.Name, x)))
            {
                continue;
            }

            Log.Debug(() => $"Starting module {moduleInfo.ModuleName}");
            // The returned disposable is tied to `Anchors`, so disposing the loader cancels loads
            // that have not yet run.
            scheduler.Schedule(
                () =>
                {
                    Log.Debug(() => $"Loading module from {bootstrapper.dllFile.FullName}");
                    moduleManager.LoadModule(bootstrapper.prismBootstrapper.Name);
                }).AddTo(Anchors);
        }
    }

    private bool IsMatchingModule(string moduleName, string requestedName)
    {
        if (string.Equals(requestedName, moduleName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A suffix match: requested "Module" matches "FooModule", and an empty requested name
        // matches every module.
        if (moduleName.EndsWith(requestedName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (moduleName.EndsWith(dllExtension, StringComparison.OrdinalIgnoreCase))
        {
            // For example, "Bar.7z" is retried as "Bar" against the same requested name.
            return IsMatchingModule(moduleName.Substring(0, moduleName.Length - dllExtension.Length), requestedName);
        }

        return false;
    }

    private ModuleInfo CreateModuleInfo(TypeDef prismBootstrapper, FileInfo dllFile)
    {
        return CreateModuleInfo(prismBootstrapper, dllFile.FullName);
    }

    private ModuleInfo CreateModuleInfo(ITypeDefOrRef prismBootstrapper, string assemblyLocation)
    {
        var dependsOnList = LoadModuleDependencies(prismBootstrapper);
        var dependsOn = commonDependsOn.Concat(dependsOnList).ToObservableCollection();
        
        // `OnDemand` means Prism does not start the module by itself; `LoadModule` or a dependency
        // triggers it. With `commonDependsOn` ["Core"] and `[ModuleDependency("Net")]`,
        // `DependsOn` becomes ["Core", "Net"].
        return new ModuleInfo
        {
            InitializationMode = InitializationMode.OnDemand,
            ModuleName = prismBootstrapper.Name,
            ModuleType = prismBootstrapper.AssemblyQualifiedName,
            Ref = assemblyLocation,
            DependsOn = dependsOn,
        };
    }
    
    /// <summary>
    /// Only concrete classes whose own interface list contains the bootstrapper interface are
    /// returned; dnlib's `Interfaces` does not include interfaces inherited from a base type.
    /// </summary>
    private static TypeDef[] GetPrismBoostrappers(ModuleDefMD module)
    {
        var bootstrappers = module.GetTypes().Where(x => x.HasInterfaces).ToArray()
                                  .Where(x => x.IsClass && !x.IsAbstract)
                                  .Where(x => x.Interfaces.Any(t => t.Interface.FullName == PrismBootstrapperTypeName))
                                  .ToArray();
        return bootstrappers;
    }

    private static Assembly[] EnumerateLoadedAssemblies()
    {
        // Builders are filtered before `Location` is read, so dynamic assemblies never reach that
        // check. Assemblies with no file location are dropped too.
        return AppDomain.CurrentDomain.GetAssemblies().Cast<Assembly>()
                        .Where(x => x is not AssemblyBuilder && x.GetType().FullName != "System.Reflection.Emit.InternalAssemblyBuilder" && !string.IsNullOrEmpty(x.Location))
                        .ToArray();
    }

    private static ModuleDefMD LoadModule(byte[] dllFile, ModuleContext moduleContext, string fileName = null)
    {
        try
        {
            // Parses metadata only; no code from the file is loaded or executed.
            var module = ModuleDefMD.Load(dllFile, moduleContext);
            return module;
        }
        catch (BadImageFormatException bex)
        {
            Log.Warn($"Failed to load DLL {(string.IsNullOrEmpty(fileName) ? "undefined" : fileName)}, skipping {dllFile.Length} bytes: {bex.Message}");
        }
        catch (Exception ex)
        {
            // Any failure is logged and turned into null, so one bad file never stops the scan.
            Log.Warn($"Failed to load DLL, skipping {dllFile.Length} bytes", ex);
        }

        return null;
    }

    private static IReadOnlyList<string> LoadModuleDependencies(IHasCustomAttribute hasCustomAttribute)
    {
        var moduleDependsOnAttributes = GetCustomAttributes<ModuleDependencyAttribute>(hasCustomAttribute);
        // Takes every non-null constructor argument as a module name; for example,
        // `[ModuleDependency("Net")]` yields "Net".
        return moduleDependsOnAttributes
               .SelectMany(x => x.ConstructorArguments)
               .Where(x => x.Value is not null)
               .Select(x => x.Value.ToString())
               .ToArray();
    }

    private static IReadOnlyList<CustomAttribute> GetCustomAttributes<T>(IHasCustomAttribute hasCustomAttribute)
    {
        // Matches attributes by full type-name string, so the attribute types never need to be
        // loaded; returns an empty list when none exist.
        return hasCustomAttribute.HasCustomAttributes
            ? hasCustomAttribute.CustomAttributes.FindAll(typeof(T).FullName).ToArray()
            : ArraySegment<CustomAttribute>.Empty;
    }

    private void Preparse()
    {
        // Removing a handler that was never attached is a no-op, so this is harmless to call
        // repeatedly.
        AssemblyLoadContext.Default.Resolving -= AssemblyResolveEventHandler;
    }

    private string Describe()
    {
        return "Plugin loader. Directories: " + commonDependsOn.DumpToString();
    }
}
