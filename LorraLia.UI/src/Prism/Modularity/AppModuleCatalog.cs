/*
 * Discovers Prism modules in the process base directory and a modules subfolder, and registers
 * them in a Prism module catalog, either loaded at once or on demand. The constructor points the
 * SevenZip wrapper at the native 7z.dll and hooks a resolver into the default AssemblyLoadContext;
 * Dispose removes that hook. When Prism calls InnerLoad, the catalog and module manager come from
 * the service locator, and the names of modules already registered become the dependency list for
 * modules built here. Module archives are then extracted and deleted, and each file matching the
 * search pattern is parsed with dnlib to find bootstrapper types without running their code. The
 * resolver does nothing until InnerLoad has set the catalog; after that it probes the folders of
 * registered module files for missing dependencies.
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
using dnlib.DotNet;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using Prism.Modularity;
using SharpCompress.Archives;
using SharpCompress.Readers;
using SevenZip;

namespace LorraLia.UI.Prism.Modularity
{
    internal sealed partial class AppModuleCatalog : ModuleCatalog, IAppModuleLoader, IDisposable
    {
        /// <summary>
        /// Prepended to discovered module names and stripped from requested names in
        /// IsPrismModuleMatch. ExtractModule compares archive extensions to it with case-sensitive
        /// equality, so "Foo.7Z" takes the SharpCompress path.
        /// </summary>
        private const string PrismModuleExtension = ".7z";

        private static readonly IFluentLog Log;
        private static readonly HashSet<string> ModuleExtensions;
        private static readonly string InterfaceName;
        private static readonly string ModulesDirectoryName;
        private static readonly string AssemblySearchPattern;
        private static readonly string NeutralCultureName;

        /// <summary>
        /// CompositeDisposable disposes in insertion order, so the resolver is unhooked before the
        /// disposal message is logged.
        /// </summary>
        private readonly CompositeDisposable anchors = new CompositeDisposable();
        private readonly IAppArguments appArguments;
        private readonly DirectoryInfo appDomainDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        private readonly DirectoryInfo externalModuleDirectory;
        /// <summary>
        /// Snapshot of the module names registered before discovery, taken in InnerLoad; each
        /// ModuleInfo built here gets it as DependsOn, so Prism initializes those modules first.
        /// </summary>
        private Collection<string> dependsOn;
        private IModuleManager moduleManager;
        /// <summary>
        /// Null until InnerLoad runs; ResolveAssembly returns null while it is unset.
        /// </summary>
        private IModuleCatalog catalog;

        public AppModuleCatalog(IAppArguments appArguments)
        {
            this.appArguments = appArguments;
            // Modules live under the process base directory, not under
            // appArguments.ApplicationDirectory, which is only used to locate 7z.dll.
            externalModuleDirectory = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ModulesDirectoryName));

            Log.Debug($"Prism loader, x64 Process: {Environment.Is64BitProcess}");
            // Chooses the native library that matches the process bitness, e.g.
            // ApplicationDirectory\x64\7z.dll in a 64-bit process. If it is missing, construction
            // fails instead of a later extraction.
            var libraryFile = Path.Combine(appArguments.ApplicationDirectory.FullName, Environment.Is64BitProcess ? "x64" : "x86", "7z.dll");
            Log.Debug($"7z lib file: {libraryFile}");
            if (!File.Exists(libraryFile))
            {
                throw new FileNotFoundException("Missing 7z.dll", libraryFile);
            }

            SevenZipCompressor.SetLibraryPath(libraryFile);

            Log.Debug($"Initialized {nameof(AppModuleCatalog)}, modules directory: {ModulesDirectory}");

            anchors.Add(Disposable.Create(() => AssemblyLoadContext.Default.Resolving -= ResolveAssembly));
            AssemblyLoadContext.Default.Resolving += ResolveAssembly;
            anchors.Add(Disposable.Create(() => Log.Info($"Disposed {nameof(AppModuleCatalog)}")));
        }

        public DirectoryInfo ModulesDirectory => externalModuleDirectory;
        
        public DirectoryInfo AppDomainDirectory => appDomainDirectory;

        public void LoadModulesFromBytes(byte[] dllFileData, FileInfo sourceFileInfo)
        {
            // sourceFileInfo must not be null; only its full path is passed on.
            LoadModulesFromBytesInternal(dllFileData, sourceFileInfo.FullName);
        }
        
        public void Dispose()
        {
            anchors.Dispose();
        }

        /// <summary>
        /// Prism calls this when it loads the catalog. Both the catalog and the module manager come
        /// from the service locator, so the container must already hold IModuleCatalog and
        /// IModuleManager.
        /// </summary>
        protected override void InnerLoad()
        {
            Log.Debug($"Looking for Prism Modules via {nameof(AppModuleCatalog)}, service locator: {CommonServiceLocator.ServiceLocator.Current}, ext: {CommonServiceLocator.ServiceLocator.IsLocationProviderSet}");

            catalog = CommonServiceLocator.ServiceLocator.Current.GetInstance<IModuleCatalog>();
            moduleManager = CommonServiceLocator.ServiceLocator.Current.GetInstance<IModuleManager>();
            // The names are copied at this moment, so modules added later by discovery are not in
            // this list.
            dependsOn = new Collection<string>(catalog.Modules.Select(x => x.ModuleName).ToArray());
            Log.Debug($"Discovered modules: {dependsOn.DumpToString()}");

            LoadModuleDefs();
        }

        /// <summary>
        /// Attached to AssemblyLoadContext.Default.Resolving, so it runs only after default probing
        /// has failed for an assembly.
        /// </summary>
        private Assembly ResolveAssembly(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            // An empty culture name or one equal to NeutralCultureName counts as neutral; any
            // other culture falls through to null, as does a resolve before InnerLoad sets the
            // catalog.
            if (catalog == null || !string.IsNullOrEmpty(assemblyName.CultureName) && !string.Equals(assemblyName.CultureName, NeutralCultureName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Each module's Ref is a file path, and its folder becomes a probe location. Only
            // folders that exist are kept, and duplicates are removed, so modules that share a
            // folder are probed once. The catalog's order decides which folder is tried first.
            var moduleDirectories = catalog.Modules
                .Select(x => x.Ref)
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => Path.GetDirectoryName(x))
                .Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x))
                .Distinct()
                .ToArray();

            foreach (var moduleDirectory in moduleDirectories)
            {
                // Example: a request for "Foo.Core" with a module Ref of modules\Bar\Bar.dll
                // probes modules\Bar\Foo.Core.dll. Only the simple name is used, not the version.
                // The first file found is loaded into the context that raised the event.
                var dllName = assemblyName.Name + ".dll";
                var dllPath = Path.Combine(moduleDirectory, dllName);
                if (File.Exists(dllPath))
                {
                    return context.LoadFromAssemblyPath(dllPath);
                }
            }

            return null;
        }

        /// <summary>
        /// The extension argument receives entries of appArguments.PrismModules from
        /// LoadModuleDefs. It matches when the names are equal or prismModuleName ends with it,
        /// ignoring case; otherwise a trailing ".7z" is removed and the test runs again. Example:
        /// "ChatModule" matches "chatmodule" and also "Module"; "Chat.7z" matches "chat" after
        /// stripping. An empty entry matches every name, because every string ends with the empty
        /// string.
        /// </summary>
        private bool IsPrismModuleMatch(string prismModuleName, string extension)
        {
            var isSame = string.Equals(extension, prismModuleName, StringComparison.OrdinalIgnoreCase);
            if (isSame)
            {
                return true;
            }

            if (prismModuleName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (prismModuleName.EndsWith(PrismModuleExtension, StringComparison.OrdinalIgnoreCase))
            {
                return IsPrismModuleMatch(prismModuleName.Substring(0, prismModuleName.Length - PrismModuleExtension.Length), extension);
            }

            return false;
        }
        
        /// <summary>
        /// Registered OnDemand, so Prism does not initialize the module until it is requested. The
        /// name is the ".7z" prefix plus the type's full name, e.g. ".7zMy.NS.ChatModule". Ref
        /// holds the DLL path.
        /// </summary>
        private ModuleInfo BuildModuleInfo(TypeDef typeDef, FileInfo dllFile)
        {
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = PrismModuleExtension + typeDef.FullName,
                ModuleType = typeDef.AssemblyQualifiedName,
                Ref = dllFile.FullName,
                DependsOn = dependsOn
            };
        }
        
        /// <summary>
        /// Same as the FileInfo overload, except that Ref takes the raw path and the name gets an
        /// extra prefix, e.g. "DependsOnPrism.7zMy.NS.ChatModule".
        /// </summary>
        private ModuleInfo BuildModuleInfo(TypeDef typeDef, string dllFile)
        {
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = "DependsOnPrism" + PrismModuleExtension + typeDef.FullName,
                ModuleType = typeDef.AssemblyQualifiedName,
                Ref = dllFile,
                DependsOn = dependsOn,
            };
        }

        /// <summary>
        /// Reads dnlib metadata only, so no code from the file runs. GetTypes includes nested
        /// types. The interface must be in the type's own interface list and is compared by full
        /// name, so an interface implemented only through a base class is not seen.
        /// </summary>
        private static TypeDef[] GetModuleTypes(ModuleDefMD module)
        {
            return module.GetTypes()
                .Where(x => x.HasInterfaces)
                .Where(x => x.IsClass && !x.IsAbstract)
                .Where(x => x.Interfaces.Any(o => o.Interface.FullName == InterfaceName))
                .ToArray();
        }

        /// <summary>
        /// Drops dynamic assemblies and assemblies with no file location, such as those loaded from
        /// bytes. The result only feeds the version table that LoadModuleDefs logs.
        /// </summary>
        private static IEnumerable<Assembly> GetAppDomainAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies().Cast<Assembly>()
                .Where(x => !(x is AssemblyBuilder) && x.GetType().FullName != "System.Reflection.Emit.InternalAssemblyBuilder" && !string.IsNullOrEmpty(x.Location))
                .ToArray();
        }

        /// <summary>
        /// Returns null instead of throwing on any parse failure, so a native, non-.NET DLL caught
        /// by the search pattern only logs a warning and is filtered out by the caller.
        /// </summary>
        private static ModuleDefMD LoadModuleDef(byte[] dllData, ModuleContext moduleContext, string dllPath = null)
        {
            try
            {
                return ModuleDefMD.Load(dllData, moduleContext);
            }
            catch (BadImageFormatException ex)
            {
                Log.Warn($"Loading {(string.IsNullOrEmpty(dllPath) ? "Unknown" : $"file: {dllPath}")} failed as probably not .Net assembly, assembly length: {dllData.Length}, error: {ex.Message}");
            }
            catch (Exception ex)
            {
                Log.Warn($"Loading {dllData.Length} byte array failed as probably not .Net assembly", ex);
            }

            return null;
        }

        /// <summary>
        /// The whole image is already in memory, so the stream can be disposed when the method
        /// returns. The assembly goes into sourceContext, which need not be the default context.
        /// </summary>
        private static Assembly LoadModuleAssembly(AssemblyLoadContext sourceContext, byte[] dllData)
        {
            Log.Debug($"Loading assembly from context {sourceContext}, data length: {dllData.Length}");
            using var stream = new MemoryStream(dllData);

            var result = sourceContext.LoadFromStream(stream);
            var dllName = result.GetName().Name;
            Log.Debug($"Loaded module: {dllName}, module length: {dllData.Length}, assembly info: {new {result.FullName, result.EntryPoint, result.ImageRuntimeVersion, result.IsFullyTrusted}}");
            return result;
        }

        /// <summary>
        /// LoadModuleDefs checks that the directory exists before calling this; any other caller
        /// gets an exception when the folder is missing.
        /// </summary>
        private void CleanModules()
        {
            if (!ModulesDirectory.Exists)
            {
                throw new InvalidOperationException($"Modules directory does not exist: {ModulesDirectory}");
            }

            Log.Info("Cleaning up modules folder...");
            Log.Debug($"[MODULES] Modules folder [{externalModuleDirectory.Name}]");
            // A file must match *.7z and also have an extension contained in ModuleExtensions.
            // Only the top level of the modules folder is scanned.
            var availableModules = externalModuleDirectory.GetFiles("*.7z", SearchOption.TopDirectoryOnly).Where(x => ModuleExtensions.Contains(x.Extension)).ToArray();
            Log.Debug($"[MODULES] Found {availableModules.Length} modules in {externalModuleDirectory}: {availableModules.Select(x => x.Name).DumpToString()}");
            for (var index = 0; index < availableModules.Length; index++)
            {
                var module = availableModules[index];
                // Example: modules\Chat.7z is extracted into modules\Chat. Any existing Chat
                // folder is deleted as a whole first, so no file from its earlier contents
                // remains.
                var moduleName = Path.GetFileNameWithoutExtension(module.Name);
                var moduleDirectory = GetModuleDirectory(moduleName);
                Log.Debug($"[MODULES] {module}");
                if (moduleDirectory.Exists)
                {
                    Log.Info($"[MODULES] Removing existing module {moduleName} folder {moduleDirectory}");
                    moduleDirectory.Delete(true);
                    // DirectoryInfo caches Exists, so Refresh is needed before the check; the
                    // check catches a delete that did not take effect.
                    moduleDirectory.Refresh();
                    if (moduleDirectory.Exists)
                    {
                        throw new ApplicationException($"Unable to clear module directory: {moduleDirectory}");
                    }
                }
                // ExtractModule deletes the archive once extraction succeeds, so a later run finds
                // no archive and leaves the extracted folder alone.
                ExtractModule(moduleName, module, moduleDirectory);
            }
        }

        private DirectoryInfo GetModuleDirectory(string moduleName)
        {
            return new DirectoryInfo(Path.Combine(externalModuleDirectory.FullName, moduleName));
        }

        private static void ExtractModule(string moduleName, FileInfo sourceFile, DirectoryInfo destination)
        {
            using var operationTimer = new BenchmarkTimer($"Extracting module file {sourceFile.Name}", Log);
            Log.Info($"[MODULES] Extracting module {moduleName}");
            Log.Debug($"[MODULES] Extracting file: {moduleName} - {destination} - {sourceFile.FullName} ({sourceFile.Length} bytes)");
            // The comparison is case-sensitive. Exactly ".7z" uses the native 7z library with
            // folder structure kept; any other extension goes through SharpCompress, which
            // overwrites existing files and keeps file times and attributes.
            if (sourceFile.Extension == PrismModuleExtension)
            {
                Log.Debug($"[MODULES] Starting 7z module extraction: {sourceFile.FullName}");
                using (var p7z = new SevenZipExtractor(sourceFile.FullName))
                {
                    p7z.PreserveDirectoryStructure = true;
                    p7z.ExtractArchive(destination.FullName);
                }
            }
            else
            {
                Log.Debug($"[MODULES] Starting IArchive module extraction: {sourceFile.FullName}");
                ArchiveFactory.WriteToDirectory(sourceFile.FullName, destination.FullName, new ExtractionOptions
                {
                    ExtractFullPath = true,
                    PreserveFileTime = true,
                    Overwrite = true,
                    PreserveAttributes = true
                });   
            }
            // Refresh updates the cached Exists. If the folder is still absent, this throws before
            // the archive is deleted, so the archive stays in place.
            destination.Refresh();
            if (!destination.Exists)
            {
                throw new ApplicationException($"Module {moduleName} did not install, directory does not exist after install: {destination}");
            }

            Log.Debug($"[MODULES] Module extracted: {sourceFile}");
            sourceFile.Delete();
            Log.Info($"[MODULES] Module {moduleName} installed, archive removed");
        }

        private void LoadModuleDefs()
        {
            // Used only for diagnostics: a table of loaded assemblies with their file and product
            // versions. A missing file leaves the version columns empty.
            var assemblyVersions = GetAppDomainAssemblies()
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
            Log.Debug($"Loaded assemblies:\n{assemblyVersions.ToStringTable("")}");

            var registeredModules = catalog.Modules.ToArray();
            Log.Debug($"Registered modules:\n{registeredModules.Select(x => new {x.ModuleName, x.ModuleType, x.Ref, x.State, x.InitializationMode, x.DependsOn}).ToStringTable("")}");

            // Extraction must come before the file scan below, so that newly extracted DLLs are
            // included in it.
            if (!ModulesDirectory.Exists)
            {
                Log.Warn($"Modules directory does not exist: {ModulesDirectory}");
            }
            else
            {
                CleanModules();
            }

            // The base directory is scanned at top level only and the modules folder recursively,
            // which picks up DLLs inside each extracted module folder. The base directory's files
            // are enumerated first.
            var assemblyFiles = new IEnumerable<FileInfo>[]
            {
                AppDomainDirectory.GetFiles(AssemblySearchPattern, SearchOption.TopDirectoryOnly),
                ModulesDirectory.Exists ? ModulesDirectory.GetFiles(AssemblySearchPattern, SearchOption.AllDirectories) : Enumerable.Empty<FileInfo>()
            };

            // Each file gets its own ModuleContext and is read fully into memory; an I/O error
            // here propagates out of InnerLoad. Reference assemblies are dropped because they hold
            // metadata without implementation. The first ToArray parses every file once;
            // SelectMany then yields one row per bootstrapper type, so a DLL with two such types
            // gives two rows.
            var array =
                (from dllFile in assemblyFiles.SelectMany(x => x)
                    let moduleContext = ModuleDef.CreateModuleContext()
                    let dllFileData = File.ReadAllBytes(dllFile.FullName)
                    let module = LoadModuleDef(dllFileData, moduleContext, dllFile.FullName)
                    let isReferenceAssembly = module?.Assembly?.CustomAttributes?.IsDefined(typeof(ReferenceAssemblyAttribute).FullName) ?? false
                    where module != null && !isReferenceAssembly
                    select new
                    {
                        module,
                        dllFile
                    })
                .ToArray()
                .SelectMany(x => GetModuleTypes(x.module), (x, typeDef) => new
                {
                    x.dllFile,
                    x.module,
                    prismBootstrapper = typeDef
                })
                .ToArray();

            Log.Debug($"Discovered Prism Bootstrappers, count: {array.Length}:\n{array.Select(x => new {Dll = x.dllFile.FullName, x.module.Metadata.VersionString, x.prismBootstrapper.AssemblyQualifiedName}).ToStringTable("")}");
            foreach (var discoveryResult in array)
            {
                // The attribute is matched by full type name in metadata, so an ignored type is
                // skipped without being loaded.
                if (GetCustomAttributes<IgnoreOnDiscoveryModule>(discoveryResult.prismBootstrapper).Any())
                {
                    Log.Debug($"Module {discoveryResult.dllFile} is marked with {nameof(IgnoreOnDiscoveryModule)}, skipping");
                    continue;
                }

                Log.Debug($"Processing module {discoveryResult.dllFile}");
                var expectedModuleType = discoveryResult.prismBootstrapper.AssemblyQualifiedName;
                // Compared by assembly-qualified name. A type already in the catalog, including
                // one added by AddModule earlier in this loop from another file, is not registered
                // twice. For such AddModule registrations the base-directory copy wins, because it
                // is enumerated first.
                var alreadyResolvedModule = catalog.Modules.FirstOrDefault(x => x.ModuleType == expectedModuleType);
                if (alreadyResolvedModule != null)
                {
                    Log.Debug($"Module {alreadyResolvedModule.ModuleName} already exist in resolved modules, path: {alreadyResolvedModule.Ref}, skipping {discoveryResult}");
                    continue;
                }
                
                // Outside lazy mode every module is loaded now. In lazy mode only types whose
                // short name matches a requested entry (see IsPrismModuleMatch) are loaded; the
                // rest are catalogued OnDemand. The file is read a second time here.
                if (!appArguments.IsLazyMode || appArguments.PrismModules.Any(x => IsPrismModuleMatch(discoveryResult.prismBootstrapper.Name, x)))
                {
                    var moduleDataFile = File.ReadAllBytes(discoveryResult.dllFile.FullName);
                    LoadModulesFromBytesInternal(moduleDataFile, discoveryResult.dllFile.FullName);
                }
                else
                {
                    // Ref holds this DLL's path, which also adds its folder to ResolveAssembly's
                    // probe list.
                    var moduleInfo = BuildModuleInfo(discoveryResult.prismBootstrapper, discoveryResult.dllFile);
                    catalog.AddModule(moduleInfo);
                    Log.Debug($"Module discovered: {moduleInfo}");
                }
            }
        }

        /// <summary>
        /// Returns an array snapshot, or an empty segment when the item has no attributes at all.
        /// Matching is by the full name of T, not by runtime type identity.
        /// </summary>
        private static IEnumerable<CustomAttribute> GetCustomAttributes<T>(IHasCustomAttribute x)
        {
            if (!x.HasCustomAttributes)
            {
                return ArraySegment<CustomAttribute>.Empty;
            }

            return x.CustomAttributes.FindAll(typeof(T).FullName).ToArray();
        }
    }
}
