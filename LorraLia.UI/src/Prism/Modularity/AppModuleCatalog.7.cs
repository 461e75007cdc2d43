/*
 * Discovers Prism module bootstrappers in DLLs and registers or loads them, while also serving as
 * an assembly resolver for those modules. The constructor points SevenZipSharp at its native
 * library and hooks the default load context's Resolving event; Dispose unhooks it through the
 * anchors. InnerLoad needs the service locator to supply the module catalog and manager, then runs
 * ProcessModules. ProcessModules unpacks module archives in the Libs folder, inspects every DLL's
 * metadata with dnlib without loading it, and either adds an on-demand ModuleInfo (lazy mode) or
 * loads the module bytes at once. The resolver only finds files once moduleCatalog has been set by
 * InnerLoad.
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
using LorraLia.Shared;
using LorraLia.Shared.Services;
using log4net;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using Prism.Modularity;
using SevenZip;
using SharpCompress.Archives;

namespace LorraLia.UI.Prism.Modularity
{
    internal sealed partial class AppModuleCatalog : ModuleCatalog, IAppModuleLoader, IDisposable
    {
        private const string SevenZipExtension = ".7z";

        private static readonly ILog Log = LogManager.GetLogger(typeof(AppModuleCatalog));
        /// <summary>
        /// The comparer is case-insensitive. In UnpackModuleArchives this set filters the results
        /// of the "*.7z" file search a second time.
        /// </summary>
        private static readonly HashSet<string> ModuleFileExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".dll",
            ".exe",
            ".7z",
        };

        /// <summary>
        /// Compared with interface full names in dnlib metadata, so IModule implementations are
        /// found by string match without loading the candidate assembly.
        /// </summary>
        private static readonly string PrismModuleInterfaceName = typeof(IModule).FullName;
        private static readonly string LibsFolderName = @"Libs";
        private static readonly string DllSearchPattern = @"*.dll";
        /// <summary>
        /// Resolution goes ahead only when the requested assembly's CultureName is empty or equals
        /// this value, ignoring case. Any other culture makes the resolver return null at once.
        /// </summary>
        private static readonly string ResolvableCultureName = @"index.html";

        private readonly IAppArguments appArguments;

        /// <summary>
        /// Snapshot of the names of the catalog's modules, taken in InnerLoad. Every ModuleInfo
        /// built by PrepareModuleInfo shares this one instance as DependsOn. Before InnerLoad it is
        /// null.
        /// </summary>
        private Collection<string> moduleDependencies;
        private IModuleManager moduleManager;
        private IModuleCatalog moduleCatalog;

        private readonly DirectoryInfo modulesDirectory;
        private readonly CompositeDisposable anchors = new CompositeDisposable();
        private readonly DirectoryInfo appDomainDirectory = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// Throws FileNotFoundException when 7z.dll is missing under ApplicationDirectory\Libs\x64
        /// or Libs\x86, whichever matches the process bitness. Note that ModulesDirectory is built
        /// from the AppDomain base directory, not from ApplicationDirectory.
        /// </summary>
        public AppModuleCatalog(IAppArguments appArguments)
        {
            this.appArguments = appArguments;
            modulesDirectory = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LibsFolderName));
            Log.Debug(
                $"[{nameof(AppModuleCatalog)}] Constructor enter, process x64: {Environment.Is64BitProcess}");
            var libsLocation = Path.Combine(appArguments.ApplicationDirectory.FullName,
                Environment.Is64BitProcess ? @"Libs\x64" : @"Libs\x86", @"7z.dll");
            Log.Debug($"[{nameof(AppModuleCatalog)}] 7z lib location: {libsLocation}");
            if (!File.Exists(libsLocation))
            {
                throw new FileNotFoundException("7z unmanaged binary was not found", libsLocation);
            }

            SevenZipCompressor.SetLibraryPath(libsLocation);

            Log.Debug($"[{nameof(AppModuleCatalog)}] Modules directory: {ModulesDirectory}");

            // The matching unsubscribe is put into anchors, so disposing the catalog detaches the
            // handler from the process-wide default load context.
            AssemblyLoadContext.Default.Resolving += OnAssemblyResolving;
            anchors.Add(Disposable.Create(UnsubscribeFromResolving));
            anchors.Add(Disposable.Create(() => Log.Info($"[{nameof(AppModuleCatalog)}] Assembly resolver disposed")));
        }

        public DirectoryInfo ModulesDirectory => modulesDirectory;
        public DirectoryInfo AppDomainDirectory => appDomainDirectory;

        /// <summary>
        /// The file's full path is passed as the module reference, the same form ProcessModules
        /// uses for DLLs it finds on disk.
        /// </summary>
        public void LoadModulesFromBytes(byte[] moduleData, FileInfo moduleFile)
        {
            LoadModuleFromData(moduleData, moduleFile.FullName);
        }

        public void Dispose()
        {
            anchors.Dispose();
        }

        /// <summary>
        ///     Used after the catalog is created to perform its own loading procedures.
        /// </summary>
        protected override void InnerLoad()
        {
            Log.Debug(
                $"[{nameof(AppModuleCatalog)}] {nameof(InnerLoad)} called, serviceLocatorProvider exists: {ServiceLocator.Current}, service locator set: {ServiceLocator.IsLocationProviderSet}");

            // The catalog and manager come from the service locator, so a provider must already be
            // set when Prism calls InnerLoad.
            moduleCatalog = ServiceLocator.Current.GetInstance<IModuleCatalog>();
            moduleManager = ServiceLocator.Current.GetInstance<IModuleManager>();

            // Captured before ProcessModules adds anything. Discovered modules therefore depend on
            // every module that was already registered, but not on one another.
            moduleDependencies = new Collection<string>(moduleCatalog.Modules.Select(x => x.ModuleName).ToArray());

            Log.Debug($"[{nameof(AppModuleCatalog)}] Module dependencies: {moduleDependencies.DumpToString()}");

            ProcessModules();
        }

        /// <summary>
        /// Probes the directory of each catalog module's Ref path for "&lt;name&gt;.dll" and loads
        /// the first hit into the requesting context. Example: Ref C:\app\Libs\ModA\ModA.dll and a
        /// request for Foo probe C:\app\Libs\ModA\Foo.dll. Returning null lets other resolvers or
        /// the normal failure happen.
        /// </summary>
        private Assembly OnAssemblyResolving(AssemblyLoadContext context,
            AssemblyName assemblyName)
        {
            if (!string.IsNullOrEmpty(assemblyName.CultureName) && !string.Equals(assemblyName.CultureName, ResolvableCultureName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Before InnerLoad there are no module paths to probe.
            if (moduleCatalog == null)
            {
                return null;
            }

            // Distinct keeps each directory probed once when several modules share a folder.
            // Directories are tried in catalog order.
            var directories = moduleCatalog.Modules
                .Select(x => x.Ref)
                .Where(x => string.IsNullOrEmpty(x) == false)
                .Select(x => Path.GetDirectoryName(x))
                .Where(x => string.IsNullOrEmpty(x) == false && Directory.Exists(x))
                .Distinct()
                .ToArray();
            foreach (var directory in directories)
            {
                if (string.IsNullOrEmpty(directory))
                {
                    continue;
                }

                var dllPath = Path.Combine(directory, $"{assemblyName.Name}.dll");
                if (File.Exists(dllPath))
                {
                    return context.LoadFromAssemblyPath(dllPath);
                }
            }

            return null;
        }

        /// <summary>
        /// Each Libs\&lt;name&gt;.7z becomes the folder Libs\&lt;name&gt;. For example,
        /// Libs\ModA.7z is extracted into Libs\ModA, and the archive is then deleted.
        /// </summary>
        private void UnpackModuleArchives()
        {
            if (!ModulesDirectory.Exists)
            {
                throw new InvalidOperationException($"Failed to find dependency directory: {ModulesDirectory}");
            }
            Log.Info("Getting modules...");
            Log.Debug($"Looking for module archives in directory {ModulesDirectory.Name}");
            var modules = ModulesDirectory.GetFiles("*.7z", SearchOption.TopDirectoryOnly).Where(x => ModuleFileExtensions.Contains(x.Extension)).ToArray();
            Log.Debug($"Found {modules.Length} modules in {ModulesDirectory}:\n{modules.Select(x => x.Name).DumpToString()}");
            foreach (var module in modules)
            {
                var moduleName = Path.GetFileNameWithoutExtension(module.Name);

                var libGeneratedFolder = GetModuleLibsDirectory(moduleName);

                Log.Debug($"Found 7zip module: {module}");

                // An existing folder is removed first so that files from an earlier extraction
                // cannot mix with the new contents.
                if (libGeneratedFolder.Exists)
                {
                    Log.Info($"Libs folder of module {moduleName} should be cleaned at: {libGeneratedFolder}");

                    libGeneratedFolder.Delete(recursive: true);
                    // DirectoryInfo caches Exists, so Refresh is required before checking that the
                    // delete really worked.
                    libGeneratedFolder.Refresh();
                    if (libGeneratedFolder.Exists)
                    {
                        throw new ApplicationException($"Folder does still exist at path {libGeneratedFolder}");
                    }
                }

                // Any exception from extraction propagates, stopping the rest of the archives and
                // module discovery.
                ExtractModuleArchive(moduleName, module, libGeneratedFolder);
            }
        }

        private DirectoryInfo GetModuleLibsDirectory(string moduleName)
        {
            return new DirectoryInfo(Path.Combine(ModulesDirectory.FullName, moduleName));
        }

        /// <summary>
        /// Extracts with SevenZipSharp when the extension is exactly ".7z" (a case-sensitive
        /// comparison) and with SharpCompress, overwriting files, otherwise. It then checks that
        /// the output folder exists and deletes the archive. On later runs only the extracted
        /// folder remains, and it is scanned as plain DLLs.
        /// </summary>
        private static void ExtractModuleArchive(string moduleName,
            FileInfo archive,
            DirectoryInfo outputDirectory)
        {
            using (new BenchmarkTimer($"Extracting 7z module {archive.Name}", Log))
            {
                Log.Info($"[{nameof(AppModuleCatalog)}] Processing module {moduleName}");
                Log.Debug(
                    $"[{nameof(AppModuleCatalog)}] Extracting {moduleName} (location: {outputDirectory}) from {archive.FullName}, size: {archive.Length} bytes");

                if (archive.Extension == ".7z")
                {
                    Log.Debug($"[{nameof(AppModuleCatalog)}] Unpacking {archive.FullName} with SevenZipSharp");
                    using (var extractor = new SevenZipExtractor(archive.FullName))
                    {
                        extractor.PreserveDirectoryStructure = true;
                        extractor.ExtractArchive(outputDirectory.FullName);
                    }
                }
                else
                {
                    Log.Debug($"[{nameof(AppModuleCatalog)}] Unpacking {archive.FullName} with SharpCompressLibrary");
                    ArchiveFactory.WriteToDirectory(archive.FullName, outputDirectory.FullName, new()
                    {
                        ExtractFullPath = true,
                        PreserveFileTime = true,
                        Overwrite = true,
                        PreserveAttributes = true,
                    });
                }

                // Refreshed because the DirectoryInfo was created before extraction and would
                // still report the old Exists value.
                outputDirectory.Refresh();
                if (!outputDirectory.Exists)
                {
                    throw new ApplicationException($"Failed to extract {moduleName} to location {outputDirectory}");
                }

                Log.Debug($"[{nameof(AppModuleCatalog)}] Deleting module archive: {archive} ...");
                archive.Delete();
                Log.Info($"[{nameof(AppModuleCatalog)}] Deleted module archive: {moduleName}");
            }
        }

        /// <summary>
        /// Logs loaded assemblies and catalog contents, unpacks archives, then scans DLLs for
        /// bootstrappers. Archives must be unpacked first so the extracted DLLs are part of the
        /// recursive Libs search.
        /// </summary>
        private void ProcessModules()
        {
            // Used for the diagnostic table below. File versions are read only for assemblies
            // whose Location points to an existing file.
            var existingModules = GetExistingAssemblies()
                .Select(x => new {FullName = x.FullName, Location = x.Location, FileVersionInfo = string.IsNullOrEmpty(x.Location) == false && File.Exists(x.Location) ? FileVersionInfo.GetVersionInfo(x.Location) : null})
                .Select(x => new {FullName = x.FullName, FileVersion = x.FileVersionInfo?.FileVersion, ProductVersion = x.FileVersionInfo?.ProductVersion, Location = x.Location})
                .ToArray();

            Log.Debug(
                $"[{nameof(AppModuleCatalog)}] Existing app domain modules: {existingModules.ToStringTable()}");

            var catalogueModules = moduleCatalog.Modules
                .Select(x => new {x.ModuleName, x.ModuleType, x.Ref, x.State, x.InitializationMode, x.DependsOn})
                .ToArray();

            Log.Debug(
                $"Cataloge modules: {catalogueModules.ToStringTable()}");

            if (ModulesDirectory.Exists)
            {
                UnpackModuleArchives();
            }
            else
            {
                Log.Warn($"Dependency directory does not exist, looking into: {ModulesDirectory}");
            }

            // Collects the top-level DLLs of the base directory plus all DLLs under Libs at any
            // depth. Each file is read fully into memory, parsed by dnlib, and expanded into one
            // entry per bootstrapper type. A DLL with two IModule classes yields two entries; a
            // DLL with none yields no entry.
            var dlls = new[]
                {
                    AppDomainDirectory.GetFiles(DllSearchPattern, SearchOption.TopDirectoryOnly),
                    ModulesDirectory.Exists
                        ? ModulesDirectory.GetFiles(DllSearchPattern, SearchOption.AllDirectories)
                        : Enumerable.Empty<FileInfo>()
                }
                .SelectMany(x => x)
                .Select(
                    file => new
                    {
                        dllFile = file,
                        loadedAssemblyFiles = existingModules
                            .Where(x => string.IsNullOrEmpty(x.Location) == false)
                            .Select(x => new FileInfo(x.Location))
                            .Where(x => x.Exists)
                            .ToArray()
                    })
                .Select(
                    x =>
                    {
                        // A fresh dnlib module context is created for each file.
                        var context = ModuleDefMD.CreateModuleContext();
                        return new
                        {
                            x.dllFile,
                            moduleContext = context,
                            dllFileData = File.ReadAllBytes(x.dllFile.FullName)
                        };
                    })
                .Select(
                    x => new
                    {
                        x.dllFile,
                        x.moduleContext,
                        module = LoadModuleDefinition(x.dllFileData, x.moduleContext, x.dllFile.FullName)
                    })
                .Where(
                    x =>
                    {
                        // Files dnlib could not parse (null) and reference assemblies are dropped.
                        // Reference assemblies carry metadata only and cannot run.
                        if (x.module == null) return false;
                        return x.module.Assembly?.CustomAttributes?.IsDefined(typeof(ReferenceAssemblyAttribute).FullName) != true;
                    })
                .Select(
                    x => new
                    {
                        x.dllFile,
                        x.module
                    })
                .Select(
                    x => new
                    {
                        x.dllFile,
                        x.module,
                        types = GetPrismBootstrapperTypes(x.module)
                    })
                .SelectMany(
                    x => x.types.Select(
                        type => new
                        {
                            x.dllFile,
                            x.module,
                            prismBootstrapper = type
                        }))
                .ToArray();

            Log.Debug(
                $"[{nameof(AppModuleCatalog)}] Found ({dlls.Length}) prism boostrappers:\n" + dlls.Select(
                    x => new
                    {
                        x.dllFile.FullName,
                        x.module.Metadata.VersionString,
                        x.prismBootstrapper.AssemblyQualifiedName
                    })
                .ToStringTable());

            foreach (var dll in dlls)
            {
                // Types marked IgnoreOnDiscoveryModule are never registered or loaded.
                if (GetCustomAttributes<IgnoreOnDiscoveryModule>(dll.prismBootstrapper).Any())
                {
                    Log.Debug($"Bootstrapper {dll.dllFile} has {nameof(IgnoreOnDiscoveryModule)} attribute");
                    continue;
                }

                Log.Debug($"[{nameof(AppModuleCatalog)}] Found prism module bootstrapper: {dll.dllFile}");
                // Duplicates are detected by string equality of the assembly-qualified type name
                // against ModuleType, so a module already in the catalog is not added twice.
                var module = moduleCatalog.Modules
                    .FirstOrDefault(x => x.ModuleType == dll.prismBootstrapper.AssemblyQualifiedName);

                if (module != null)
                {
                    Log.Debug(
                        $"Module {module.ModuleName} ({module.Ref}) from the catalog is already registered with {dll}");
                    continue;
                }

                // In lazy mode only metadata is registered; the assembly is loaded later when
                // Prism initializes the on-demand module.
                if (appArguments.IsLazyMode)
                {
                    var moduleInfo = PrepareModuleInfo(dll.prismBootstrapper, dll.dllFile);
                    moduleCatalog.AddModule(moduleInfo);
                    Log.Debug($"[{nameof(AppModuleCatalog)}] Discovered prism module: {moduleInfo}");
                    continue;
                }

                // The file is read again here; the bytes read for inspection were not kept in the
                // query result.
                var fileData = File.ReadAllBytes(dll.dllFile.FullName);
                LoadModuleFromData(fileData, dll.dllFile.FullName);
            }
        }

        /// <summary>
        /// Example: bootstrapper type A.B.ModA becomes ModuleName "Module A.B.ModA", with Ref set
        /// to the DLL's full path. That Ref path is what OnAssemblyResolving later uses to find
        /// dependencies next to the DLL.
        /// </summary>
        private ModuleInfo PrepareModuleInfo(TypeDef bootstrapperType,
            FileInfo moduleFile)
        {
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = $"Module {bootstrapperType.FullName}",
                ModuleType = bootstrapperType.AssemblyQualifiedName,
                Ref = moduleFile.FullName,
                DependsOn = moduleDependencies
            };
        }

        /// <summary>
        /// Same as the FileInfo overload, but takes the reference string as given instead of a
        /// file's full path.
        /// </summary>
        private ModuleInfo PrepareModuleInfo(TypeDef bootstrapperType,
            string moduleRef)
        {
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = $"Module {bootstrapperType.FullName}",
                ModuleType = bootstrapperType.AssemblyQualifiedName,
                Ref = moduleRef,
                DependsOn = moduleDependencies
            };
        }

        /// <summary>
        /// Matches non-abstract classes whose own recorded interfaces include IModule by full name.
        /// Interfaces inherited from a base class are not examined. Visibility is not filtered,
        /// despite the variable name.
        /// </summary>
        private static TypeDef[] GetPrismBootstrapperTypes(ModuleDefMD module)
        {
            var publicTypes = module.GetTypes()
                .Where(x => x.HasInterfaces)
                .Where(x => x.IsClass && x.IsAbstract == false)
                .Where(x => x.Interfaces.Any(y => y.Interface.FullName == PrismModuleInterfaceName))
                .ToArray();
            return publicTypes;
        }

        /// <summary>
        /// Skips dynamic assembly builders and assemblies without a Location, such as those loaded
        /// from byte streams, because their files cannot be inspected.
        /// </summary>
        private static Assembly[] GetExistingAssemblies()
        {
            var existingModules =
                AppDomain.CurrentDomain.GetAssemblies()
                    .Cast<Assembly>()
                    .Where(x => x is AssemblyBuilder == false)
                    .Where(x => x.GetType().FullName != "System.Reflection.Emit.InternalAssemblyBuilder" && !string.IsNullOrEmpty(x.Location))
                    .ToArray();
            return existingModules;
        }

        /// <summary>
        /// Returns null instead of throwing for any failure, for example a DLL that is not a .NET
        /// image. Callers filter out null results, so one bad file does not stop discovery.
        /// </summary>
        private static ModuleDefMD LoadModuleDefinition(byte[] dllData,
            ModuleContext moduleContext,
            string dllFilePath = null)
        {
            try
            {
                return ModuleDefMD.Load(dllData, moduleContext);
            }
            catch (BadImageFormatException bex)
            {
                Log.Warn(
                    $"Bad module format: {(string.IsNullOrEmpty(dllFilePath) ? "dllData" : $"dllFile {dllFilePath}")} ({dllData.Length}b), error message: {bex.Message}");
                return null;
            }
            catch (Exception ex)
            {
                Log.Warn($"Unable to load module ({dllData.Length}b)", ex);
                return null;
            }
        }

        /// <summary>
        /// Because the assembly is loaded from an in-memory stream, it has no file Location.
        /// Disposing the stream after LoadFromStream returns is fine, since the image has already
        /// been read.
        /// </summary>
        private static Assembly LoadAssemblyFromBytes(AssemblyLoadContext context,
            byte[] assemblyData)
        {
            Log.Debug(
                $"[{nameof(AppModuleCatalog)}] Loading assembly context: {context}, data length: {assemblyData.Length}");

            using (var stream = new MemoryStream(assemblyData))
            {
                var assembly = context.LoadFromStream(stream);

                var assemblyName = assembly.GetName().Name;
                Log.Debug(
                    $"[{nameof(AppModuleCatalog)}] Loaded assembly {assemblyName} ({assemblyData.Length} bytes raw): {new {assembly.FullName, assembly.EntryPoint, assembly.ImageRuntimeVersion, assembly.IsFullyTrusted}}");

                return assembly;
            }
        }

        /// <summary>
        /// Matches attributes by the full name of TAttribute and returns an empty sequence when the
        /// source has no custom attributes at all.
        /// </summary>
        private static IEnumerable<CustomAttribute> GetCustomAttributes<TAttribute>(IHasCustomAttribute source) where TAttribute : Attribute
        {
            if (!source.HasCustomAttributes)
            {
                return ArraySegment<CustomAttribute>.Empty;
            }

            return source.CustomAttributes.FindAll(typeof(TAttribute).FullName).ToArray();
        }

        private void UnsubscribeFromResolving()
        {
            AssemblyLoadContext.Default.Resolving -= OnAssemblyResolving;
        }
    }
}
