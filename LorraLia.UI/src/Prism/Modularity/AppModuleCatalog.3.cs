/*
 * Finds Prism modules on disk and either loads them right away or registers them for on-demand
 * loading. The constructor points SevenZipSharp at the native 7-Zip library for the process
 * bitness and hooks the default load context's Resolving event; Dispose removes that hook.
 * InnerLoad takes the catalog and manager from the service locator and snapshots the current
 * module names. It then unpacks any module archives and scans every DLL with dnlib, without
 * loading it, for concrete classes implementing IApplicationInitializer. Each match is either
 * handed to LoadModuleFromData or added as an on-demand ModuleInfo, depending on the lazy-mode
 * arguments.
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
using System.Runtime.Loader;
using dnlib.DotNet;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using Prism.Modularity;
using SevenZip;
using SharpCompress.Archives;
using SharpCompress.Readers;

namespace LorraLia.UI.Prism.Modularity
{
    internal sealed partial class AppModuleCatalog : ModuleCatalog, IAppModuleLoader, IDisposable
    {
        private const string ArchiveFileExtension = ".7z";
        private static readonly IFluentLog Log = typeof(AppModuleCatalog).PrepareLogger();
        /// <summary>
        /// The lookup is case-insensitive. Only ".7z" files reach the check in
        /// SynchronizeModulesDirectory, because they are first selected by the "*.7z" mask.
        /// </summary>
        private static readonly HashSet<string> AnyModuleExtension = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ArchiveFileExtension, ".dll", ".exe" };
        /// <summary>
        /// Discovery matches interfaces by this full type name string alone, with no check on the
        /// assembly that defines them.
        /// </summary>
        private static readonly string PrismBootstrapperInterface = $"{typeof(IApplicationInitializer).FullName}";
        private static readonly string DllModuleFileMask = "*.dll";
        /// <summary>
        /// HandleAssemblyResolving compares requested culture names against this value, ignoring
        /// case.
        /// </summary>
        private static readonly string SupportedCultureName;
        
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private readonly DirectoryInfo appDomainDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        private readonly IAppArguments appArguments;
        private readonly DirectoryInfo modulesFolder;
        
        /// <summary>
        /// Snapshot of the module names present when InnerLoad ran. The same collection instance
        /// becomes DependsOn for every on-demand module created here.
        /// </summary>
        private Collection<string> moduleNames;
        private IModuleManager moduleManager;
        private IModuleCatalog moduleCatalog;
        
        public AppModuleCatalog(IAppArguments appArguments)
        {
            this.appArguments = appArguments;
            modulesFolder = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppConstants.ModulesDirectoryName));

            Log.Debug($"{nameof(Environment.Is64BitProcess)}: {Environment.Is64BitProcess}");
            // Resolves to "<ApplicationDirectory>/x64/7zxa.dll" in a 64-bit process and to the x86
            // folder otherwise. A missing file stops construction.
            var fullFilePath = Path.Combine(appArguments.ApplicationDirectory.FullName, (Environment.Is64BitProcess ? "x64" : "x86"), "7zxa.dll");
            Log.Debug($"7Zip DLL path: {fullFilePath}");
            if (!File.Exists(fullFilePath))
            {
                throw new FileNotFoundException("Failed to find 7zip dll", fullFilePath);
            }

            SevenZipBase.SetLibraryPath(fullFilePath);
            Log.Debug($"{nameof(ModulesDirectory)}: {ModulesDirectory}");
            // The unsubscribe action is queued in disposables before the handler is attached, so
            // Dispose detaches HandleAssemblyResolving.
            disposables.Add(Disposable.Create(UnsubscribeFromAssemblyResolving));
            AssemblyLoadContext.Default.Resolving += HandleAssemblyResolving;
            disposables.Add(Disposable.Create(() => Log.Info("Module catalog has been disposed")));
        }

        public DirectoryInfo ModulesDirectory => modulesFolder;
        
        public DirectoryInfo AppDomainDirectory => appDomainDirectory;
        
        public void LoadModulesFromBytes(byte[] fileData, FileInfo fileInfo)
        {
            LoadModuleFromData(fileData, fileInfo.FullName);
        }

        public void Dispose()
        {
            disposables.Dispose();
        }

        protected override void InnerLoad()
        {
            Log.Debug($"Inner load triggered, service-locator: {CommonServiceLocator.ServiceLocator.Current}(set: {CommonServiceLocator.ServiceLocator.IsLocationProviderSet})");
            // Catalog lookups, additions and module directories below all go through this resolved
            // catalog. Until it is set, HandleAssemblyResolving declines every request.
            moduleCatalog = CommonServiceLocator.ServiceLocator.Current.GetInstance<IModuleCatalog>();
            moduleManager = CommonServiceLocator.ServiceLocator.Current.GetInstance<IModuleManager>();

            moduleNames = new Collection<string>(moduleCatalog.Modules.Select(x => x.ModuleName).ToArray());

            Log.Debug($"Modules to load: {moduleNames.DumpToString()}");
            RegisterPrismModulesFromModulesDirectory();
        }

        private Assembly HandleAssemblyResolving(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            // A satellite request for any culture other than SupportedCultureName is declined at
            // once. Requests with no culture name go on to the directory search.
            if (!string.IsNullOrEmpty(assemblyName.CultureName) && !string.Equals(assemblyName.CultureName, SupportedCultureName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (moduleCatalog == null)
            {
                return null;
            }

            // Candidate folders are the distinct, existing directories of every registered
            // module's Ref path. For Ref "Modules\Foo\Foo.dll" the folder is "Modules\Foo".
            var moduleDirectories = moduleCatalog.Modules
                .Select(x => x.Ref)
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => Path.GetDirectoryName(x))
                .Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x))
                .Distinct()
                .ToArray();

            foreach (var moduleDirectory in moduleDirectories)
            {
                if (string.IsNullOrEmpty(moduleDirectory))
                {
                    continue;
                }

                // A request for "Bar" in folder "Modules\Foo" probes "Modules\Foo\Bar.dll". The
                // first folder in catalog order that holds the file wins, and null lets other
                // resolvers try.
                var assemblyFileName = assemblyName.Name + ".dll";
                var assemblyPath = Path.Combine(moduleDirectory, assemblyFileName);
                if (File.Exists(assemblyPath))
                {
                    return context.LoadFromAssemblyPath(assemblyPath);
                }
            }

            return null;
        }

        /// <summary>
        /// Decides whether a bootstrapper type name was requested by a name from the arguments. It
        /// accepts an exact match or a suffix match, both ignoring case, so "XFooModule" matches
        /// "FooModule". A trailing ".resources" is stripped and the test repeated.
        /// </summary>
        private bool IsPrismDependency(string assemblyName, string name)
        {
            if (string.Equals(name, assemblyName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            
            if (assemblyName.EndsWith(name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (assemblyName.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
            {
                return IsPrismDependency(assemblyName.Substring(0, assemblyName.Length - ".resources".Length), name);
            }

            return false;
        }

        /// <summary>
        /// Replaces each module folder with the contents of its archive. It throws if the modules
        /// directory is missing or an old folder cannot be removed.
        /// </summary>
        private void SynchronizeModulesDirectory()
        {
            if (!ModulesDirectory.Exists)
            {
                throw new InvalidOperationException($"Failed to find modules directory: {ModulesDirectory}");
            }

            Log.Info("Synchronizing modules from archives");
            Log.Debug($"Searching for archived modules in {ModulesDirectory.Name}");

            var archivedModules = ModulesDirectory.GetFiles($"*{ArchiveFileExtension}", SearchOption.TopDirectoryOnly).Where(x => AnyModuleExtension.Contains(x.Extension)).ToArray();
            Log.Debug($"Found {archivedModules.Length} archived modules in directory {ModulesDirectory}:\n{archivedModules.Select(x => x.Name).DumpToString()}");
            foreach (var archivedModule in archivedModules)
            {
                // "Foo.7z" unpacks into "<ModulesDirectory>/Foo".
                var unpackedModuleName = Path.GetFileNameWithoutExtension(archivedModule.Name);
                Log.Debug($"Processing archived module {archivedModule}");
                var moduleDirectory = FindModuleDirectory(unpackedModuleName);
                
                if (moduleDirectory.Exists)
                {
                    Log.Info($"[{unpackedModuleName}] Found existing module directory, trying to remove {moduleDirectory}");
                    // The old folder is deleted before extraction so files from a previous version
                    // do not stay beside the new ones.
                    moduleDirectory.Delete(recursive: true);
                    // DirectoryInfo caches Exists, so Refresh is needed before the check below can
                    // see the deletion.
                    moduleDirectory.Refresh();
                    if (moduleDirectory.Exists)
                    {
                        throw new ApplicationException($"Failed to delete old module directory: {moduleDirectory}");
                    }
                }
                UnpackModule(unpackedModuleName, archivedModule, moduleDirectory);
            }
        }

        private DirectoryInfo FindModuleDirectory(string name)
        {
            return new DirectoryInfo(Path.Combine(ModulesDirectory.FullName, name));
        }

        private static void UnpackModule(string name, FileInfo archivedModule, DirectoryInfo unpackedModuleDirectory)
        {
            using var benchmark = new BenchmarkTimer($"Module extraction {archivedModule.Name}", Log);
            Log.Info($"Unpacking {name}");
            Log.Debug($"[{name}] Module archive {archivedModule.FullName} ({archivedModule.Length} bytes) => {unpackedModuleDirectory.FullName}");
            // The comparison is ordinal and case-sensitive, so an archive named with ".7Z" takes
            // the SharpCompress branch instead.
            var isSevenZipArchive = archivedModule.Extension == ArchiveFileExtension;
            if (isSevenZipArchive)
            {
                Log.Debug($"Recognized SevenZip module archive {archivedModule.FullName}");
                using var archiveExtractor = new SevenZipExtractor(archivedModule.FullName);
                archiveExtractor.PreserveDirectoryStructure = true;
                archiveExtractor.ExtractArchive(unpackedModuleDirectory.FullName);
            }
            else
            {
                Log.Debug($"Module archive is not 7z archive, using SharpCompressor to unpack {archivedModule.FullName}");
                ArchiveFactory.WriteToDirectory(archivedModule.FullName, unpackedModuleDirectory.FullName, new ExtractionOptions()
                {
                    ExtractFullPath = true,
                    PreserveFileTime = true,
                    Overwrite = true,
                    PreserveAttributes = true,
                });
            }
            
            // Refresh re-reads the disk state, because the cached Exists could still be false from
            // before extraction.
            unpackedModuleDirectory.Refresh();
            if (!unpackedModuleDirectory.Exists)
            {
                throw new ApplicationException($"[{name}] Failed to unpack module, destination directory {unpackedModuleDirectory} does not exist");
            }
            Log.Debug($"The archive has been unpacked {archivedModule}");
            // The archive is deleted only after extraction succeeds, so on the next start the
            // unpacked folder is reused and not extracted again.
            archivedModule.Delete();
            Log.Info($"[{name}] The archive has been deleted");
        }

        private void RegisterPrismModulesFromModulesDirectory()
        {
            // Version rows of the already loaded, file-backed assemblies. They feed only the debug
            // table below.
            var versionRows = GetManagedAssemblies()
                .Select(
                    a => new
                    {
                        a.FullName,
                        a.Location,
                        FileVersionInfo = !string.IsNullOrEmpty(a.Location) && File.Exists(a.Location) ? FileVersionInfo.GetVersionInfo(a.Location) : null,
                    }).Select(
                    a => new
                    {
                        a.FullName,
                        FileVersion = a.FileVersionInfo?.FileVersion,
                        ProductVersion = a.FileVersionInfo?.ProductVersion,
                        a.Location,
                    }).ToArray();
            Log.Debug("Module folder files" + versionRows.ToStringTable());

            var dependsOnModules = moduleCatalog.Modules.ToArray();
            Log.Debug("Initial modules list:" + dependsOnModules.Select(x => new { x.ModuleName, x.ModuleType, x.Ref, x.State, x.InitializationMode, x.DependsOn }).ToStringTable());
            if (!ModulesDirectory.Exists)
            {
                Log.Warn($"Modules directory {ModulesDirectory} doesn't exist");
            }
            else
            {
                // Archives are unpacked before the DLL scan so that freshly extracted module DLLs
                // are picked up in the same pass.
                SynchronizeModulesDirectory();
            }
            
            // Scans top-level DLLs in the application folder plus every DLL under the modules
            // folder, recursively. Each file is read into memory and parsed by dnlib as metadata
            // only, so nothing here is loaded into the runtime.
            var files = new[]
                {
                    AppDomainDirectory.GetFiles(DllModuleFileMask, SearchOption.TopDirectoryOnly),
                    (ModulesDirectory.Exists ? ModulesDirectory.GetFiles(DllModuleFileMask, SearchOption.AllDirectories) : Enumerable.Empty<FileInfo>())
                }
                .SelectMany(x => x)
                .Select(file => new {dllFile = file, moduleContext = ModuleDef.CreateModuleContext()})
                .Select(x => new {x.dllFile, x.moduleContext, dllFileData = File.ReadAllBytes(x.dllFile.FullName)})
                .Select(
                    x => new
                    {
                        x.dllFile,
                        x.dllFileData,
                        x.moduleContext,
                        module = ReadDllModule(x.dllFileData, x.moduleContext, x.dllFile.FullName),
                    })
                .Select(
                    x => new
                    {
                        x.dllFile,
                        x.dllFileData,
                        x.moduleContext,
                        x.module,
                        isReferenceAssembly = x.module?.Assembly?.CustomAttributes?.IsDefined(typeof(System.Runtime.CompilerServices.ReferenceAssemblyAttribute).FullName) ?? false,
                    })
                .Where(x => x.module != null && x.isReferenceAssembly == false)
                .Select(x => new {x.module, x.dllFile})
                .SelectMany(x => GetModuleApplicationBaseType(x.module), (x, prismBootstrapper) => new {x.dllFile, x.module, prismBootstrapper})
                .ToArray();
            
            Log.Debug($"Found {files.Length} modules implementing PrismBootstrapperInterface:\n{files.Select(x => new {x.dllFile.FullName, x.module.Metadata.VersionString, x.prismBootstrapper.AssemblyQualifiedName}).ToStringTable()}");
            foreach (var dllModule in files)
            {
                // A bootstrapper type carrying IgnoreOnDiscoveryModule is left out entirely.
                if (GetCustomAttributes<IgnoreOnDiscoveryModule>(dllModule.prismBootstrapper).Any())
                {
                    Log.Debug($"Module dll {dllModule.dllFile} is marked with {nameof(IgnoreOnDiscoveryModule)}, skipping it");
                    continue;
                }

                Log.Debug($"Module dll {dllModule.dllFile} supports module interface, registering it");

                IModuleInfo dependsOnModule;
                // A catalog entry whose ModuleType equals this type's assembly-qualified name
                // already covers it, so the discovered file is not registered a second time.
                if ((dependsOnModule = moduleCatalog.Modules.FirstOrDefault(x => x.ModuleType == dllModule.prismBootstrapper.AssemblyQualifiedName)) != null)
                {
                    Log.Debug($"Referenced module {dependsOnModule.ModuleName}(ref: {dependsOnModule.Ref}) is solving dependency {dllModule}, it will be used instead");
                    continue;
                }

                // Outside lazy mode every discovered module is loaded now. In lazy mode only types
                // named by PrismModules, judged by IsPrismDependency, are loaded; the rest become
                // on-demand catalog entries.
                if (!appArguments.IsLazyMode || appArguments.PrismModules.Any(x => IsPrismDependency(dllModule.prismBootstrapper.Name, x)))
                {
                    // The bytes are read again from disk here rather than taken from the scan
                    // pipeline, whose results kept only the file and module.
                    var moduleData = File.ReadAllBytes(dllModule.dllFile.FullName);
                    LoadModuleFromData(moduleData, dllModule.dllFile.FullName);
                    continue;
                }

                var result = GetModuleInfo(dllModule.prismBootstrapper, dllModule.dllFile);
                Log.Debug($"Adding module {result} to prism module catalog");
                moduleCatalog.AddModule(result);
            }
        }

        /// <summary>
        /// Builds an on-demand entry named after the type's full name, with Ref set to the DLL's
        /// full path. That path is what HandleAssemblyResolving later uses to find neighbouring
        /// dependencies.
        /// </summary>
        private ModuleInfo GetModuleInfo(TypeDef typeDef, FileInfo fileInfo)
        {
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = $"{typeDef.FullName}",
                ModuleType = typeDef.AssemblyQualifiedName,
                Ref = fileInfo.FullName,
                DependsOn = moduleNames,
            };
        }
        
        /// <summary>
        /// Same as the FileInfo overload, except that the caller supplies Ref directly.
        /// </summary>
        private ModuleInfo GetModuleInfo(TypeDef typeDef, string moduleRef)
        {
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = $"{typeDef.FullName}",
                ModuleType = typeDef.AssemblyQualifiedName,
                Ref = moduleRef,
                DependsOn = moduleNames,
            };
        }

        /// <summary>
        /// Keeps concrete classes whose own interface list names IApplicationInitializer. GetTypes
        /// also yields nested types, so those are checked as well.
        /// </summary>
        private static TypeDef[] GetModuleApplicationBaseType(ModuleDefMD module)
        {
            return module.GetTypes()
                .Where(x => x.HasInterfaces)
                .Where(x => x.IsClass && !x.IsAbstract)
                .Where(x => x.Interfaces.Any(i => ((IFullName)i.Interface).FullName == PrismBootstrapperInterface))
                .ToArray();
        }

        /// <summary>
        /// Excludes dynamic assemblies, caught both by type and by the runtime's internal builder
        /// type name, and any assembly without a file Location, such as one loaded from a stream.
        /// </summary>
        private static Assembly[] GetManagedAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies().Cast<Assembly>().Where(x => x is not AssemblyBuilder && x.GetType().FullName != "System.Reflection.Emit.InternalAssemblyBuilder" && !string.IsNullOrEmpty(x.Location)).ToArray();
        }

        /// <summary>
        /// Returns null instead of throwing, so a single unreadable file only drops out of the
        /// scan.
        /// </summary>
        private static ModuleDefMD ReadDllModule(byte[] dllFileData, ModuleContext moduleContext, string filePath = null)
        {
            try
            {
                return ModuleDefMD.Load(dllFileData, moduleContext);
            }
            catch (BadImageFormatException e)
            {
                Log.Warn($"Module {(string.IsNullOrEmpty(filePath) ? "" : $"(file: {filePath}')")} is not a .NET DLL Module:\n[{dllFileData.Length} bytes]: {e.Message}");
                return null;
            }
            catch (Exception e)
            {
                Log.Warn($"[{dllFileData.Length} bytes] Failed to load module def", e);
                return null;
            }
        }

        /// <summary>
        /// An assembly loaded from a stream has an empty Location, so it is not listed by
        /// GetManagedAssemblies.
        /// </summary>
        private static Assembly LoadModuleFromData(AssemblyLoadContext context, byte[] data)
        {
            Log.Debug($"Loading module using context {context} from byte data, size: {data.Length}");
            using var stream = new MemoryStream(data);
            var moduleAssembly = context.LoadFromStream(stream);
            Log.Debug($"Loaded assembly {moduleAssembly.GetName().Name}, {data.Length} bytes:\n{new { moduleAssembly.FullName, moduleAssembly.EntryPoint, moduleAssembly.ImageRuntimeVersion, moduleAssembly.IsFullyTrusted }}");
            return moduleAssembly;
        }

        /// <summary>
        /// Attributes are matched by the full name of T, not by loaded type identity. A target with
        /// no attributes yields an empty sequence, never null.
        /// </summary>
        private static IEnumerable<CustomAttribute> GetCustomAttributes<T>(IHasCustomAttribute module)
        {
            if (!module.HasCustomAttributes)
            {
                return ArraySegment<CustomAttribute>.Empty;
            }
            return module.CustomAttributes.FindAll(typeof(T).FullName).ToArray();
        }

        /// <summary>
        /// Runs from disposables on Dispose. It uses the same method group as the subscription so
        /// that the handler is actually removed.
        /// </summary>
        private void UnsubscribeFromAssemblyResolving()
        {
            AssemblyLoadContext.Default.Resolving -= HandleAssemblyResolving;
        }
    }
}
