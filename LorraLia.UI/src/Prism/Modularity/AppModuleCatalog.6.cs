/*
 * Finds Prism modules on disk and registers or loads them when the base catalog's Initialize runs
 * InnerLoad. InnerLoad takes the catalog and module manager from the service locator and snapshots
 * the names of the modules already registered. It then calls LoadPackedModules, which first
 * extracts every archive in the Modules folder into a folder of the same name and deletes the
 * archive. Next it parses every file in the base directory and under Modules with dnlib, and keeps
 * each concrete class that declares IModule. Each kept class either becomes an on-demand
 * ModuleInfo in lazy mode or has its file bytes handed to LoadModuleByArray. A Resolving handler
 * on the default load context looks for missing assemblies in the folders of registered modules'
 * Ref paths.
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
using log4net;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using Prism.Modularity;
using SevenZip;
using SharpCompress.Archives;
using SharpCompress.Readers;

namespace LorraLia.UI.Prism.Modularity
{
    internal sealed partial class AppModuleCatalog : ModuleCatalog, IAppModuleLoader, IDisposable
    {
        /// <summary>
        /// Only this extension goes to the 7-Zip extractor. The comparison is case-sensitive, so
        /// "Pack.7Z" passes the case-insensitive AllowedExtensions check but is unpacked through
        /// SharpCompress.
        /// </summary>
        private const string ApplyTempDirSuffix = ".7z";
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppModuleCatalog));

        /// <summary>
        /// Archive types picked up from the top level of the Modules folder. Matching ignores case,
        /// so "Mods.ZIP" counts.
        /// </summary>
        private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".zip",
            ".7z",
            ".rar",
            ".tar"
        };
        /// <summary>
        /// The full name of Prism's IModule interface. It serves both to match interfaces in
        /// metadata and as the prefix of generated module names.
        /// </summary>
        private static readonly string IModuleName = typeof(global::Prism.Modularity.IModule).FullName;
        private static readonly string ModulesFolder = "Modules";
        /// <summary>
        /// Matches every file, so non-assembly files are read as well and later dropped when dnlib
        /// cannot parse them.
        /// </summary>
        private static readonly string AngularDirectoryPattern = "*.*";
        /// <summary>
        /// Culture name that the resolver treats like an empty culture.
        /// </summary>
        private static readonly string ResourceAllSpecifiedCultures = "neutral";
        private readonly CompositeDisposable disposable = new();
        private readonly IAppArguments appArguments;
        private readonly DirectoryInfo appDomainDirectory = new(AppDomain.CurrentDomain.BaseDirectory);
        
        /// <summary>
        /// Names of the modules registered before discovery. It is set in InnerLoad and shared by
        /// reference with every ModuleInfo this class creates.
        /// </summary>
        private Collection<string> dependsOn;
        private IModuleManager moduleManager;
        /// <summary>
        /// Null until InnerLoad runs; the Resolving handler returns null while it is unset.
        /// </summary>
        private IModuleCatalog moduleCatalog;
        private readonly DirectoryInfo modulesFolder;

        public AppModuleCatalog(IAppArguments appArguments)
        {
            this.appArguments = appArguments;
            this.modulesFolder = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ModulesFolder));
            
            Log.Debug($"[{nameof(AppModuleCatalog)}] Modules catalog initialized (Is64BitProcess: {Environment.Is64BitProcess})");
            
            // 7z.dll is looked up under the application directory in lib64 or lib32, depending on
            // process bitness. A missing file throws here, before the Resolving handler is
            // attached.
            var libraryPath = Path.Combine(appArguments.ApplicationDirectory.FullName, Environment.Is64BitProcess ? "lib64" : "lib32", "7z.dll");
            Log.Debug($"[{nameof(AppModuleCatalog)}] Adding 7z library to DLL search path: {libraryPath}");
            if (!File.Exists(libraryPath))
            {
                throw new FileNotFoundException("Failed to load 7z.dll", libraryPath);
            }
            SevenZipExtractor.SetLibraryPath(libraryPath);
            
            AssemblyLoadContext.Default.Resolving += AssemblyLoadContextOnResolving;
            Disposable.Create(() => AssemblyLoadContext.Default.Resolving -= AssemblyLoadContextOnResolving);

            Log.Debug($"[{nameof(AppModuleCatalog)}] Modules directory: {ModulesDirectory}");

            Disposable.Create(() => Log.Info("Modules catalog disposed"));
        }
        
        public DirectoryInfo ModulesDirectory => modulesFolder;
        
        public DirectoryInfo AppDomainDirectory => appDomainDirectory;

        /// <summary>
        /// Only the file's full path is passed along with the bytes.
        /// </summary>
        public void LoadModulesFromBytes(byte[] dllFileContents, FileInfo originalFileInfo)
        {
            LoadModuleByArray(dllFileContents, originalFileInfo.FullName);
        }

        public void Dispose()
        {
            disposable.Dispose();
        }
            
        /// <summary>
        /// Runs once, from the base Initialize, which then checks every module's DependsOn against
        /// the catalog. The dependency snapshot is taken before LoadPackedModules adds anything, so
        /// discovered modules depend only on modules registered earlier.
        /// </summary>
        protected override void InnerLoad()
        {
            Log.Debug($"[{nameof(AppModuleCatalog)}] Inner load, ServiceLocator: {ServiceLocator.Current} (IsSet: {ServiceLocator.IsLocationProviderSet})...");
                
            this.moduleCatalog = ServiceLocator.Current.GetInstance<IModuleCatalog>();
            this.moduleManager = ServiceLocator.Current.GetInstance<IModuleManager>();
            this.dependsOn = new Collection<string>(moduleCatalog.Modules.Select(x => x.ModuleName).ToArray());

            Log.Debug($"Modules which will be used as dependencies: {dependsOn.DumpToString()}");

            LoadPackedModules();
        }

        private Assembly AssemblyLoadContextOnResolving(AssemblyLoadContext sender, AssemblyName args)
        {
            // Requests for a specific culture, such as satellite resource assemblies, return null
            // so the runtime's normal probing handles them. Only culture-less or "neutral" names
            // are looked up in module folders, once InnerLoad has set the catalog.
            if (moduleCatalog == null || !string.IsNullOrEmpty(args.CultureName) && !string.Equals(args.CultureName, ResourceAllSpecifiedCultures, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
                
            // For a Ref of "C:\App\Modules\Mods\A.dll" the folder is "C:\App\Modules\Mods". Empty
            // Refs, missing folders and repeated folders are dropped.
            var referencedModulesFiles = this.moduleCatalog.Modules.Select(x => x.Ref)
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(Path.GetDirectoryName)
                .Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x)).Distinct().ToArray();
                
            for (var folderIdx = 0; folderIdx < referencedModulesFiles.Length; folderIdx++)
            {
                var folder = referencedModulesFiles[folderIdx];
                if (string.IsNullOrEmpty(folder))
                {
                    continue;
                }

                var librarianDll = default(string);
                librarianDll = Path.Combine(folder, $"{args.Name}.dll");

                if (!File.Exists(librarianDll))
                {
                    continue;
                }
                    
                return sender.LoadFromAssemblyPath(librarianDll);
            }

            return null;
        }
            
        /// <summary>
        /// Each archive "X.ext" is extracted into Modules\X, replacing any earlier folder of that
        /// name, and the archive is deleted afterwards. Extracted folders therefore persist and are
        /// scanned on later runs without re-extraction.
        /// </summary>
        private void ProcessModulesDirectory()
        {
            if (!ModulesDirectory.Exists)
            {
                throw new InvalidOperationException($"Modules directory {ModulesDirectory} does not exist");
            }

            Log.Info("Processing modules directory...");
            Log.Debug($"Modules directory: {ModulesDirectory.Name}, looking for module archives...");
                
            // Only the top level is searched, so archives inside extracted folders are not
            // unpacked.
            var appModuleLoaderFiles = ModulesDirectory
                .GetFiles(AngularDirectoryPattern, SearchOption.TopDirectoryOnly)
                .Where(x => AllowedExtensions.Contains(x.Extension))
                .ToArray();
                    
            Log.Debug($"Found {appModuleLoaderFiles.Length} archives in modules directory {ModulesDirectory}:\n\t{appModuleLoaderFiles.Select(x => x.Name).DumpToString()}");
                
            for (var index = 0; index < appModuleLoaderFiles.Length; index++)
            {
                var zipFile = appModuleLoaderFiles[index];
                Log.Debug($"Processing file {zipFile}...");
                var tempFolderName = Path.GetFileNameWithoutExtension(zipFile.Name);
                var tempDir = GetTempDirectoryNameFor(tempFolderName);
                // A leftover folder is removed first so that files from an older extraction do not
                // mix with the new content. If the delete silently leaves the folder, processing
                // stops with an exception.
                if (tempDir.Exists)
                {
                    Log.Info($"Removing temp directory of {tempFolderName}: {tempDir}...");
                    tempDir.Delete(true);
                    tempDir.Refresh();
                    if (tempDir.Exists)
                    {
                        throw new ApplicationException($"Failed to remove temp directory {tempDir}");
                    }
                }

                UnPackDllFromFile(tempFolderName, zipFile, tempDir);
            }
        }

        /// <summary>
        /// The name given is the archive name without its extension: "Mods.zip" maps to
        /// Modules\Mods.
        /// </summary>
        private DirectoryInfo GetTempDirectoryNameFor(string zipFile)
        {
            var tempDirName = Path.Combine(ModulesDirectory.FullName, zipFile);
            return new DirectoryInfo(tempDirName);
        }

        /// <summary>
        /// zipFile is the extension-less archive name and is used only in log messages; file is the
        /// archive itself.
        /// </summary>
        private static void UnPackDllFromFile(string zipFile, FileInfo file, DirectoryInfo tempDir)
        {
            using var benchmark = new BenchmarkTimer($"Unpacking {file.Name}", Log);
            
            Log.Info($"Processing module update file {zipFile}...");
            Log.Debug($"Unpacking {zipFile} (tempDir: {tempDir}, originalFile: {file.FullName}, size: {file.Length})...");
            if (file.Extension == ApplyTempDirSuffix)
            {
                Log.Debug($"Unpacking {file.FullName} as 7zip archive...");
                using var extractor = new SevenZipExtractor(file.FullName)
                {
                    PreserveDirectoryStructure = true
                };
                extractor.ExtractArchive(tempDir.FullName);
            }
            else
            {
                Log.Debug($"Unpacking {file.FullName} as sharp compressed archive...");
                // ExtractFullPath keeps the archive's inner folder layout, like
                // PreserveDirectoryStructure on the 7-Zip branch.
                ArchiveFactory.WriteToDirectory(file.FullName, tempDir.FullName, new ExtractionOptions
                {
                    ExtractFullPath = true,
                    // Overwrite existing files.
                    Overwrite = true,
                    PreserveAttributes = true,
                    PreserveFileTime = true
                });
            }
            // The DirectoryInfo caches its state, so Refresh is needed before Exists reflects the
            // extraction.
            tempDir.Refresh();
            
            if (!tempDir.Exists)
            {
                throw new ApplicationException($"{zipFile} was not extracted data to dir {tempDir}");
            }
            Log.Debug($"Successfully unpacked {file} archive");

            Log.Info($"Unpacked {zipFile} archive, removing it so it won't be processed again");
            // The archive is deleted only after the extraction succeeded; a throw above leaves it
            // in place for the next run.
            file.Delete();
        }

        private void LoadPackedModules()
        {
            // Loaded assemblies and their file and product versions are collected only for the
            // debug table logged below.
            var loadedAssemblies = GetLoadedAssemblies()
                .Select(x => new
                {
                    x.FullName,
                    x.Location,
                    FileVersionInfo = !string.IsNullOrEmpty(x.Location) && File.Exists(x.Location)
                        ? FileVersionInfo.GetVersionInfo(x.Location)
                        : null
                })
                .Select(x => new
                {
                    x.FullName,
                    FileVersion = x.FileVersionInfo?.FileVersion,
                    ProductVersion = x.FileVersionInfo?.ProductVersion,
                    x.Location
                })
                .ToArray();

            Log.Debug($"Loaded assemblies:\n{loadedAssemblies.ToStringTable()}");

            var registeredModules = moduleCatalog.Modules.ToArray();
            var assembliesNames = registeredModules
                .Select(x => new {
                    x.ModuleName,
                    x.ModuleType,
                    x.Ref,
                    x.State,
                    x.InitializationMode,
                    x.DependsOn
                })
                .ToStringTable();
            
            Log.Debug($"Registered modules:\n{assembliesNames}");

            // Archives are extracted before the file scan, so their contents are found in the same
            // pass.
            if (ModulesDirectory.Exists)
            {
                ProcessModulesDirectory();
            }
            else
            {
                Log.Warn($"Modules directory {ModulesDirectory} did not exists, skipping modules processing");
            }
            
            // The base directory is scanned at the top level only, while Modules is scanned
            // recursively, including folders extracted just above.
            var staticFiles = new IEnumerable<FileInfo>[]
            {
                AppDomainDirectory.GetFiles(AngularDirectoryPattern, SearchOption.TopDirectoryOnly),
                ModulesDirectory.Exists ? ModulesDirectory.GetFiles(AngularDirectoryPattern, SearchOption.AllDirectories) : Enumerable.Empty<FileInfo>()
            };

            // Every file is read fully and parsed with dnlib without loading it into the runtime.
            // Unparsable files yield null and are removed, as are assemblies marked with
            // ReferenceAssemblyAttribute. The result has one row per IModule class, so a file
            // holding two module classes appears twice.
            var files = staticFiles
                .SelectMany(x => x)
                .Select(x => new
                {
                    dllFile = x, 
                    loadedAssemblyFiles = loadedAssemblies
                        .Where(y => !string.IsNullOrEmpty(y.Location))
                        .Select(y => new FileInfo(y.Location))
                        .Where(y => y.Exists)
                        .ToArray()
                })
                .Select(
                    x => new
                    {
                        fileInfo = x,
                        moduleContext = ModuleDef.CreateModuleContext()
                    })
                .Select(
                    x => new
                    {
                        x.fileInfo,
                        x.moduleContext,
                        dllFileData = File.ReadAllBytes(x.fileInfo.dllFile.FullName)
                    })
                .Select(
                    x => new
                    {
                        x.fileInfo,
                        x.dllFileData,
                        module = LoadModuleDef(x.dllFileData, x.moduleContext, x.fileInfo.dllFile.FullName)
                    })
                .Select(
                    x => new
                    {
                        x.fileInfo,
                        x.module,
                        isReferenceAssembly = x.module?.Assembly?.CustomAttributes?.IsDefined(typeof(ReferenceAssemblyAttribute).FullName) ?? false
                    })
                .Where(x => x.module != null && x.isReferenceAssembly == false)
                .Select(
                    x => new
                    {
                        module = x.module, 
                        dllFile = x.fileInfo.dllFile
                    })
                .ToArray()
                .SelectMany(x => GetPublicClasses(x.module), (x, prismBootstrapper) => new {dllFile = x.dllFile, module = x.module, prismBootstrapper = prismBootstrapper})
                .ToArray();

            var extractedAssembliesFromAllFiles = files
                .Select(x => new
                {
                    dllFile = x.dllFile.FullName,
                    assemblyVersion = x.module.Metadata.VersionString,
                    prismBootstrapper = x.prismBootstrapper.AssemblyQualifiedName
                })
                .ToStringTable();

            Log.Debug($"Extracted module candidates from all static files ({files.Length}):\n{extractedAssembliesFromAllFiles}");
            
            for (var fileIdx = 0; fileIdx < files.Length; fileIdx++)
            {
                var file = files[fileIdx];
                
                // Matched by attribute type name in metadata. Any such attribute excludes the
                // class from discovery.
                var discoverableAttribute = FindCustomAttributes<IgnoreOnDiscoveryModule>(file.prismBootstrapper);
                
                if (discoverableAttribute.Any())
                {
                    Log.Debug($"Module {file.dllFile} is marked as not discoverable ({nameof(IgnoreOnDiscoveryModule)})");
                    continue;
                }

                Log.Debug($"Trying add module from {file.dllFile}...");
                
                // Matched by assembly-qualified type name. If the same assembly sits both in the
                // base directory and under Modules, the second copy is skipped once the first has
                // been added in lazy mode.
                var existingModule = moduleCatalog.Modules.FirstOrDefault(x => x.ModuleType == file.prismBootstrapper.AssemblyQualifiedName);

                if (existingModule != null)
                {
                    Log.Debug($"Skipping {file} as there is a module with the same type already discovered: {existingModule.ModuleName} ({existingModule.Ref})");
                    continue;
                }
                    
                // Lazy mode only records the module as on-demand with a Ref to its file. Otherwise
                // the file is read again and its bytes passed to LoadModuleByArray.
                if (appArguments.IsLazyMode)
                {
                    var moduleInfo = CreateModuleInfo(file.prismBootstrapper, file.dllFile);
                        
                    Log.Debug($"Created externally loaded module {moduleInfo}");
                        
                    moduleCatalog.AddModule(moduleInfo);
                }
                else
                {
                    var data = File.ReadAllBytes(file.dllFile.FullName);
                    LoadModuleByArray(data, file.dllFile.FullName);
                }
            }
        }

        /// <summary>
        /// For a class "Foo.MainModule" the name is "Prism.Modularity.IModule:Foo.MainModule". Two
        /// assemblies that define the same full type name therefore produce the same ModuleName,
        /// and the catalog's AddModule throws for the second.
        /// </summary>
        private ModuleInfo CreateModuleInfo(TypeDef prismBootstrapper, FileInfo dllFile)
        {
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = IModuleName + ":" + prismBootstrapper.FullName,
                ModuleType = prismBootstrapper.AssemblyQualifiedName,
                Ref = dllFile.FullName,
                DependsOn = this.dependsOn
            };
        }
        
        private ModuleInfo CreateModuleInfo(TypeDef prismBootstrapper, string dllFile)
        {
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = IModuleName + ":" + prismBootstrapper.FullName,
                ModuleType = prismBootstrapper.AssemblyQualifiedName,
                Ref = dllFile,
                DependsOn = this.dependsOn
            };
        }

        /// <summary>
        /// Keeps non-abstract classes whose own interface list names IModule. A class that gets
        /// IModule only through a base class is not matched. GetTypes includes nested types.
        /// </summary>
        private static TypeDef[] GetPublicClasses(ModuleDefMD moduleDef)
        {
            return moduleDef.GetTypes()
                .Where(x => x.HasInterfaces)
                .ToArray()
                .Where(x => x.IsClass && x.IsAbstract == false)
                .Where(x => x.Interfaces.Any(a => a.Interface.FullName == IModuleName))
                .ToArray();
        }

        /// <summary>
        /// Dynamic assemblies are excluded, both public AssemblyBuilder instances and the runtime's
        /// internal builder type matched by name. Assemblies without a Location are excluded too,
        /// such as ones loaded from a byte stream.
        /// </summary>
        private static IEnumerable<Assembly> GetLoadedAssemblies() => AppDomain.CurrentDomain.GetAssemblies()
            .Cast<Assembly>()
            .Where(x => !(x is AssemblyBuilder) && x.GetType().FullName != "System.Reflection.Emit.InternalAssemblyBuilder" && !string.IsNullOrEmpty(x.Location))
            .ToArray();

        /// <summary>
        /// Returns null instead of throwing, so one bad file, such as a text file in Modules, does
        /// not stop the whole scan.
        /// </summary>
        private static ModuleDefMD LoadModuleDef(byte[] dllFileData, ModuleContext moduleContext, string originalFile = null)
        {
            try
            {
                return ModuleDefMD.Load(dllFileData, moduleContext);
            }
            catch (BadImageFormatException ex)
            {
                Log.Warn($"Bad image format for {(string.IsNullOrEmpty(originalFile) ? "AnyAssembly" : "assembly: " + originalFile)}, length: {dllFileData.Length}, reason: {ex.Message}");
                return null;
            }
            catch (Exception ex)
            {
                Log.Warn($"Generic exception at loading new assebmly (len: {dllFileData.Length})", ex);
                return null;
            }
        }

        /// <summary>
        /// The assembly is loaded from an in-memory copy, so its Location is empty and
        /// GetLoadedAssemblies will not list it.
        /// </summary>
        private static Assembly LoadAssemblyFromBytes(AssemblyLoadContext loadContext, byte[] dllFileContents)
        {
            Log.Debug($"Trying to load assembly into {loadContext} from binary array (len: {dllFileContents.Length})...");
                
            using var stream = new MemoryStream(dllFileContents);
                
            var loadedAssembly = loadContext.LoadFromStream(stream);
                
            var assemblyName = loadedAssembly.GetName().Name;

            var assemblyInfo = new
            {
                fullname = loadedAssembly.FullName,
                entrypoint = loadedAssembly.EntryPoint,
                version = loadedAssembly.ImageRuntimeVersion,
                isTrusted = loadedAssembly.IsFullyTrusted
            };

            Log.Debug($"Assembly loaded into memory: {assemblyName}, {dllFileContents.Length}, fullName {assemblyInfo}");

            return loadedAssembly;
        }

        /// <summary>
        /// Attributes are matched by the full name of T. A source without attributes gets an empty
        /// result rather than null.
        /// </summary>
        private static IEnumerable<CustomAttribute> FindCustomAttributes<T>(IHasCustomAttribute source)
        {
            if (!source.HasCustomAttributes)
            {
                return ArraySegment<CustomAttribute>.Empty;
            }

            return source.CustomAttributes.FindAll(typeof(T).FullName).ToArray();
        }
    }
}
