/*
 * Discovers Prism modules at startup, unpacks archived module packages and resolves module
 * dependencies at runtime. The constructor checks for the native 7z library and hooks assembly
 * resolution. InnerLoad then takes the live catalog from the service locator and runs the
 * discovery pass. That pass first unpacks archives into the modules folder, then scans DLL
 * metadata with dnlib for bootstrapper types. Each type is either loaded at once or registered as
 * an on-demand ModuleInfo. Later requests for missing assemblies are answered from the folders of
 * registered modules.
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
using Prism.Ioc;
using Prism.Modularity;
using SevenZip;
using SharpCompress.Archives;
using SharpCompress.Readers;
using TypeDef = dnlib.DotNet.TypeDef;

namespace LorraLia.UI.Prism.Modularity
{
    internal sealed partial class AppModuleCatalog : ModuleCatalog, IAppModuleLoader, IDisposable
    {
        private const string SevenZipHeader = ".7z";
        private static readonly IFluentLog Log = typeof(AppModuleCatalog).PrepareLogger();
        private static readonly HashSet<string> ValidArchiveExtensions = new HashSet<string> { ".rar", ".zip", ".7z" };

        private static readonly string PrismBootstrapperTypeName = $"{typeof(IContainerProvider).Namespace}.{nameof(IPrismBootstrapper)}";
        private static readonly string DefaultPrismBootstrapperDirectory = "LorraLia";

        private static readonly string ArchiveFilePattern = $"*{SevenZipHeader}";
        private static readonly string ResolvableCultureName = "";

        /// <summary>
        /// Only ApplicationDirectory, IsLazyMode and PrismModules are read from these arguments in
        /// this file.
        /// </summary>
        private readonly IAppArguments appArguments;
        private readonly DirectoryInfo modulesDirectory;
        /// <summary>
        /// Holds the teardown actions created in the constructor, so Dispose both unhooks the
        /// resolver and logs the unload.
        /// </summary>
        private readonly CompositeDisposable memoryAssemblyDefinitions = new CompositeDisposable();
        private readonly DirectoryInfo appDomainDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        
        /// <summary>
        /// Snapshot of the module names registered before discovery. The same collection instance
        /// becomes DependsOn of every on-demand module built here.
        /// </summary>
        private Collection<string> dependsOn;
        private IModuleManager moduleManager;
        private IModuleCatalog moduleCatalog;

        public AppModuleCatalog(IAppArguments appArguments)
        {
            this.appArguments = appArguments;
            modulesDirectory = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultPrismBootstrapperDirectory));
            Log.Debug($"Starting AssemblyCatalog initializtion, Env64: {Environment.Is64BitProcess}");

            // The bitness subfolder is chosen per process: a 64-bit process expects
            // ApplicationDirectory/x64/7z.dll, a 32-bit one ApplicationDirectory/x86/7z.dll.
            var sevenZipDllPath = Path.Combine(appArguments.ApplicationDirectory.FullName, Environment.Is64BitProcess ? "x64" : "x86", "7z.dll");
            Log.Debug($"7zip dll path: {sevenZipDllPath}");
            if (!File.Exists(sevenZipDllPath))
            {
                // Failing here stops construction before the resolver is hooked, so nothing needs
                // unhooking.
                throw new FileNotFoundException("Failed to initialize 7z dependency", sevenZipDllPath);
            }
            
            SevenZipExtractor.SetLibraryPath(sevenZipDllPath);

            Log.Debug($"Mods directory: {ModulesDirectory}");
            // The handler stays attached until Dispose runs the removal action added on the next
            // line.
            AssemblyLoadContext.Default.Resolving += OnAssemblyResolving;
            memoryAssemblyDefinitions.Add(Disposable.Create(() => AssemblyLoadContext.Default.Resolving -= OnAssemblyResolving));
            memoryAssemblyDefinitions.Add(Disposable.Create(() => Log.Info("Assembly loader unloaded")));
        }

        public DirectoryInfo ModulesDirectory => modulesDirectory;

        public DirectoryInfo AppDomainDirectory => appDomainDirectory;

        public void LoadModulesFromBytes(byte[] data, FileInfo fileInfo)
        {
            LoadModulesFromBytes(data, fileInfo.FullName);
        }

        public void Dispose()
        {
            memoryAssemblyDefinitions.Dispose();
        }

        /// <summary>
        /// Requires ServiceLocator.Current to be set before loading. The catalog and manager it
        /// resolves must also exist before OnAssemblyResolving can answer any request.
        /// </summary>
        protected override void InnerLoad()
        {
            Log.Debug($"Loading modules, current service locator: {ServiceLocator.Current}, IsLocationProviderSet: {ServiceLocator.IsLocationProviderSet}");
            moduleCatalog = ServiceLocator.Current.GetInstance<IModuleCatalog>();
            moduleManager = ServiceLocator.Current.GetInstance<IModuleManager>();
            // Taken before LookupForModules adds anything, so newly discovered modules depend only
            // on the modules that were registered earlier.
            dependsOn = new Collection<string>(moduleCatalog.Modules.Select(x => x.ModuleName).ToArray());
            
            Log.Debug($"Prism modules detected: {dependsOn.DumpToString()}");

            LookupForModules();
        }

        /// <summary>
        /// Called by the default load context only after its own probing fails. Returning null
        /// declines the request.
        /// </summary>
        private Assembly OnAssemblyResolving(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            // A name carrying a culture that differs from ResolvableCultureName is declined, so
            // only names without a culture or with that culture are probed.
            if (!string.IsNullOrEmpty(assemblyName.CultureName) && !string.Equals(assemblyName.CultureName, ResolvableCultureName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Requests arriving before InnerLoad has stored the catalog are declined.
            if (moduleCatalog == null)
            {
                return null;
            }

            // Probe folders come from each module's Ref path. For example, a Ref of
            // LorraLia/Foo/Foo.dll makes a request for Bar look for LorraLia/Foo/Bar.dll.
            // Duplicate and missing folders are dropped.
            var moduleDirectories = moduleCatalog.Modules
                .Select(x => x.Ref)
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => Path.GetDirectoryName(x))
                .Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x))
                .Distinct()
                .ToArray();

            // The first folder in catalog order that holds a matching file wins.
            foreach (var directory in moduleDirectories)
            {
                var assemblyPath = Path.Combine(directory, $"{assemblyName.Name}.dll");
                if (File.Exists(assemblyPath))
                {
                    return context.LoadFromAssemblyPath(assemblyPath);
                }
            }

            return null;
        }

        /// <summary>
        /// The order matters: archives are unpacked before the DLL lists are built, so the
        /// recursive scan of the modules folder picks up freshly extracted files.
        /// </summary>
        private void LookupForModules()
        {
            // Used only for the diagnostic log. A FileVersionInfo is read only when the assembly's
            // location exists on disk.
            var versionRecords = GetModuleAssemblies()
                .Select(assembly => new
                {
                    assembly.FullName,
                    Location = assembly.Location,
                    FileVersionInfo = string.IsNullOrEmpty(assembly.Location) || !File.Exists(assembly.Location) ? null : FileVersionInfo.GetVersionInfo(assembly.Location)
                })
                .Select(x => new
                {
                    x.FullName,
                    FileVersionInfo = x.FileVersionInfo?.FileVersion,
                    ProductVersion = x.FileVersionInfo?.ProductVersion,
                    Location = x.Location
                })
                .ToArray();
            Log.Debug($"Loaded assemblies:\n\t{versionRecords.ToStringTable("\n\t")}");

            var registeredModules = moduleCatalog.Modules.ToArray();
            Log.Debug($"Registered prism modules:\n\t{registeredModules.Select(x => new {x.ModuleName, x.ModuleType, x.Ref, x.State, x.InitializationMode, x.DependsOn}).ToStringTable("\n\t")}");

            if (ModulesDirectory.Exists)
            {
                LookupForModulesAtArchives();
            }
            else
            {
                Log.Warn($"Modules directory doesn't exist: {ModulesDirectory}");
            }

            // The base directory is scanned at its top level only. The modules directory is
            // scanned recursively, which covers each extracted package folder.
            var dllFiles = new IEnumerable<FileInfo>[]
            {
                AppDomainDirectory.GetFiles("*.dll", SearchOption.TopDirectoryOnly),
                !ModulesDirectory.Exists ? Enumerable.Empty<FileInfo>() : ModulesDirectory.GetFiles("*.dll", SearchOption.AllDirectories)
            };

            // Every file is read fully into memory and parsed by dnlib as metadata only, without
            // loading it into the runtime. Files that fail to parse and reference assemblies are
            // left out.
            var modules = (
                from dllFile in dllFiles.SelectMany(x => x)
                let moduleContext = ModuleDef.CreateModuleContext()
                let dllFileData = File.ReadAllBytes(dllFile.FullName)
                let module = LoadModuleDefinition(dllFileData, moduleContext, dllFile.FullName)
                let isReferenceAssembly = module?.Assembly?.CustomAttributes?.IsDefined(typeof(ReferenceAssemblyAttribute).FullName) ?? false
                where module != null && !isReferenceAssembly
                select new {module, dllFile}).ToArray();

            // One DLL may produce several entries, one for each bootstrapper type it declares.
            var prismBootstrappers = modules
                .SelectMany(x => GetBootstrapperTypes(x.module), (x, prismBootstrapper) => new {x.dllFile, x.module, prismBootstrapper})
                .ToArray();
            Log.Debug($"Found {prismBootstrappers.Length} prism bootstrappers:\n\t{prismBootstrappers.Select(x => new {x.dllFile.FullName, x.module.Metadata.VersionString, x.prismBootstrapper.AssemblyQualifiedName}).ToStringTable("\n\t")}");

            foreach (var prismBootstrapperType in prismBootstrappers)
            {
                // Types marked with IgnoreOnDiscoveryModule are skipped entirely and are never
                // loaded or registered.
                if (FindCustomAttribute<IgnoreOnDiscoveryModule>(prismBootstrapperType.prismBootstrapper).Any())
                {
                    Log.Debug($"{prismBootstrapperType.dllFile} has IgnoreOnDiscoveryModule");
                    continue;
                }

                Log.Debug($"Adding {prismBootstrapperType.dllFile} file as prism module");
                // Matching is done on the assembly-qualified type name. A module already in the
                // catalog, whether registered earlier or found earlier in this loop, is not added
                // again.
                var existingModuleInfo = moduleCatalog.Modules.FirstOrDefault(x => x.ModuleType == prismBootstrapperType.prismBootstrapper.AssemblyQualifiedName);
                if (existingModuleInfo != null)
                {
                    Log.Debug($"Prism module is already registered, reusing existing module info: {existingModuleInfo.ModuleName} ({existingModuleInfo.Ref}), bootstrapper: {prismBootstrapperType}");
                    continue;
                }

                // Outside lazy mode every bootstrapper is loaded now. In lazy mode only types
                // whose simple name appears in PrismModules, compared case-insensitively, are
                // loaded now.
                if (!appArguments.IsLazyMode || appArguments.PrismModules.Any(x => string.Equals(x, (string)prismBootstrapperType.prismBootstrapper.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    var itemInBytes = File.ReadAllBytes(prismBootstrapperType.dllFile.FullName);
                    // The whole file is read again here and handed to the byte-based loader
                    // overload, keyed by its full path.
                    LoadModulesFromBytes(itemInBytes, prismBootstrapperType.dllFile.FullName);
                    continue;
                }

                // All other bootstrappers are only registered: OnDemand mode defers loading until
                // something requests the module by name.
                var moduleInfo = ToModuleInfo(prismBootstrapperType.prismBootstrapper, prismBootstrapperType.dllFile);
                Log.Debug($"Registering on-demand prism module: {moduleInfo}");
                moduleCatalog.AddModule(moduleInfo);
            }
        }

        /// <summary>
        /// Same as the string overload below, except that Ref is taken from the file's full path.
        /// </summary>
        private ModuleInfo ToModuleInfo(TypeDef typeDef, FileInfo path)
        {
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = $"Prism module {typeDef.FullName}",
                ModuleType = typeDef.AssemblyQualifiedName,
                Ref = path.FullName,
                DependsOn = dependsOn,
            };
        }
        
        /// <summary>
        /// The module name is built from the type's full name, e.g. a type Foo.Bar gives "Prism
        /// module Foo.Bar". Ref stores the path that OnAssemblyResolving later uses to find sibling
        /// DLLs.
        /// </summary>
        private ModuleInfo ToModuleInfo(TypeDef typeDef, string path)
        {
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = $"Prism module {typeDef.FullName}",
                ModuleType = typeDef.AssemblyQualifiedName,
                Ref = path,
                DependsOn = dependsOn,
            };
        }

        private void LookupForModulesAtArchives()
        {
            if (!ModulesDirectory.Exists)
            {
                throw new InvalidOperationException($"Modules directory {ModulesDirectory} does not exist");
            }

            Log.Info("Looking for archived module packages");
            Log.Debug($"Looking for archived module packages inside the '{ModulesDirectory.Name}/' directory...");
            // Only files directly in the modules folder are considered, so archives inside package
            // subfolders are ignored.
            var files = ModulesDirectory.GetFiles("*", SearchOption.TopDirectoryOnly);
            // The set uses the default case-sensitive comparer, so an archive named Foo.ZIP does
            // not match and is skipped.
            var validFiles = files
                .Where(x => ValidArchiveExtensions.Contains(x.Extension))
                .ToArray();
            Log.Debug($"Archived module packages detected:\n\t{validFiles.Length} total, at {ModulesDirectory}\n{validFiles.Select(x => x.Name).DumpToString()}");

            foreach (var file in validFiles)
            {
                // Each archive gets its own folder named after the file, e.g. Foo.zip unpacks into
                // the modules folder's Foo subfolder.
                var folderName = Path.GetFileNameWithoutExtension(file.Name);
                var extractTo = GetExtractionDirectory(folderName);
                if (extractTo.Exists)
                {
                    Log.Debug($"Directory for archive '{file}' already exists");
                    Log.Info($"Removing existing module {folderName} directory {extractTo}");
                    // An existing folder is removed recursively so stale files from an earlier
                    // package version don't mix with the new ones.
                    extractTo.Delete(true);
                    // Refresh is needed because DirectoryInfo caches Exists. Without it the check
                    // below would read the stale value.
                    extractTo.Refresh();
                    if (extractTo.Exists)
                    {
                        throw new ApplicationException($"Failed to remove directory {extractTo}");
                    }
                }

                ExtractArchive(folderName, file, extractTo);
            }
        }

        private DirectoryInfo GetExtractionDirectory(string folderName)
        {
            return new DirectoryInfo(Path.Combine(ModulesDirectory.FullName, folderName));
        }
        
        /// <summary>
        /// Throws if the target folder is missing after extraction. In that case the archive is
        /// kept, and the next start tries to extract it again.
        /// </summary>
        private static void ExtractArchive(string fileName, FileInfo file, DirectoryInfo extractDirectory)
        {
            using var timer = new BenchmarkTimer($"Extract archive {file.Name}", Log);
            Log.Info($"Unpacking module {fileName}");
            Log.Debug($"Extracting {fileName} to {extractDirectory}, file {file.FullName}, length {file.Length}");
            // The comparison is exact and case-sensitive. Anything other than ".7z", such as .zip
            // or .rar, goes through SharpCompress.
            var extractor7Zip = file.Extension == SevenZipHeader;
            if (extractor7Zip)
            {
                Log.Debug($"Got 7z archive format, extracting with {nameof(SevenZip)}: {file.FullName}");
                using var extractor = new SevenZipExtractor(file.FullName);
                // Keeps the archive's folder layout, so nested module folders stay intact under
                // the target.
                extractor.PreserveDirectoryStructure = true;
                extractor.ExtractArchive(extractDirectory.FullName);
            }
            else
            {
                Log.Debug($"Extracting {file.FullName}");
                // Existing files are overwritten, and file times and attributes are copied from
                // the archive entries.
                ArchiveFactory.WriteToDirectory(file.FullName, extractDirectory.FullName, new ExtractionOptions
                {
                    ExtractFullPath = true,
                    PreserveFileTime = true,
                    Overwrite = true,
                    PreserveAttributes = true
                });
            }

            // Refresh is needed because DirectoryInfo caches Exists from before extraction.
            extractDirectory.Refresh();
            if (!extractDirectory.Exists)
            {
                throw new ApplicationException($"Failed to extract {fileName} to {extractDirectory}");
            }
            Log.Debug($"Removing archive file {file}");
            // Deleting the archive after a successful extraction stops the same package from being
            // extracted again on every start.
            file.Delete();
            Log.Info($"Extracted {fileName} into {extractDirectory}");
        }

        /// <summary>
        /// Finds concrete, non-abstract classes that list the Prism bootstrapper interface in their
        /// own metadata. The interface is matched by full name against PrismBootstrapperTypeName.
        /// </summary>
        private static TypeDef[] GetBootstrapperTypes(ModuleDefMD module)
        {
            return module.GetTypes()
                .Where(x => x.HasInterfaces)
                .ToArray()
                .Where(x => x.IsClass && !x.IsAbstract)
                .Where(x => x.Interfaces.Any(y => y.Interface.FullName == PrismBootstrapperTypeName))
                .ToArray();
        }

        /// <summary>
        /// Filters out dynamic assemblies and any assembly without a file location, including
        /// assemblies loaded from a byte stream. The result is used only for logging.
        /// </summary>
        private static IEnumerable<Assembly> GetModuleAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Cast<Assembly>()
                .Where(x => !(x is AssemblyBuilder) && x.GetType().FullName != "System.Reflection.Emit.InternalAssemblyBuilder" && !string.IsNullOrEmpty(x.Location))
                .ToArray();
        }

        /// <summary>
        /// Files that can't be parsed as .NET modules are logged and turned into null. The caller
        /// filters out the nulls, so one bad DLL doesn't abort the scan.
        /// </summary>
        private static ModuleDefMD LoadModuleDefinition(byte[] data, ModuleContext moduleContext, string path = null)
        {
            try
            {
                return ModuleDefMD.Load(data, moduleContext);
            }
            catch (BadImageFormatException ex)
            {
                Log.Warn($"Failed to load module definition{(string.IsNullOrEmpty(path) ? string.Empty : " from " + path)}, {data.Length} bytes: {ex.Message}");
                return null;
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to load module definition, {data.Length} bytes", ex);
                return null;
            }
        }

        /// <summary>
        /// The assembly is loaded from an in-memory stream, so its Location is empty. For that
        /// reason it does not appear in GetModuleAssemblies.
        /// </summary>
        private static Assembly LoadAssemblyFromBytes(AssemblyLoadContext loadContext, byte[] data)
        {
            Log.Debug($"Loading assembly into {loadContext}, {data.Length} bytes");
            using var dllStream = new MemoryStream(data);
            var loadedAssembly = loadContext.LoadFromStream(dllStream);
            var loadedAssemblyName = loadedAssembly.GetName().Name;
            var assemblyInfo = new {loadedAssembly.FullName, loadedAssembly.EntryPoint, loadedAssembly.ImageRuntimeVersion, loadedAssembly.IsFullyTrusted};
            Log.Debug($"Loaded assembly '{loadedAssemblyName}' ({data.Length} bytes): {assemblyInfo}");
            return loadedAssembly;
        }

        /// <summary>
        /// Attributes are matched by the full name of T rather than by loaded type. This works on
        /// dnlib metadata without loading the assembly. A type with no attributes yields an empty
        /// sequence.
        /// </summary>
        private static IEnumerable<CustomAttribute> FindCustomAttribute<T>(IHasCustomAttribute type)
        {
            if (!type.HasCustomAttributes)
            {
                return Enumerable.Empty<CustomAttribute>();
            }

            return type.CustomAttributes.FindAll(typeof(T).FullName).ToArray();
        }
    }
}
