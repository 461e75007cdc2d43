/*
 * Finds and registers Prism modules for the application. When the catalog loads, it unpacks module
 * archives found in the modules directory. It then reads the metadata of DLLs in the base
 * directory and the modules tree through dnlib, without loading them, to find concrete classes
 * that implement the bootstrapper interface. Each one found is either loaded at once or added to
 * the shared catalog as an on-demand entry. InnerLoad needs the service locator to be set already,
 * and it fills the catalog and manager fields before LoadModules runs. A Resolving handler hooked
 * in the constructor lets the default load context find dependencies next to any catalog entry's
 * Ref; Dispose unhooks it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using CommonServiceLocator;
using dnlib.DotNet;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using Prism.Modularity;
using SevenZip;
using SharpCompress.Archives;
using SharpCompress.Readers;
using ModuleInfo = Prism.Modularity.ModuleInfo;

namespace LorraLia.UI.Prism.Modularity
{
    internal sealed partial class AppModuleLoader : ModuleCatalog, IAppModuleLoader, IDisposable
    {
        /// <summary>
        /// Serves as the search pattern for archives in BuildModuleCatalog and as the test in
        /// UnpackModule that sends a file to the 7z extractor instead of SharpCompress.
        /// </summary>
        private const string zipExtension = ".7z";
        private static readonly IFluentLog Log;
        private static readonly HashSet<string> ArchiveExtensions;
        /// <summary>
        /// Compared with the full name of each interface a scanned type declares, in
        /// FindBootstrappers.
        /// </summary>
        private static readonly string IPrismBootstrapperFullName;
        private static readonly string ModulesDirectoryName;
        /// <summary>
        /// The file pattern used both for the top level of the base directory and for the whole
        /// modules tree.
        /// </summary>
        private static readonly string ModuleMask;
        /// <summary>
        /// The one culture name, besides the neutral culture, that OnAssemblyResolving will try to
        /// resolve.
        /// </summary>
        private static readonly string SatellitePlatformCode;
        
        private readonly IAppArguments appArguments;
        /// <summary>
        /// Holds the Resolving unsubscription and a log action, so Dispose undoes the constructor's
        /// hook.
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private readonly DirectoryInfo modulesDirectory;

        private readonly DirectoryInfo appDomainDllDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// A snapshot of the module names that were in the catalog before this loader added
        /// anything. This same collection instance becomes DependsOn for every on-demand entry, so
        /// each lazy module depends on all of those preexisting modules.
        /// </summary>
        private Collection<string> appDomainModulesDependsOn;
        private IModuleManager moduleManager;
        /// <summary>
        /// Null until InnerLoad runs; while it is null, OnAssemblyResolving resolves nothing.
        /// </summary>
        private IModuleCatalog moduleCatalog;

        /// <summary>
        /// Throws FileNotFoundException if the native 7z.dll for the current bitness is missing.
        /// For example, a 64-bit process needs ApplicationDirectory\x64\7z.dll. The modules
        /// directory, however, is based on the AppDomain base directory, not on
        /// ApplicationDirectory.
        /// </summary>
        public AppModuleLoader(IAppArguments appArguments)
        {
            this.appArguments = appArguments;
            modulesDirectory = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ModulesDirectoryName));

            Log.Debug($"Preparing dependencies for different architecture - {nameof(Environment.Is64BitProcess)}: {Environment.Is64BitProcess}");
            var sevenZipDllPath = Path.Combine(appArguments.ApplicationDirectory.FullName, Environment.Is64BitProcess ? "x64" : "x86", "7z.dll");
            Log.Debug($"Settings path to 7z.dll - {sevenZipDllPath}");
            if (!File.Exists(sevenZipDllPath))
            {
                throw new FileNotFoundException("7z.dll not found", sevenZipDllPath);
            }
            // Must happen before UnpackModule creates any SevenZipExtractor, which uses this
            // native library.
            SevenZipBase.SetLibraryPath(sevenZipDllPath);

            Log.Debug($"{nameof(ModulesDirectory)}: {ModulesDirectory}");
            // The runtime raises Resolving only after the default context fails to find an
            // assembly by itself, so this handler is only a fallback.
            AssemblyLoadContext.Default.Resolving += OnAssemblyResolving;
            disposables.Add(Disposable.Create(() => AssemblyLoadContext.Default.Resolving -= OnAssemblyResolving));

            disposables.Add(Disposable.Create(() => Log.Info("Disposing module loader")));
        }

        public DirectoryInfo ModulesDirectory => modulesDirectory;

        public DirectoryInfo AppDomainDirectory => appDomainDllDirectory;

        public void LoadModulesFromBytes(byte[] moduleBytes, FileInfo moduleDefinition)
        {
            // The definition file's path is passed only as the location for the module, while the
            // code comes from the given bytes.
            LoadModuleCore(moduleBytes, moduleDefinition.FullName);
        }
        
        public void Dispose()
        {
            disposables.Dispose();
        }
        
        protected override void InnerLoad()
        {
            Log.Debug($"Loading the catalog, ServiceLocator: {ServiceLocator.Current} - location set: {ServiceLocator.IsLocationProviderSet}");

            // Both are pulled from the global locator, so the locator provider has to be set
            // before the catalog loads.
            moduleCatalog = ServiceLocator.Current.GetInstance<IModuleCatalog>();
            moduleManager = ServiceLocator.Current.GetInstance<IModuleManager>();
            // Taken before LoadModules, so entries this loader adds do not end up in the
            // dependency list; ToArray makes it a copy.
            appDomainModulesDependsOn = new Collection<string>(moduleCatalog.Modules.Select(x => x.ModuleName).ToArray());

            LoadModules();

            Log.Debug($"Preexisting Prism modules: {appDomainModulesDependsOn.DumpToString()}");
        }
        
        private Assembly OnAssemblyResolving(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            // Requests for satellite resources in any other culture get null, which lets the
            // runtime go on with its own fallback.
            var isResolvableRequest = string.IsNullOrEmpty(assemblyName.CultureName) ||
                                      string.Equals(assemblyName.CultureName, SatellitePlatformCode, StringComparison.OrdinalIgnoreCase);

            if (!isResolvableRequest || moduleCatalog == null)
            {
                return null;
            }

            // Recomputed on every resolving event from each catalog entry's Ref. For example, a
            // Ref of C:\app\Modules\Foo\Foo.dll gives C:\app\Modules\Foo. Entries with an empty
            // Ref, or whose directory no longer exists, add nothing.
            var discoveredDirectories = moduleCatalog.Modules
                .Select(x => x.Ref)
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(Path.GetDirectoryName)
                .Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x))
                .Distinct()
                .ToArray();
            // The first directory, in catalog order, that holds Name.dll wins. The version of the
            // requested assembly is not compared with the file's version.
            foreach (var discoveredDirectory in discoveredDirectories)
            {
                var dllFile = Path.Combine(discoveredDirectory, assemblyName.Name + ".dll");
                if (!File.Exists(dllFile))
                {
                    continue;
                }
                return context.LoadFromAssemblyPath(dllFile);
            }
            return null;
        }

        /// <summary>
        /// Only unpacks archives. Each Modules\X.7z goes into Modules\X, and any directory already
        /// there is removed first. The archive is then deleted, so a later start only unpacks
        /// archives that have arrived since.
        /// </summary>
        private void BuildModuleCatalog()
        {
            if (!ModulesDirectory.Exists)
            {
                throw new InvalidOperationException($"Modules directory should exist at this point ({ModulesDirectory})");
            }

            Log.Info("Going to unpack all module archives (with caching)");
            Log.Debug("Looking for module archives in " + ModulesDirectory.Name + " directory");
            
            var moduleFiles = ModulesDirectory.GetFiles($"*{zipExtension}", SearchOption.TopDirectoryOnly).Where(x => ArchiveExtensions.Contains(x.Extension)).ToArray();
            Log.Debug($"Found {moduleFiles.Length} archives in directory {ModulesDirectory}: {moduleFiles.Select(x => x.Name).DumpToString()}");
            for (var i = 0; i < moduleFiles.Length; i++)
            {
                var moduleFile = moduleFiles[i];
                Log.Debug($"Unpacking module archive {moduleFile} to cache");
                var moduleDirectoryName = Path.GetFileNameWithoutExtension(moduleFile.Name);
                
                var unpackDirectory = GetUnpackDirectory(moduleDirectoryName);
                if (unpackDirectory.Exists)
                {
                    Log.Info($"Unpacking directory of module {moduleDirectoryName} already existed - {unpackDirectory}, removing");

                    unpackDirectory.Refresh();
                    // Deletes the whole tree. If the directory still shows as existing afterwards,
                    // an ApplicationException stops the unpacking.
                    unpackDirectory.Delete(true);
                    if (unpackDirectory.Exists)
                    {
                        throw new ApplicationException($"Failed to remove unpacking directory: {unpackDirectory}");
                    }
                }
                
                UnpackModule(moduleDirectoryName, moduleFile, unpackDirectory);
            }
        }

        private DirectoryInfo GetUnpackDirectory(string moduleDirectoryName)
        {
            return new DirectoryInfo(Path.Combine(ModulesDirectory.FullName, moduleDirectoryName));
        }

        /// <summary>
        /// Any exception from an extractor propagates before the archive is deleted, so a failed
        /// archive stays in place. The archive is removed only after its output directory is
        /// confirmed to exist.
        /// </summary>
        private static void UnpackModule(string moduleName, FileInfo moduleArchive, DirectoryInfo outputDirectory)
        {
            using var unpackTimer = new BenchmarkTimer("Unpacking module " + moduleArchive.Name, Log, nameof(UnpackModule));
            Log.Info("Unpacking module " + moduleName);
            Log.Debug($"Unpacking module {moduleName} to {outputDirectory}, archive: {moduleArchive.FullName} ({moduleArchive.Length} bytes)");
            if (moduleArchive.Extension == zipExtension)
            {
                Log.Debug("Extracting archive using 7z: " + moduleArchive.FullName);
                using var extractor = new SevenZipExtractor(moduleArchive.FullName);
                extractor.PreserveDirectoryStructure = true;
                extractor.ExtractArchive(outputDirectory.FullName);
            }
            else
            {
                Log.Debug("Extracting archive using SharpCompress: " + moduleArchive.FullName);
                // Used for any extension other than the constant. Files are overwritten, and their
                // times and attributes are kept.
                ArchiveFactory.WriteToDirectory(moduleArchive.FullName, outputDirectory.FullName, new ExtractionOptions
                {
                    ExtractFullPath = true,
                    PreserveFileTime = true,
                    Overwrite = true,
                    PreserveAttributes = true
                });
            }

            // DirectoryInfo caches its Exists state, so it has to be refreshed before the check
            // can see the newly extracted directory.
            outputDirectory.Refresh();
            if (!outputDirectory.Exists)
            {
                throw new ApplicationException($"Failed to unpack module {moduleName} to {outputDirectory}");
            }
            Log.Debug($"Module archive {moduleArchive} unpacked");

            Log.Info("Module " + moduleName + " unpacked, removing the archive");
            moduleArchive.Delete();
        }

        /// <summary>
        /// Despite its name, this tests the end of the name, ignoring case. If that fails, it
        /// strips a trailing .core and tries again. For example, with name MyChat.Core and hint
        /// Chat: EndsWith fails, stripping gives MyChat, which ends with Chat, so the result is
        /// true.
        /// </summary>
        private bool PrefixMatch(string name, string prefixHint)
        {
            const StringComparison regisIgnoreCase = StringComparison.OrdinalIgnoreCase;
            if (string.Equals(prefixHint, name, regisIgnoreCase))
            {
                return true;
            }
            if (name.EndsWith(prefixHint, regisIgnoreCase))
            {
                return true;
            }
            if (name.EndsWith(".core", regisIgnoreCase))
            {
                return PrefixMatch(name.Substring(0, name.Length - ".core".Length), prefixHint);
            }
            return false;
        }

        /// <summary>
        /// OnDemand means Prism does not initialize the module until it is requested. Both
        /// overloads build the same entry and differ only in how Ref is given.
        /// </summary>
        private ModuleInfo CreateModuleInfo(TypeDef bootstrapperType, FileInfo assemblyLocation)
        {
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = "App Module " + bootstrapperType.FullName,
                ModuleType = bootstrapperType.AssemblyQualifiedName,
                Ref = assemblyLocation.FullName,
                DependsOn = appDomainModulesDependsOn
            };
        }
        
        private ModuleInfo CreateModuleInfo(TypeDef bootstrapperType, string assemblyLocation)
        {
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = "App Module " + bootstrapperType.FullName,
                ModuleType = bootstrapperType.AssemblyQualifiedName,
                Ref = assemblyLocation,
                DependsOn = appDomainModulesDependsOn
            };
        }

        /// <summary>
        /// GetTypes includes nested types. Only interfaces declared directly on a type are checked,
        /// so a class that gets the interface only through a base class is not matched.
        /// </summary>
        private static TypeDef[] FindBootstrappers(ModuleDefMD module)
        {
            return module.GetTypes()
                .Where(x => x.HasInterfaces)
                .Where(x => x.IsClass && !x.IsAbstract)
                .Where(x => x.Interfaces.Any(y => y.Interface.FullName == IPrismBootstrapperFullName))
                .ToArray();
        }

        /// <summary>
        /// Drops dynamic assemblies and assemblies with no Location, such as ones loaded from a
        /// stream, before Location is used for version info in LoadModules.
        /// </summary>
        private static Assembly[] GetLoadedAssembliesInfo()
        {
            return AppDomain.CurrentDomain.GetAssemblies().Cast<Assembly>()
                .Where(x =>
                {
                    return !(x is AssemblyBuilder) && x.GetType().FullName != "System.Reflection.Emit.InternalAssemblyBuilder" && !string.IsNullOrEmpty(x.Location);
                })
                .ToArray();
        }

        /// <summary>
        /// Returns null instead of throwing, so one bad or native DLL that matches the mask does
        /// not stop the scan. The location is used only in the warning text.
        /// </summary>
        private static ModuleDefMD LoadModule(byte[] bytes, ModuleContext moduleContext, string location = null)
        {
            try
            {
                return ModuleDefMD.Load(bytes, moduleContext);
            }
            catch (BadImageFormatException e)
            {
                Log.Warn($"Module is not a .NET assembly ({(string.IsNullOrEmpty(location) ? "Module" : "Module file: " + location)}, {bytes.Length}bytes) : {e.Message}");
                return null;
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to grab metadata from module assembly ({bytes.Length}bytes)", e);
                return null;
            }
        }
        
        private static Assembly LoadAssembly(AssemblyLoadContext loadContext, byte[] bytes)
        {
            Log.Debug($"[{loadContext}] Loading assembly from {bytes.Length} bytes");
            using var assemblyStream = new MemoryStream(bytes);
            // An assembly loaded from a stream has an empty Location, so GetLoadedAssembliesInfo
            // leaves it out.
            var productAssembly = loadContext.LoadFromStream(assemblyStream);
            var name = productAssembly.GetName().Name;
            Log.Debug($"Loaded assembly {name} ({bytes.Length} bytes), assembly info: {new {productAssembly.FullName, productAssembly.EntryPoint, productAssembly.ImageRuntimeVersion, productAssembly.IsFullyTrusted}}");
            return productAssembly;
        }
        
        private static IEnumerable<CustomAttribute> FindAll<T>(IHasCustomAttribute attributeInfo)
        {
            // Matches attributes by the full name of T only, and returns an empty array when the
            // type has no attributes at all.
            return !attributeInfo.HasCustomAttributes ? ArraySegment<CustomAttribute>.Empty.ToArray() : attributeInfo.CustomAttributes.FindAll(typeof(T).FullName).ToArray();
        }

        private void LoadModules()
        {
            var loadedAssemblies = GetLoadedAssembliesInfo()
                .Select(x => new { x.FullName, x.Location, FileVersionInfo = !string.IsNullOrEmpty(x.Location) && File.Exists(x.Location) ? FileVersionInfo.GetVersionInfo(x.Location) : default })
                .Select(x => new { x.FullName, FileVersion = x.FileVersionInfo?.FileVersion, ProductVersion = x.FileVersionInfo?.ProductVersion, x.Location })
                .ToArray();
            Log.Debug("Assemblies loaded into appdomain: " + loadedAssemblies.ToStringTable("\t"));

            Log.Debug("Prism modules already exist in ModuleCatalog: " + moduleCatalog.Modules
                .ToArray()
                .Select(x => new { x.ModuleName, x.ModuleType, x.Ref, x.State, x.InitializationMode, x.DependsOn })
                .ToStringTable("\t"));
            
            // A missing modules directory is only logged as a warning. The scan below then covers
            // the base directory alone.
            if (!ModulesDirectory.Exists)
            {
                Log.Warn($"Modules directory ({ModulesDirectory}) should exist at this point - please download latest update for LorraLia");
            }
            else
            {
                BuildModuleCatalog();
            }

            // Every matching file is read whole into memory and parsed with its own dnlib context.
            // Files that are not .NET assemblies, and reference assemblies, are dropped.
            var dllFiles = new[] { AppDomainDirectory.GetFiles(ModuleMask, SearchOption.TopDirectoryOnly), ModulesDirectory.Exists ? ModulesDirectory.GetFiles(ModuleMask, SearchOption.AllDirectories) : Enumerable.Empty<FileInfo>() }
                .SelectMany(x => x)
                .Select(x => new
                {
                    dllFile = x,
                    moduleContext = ModuleDef.CreateModuleContext(),
                })
                .Select(x => new
                {
                    x.dllFile,
                    x.moduleContext,
                    dllFileData = File.ReadAllBytes(x.dllFile.FullName)
                })
                .Select(x => new
                {
                    x.dllFile,
                    x.moduleContext,
                    x.dllFileData,
                    module = LoadModule(x.dllFileData, x.moduleContext, x.dllFile.FullName)
                })
                .Select(x => new
                {
                    x.dllFile,
                    x.moduleContext,
                    x.dllFileData,
                    x.module,
                    isReferenceAssembly = x.module?.Assembly?.CustomAttributes?.IsDefined(typeof(ReferenceAssemblyAttribute).FullName) ?? false
                })
                .Where(x => x.module != null && !x.isReferenceAssembly)
                .Select(x => new {x.module, x.dllFile})
                .ToArray();

            // Produces one entry per bootstrapper, so a DLL with two bootstrappers is visited
            // twice by the loop below.
            var bootstrappersInfo = dllFiles
                .SelectMany(x => FindBootstrappers(x.module), (x, prismBootstrapper) => new {x.dllFile, x.module, prismBootstrapper})
                .ToArray();
            Log.Debug($"Found {bootstrappersInfo.Length} bootstrappers: {bootstrappersInfo.Select(x => new {x.dllFile.FullName, x.module.Metadata.VersionString, x.prismBootstrapper.AssemblyQualifiedName}).ToStringTable("\t")}");
            foreach (var bootstrapperInfo in bootstrappersInfo)
            {
                // Types carrying this attribute are never loaded or registered from a scan.
                if (FindAll<IgnoreOnDiscoveryModule>(bootstrapperInfo.prismBootstrapper).Any())
                {
                    Log.Debug($"Module {bootstrapperInfo.dllFile} is marked with {nameof(IgnoreOnDiscoveryModule)}, skipping");
                    continue;
                }

                Log.Debug($"Analyzing module {bootstrapperInfo.dllFile}");
                // Matches on the assembly-qualified type name. A type already in the catalog,
                // including one added as an on-demand entry in an earlier iteration, is not added
                // again.
                var alreadyLoadedModule = moduleCatalog.Modules.FirstOrDefault(x => x.ModuleType == bootstrapperInfo.prismBootstrapper.AssemblyQualifiedName);
                if (alreadyLoadedModule != null)
                {
                    Log.Debug($"Module is already loaded from original assembly - {alreadyLoadedModule.ModuleName} - {alreadyLoadedModule.Ref} - {bootstrapperInfo}, skipping");
                    continue;
                }
                // When not in lazy mode, every bootstrapper is loaded now. In lazy mode, only
                // those whose simple type name matches a requested hint are loaded now. For
                // example, with hint Chat, FooChat loads now, while ChatModule becomes an
                // on-demand entry.
                if (!appArguments.IsLazyMode || appArguments.PrismModules.Any(prefix => PrefixMatch(bootstrapperInfo.prismBootstrapper.Name, prefix)))
                {
                    // Reads the file from disk again, instead of reusing the bytes that were
                    // already read for the metadata scan.
                    LoadModuleCore(File.ReadAllBytes(bootstrapperInfo.dllFile.FullName), bootstrapperInfo.dllFile.FullName);
                    continue;
                }

                // Everything else becomes an on-demand entry that depends on all preexisting
                // modules.
                var moduleInfo = CreateModuleInfo(bootstrapperInfo.prismBootstrapper, bootstrapperInfo.dllFile);
                Log.Debug($"Adding module {moduleInfo}");
                moduleCatalog.AddModule(moduleInfo);
            }
        }
    }
}
