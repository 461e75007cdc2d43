/*
 * Discovers application modules at startup: InnerLoad fetches the module catalog and manager from
 * the service locator, then scans the application folder and the Modules folder. Archives (.zip,
 * .7z, .rar) found in Modules are first unpacked into a folder named after the archive and then
 * deleted. Every DLL is parsed with dnlib without being loaded into the runtime, and each
 * non-abstract class implementing IAppBootstrapper becomes a module. In lazy mode that module is
 * registered on demand; otherwise its bytes are loaded at once. The constructor points SevenZip at
 * 7z.dll and hooks assembly resolution, and Dispose removes that hook.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using LorraLia.Shared.Services;
using dnlib.DotNet;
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
        /// Archives with this extension go through the native 7-Zip library; every other indexed
        /// extension goes through SharpCompress.
        /// </summary>
        private const string CompressedFileExtension = ".7z";
        
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppModuleCatalog));
        
        /// <summary>
        /// Archive extensions picked up in Modules. The set uses the default case-sensitive
        /// comparer, so an upper-case extension such as .ZIP is not matched.
        /// </summary>
        private static readonly HashSet<string> IndexedFileExt = new HashSet<string>(new[]
        {
            ".zip",
            CompressedFileExtension,
            ".rar"
        });

        /// <summary>
        /// Full name of the interface a type must declare to count as a module entry point. It is
        /// compared as a string against dnlib metadata, so the module and the app must agree on
        /// namespace and name.
        /// </summary>
        private static readonly string PrismBootstrapperName = typeof(IAppBootstrapper).FullName;
        private static readonly string ModuleDirectory = "Modules";
        private static readonly string DllFileFilter = "*.dll";
        /// <summary>
        /// The only non-empty culture name for which the resolver still probes module folders.
        /// </summary>
        private static readonly string SatelliteResourceLanguage = "languages";

        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private readonly IAppArguments appArguments;
        /// <summary>
        /// Names of every module already in the catalog when InnerLoad ran. Each lazily discovered
        /// module gets this same collection as its dependencies, so Prism initializes those modules
        /// first.
        /// </summary>
        private Collection<string> modulesDependsOn;
        /// <summary>
        /// Stays null until InnerLoad fills it from the service locator.
        /// </summary>
        private IModuleManager moduleManager;
        /// <summary>
        /// Stays null until InnerLoad sets it, and the resolver returns null while it is unset.
        /// </summary>
        private IModuleCatalog moduleCatalog;
        private readonly DirectoryInfo modulesDirectory;
        private readonly DirectoryInfo appDomaindirectory;

        /// <summary>
        /// Throws FileNotFoundException before any event is hooked when 7z.dll is missing. The path
        /// is chosen by process bitness: a 64-bit process uses Tools/x64/7z.dll under the
        /// application directory, a 32-bit one Tools/x86/7z.dll. Modules is resolved against the
        /// AppDomain base directory, not the ApplicationDirectory argument.
        /// </summary>
        public AppModuleCatalog(IAppArguments appArguments)
        {
            appDomaindirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            this.appArguments = appArguments;
            modulesDirectory = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ModuleDirectory));
            Log.Debug($"Loading modules, {nameof(Environment.Is64BitProcess)}: {Environment.Is64BitProcess}");
            var pathToSevenZipDll = Path.Combine(appArguments.ApplicationDirectory.FullName, Environment.Is64BitProcess ? @"Tools/x64/" : @"Tools/x86/", @"7z.dll");
            Log.Debug($"7-Zip Dll path: {pathToSevenZipDll}");
            if (!File.Exists(pathToSevenZipDll))
            {
                throw new FileNotFoundException("Required shared library (7z.dll) not found", pathToSevenZipDll);
            }
            // Must run before any .7z module is extracted, because SevenZipExtractor needs the
            // native library path.
            SevenZipExtractor.SetLibraryPath(pathToSevenZipDll);

            // Registered so that Dispose detaches the Resolving handler added just below.
            Disposable.Create(UnsubscribeEventHandlers)
                .AddTo(disposables);

            // Lets the default context find a module's dependencies next to the module DLLs when
            // its own probing fails.
            AssemblyLoadContext.Default.Resolving += ResolveAssembliesFromAppSubfolders;
            Log.Debug($"Looking for modules, {nameof(ModulesDirectory)}: {ModulesDirectory}");
            Disposable.Create(() => Log.Info($"Disposing {nameof(AppModuleCatalog)}"))
                .AddTo(disposables);
        }

        /// <summary>
        /// Requires Modules to exist. Each archive is unpacked to a sibling folder named after it
        /// without the extension, e.g. Modules/Foo.zip goes to Modules/Foo. An existing folder is
        /// removed first so files from an earlier extraction do not linger. If two archives share a
        /// base name, such as Foo.zip and Foo.7z, the later one in the listing replaces the earlier
        /// one's folder.
        /// </summary>
        private void ProcessDirectoryWithArchivedModules()
        {
            if (!ModulesDirectory.Exists)
            {
                throw new InvalidOperationException($"Modules directory {ModulesDirectory} does not exist");
            }
            Log.Info("Will try to unpack all packed modules");
            Log.Debug($"Looking for packed modules in directory {ModulesDirectory.Name}");
            var filesToUnpack = ModulesDirectory.GetFiles("*.*").Where(x => IndexedFileExt.Contains(x.Extension)).ToArray();
            Log.Debug($"Found {filesToUnpack.Length} files to unpack in {ModulesDirectory}: {filesToUnpack.Select(x => x.Name).DumpToString()}");
            for (var index = 0; index < filesToUnpack.Length; index++)
            {
                var fileInfo = filesToUnpack[index];
                var name = Path.GetFileNameWithoutExtension(fileInfo.Name);
                Log.Debug($"Module {fileInfo}");
                var unpackDirectory = CreateUnpackDirectory(name);
                if (unpackDirectory.Exists)
                {
                    Log.Info($"Extracted files for {name} are already existing at {unpackDirectory}, re-extracting");
                    unpackDirectory.Delete(recursive: true);
                    // DirectoryInfo caches Exists, so it must be refreshed before it can show the
                    // deletion.
                    unpackDirectory.Refresh();
                    if (unpackDirectory.Exists)
                    {
                        throw new ApplicationException($"Directory {unpackDirectory} still exists after deletion");
                    }
                }
                UnpackArchivedModuleToDirectory(name, fileInfo, unpackDirectory);
            }
            
        }
        
        private DirectoryInfo CreateUnpackDirectory(string name)
        {
            return new DirectoryInfo(Path.Combine(ModulesDirectory.FullName, name));
        }

        /// <summary>
        /// Extracts into unpackDirectory and deletes the archive on success, so the next start does
        /// not unpack it again. If extraction throws, the archive stays in place.
        /// </summary>
        private static void UnpackArchivedModuleToDirectory(string name, FileInfo zipFile, DirectoryInfo unpackDirectory)
        {
            using var timer = new BenchmarkTimer($"Unpacking module {zipFile.Name}", Log);
            Log.Info($"Unpacking archived module {name}");
            Log.Debug($"Unpacking archived module {name}, directory: {unpackDirectory}, module file: {zipFile.FullName}, file size: {zipFile.Length}");
            if (zipFile.Extension == CompressedFileExtension)
            {
                Log.Debug($"Extracting 7z archived module, module file: {zipFile.FullName}");
                using (var archive = new SevenZipExtractor(zipFile.FullName))
                {
                    archive.PreserveDirectoryStructure = true;
                    archive.ExtractArchive(unpackDirectory.FullName);
                }
            }
            else
            {
                Log.Debug($"Extracting archived module, module file: {zipFile.FullName}");
                // Handles .zip and .rar. Full paths with Overwrite recreate the archive's folder
                // layout over anything already there.
                ArchiveFactory.WriteToDirectory(
                    zipFile.FullName, unpackDirectory.FullName,
                    new ExtractionOptions
                    {
                        ExtractFullPath =  true,
                        PreserveFileTime = true,
                        Overwrite = true,
                        PreserveAttributes = true
                    });
            }
            // Refreshed because the cached state predates extraction. An archive that produced no
            // folder counts as a failure, and the archive is kept.
            unpackDirectory.Refresh();
            if (!unpackDirectory.Exists)
            {
                throw new ApplicationException($"Unable to unpack package {name}, file does not exist: {unpackDirectory}");
            }
            Log.Debug($"Deleting file {zipFile}");
            zipFile.Delete();
            Log.Info($"Successfully unpacked package {name}, archive removed");
        }

        /// <summary>
        /// Runs only after InnerLoad has set moduleCatalog. Scans the top-level DLLs of the
        /// application folder and all DLLs under Modules, including any just unpacked.
        /// </summary>
        private void ProcessDirectoryWithOpenModules()
        {
            // Feeds only the debug table of loaded assemblies with their file and product
            // versions; dynamic and stream-loaded assemblies are excluded by
            // GetCurrentDomainAssemblies.
            var loadedAssemblies = GetCurrentDomainAssemblies()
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
            Log.Debug($"Debug info:\n{loadedAssemblies.ToStringTable()}");

            var catalogModules = moduleCatalog.Modules.ToArray();
            Log.Debug($"Module catalog:\n{catalogModules.Select(x => new {x.ModuleName, x.ModuleType, x.Ref, x.State, x.InitializationMode, x.DependsOn}).ToStringTable()}");

            if (ModulesDirectory.Exists)
            {
                ProcessDirectoryWithArchivedModules();
            }
            else
            {
                Log.Warn($"Modules directory {ModulesDirectory} doesn't exist!");
            }

            // Each file is read into memory and parsed by dnlib in its own module context, so
            // nothing is loaded into the runtime here. Files that are not .NET assemblies yield
            // null from LoadAssembly and are dropped. Reference assemblies marked with
            // ReferenceAssemblyAttribute are dropped as well.
            var assemblies = new[]
                {
                    AppDomainDirectory.GetFiles(DllFileFilter, SearchOption.TopDirectoryOnly),
                    ModulesDirectory.Exists ? ModulesDirectory.GetFiles(DllFileFilter, SearchOption.AllDirectories) : Enumerable.Empty<FileInfo>(),
                }
                .SelectMany(x => x)
                .Select(dllFile => new
                {
                    dllFile,
                    loadedAssemblyFiles = loadedAssemblies
                        .Where(y => !string.IsNullOrEmpty(y.Location))
                        .Select(y => new FileInfo(y.Location))
                        .Where(y => y.Exists)
                        .ToArray()
                })
                .Select(x => new { x, moduleContext = ModuleDef.CreateModuleContext() })
                .Select(x => new { x, dllFileData = File.ReadAllBytes(x.x.dllFile.FullName) })
                .Select(x => new { x, module = LoadAssembly(x.dllFileData, x.x.moduleContext, x.x.x.dllFile.FullName) })
                .Select(x => new { x, isReferenceAssembly = x.module?.Assembly?.CustomAttributes?.IsDefined(typeof(ReferenceAssemblyAttribute).FullName) ?? false })
                .Where(x => x.x.module != null && !x.isReferenceAssembly)
                .Select(x => new {x.x.module, x.x.x.x.x.dllFile})
                .ToArray();

            // One entry per bootstrapper type, so a DLL with two entry-point classes appears twice
            // and a DLL with none drops out.
            var candidateTypes = assemblies
                .SelectMany(x => GetTypesFromModule(x.module), (x, type) => new {dllFile = x.dllFile, module = x.module, prismBootstrapper = type})
                .ToArray();
            Log.Debug($"Loaded {candidateTypes.Length} modules\n{candidateTypes.Select(x => new {x.dllFile.FullName, x.module.Metadata.VersionString, x.prismBootstrapper.AssemblyQualifiedName}).ToStringTable()}");
            foreach (var typeToFind in candidateTypes)
            {
                // Checked by attribute full name on the dnlib type, so the attribute takes effect
                // without loading the assembly.
                if (FindAttributes<IgnoreOnDiscoveryModule>(typeToFind.prismBootstrapper).Any())
                {
                    Log.Debug($"Type {typeToFind.dllFile} is marked as {nameof(IgnoreOnDiscoveryModule)}, ignored");
                    continue;
                }
                Log.Debug($"Detected PrismBootstrapperName {typeToFind.dllFile}");

                // Matching is by assembly-qualified type name, so a type already in the catalog,
                // whether registered before InnerLoad or earlier in this loop, is skipped.
                var existingModule = moduleCatalog.Modules.FirstOrDefault(x => x.ModuleType == typeToFind.prismBootstrapper.AssemblyQualifiedName);
                if (existingModule != null)
                {
                    Log.Debug($"Module (name: {existingModule.ModuleName}, path: {existingModule.Ref}) already present in catalog {typeToFind}");
                    continue;
                }
                // Lazy mode only records an on-demand ModuleInfo that points at the DLL path.
                // Otherwise the file is read again and its bytes are handed to
                // LoadModulesFromBytes.
                if (appArguments.IsLazyMode)
                {
                    var newModule = GetModuleInfoFromBootstrapper(typeToFind.prismBootstrapper, typeToFind.dllFile);
                    moduleCatalog.AddModule(newModule);
                    Log.Debug($"Found module:\n{newModule}");
                }
                else
                {
                    var dllFileData = File.ReadAllBytes(typeToFind.dllFile.FullName);
                    LoadModulesFromBytes(dllFileData, typeToFind.dllFile.FullName);
                }

            }
        }

        /// <summary>
        /// The name is Name_ plus the type's full name, e.g. Name_Foo.Bar.Module for class
        /// Foo.Bar.Module. Ref holds the full DLL path, whose folder the resolver later probes.
        /// </summary>
        private ModuleInfo GetModuleInfoFromBootstrapper(TypeDef typeDef, FileInfo fileInfo)
        {
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = $"Name_{typeDef.FullName}",
                ModuleType = typeDef.AssemblyQualifiedName,
                Ref = fileInfo.FullName,
                DependsOn = modulesDependsOn
            };
        }

        /// <summary>
        /// Same as the FileInfo overload, but takes the assembly location as a string.
        /// </summary>
        private ModuleInfo GetModuleInfoFromBootstrapper(TypeDef typeDef, string assemblyLocation)
        {
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = $"Name_{typeDef.FullName}",
                ModuleType = typeDef.AssemblyQualifiedName,
                Ref = assemblyLocation,
                DependsOn = modulesDependsOn
            };
        }

        public DirectoryInfo ModulesDirectory => modulesDirectory;

        public DirectoryInfo AppDomainDirectory => appDomaindirectory;

        /// <summary>
        /// Passes the file's full path along as the location of the bytes.
        /// </summary>
        public void LoadModulesFromBytes(byte[] buffer, FileInfo fileInfo)
        {
            LoadModulesFromBytes(buffer, fileInfo.FullName);
        }

        /// <summary>
        /// Disposing the registered disposables removes the Resolving handler and logs the
        /// disposal.
        /// </summary>
        public void Dispose()
        {
            disposables.Dispose();
        }

        /// <summary>
        /// Prism calls this to populate the catalog. The service locator must already be set. The
        /// dependency list is captured before scanning, so newly found modules depend only on
        /// modules registered earlier.
        /// </summary>
        protected override void InnerLoad()
        {
            Log.Debug($"Inner load. {nameof(CommonServiceLocator.ServiceLocator)}: {CommonServiceLocator.ServiceLocator.Current}, IsLocationProviderSet: {CommonServiceLocator.ServiceLocator.IsLocationProviderSet}");
            moduleCatalog = CommonServiceLocator.ServiceLocator.Current.GetInstance<IModuleCatalog>();
            moduleManager = CommonServiceLocator.ServiceLocator.Current.GetInstance<IModuleManager>();
            modulesDependsOn = new Collection<string>(moduleCatalog.Modules.Select(x => x.ModuleName).ToArray());
            Log.Debug($"Found modules in catalog: {modulesDependsOn.DumpToString()}");
            ProcessDirectoryWithOpenModules();
        }
    }
}
