/*
 * Finds Prism modules at load time and either registers them for on-demand loading or loads their
 * bytes at once. InnerLoad reads the catalog and module manager from the service locator and
 * records the module names already registered. DiscoverModules then unpacks .7z archives in the
 * Modules folder into per-archive folders and parses DLLs in the base directory and the Modules
 * tree with dnlib, without loading them, to find concrete classes implementing IModule. The
 * constructor points SevenZip at the bundled 7z.dll and hooks default-context assembly resolution;
 * Dispose unhooks it.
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
    internal sealed partial class LorraLiaModuleCatalog : ModuleCatalog, IAppModuleLoader, IDisposable
    {
        /// <summary>
        /// Archives with exactly this extension go through SevenZip; ExtractArchive compares it
        /// with ordinal, case-sensitive equality.
        /// </summary>
        private const string ArchiveFormat = ".7z";
        private static readonly ILog Log = LogManager.GetLogger(typeof(LorraLiaModuleCatalog));

        /// <summary>
        /// Uses the default string comparer, so extension matching is case-sensitive: a file named
        /// Mod.7Z that GetFiles returns on Windows is dropped by the filter in
        /// ExtractModuleArchives.
        /// </summary>
        private static readonly HashSet<string> SupportedExtensions = new[] {ArchiveFormat, ".dll"}.ToHashSet();

        /// <summary>
        /// Full name of Prism's IModule, compared against dnlib interface names so candidate types
        /// are matched without loading their assemblies.
        /// </summary>
        private static readonly string PrismBootstrapperFullName = typeof(IModule).FullName;

        private static readonly string ModulesDirectoryName = "Modules";
        
        private static readonly string DllMask = "*.dll";
        /// <summary>
        /// Besides culture-neutral requests, OnResolving probes only satellite requests for this
        /// culture, matched case-insensitively.
        /// </summary>
        private static readonly string WpfCultureName = "wpf";

        private readonly IAppArguments appArguments;
        /// <summary>
        /// Holds the undo actions registered by the constructor; Dispose runs them, which unhooks
        /// the Resolving handler and logs the disposal.
        /// </summary>
        private readonly CompositeDisposable cleanup = new CompositeDisposable();

        /// <summary>
        /// Snapshot of the module names registered before discovery. Every dynamic ModuleInfo gets
        /// this same collection as DependsOn, so Prism treats each discovered module as depending
        /// on all of them.
        /// </summary>
        private Collection<string> dependsOnModules;
        private IModuleManager moduleManager;
        /// <summary>
        /// Set in InnerLoad; until then OnResolving declines every request.
        /// </summary>
        private IModuleCatalog moduleCatalog;

        public LorraLiaModuleCatalog(IAppArguments appArguments)
        {
            this.appArguments = appArguments;
            
            Log.Debug($"[{Environment.CurrentManagedThreadId}] SevenZip location: [{Environment.Is64BitProcess}] {Environment.Is64BitProcess}");
            
            // Picks the native library matching the process bitness, e.g. a 64-bit process uses
            // ApplicationDirectory\x64\7z.dll. Construction throws FileNotFoundException when it
            // is missing, so later extraction never reaches an unconfigured SevenZip.
            var sevenZipPath = Path.Combine(appArguments.ApplicationDirectory.FullName, Environment.Is64BitProcess ? "x64" : "x86", "7z.dll");
            Log.Debug($"SevenZip DLL path: {sevenZipPath}");
            if (!File.Exists(sevenZipPath))
            {
                throw new FileNotFoundException("7z.dll Not Found", sevenZipPath);
            }
            SevenZipCompressor.SetLibraryPath(sevenZipPath);

            Log.Debug($"Modules directory: {ModulesDirectory}");

            // Resolving is raised only after the default context fails to find an assembly, so
            // this handler acts as a fallback for module dependencies; the paired disposable
            // removes it so a disposed catalog stops answering.
            AssemblyLoadContext.Default.Resolving += OnResolving;
            cleanup.Add(Disposable.Create(() => AssemblyLoadContext.Default.Resolving -= OnResolving));

            cleanup.Add(Disposable.Create(() => Log.Info($"Disposing {nameof(LorraLiaModuleCatalog)}")));
        }

        /// <summary>
        /// Built from the AppDomain base directory, not from appArguments.ApplicationDirectory,
        /// which is used to locate 7z.dll.
        /// </summary>
        public DirectoryInfo ModulesDirectory { get; } = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ModulesDirectoryName));
       
        public DirectoryInfo AppDomainDirectory { get; } = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// Entry point for callers that already hold the module bytes; the file's full path is
        /// passed along as the module reference.
        /// </summary>
        public void LoadModulesFromBytes(byte[] dllBytes, FileInfo moduleFile)
        {
            LoadModules(dllBytes, moduleFile.FullName);
        }

        public void Dispose()
        {
            cleanup.Dispose();
        }
        
        /// <summary>
        /// Discovered modules are added to the IModuleCatalog resolved from the service locator,
        /// which is not necessarily this instance.
        /// </summary>
        protected override void InnerLoad()
        {
            Log.Debug($"Instance of IModuleCatalog: {ServiceLocator.Current}, Is location provider set: {ServiceLocator.IsLocationProviderSet}");
            moduleCatalog = ServiceLocator.Current.GetInstance<IModuleCatalog>();
            moduleManager = ServiceLocator.Current.GetInstance<IModuleManager>();

            // Copied into an array first, so modules added later during discovery do not join the
            // dependency list.
            dependsOnModules = new Collection<string>(moduleCatalog.Modules.Select(x => x.ModuleName).ToArray());
            Log.Debug($"Dependent modules: {dependsOnModules.DumpToString()}");

            DiscoverModules();
        }

        private Assembly OnResolving(AssemblyLoadContext context, AssemblyName args)
        {
            // Satellite resource requests are declined unless the culture is empty or "wpf", so
            // only neutral assemblies and the "wpf" culture are searched in module folders, once
            // InnerLoad has set the catalog.
            if (moduleCatalog == null || !string.IsNullOrEmpty(args.CultureName) && !string.Equals(args.CultureName, WpfCultureName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Each registered Ref that has a directory part adds that directory once; e.g. Refs
            // Modules\A\A.dll and Modules\A\B.dll yield the single search path Modules\A.
            var searchPaths = moduleCatalog.Modules
                .Select(x => x.Ref)
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(Path.GetDirectoryName)
                .Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x))
                .Distinct()
                .ToArray();

            foreach (var path in searchPaths)
            {
                if (string.IsNullOrEmpty(path))
                {
                    continue;
                }

                // Probes by simple name plus .dll. The requested version is not compared, and the
                // first directory holding the file wins, in catalog order.
                var dllName = $"{args.Name}.dll";
                var searchPresumption = Path.Combine(path, dllName);
                if (File.Exists(searchPresumption))
                {
                    // Loads into the context that raised the event, which here is always the
                    // default context.
                    return context.LoadFromAssemblyPath(searchPresumption);
                }
            }

            return null;
        }

        private void ExtractModuleArchives()
        {
            // DiscoverModules calls this only after its own existence check, so reaching this
            // throw means the folder vanished in between.
            if (!ModulesDirectory.Exists)
            {
                throw new InvalidOperationException($"Modules directory {ModulesDirectory} does not exist");
            }

            Log.Info($"Extracting module archives");
            Log.Debug($"Looking for module archives in [{ModulesDirectory.Name}]");
            // GetFiles takes "*.7z" as a search pattern, so every file with that extension matches,
            // and the extension filter below can only narrow that set further.
            var archives = ModulesDirectory.GetFiles($"*{ArchiveFormat}", SearchOption.TopDirectoryOnly)
                .Where(x => SupportedExtensions.Contains(x.Extension))
                .ToArray();
            Log.Debug($"Found {archives.Length} module archive(s) in {ModulesDirectory}: {archives.Select(x => x.Name).DumpToString()}");

            foreach (var module in archives)
            {
                Log.Debug($"Considering module archive {module}");
                // The target folder is named after the archive without its extension:
                // Modules\Foo.7z unpacks to Modules\Foo.
                var moduleName = Path.GetFileNameWithoutExtension(module.Name);
                var moduleDir = GetDirectoryForArchive(moduleName);
                if (moduleDir.Exists)
                {
                    Log.Info($"Module [{moduleName}] dir already exists, removing it: {moduleDir}");
                    // A folder left from an earlier extraction is removed recursively so old files
                    // do not mix with the new contents; if it cannot be removed, the exception
                    // stops the whole discovery.
                    moduleDir.Delete(true);
                    moduleDir.Refresh();
                    if (moduleDir.Exists)
                    {
                        throw new ApplicationException($"Failed to remove module directory {moduleDir}");
                    }
                }

                ExtractArchive(moduleName, module, moduleDir);
            }
        }

        private DirectoryInfo GetDirectoryForArchive(string moduleName)
        {
            return new DirectoryInfo(Path.Combine(ModulesDirectory.FullName, moduleName));
        }

        private static void ExtractArchive(string moduleName, FileInfo fileArchive, DirectoryInfo unpackTarget)
        {
            // Disposed at method exit, so the timed scope covers both extraction and deletion of
            // the archive.
            using var sw = new BenchmarkTimer($"Unpacking module {fileArchive.Name}", Log);
            Log.Info($"Extracting module {moduleName}");
            Log.Debug($"Module [{moduleName}] will be unpacked to {unpackTarget}, archive: {fileArchive.FullName} ({fileArchive.Length}b)");
            // An exact, case-sensitive match selects SevenZip; any other extension goes through
            // SharpCompress.
            if (fileArchive.Extension == ArchiveFormat)
            {
                Log.Debug($"Trying to extract file {fileArchive.FullName} with SevenZip library");
                // PreserveDirectoryStructure keeps the archive's subfolders under the target
                // instead of flattening them.
                using var tmpFileStream = new SevenZipExtractor(fileArchive.FullName) {PreserveDirectoryStructure = true};
                tmpFileStream.ExtractArchive(unpackTarget.FullName);
            }
            else
            {
                Log.Debug($"Trying to extract file {fileArchive.FullName} with SharpCompress library");
                ArchiveFactory.WriteToDirectory(fileArchive.FullName, unpackTarget.FullName, new ExtractionOptions
                {
                    ExtractFullPath = true,
                    PreserveFileTime = true,
                    Overwrite = true,
                    PreserveAttributes = true,
                });
            }

            // Refresh is required because DirectoryInfo caches Exists from its first query, which
            // still reflects the deleted folder.
            unpackTarget.Refresh();
            if (!unpackTarget.Exists)
            {
                throw new ApplicationException($"Failed to unpack module {moduleName} to {unpackTarget}");
            }
            
            Log.Debug($"Module was successfully unpacked, archive: {fileArchive}");
            // The archive is deleted only after a successful unpack, so on the next start it is
            // not extracted again and the extracted folder is kept as is.
            fileArchive.Delete();
            Log.Info($"Module [{moduleName}] was successfully extracted, archive deleted");
        }

        private void DiscoverModules()
        {
            // Loaded assemblies are logged with file and product versions for diagnostics; entries
            // whose file cannot be found keep null versions.
            var loadedAssemblies = GetLoadableAssembliesFast()
                .Select(
                    x =>
                    {
                        var version = string.IsNullOrEmpty(x.Location) || !File.Exists(x.Location) ? null : FileVersionInfo.GetVersionInfo(x.Location);
                        return new {x.FullName, x.Location, FileVersionInfo = version};
                    })
                .Select(x => new {x.FullName, x.FileVersionInfo?.FileVersion, x.FileVersionInfo?.ProductVersion, x.Location})
                .ToArray();
            Log.Debug($"Loaded assemblies:\n\t{loadedAssemblies.ToStringTable(string.Empty)}");

            var registeredModules = moduleCatalog.Modules.ToArray();
            Log.Debug($"Registered modules:\n\t{registeredModules.Select(x => new {x.ModuleName, x.ModuleType, x.Ref, x.State, x.InitializationMode, x.DependsOn}).ToStringTable(string.Empty)}");
            
            if (!ModulesDirectory.Exists)
            {
                Log.Warn($"Directory {ModulesDirectory} does not exist");
            }
            else
            {
                // Extraction runs before the DLL scan so that freshly unpacked modules are found
                // in the same pass.
                ExtractModuleArchives();
            }
            
            // Candidates are the top-level DLLs next to the application plus every DLL anywhere
            // under Modules. Each is read into memory and parsed by dnlib; files that fail to
            // parse yield null and are skipped, and reference assemblies are dropped because they
            // carry metadata only. One entry is produced per matching bootstrapper type, so a DLL
            // with two such types appears twice.
            var dllModules = new IEnumerable<FileInfo>[]
                {
                    AppDomainDirectory.GetFiles(DllMask, SearchOption.TopDirectoryOnly),
                    ModulesDirectory.Exists ? ModulesDirectory.GetFiles(DllMask, SearchOption.AllDirectories) : Enumerable.Empty<FileInfo>()
                }
                .SelectMany(x => x)
                .Select(x => new {dllFile = x, loadedAssemblyFiles = loadedAssemblies.Where(y => !string.IsNullOrEmpty(y.Location)).Select(y => new FileInfo(y.Location)).Where(y => y.Exists).ToArray()})
                .Select(x => new {x, moduleContext = ModuleDef.CreateModuleContext()})
                .Select(x => new {x, dllFileData = File.ReadAllBytes(x.x.dllFile.FullName)})
                .Select(x => new {x, module = LoadModuleContextFile(x.dllFileData, x.x.moduleContext, dllFile: x.x.x.dllFile.FullName)})
                .Select(x => new {x, isReferenceAssembly = x.module?.Assembly?.CustomAttributes?.IsDefined(typeof(ReferenceAssemblyAttribute).FullName) ?? false})
                .Where(x => x.x.module != null && !x.isReferenceAssembly)
                .Select(x => new {x.x.module, x.x.x.x.x.dllFile})
                .SelectMany(x => LoadTypesForPrismBootstrapping(x.module), (x, d) => new {x.dllFile, x.module, prismBootstrapper = d})
                .ToArray();
            
            Log.Debug($"DLLs containing IPrismBootstrapper: {dllModules.Length}\n" +
                     $"{dllModules.Select(x => new {x.dllFile.FullName, x.module.Metadata.VersionString, x.prismBootstrapper.AssemblyQualifiedName}).ToStringTable(string.Empty)}");
            
            foreach (var dllModule in dllModules)
            {
                // The attribute is matched by full type name in dnlib metadata, so a skipped type
                // is never loaded.
                if (GetCustomAttributes<IgnoreOnDiscoveryModule>(dllModule.prismBootstrapper).Any())
                {
                    Log.Debug($"Skipping {dllModule.dllFile} - marked with [{nameof(IgnoreOnDiscoveryModule)}]");
                    continue;
                }

                Log.Debug($"Considering potential bootstrapper [{dllModule.dllFile}]");
                
                // A bootstrapper already registered under the same assembly-qualified type name is
                // left alone, so statically registered modules are not added twice.
                var foundModule = moduleCatalog.Modules.FirstOrDefault(x => x.ModuleType == dllModule.prismBootstrapper.AssemblyQualifiedName);
                if (foundModule != null)
                {
                    Log.Debug($"Bootstrapper module found: [{foundModule.ModuleName}](Ref:{foundModule.Ref}), MODULE:{dllModule}");
                    continue;
                }
                
                // In lazy mode the module is only registered as OnDemand with the DLL path as Ref;
                // otherwise the file is read again and its bytes are handed to LoadModules right
                // away.
                if (appArguments.IsLazyMode)
                {
                    var module = BuildDynamicPrismModuleInfo(dllModule.prismBootstrapper, dllModule.dllFile);
                    Log.Debug($"Additing PRISM module: \n\t{module}");
                    moduleCatalog.AddModule(module);
                }
                else
                {
                    var dllBytes = File.ReadAllBytes(dllModule.dllFile.FullName);
                    LoadModules(dllBytes, dllModule.dllFile.FullName);
                }
            }
        }
        
        /// <summary>
        /// The name is "Dynamic." plus the type's full name, e.g. type Foo.BarModule becomes
        /// Dynamic.Foo.BarModule; OnDemand means Prism initializes it only when it is requested.
        /// </summary>
        private ModuleInfo BuildDynamicPrismModuleInfo(TypeDef type, FileInfo dllFile)
        {
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = $"Dynamic.{type.FullName}",
                ModuleType = type.AssemblyQualifiedName,
                Ref = dllFile.FullName,
                DependsOn = dependsOnModules
            };
        }
        
        private ModuleInfo BuildDynamicPrismModuleInfo(TypeDef type, string moduleRefPath)
        {
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = $"Dynamic.{type.FullName}",
                ModuleType = type.AssemblyQualifiedName,
                Ref = moduleRefPath,
                DependsOn = dependsOnModules
            };
        }
        
        /// <summary>
        /// Only interfaces listed on the type itself are checked, so a class that gets IModule
        /// solely through its base class is not matched; nested types are included because GetTypes
        /// returns them too.
        /// </summary>
        private static TypeDef[] LoadTypesForPrismBootstrapping(ModuleDefMD module)
        {
            var types = module.GetTypes().Where(x => x.HasInterfaces).ToArray();

            var matchedTypes = types
                .Where(x => x.IsClass && !x.IsAbstract)
                .Where(x => x.Interfaces.Any(y => y.Interface.FullName == PrismBootstrapperFullName)) 
                .ToArray();
            return matchedTypes;
        }

        /// <summary>
        /// Dynamic assemblies and in-memory ones without a Location are excluded, so every
        /// remaining entry has a file path to read version info from.
        /// </summary>
        private static IEnumerable<Assembly> GetLoadableAssembliesFast()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Cast<Assembly>()
                .Where(x => !(x is AssemblyBuilder))
                .Where(x => x.GetType().FullName != "Castle.Proxies.Invocations.ILoggerWarn_Warn_6_Invocation_2")
                .Where(x => !string.IsNullOrEmpty(x.Location))
                .ToArray();
        }
        
        /// <summary>
        /// Any parse failure returns null, so one unreadable file is logged and skipped instead of
        /// stopping discovery; BadImageFormatException gets a shorter log line that includes the
        /// file path when one is given.
        /// </summary>
        private static ModuleDefMD LoadModuleContextFile(byte[] dllBytes, ModuleContext moduleContext, string dllFile = null)
        {
            try
            {
                return ModuleDefMD.Load(dllBytes, moduleContext);
            }
            catch (BadImageFormatException ex)
            {
                Log.Warn($"Failed to load reference module {(string.IsNullOrEmpty(dllFile) ? string.Empty : $"from {dllFile}")} bytes, length: {dllBytes.Length}:\n\tMessage: {ex.Message}");
                return null;
            }
            catch (Exception e)
            {                
                Log.Warn($"Failed to load reference module bytes, length: {dllBytes.Length}", e);
                return null;
            }
        }

        /// <summary>
        /// Loading from a stream leaves the assembly without a Location, and the MemoryStream can
        /// be disposed once LoadFromStream has returned.
        /// </summary>
        private static Assembly LoadModuleDynamic(AssemblyLoadContext loadContext, byte[] dllFileData)
        {
            Log.Debug($"Loading assembly using context {loadContext} and length {dllFileData.Length}");
            using var ms = new MemoryStream(dllFileData);
            var assembly = loadContext.LoadFromStream(ms);
            
            Log.Debug($"Assembly loaded: [{assembly.GetName().Name}](Length: {dllFileData.Length}) -> {new {assembly.FullName, assembly.EntryPoint, assembly.ImageRuntimeVersion, assembly.IsFullyTrusted}}");
            
            return assembly;
        }

        /// <summary>
        /// Returns an empty sequence when the owner has no attributes; otherwise it returns every
        /// attribute whose full type name equals TAttribute's, copied into an array.
        /// </summary>
        private static IEnumerable<CustomAttribute> GetCustomAttributes<TAttribute>(IHasCustomAttribute owner)
        {
            if (!owner.HasCustomAttributes)
            {
                return ArraySegment<CustomAttribute>.Empty;
            }

            return owner.CustomAttributes.FindAll(typeof(TAttribute).FullName).ToArray();
        }
    }
}
