/*
 * Discovers and loads application modules at startup. The constructor requires the native 7z
 * library and hooks the default load context's Resolving event. InnerLoad then takes the catalog
 * and manager from the service locator and snapshots the existing module names. After that it
 * unpacks any archives in the Modules folder and scans DLLs in the base directory and the Modules
 * tree with dnlib for concrete classes implementing IModuleBootstrapper. Each new bootstrapper is
 * either added to the catalog as an on-demand ModuleInfo pointing at its file (lazy mode) or
 * loaded from bytes at once. Dispose unhooks the resolve handler through the anchors collection.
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
using LorraLia.Shared.Services;
using log4net;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using Prism.Modularity;
using SevenZip;
using SharpCompress.Archives;
using SharpCompress.Readers;
using dnlib.DotNet;

namespace LorraLia.UI.Prism.Modularity
{
    internal sealed partial class AppModuleCatalog : ModuleCatalog, IAppModuleLoader, IDisposable
    {
        /// <summary>
        /// Used both as a member of ArchiveExtensions and to send .7z files to SevenZipExtractor
        /// while every other archive goes through SharpCompress.
        /// </summary>
        private const string SevenZipExtension = ".7z";
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppModuleCatalog));

        /// <summary>
        /// Matched against FileInfo.Extension, which includes the leading dot, using the default
        /// case-sensitive comparer, so "Pack.ZIP" is not treated as an archive.
        /// </summary>
        private static readonly HashSet<string> ArchiveExtensions = new[] { SevenZipExtension, ".rar", ".zip" }.ToHashSet();
        private readonly IAppArguments appArguments;
        /// <summary>
        /// Snapshot of the catalog's module names taken in InnerLoad; every discovered module gets
        /// this same collection as DependsOn, so they initialize after the modules that were
        /// already there.
        /// </summary>
        private Collection<string> knownModuleNames;
        private IModuleManager moduleManager;
        /// <summary>
        /// Stays null until InnerLoad; ResolveAssembly treats null as "nothing to probe yet".
        /// </summary>
        private IModuleCatalog moduleCatalog;
        private readonly DirectoryInfo modulesDirectory;
        /// <summary>
        /// Holds the cleanup actions run by Dispose: first the handler is unsubscribed, then the
        /// removal is logged.
        /// </summary>
        private readonly CompositeDisposable anchors = new();

        /// <summary>
        /// Compared by full name against dnlib interface metadata, so bootstrappers are found
        /// without loading their assemblies into the runtime.
        /// </summary>
        private static readonly string BootstrapperInterfaceName = typeof(IModuleBootstrapper).FullName;
        private static readonly string ModulesDirectoryName = @"Modules";
        private static readonly string ModuleFileMask = "*.dll";
        private static readonly string NeutralCultureName = "neutral";
        private readonly DirectoryInfo appDomainDirectory = new(AppDomain.CurrentDomain.BaseDirectory);

        public AppModuleCatalog(IAppArguments appArguments)
        {
            this.appArguments = appArguments;
            // Modules lives under the process base directory, while 7z.dll is looked up under
            // appArguments.ApplicationDirectory; the two roots can differ.
            modulesDirectory = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ModulesDirectoryName));

            Log.Debug($"Loading {nameof(SevenZipExtractor)}, x64: {Environment.Is64BitProcess}");
            // For example, a 64-bit process with ApplicationDirectory C:\App gives
            // C:\App\x64\7z.dll.
            var libraryPath = Path.Combine(appArguments.ApplicationDirectory.FullName, Environment.Is64BitProcess ? "x64" : "x86", "7z.dll");
            Log.Debug($"7z library path: {libraryPath}");
            // Failing here makes a missing native library show up at construction, before any
            // archive extraction is attempted.
            if (!File.Exists(libraryPath))
            {
                throw new FileNotFoundException("Could not find 7z.dll", libraryPath);
            }

            // SevenZipExtractor.SetLibraryPath is a static, process-wide setting, so it must be
            // set before any SevenZipExtractor is created in ExtractArchive.
            SevenZipExtractor.SetLibraryPath(libraryPath);
            Log.Debug($"{nameof(ModulesDirectory)}: {ModulesDirectory}");
            // The handler reads moduleCatalog, which is only assigned in InnerLoad. A resolve
            // before InnerLoad runs finds no catalog and returns null.
            AssemblyLoadContext.Default.Resolving += ResolveAssembly;

            // Without this, the handler on the static Default context would keep this instance
            // alive and keep answering resolves after disposal.
            anchors.Add(Disposable.Create(UnsubscribeFromResolving));
            anchors.Add(Disposable.Create(() => Log.Info("Assembly resolution handler removed")));
        }

        public DirectoryInfo ModulesDirectory => modulesDirectory;

        public DirectoryInfo AppDomainDirectory => appDomainDirectory;

        /// <summary>
        /// Passes the file's full path as the module reference; assemblyFile must not be null.
        /// </summary>
        public void LoadModulesFromBytes(byte[] assemblyData, FileInfo assemblyFile)
        {
            LoadModuleFromBytes(assemblyData, assemblyFile.FullName);
        }

        public void Dispose()
        {
            anchors.Dispose();
        }

        /// <summary>
        /// The order matters: moduleCatalog must be assigned before DiscoverModules reads it, and
        /// the assignment also switches on probing in ResolveAssembly.
        /// </summary>
        protected override void InnerLoad()
        {
            Log.Debug($"Binding modules to {nameof(ServiceLocator)}: {ServiceLocator.Current}, is set: {ServiceLocator.IsLocationProviderSet}");

            this.moduleCatalog = ServiceLocator.Current.GetInstance<IModuleCatalog>();
            this.moduleManager = ServiceLocator.Current.GetInstance<IModuleManager>();
            // ToArray copies the names, so modules added to the catalog later do not end up in
            // DependsOn.
            knownModuleNames = new Collection<string>(moduleCatalog.Modules.Select(x => x.ModuleName).ToArray());

            Log.Debug($"Modules that have already been discovered:\n\t{knownModuleNames.DumpToString()}");
            DiscoverModules();
        }

        private Assembly ResolveAssembly(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            // Only neutral-culture requests are probed; satellite resource assemblies (for example
            // culture "fr") fall through to null, which leaves the request unhandled by this
            // handler.
            if (moduleCatalog != null && (string.IsNullOrEmpty(assemblyName.CultureName) || (string.Equals(assemblyName.CultureName, NeutralCultureName, StringComparison.InvariantCultureIgnoreCase))))
            {
                // Builds probe folders from each module's Ref. For example, Ref
                // C:\App\Modules\Foo\Foo.dll gives C:\App\Modules\Foo, and Distinct collapses
                // modules sharing a folder. The list is rebuilt on every resolve, so modules
                // catalogued later are included.
                var modulePaths = moduleCatalog.Modules.Select(x => x.Ref).Where(x => !string.IsNullOrEmpty(x)).Select(Path.GetDirectoryName).Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x)).Distinct().ToArray();
                for (var i = default(int); i < modulePaths.Length; i++)
                {
                    var modulePath = modulePaths[i];
                    if (string.IsNullOrEmpty(modulePath))
                    {
                        continue;
                    }

                    // Only the simple name is used; version and public key token are ignored, and
                    // the first folder in catalog order holding a matching file wins.
                    var filePath = $"{assemblyName.Name}.dll";
                    filePath = Path.Combine(modulePath, filePath);
                    if (File.Exists(filePath))
                    {
                        // Loads into the context that raised the event, which is Default because
                        // that is the only one subscribed.
                        return context.LoadFromAssemblyPath(filePath);
                    }
                }
            }
            
            return null;
        }

        private void ExtractArchives()
        {
            if (!ModulesDirectory.Exists)
            {
                throw new InvalidOperationException($"Modules directory must exist: {ModulesDirectory}");
            }
            Log.Info($"Preparing to extract archives from modules directory...");
            Log.Debug($"Looking for archives in {ModulesDirectory.Name} directory");

            // Only the top level is searched, so archives inside module subfolders are never
            // extracted.
            var archives = ModulesDirectory.GetFiles("*", SearchOption.TopDirectoryOnly)
                .Where(x => ArchiveExtensions.Contains(x.Extension))
                .ToArray();
            Log.Debug($"Found {archives.Length} archive(s) in {ModulesDirectory}: {archives.Select(x => x.Name).DumpToString()}");

            foreach (var fileInfo in archives)
            {
                // For example, Modules\Foo.7z is extracted into Modules\Foo, replacing any folder
                // left by an earlier run.
                var archiveName = Path.GetFileNameWithoutExtension(fileInfo.Name);
                var archiveDirectory = GetModuleDirectory(archiveName);
                Log.Debug($"Checking archive {fileInfo}");
                if (archiveDirectory.Exists)
                {
                    Log.Info($"Archive {archiveName}: {archiveDirectory} -> Already exists, removing it");
                    archiveDirectory.Delete(true);
                    // Refresh is required because DirectoryInfo caches Exists; without it the
                    // check below would read the stale value.
                    archiveDirectory.Refresh();
                    if (archiveDirectory.Exists)
                    {
                        throw new ApplicationException($"Could not remove existing directory {archiveDirectory}");
                    }
                }

                ExtractArchive(archiveName, fileInfo, archiveDirectory);
            }
        }

        private DirectoryInfo GetModuleDirectory(string moduleName)
        {
            return new DirectoryInfo(Path.Combine(ModulesDirectory.FullName, moduleName));
        }

        private static void ExtractArchive(string archiveName, FileInfo archive, DirectoryInfo extractionPath)
        {
            using var timer = new BenchmarkTimer($"Extracting {archive.Name}", Log);
            Log.Info($"Deploying archive {archiveName}");
            Log.Debug($"Extracting archive {archiveName} to {extractionPath}, file: {archive.FullName}, size: {archive.Length}");
            // The comparison is case-sensitive, but ArchiveExtensions has already limited
            // extensions to these exact spellings; .rar and .zip go to ArchiveFactory, which
            // detects the format itself.
            if (archive.Extension == SevenZipExtension)
            {
                Log.Debug($"Extracting 7z: {archive.FullName}");
                using var szExtractor = new SevenZipExtractor(archive.FullName);
                // Keeps the archive's internal folders instead of flattening every entry into
                // extractionPath.
                szExtractor.PreserveDirectoryStructure = true;
                szExtractor.ExtractArchive(extractionPath.FullName);
            }
            else
            {
                Log.Debug($"Extracting zip: {archive.FullName}");
                ArchiveFactory.WriteToDirectory(archive.FullName, extractionPath.FullName, new ExtractionOptions()
                {
                    ExtractFullPath = true,
                    PreserveFileTime = true,
                    Overwrite = true,
                    PreserveAttributes = true,
                });
            }

            // If extraction produced nothing (for example, an empty archive), the folder is never
            // created and the exception below leaves the archive in place.
            extractionPath.Refresh();
            if (!extractionPath.Exists)
            {
                throw new ApplicationException($"Could not extract {archiveName} properly - {extractionPath} not found");
            }
            Log.Debug($"Archive extracted: {archive}");
            // The archive is deleted only after a successful extraction, so a failed one is
            // retried on the next start, while a successful one is not extracted again.
            archive.Delete();
            Log.Info($"Archive {archiveName} extracted successfully");
        }

        private void DiscoverModules()
        {
            // The loaded-assembly and existing-module tables are built only for the debug log.
            var loadedAssemblies = GetLoadableAssemblies()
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
            Log.Debug($"Loaded assemblies:\n\t{loadedAssemblies.ToStringTable("\t")}");

            var existingModules = moduleCatalog.Modules.ToArray();
            Log.Debug($"Modules that already exist in catalog:\n\t{existingModules.Select(x => new { x.ModuleName, x.ModuleType, x.Ref, x.State, x.InitializationMode, x.DependsOn }).ToStringTable("\t")}");

            // A missing Modules folder is only a warning; the base directory is still scanned
            // below.
            if (!ModulesDirectory.Exists)
            {
                Log.Warn($"Modules directory does not exist: {ModulesDirectory}");
            }
            else
            {
                ExtractArchives();
            }

            // Each DLL is read fully into memory and parsed by dnlib with its own ModuleContext
            // rather than loaded into the runtime. Files that fail to parse come back null and are
            // dropped, and reference assemblies are dropped too. SelectMany yields one entry per
            // bootstrapper type, so a DLL with two bootstrappers produces two entries.
            // Base-directory files come before Modules files.
            var assemblyLocations = new IEnumerable<FileInfo>[]
                {
                    AppDomainDirectory.GetFiles(ModuleFileMask, SearchOption.TopDirectoryOnly),
                    ModulesDirectory.Exists ? ModulesDirectory.GetFiles(ModuleFileMask, SearchOption.AllDirectories) : Enumerable.Empty<FileInfo>()
                }
                .SelectMany(x => x)
                .Select(dllFile => new { dllFile, moduleContext = ModuleDef.CreateModuleContext() })
                .Select(x => new
                {
                    x.dllFile,
                    x.moduleContext,
                    dllFileData = File.ReadAllBytes(x.dllFile.FullName)
                })
                .Select(x => new
                {
                    x.dllFile,
                    module = LoadModuleDefinition(x.dllFileData, x.moduleContext, x.dllFile.FullName),
                })
                .Select(x => new
                {
                    x.dllFile,
                    x.module,
                    isReferenceAssembly = x.module?.Assembly?.CustomAttributes?.IsDefined(typeof(ReferenceAssemblyAttribute).FullName) ?? false
                })
                .Where(x => x.module != null && !x.isReferenceAssembly)
                .Select(x => new { x.module, x.dllFile })
                .SelectMany(x => GetModuleBootstrappers(x.module), (info, type) => new { info.dllFile, info.module, prismBootstrapper = type })
                .ToArray();

            Log.Debug($"Final modules list ({assemblyLocations.Length}):\n\t{assemblyLocations.Select(x => new { x.dllFile.FullName, x.module.Metadata.VersionString, x.prismBootstrapper.AssemblyQualifiedName }).ToStringTable("\t")}");

            foreach (var assemblyLocation in assemblyLocations)
            {
                // The attribute is matched by type full name in metadata, so a marked bootstrapper
                // is never catalogued or loaded.
                if (GetCustomAttributes<PoeShared.Modularity.IgnoreOnDiscoveryModule>(assemblyLocation.prismBootstrapper).Any())
                {
                    Log.Debug($"Module in {assemblyLocation.dllFile} is marked with {nameof(PoeShared.Modularity.IgnoreOnDiscoveryModule)}, skipping..");
                    continue;
                }
                else
                {
                    Log.Debug($"Identified module in {assemblyLocation.dllFile}");
                }

                // Deduplication uses the assembly-qualified type name. The catalog is queried
                // again on every iteration, so a module catalogued earlier in this loop also
                // counts. For example, the same DLL present in both the base directory and Modules
                // is catalogued once in lazy mode.
                var existingModule = moduleCatalog.Modules.FirstOrDefault(x => x.ModuleType == assemblyLocation.prismBootstrapper.AssemblyQualifiedName);
                if (existingModule != null)
                {
                    Log.Debug($"Module {existingModule.ModuleName}, Ref: {existingModule.Ref} ({assemblyLocation}) is already registered, skipping it from discovery..");
                    continue;
                }
                // PrepareModuleInfo never returns null, so the else branch runs exactly when lazy
                // mode is off and the module is loaded immediately.
                var moduleToCatalog = appArguments.IsLazyMode ? PrepareModuleInfo(assemblyLocation.prismBootstrapper, assemblyLocation.dllFile) : null;
                if (moduleToCatalog != null)
                {
                    moduleCatalog.AddModule(moduleToCatalog);
                    Log.Debug($"Catalogued module {moduleToCatalog}");
                }
                else
                {
                    // The file is read a second time because the bytes read in the discovery
                    // pipeline are not kept.
                    var dllData = File.ReadAllBytes(assemblyLocation.dllFile.FullName);
                    LoadModuleFromBytes(dllData, assemblyLocation.dllFile.FullName);
                }
            }
        }

        /// <summary>
        /// Ref holds the DLL path, which ResolveAssembly later uses as a folder to probe for the
        /// module's dependencies.
        /// </summary>
        private ModuleInfo PrepareModuleInfo(TypeDef bootstrapperType, FileInfo dllFile)
        {
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = "AppModule: " + bootstrapperType.FullName,
                ModuleType = bootstrapperType.AssemblyQualifiedName,
                Ref = dllFile.FullName,
                DependsOn = knownModuleNames
            };
        }

        /// <summary>
        /// Same shape as PrepareModuleInfo, but Ref is whatever string the caller passes, and the
        /// name prefix marks the module as in-memory.
        /// </summary>
        private ModuleInfo PrepareInMemoryModuleInfo(TypeDef bootstrapperType, string moduleRef)
        {
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = "In-Memory Module: " + bootstrapperType.FullName,
                ModuleType = bootstrapperType.AssemblyQualifiedName,
                Ref = moduleRef,
                DependsOn = knownModuleNames
            };
        }

        /// <summary>
        /// Matches only interfaces listed in each type's own metadata, so a class that implements
        /// IModuleBootstrapper only through a base class is not returned. GetTypes includes nested
        /// types.
        /// </summary>
        private static TypeDef[] GetModuleBootstrappers(ModuleDefMD module)
        {
            return module.GetTypes()
                .Where(x => x.HasInterfaces)
                .ToArray()
                .Where(x => x.IsClass && !x.IsAbstract)
                .Where(x => x.Interfaces.Any(y => y.Interface.FullName == BootstrapperInterfaceName))
                .ToArray();
        }

        /// <summary>
        /// The two builder checks run before Location is read, so dynamic assemblies are filtered
        /// out first. Assemblies loaded from streams have an empty Location and are excluded as
        /// well.
        /// </summary>
        private static IEnumerable<Assembly> GetLoadableAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies().Cast<Assembly>()
                .Where(assembly => (assembly is not AssemblyBuilder) && (assembly.GetType().FullName != "System.Reflection.Emit.InternalAssemblyBuilder") && (!string.IsNullOrEmpty(assembly.Location)))
                .ToArray();
        }

        /// <summary>
        /// Failures are logged and turned into null so that one file that is not a readable managed
        /// module does not stop discovery of the rest.
        /// </summary>
        private static ModuleDefMD LoadModuleDefinition(byte[] data, ModuleContext moduleContext, string filePath = null)
        {
            try
            {
                return ModuleDefMD.Load(data, moduleContext);
            }
            catch (BadImageFormatException e)
            {
                Log.Warn($"Could not load module: {(string.IsNullOrEmpty(filePath) ? "{data}" : $"{{file}} {filePath}")}, len: {data.Length}, error: {e.Message}");
                return null;
            }
            catch (Exception e)
            {
                Log.Warn($"Unexpected error while trying to load module: {data.Length}", e);
                return null;
            }
        }

        /// <summary>
        /// An assembly loaded from a stream has no Location, so its dependencies can only be found
        /// through catalogued Refs in ResolveAssembly, and GetLoadableAssemblies omits it.
        /// </summary>
        private static Assembly LoadAssemblyFromBytes(AssemblyLoadContext context, byte[] data)
        {
            Log.Debug($"Loading assembly: [{context}] {data.Length} bytes");
            using var assemblyStream = new MemoryStream(data);
            var assembly = context.LoadFromStream(assemblyStream);
            var assemblyName = assembly.GetName().Name;
            Log.Debug($"Assembly {assemblyName} loaded from memory, original size: {data.Length} bytes:\n{new {assembly.FullName, assembly.EntryPoint, assembly.ImageRuntimeVersion, assembly.IsFullyTrusted}}");
            return assembly;
        }

        /// <summary>
        /// Matches attributes by the full name of T and returns an empty sequence when the source
        /// has none; ToArray fixes the result before the caller enumerates it.
        /// </summary>
        private static IEnumerable<CustomAttribute> GetCustomAttributes<T>(IHasCustomAttribute source)
        {
            return !source.HasCustomAttributes ? (IEnumerable<CustomAttribute>)ArraySegment<CustomAttribute>.Empty : source.CustomAttributes.FindAll(typeof(T).FullName).ToArray();
        }

        /// <summary>
        /// Run by anchors during Dispose; it must remove the same method group that the constructor
        /// added.
        /// </summary>
        private void UnsubscribeFromResolving()
        {
            AssemblyLoadContext.Default.Resolving -= ResolveAssembly;
        }
    }
}
