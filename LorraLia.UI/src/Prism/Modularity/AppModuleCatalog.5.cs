/*
 * Discovers Prism module bootstrappers in the application folder and in a module pack folder,
 * unpacking any pack archives first, and registers them with the Prism module catalog. The
 * constructor points the 7z wrapper at its native library and hooks the default load context's
 * Resolving event, which Dispose unhooks. Prism calls InnerLoad, which takes the module manager
 * and catalog from the service locator, snapshots the existing module names as dependencies, then
 * runs LoadModules. LoadModules reads each candidate DLL's metadata with dnlib without loading it
 * and finds concrete classes implementing the bootstrapper interface. It then either adds an
 * on-demand ModuleInfo in lazy mode or passes the file's bytes and path to LoadModuleFromBytes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Windows;
using CommonServiceLocator;
using dnlib.DotNet;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using Prism.Modularity;
using Prism.Unity;
using SevenZip;
using SharpCompress.Archives;
using SharpCompress.Readers;

namespace LorraLia.UI.Prism.Modularity
{
    internal sealed partial class AppModuleCatalog : ModuleCatalog, IAppModuleLoader, IDisposable
    {
        /// <summary>
        /// Routes an archive to the native 7z extractor; any other extension goes through
        /// SharpCompress. It is also the search pattern for pack files, so only files ending in it
        /// are found at all.
        /// </summary>
        private const string AssemblyExtension = ".7z";
        private static readonly IFluentLog Log = typeof(AppModuleCatalog).PrepareLogger().WithSuffix(nameof(AppModuleCatalog));

        /// <summary>
        /// Uses the default ordinal comparer, so an extension must match in exact case: "Pack.7Z"
        /// is filtered out.
        /// </summary>
        private static readonly HashSet<string> ArchiveExtensions = new(new[]
        {
            ".7z",
            ".zip",
        });

        /// <summary>
        /// Bootstrapper types are found by comparing interface full names as strings against this.
        /// A match therefore does not need the scanned DLL's reference to the interface to be
        /// resolved.
        /// </summary>
        private static readonly string prismBootstrapperInterfaceTypeName = LorraLiaApplicationBootstrapper.PrismBootstrapperInterface.FullName;
        /// <summary>
        /// Name of the module pack subfolder under the application base directory.
        /// </summary>
        private static readonly string ModuleId = "LorraLia";
        private static readonly string ModuleFileSearchPattern = "*.dll";
        /// <summary>
        /// Culture name that AssemblyResolve treats like an empty culture; requests for any other
        /// culture are not handled.
        /// </summary>
        private static readonly string ReferenceAssemblyCultureId = "neutral";

        private readonly IAppArguments appArguments;
        private readonly CompositeDisposable disposable = new();
        
        private readonly DirectoryInfo modulesDirectoryInfo;

        /// <summary>
        /// Application base directory; only its top level is scanned for DLLs, while the modules
        /// directory is scanned recursively.
        /// </summary>
        private readonly DirectoryInfo referenceAssembliesDirectoryInfo = new(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// Set in InnerLoad to the names of modules already in the catalog; every ModuleInfo
        /// created here gets this same collection instance as DependsOn.
        /// </summary>
        private Collection<string> Dependencies;
        private IModuleManager ModuleManager;
        private IModuleCatalog ModuleCatalog;
        
        public AppModuleCatalog(IAppArguments appArguments)
        {
            this.appArguments = appArguments;
            modulesDirectoryInfo = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ModuleId));
            Log.Debug($"Native DLL Path: ?, x64: {Environment.Is64BitProcess}");

            // Without the native library the constructor throws and no catalog exists.
            // SetLibraryPath has to run before any SevenZipExtractor is created in
            // ExtractPackedFileToDirectory.
            var native7zPath = Path.Combine(appArguments.ApplicationDirectory.FullName, Environment.Is64BitProcess ? @"NativeLibraries" : @"NativeLibraries", "7z.dll");
            Log.Debug($"Native 7z Path: {native7zPath}");
            if (!File.Exists(native7zPath))
            {
                throw new FileNotFoundException($"Failed to find required native 7z.dll", native7zPath);
            }
            SevenZipBase.SetLibraryPath(native7zPath);

            // The handler stays subscribed until Dispose, which removes it through the disposable
            // registered below.
            AssemblyLoadContext.Default.Resolving += AssemblyResolve;
            Log.Debug($"Modules directory ?: {ModulesDirectory}");
            disposable.Add(Disposable.Create(() => AssemblyLoadContext.Default.Resolving -= AssemblyResolve));
            disposable.Add(Disposable.Create(() => Log.Info("Module catalog disposed")));
        }

        public DirectoryInfo ModulesDirectory => modulesDirectoryInfo;
        
        public DirectoryInfo AppDomainDirectory => referenceAssembliesDirectoryInfo;

        /// <summary>
        /// Forwards the bytes together with the file's full path to the path-taking
        /// LoadModuleFromBytes overload.
        /// </summary>
        public void LoadModulesFromBytes(byte[] dllFileData, FileInfo dllFile)
        {
            LoadModuleFromBytes(dllFileData, dllFile.FullName);
        }

        public void Dispose()
        {
            disposable.Dispose();
        }

        /// <summary>
        /// The manager and catalog come from the service locator, so the container must be ready
        /// before loading. Dependencies is captured before LoadModules adds anything, so new
        /// modules depend only on modules that were registered earlier.
        /// </summary>
        protected override void InnerLoad()
        {
            Log.Debug($"Loading ? (Is ServiceLocator set: {ServiceLocator.Current}, {ServiceLocator.IsLocationProviderSet})");
            ModuleManager = ServiceLocator.Current.GetInstance<IModuleManager>();
            ModuleCatalog = ServiceLocator.Current.GetInstance<IModuleCatalog>();
            Dependencies = new Collection<string>(ModuleCatalog.Modules.Select(x => x.ModuleName).ToArray());
            Log.Debug($"Existing dependencies: {Dependencies.DumpToString()}");

            LoadModules();
        }

        private void LoadModules()
        {
            // Snapshot of assemblies already in the process with their file versions, used for the
            // log table and the per-file data below. Assemblies whose file is not on disk get null
            // version fields.
            var loadedAssemblies = GetExecutingAssemblies()
                .Select(
                    x => new
                    {
                        x.FullName,
                        x.Location,
                        FileVersionInfo = !string.IsNullOrEmpty(x.Location) && File.Exists(x.Location) ? FileVersionInfo.GetVersionInfo(x.Location) : null,
                    })
                .Select(
                    x => new
                    {
                        x.FullName,
                        FileVersion = x.FileVersionInfo?.FileVersion,
                        ProductVersion = x.FileVersionInfo?.ProductVersion,
                        x.Location,
                    })
                .ToArray();
            Log.Debug("Loaded assemblies:\n" + loadedAssemblies.ToStringTable(Environment.NewLine));

            var catalogModules = ModuleCatalog.Modules.ToArray();
            Log.Debug("Modules in catalog:\n" + catalogModules
                .Select(x => new { x.ModuleName, x.ModuleType, x.Ref, x.State, x.InitializationMode, x.DependsOn })
                .ToStringTable(Environment.NewLine));

            // A missing pack directory only produces a warning; the application folder is still
            // scanned below.
            if (!ModulesDirectory.Exists)
            {
                Log.Warn($"Module pack directory {ModulesDirectory} is not configured");
            }
            else
            {
                ExtractModulePacks();
            }
            
            // For each DLL: read its bytes, parse the metadata with dnlib into a fresh
            // ModuleContext, and drop files that fail to parse or carry
            // ReferenceAssemblyAttribute. Each remaining module then expands into one entry per
            // bootstrapper type, so a DLL with two bootstrapper classes yields two entries and one
            // with none yields nothing. Nothing here loads code into the runtime.
            var loadedModules = new IEnumerable<FileInfo>[]
                {
                    AppDomainDirectory.GetFiles(ModuleFileSearchPattern, SearchOption.TopDirectoryOnly),
                    ModulesDirectory.Exists ? ModulesDirectory.GetFiles(ModuleFileSearchPattern, SearchOption.AllDirectories) : Enumerable.Empty<FileInfo>(),
                }
                .SelectMany(x => x)
                .Select(
                    dllFile => new
                    {
                        dllFile,
                        referencedFiles = loadedAssemblies
                            .Where(x => !string.IsNullOrEmpty(x.Location))
                            .Select(x => new FileInfo(x.Location))
                            .Where(x => x.Exists)
                            .ToArray(),
                    })
                .Select(
                    x => new
                    {
                        x,
                        moduleContext = ModuleDef.CreateModuleContext(),
                    })
                .Select(
                    x => new
                    {
                        x,
                        dllFileData = File.ReadAllBytes(x.x.dllFile.FullName),
                    })
                .Select(
                    x => new
                    {
                        x,
                        module = LoadModuleFromBytes(x.dllFileData, x.x.moduleContext, x.x.x.dllFile.FullName),
                    })
                .Select(
                    x => new
                    {
                        x,
                        isReferenceAssembly = x.module?.Assembly?.CustomAttributes?.IsDefined(typeof(ReferenceAssemblyAttribute).FullName) ?? false,
                    })
                .Where(x => x.x.module != null && x.isReferenceAssembly == false)
                .Select(x => new
                {
                    module = x.x.module,
                    dllFile = x.x.x.x.x.dllFile,
                })
                .ToArray()
                .SelectMany(
                    x => GetBootstrapperTypes(x.module),
                    (x, prismBootstrapper) => new
                    {
                        dllFile = x.dllFile,
                        module = x.module,
                        prismBootstrapper = prismBootstrapper,
                    })
                .ToArray();
            Log.Debug($"Found {loadedModules.Length} bootstrapper types:\n\t{loadedModules.Select(x => new { x.dllFile.FullName, x.module.Metadata.VersionString, x.prismBootstrapper.AssemblyQualifiedName }).ToStringTable(Environment.NewLine)}");

            foreach (var moduleInfo in loadedModules)
            {
                // Bootstrappers marked with IgnoreOnDiscoveryModule, matched by attribute full
                // name, are skipped.
                if (FindCustomAttributes<IgnoreOnDiscoveryModule>(moduleInfo.prismBootstrapper).Any())
                {
                    Log.Debug($"Skipping Bootstrapper {moduleInfo.dllFile} (Unknown)");
                    continue;
                }
                
                Log.Debug($"Processing Bootstrapper {moduleInfo.dllFile}");
                // Duplicates are detected by assembly-qualified type name. In lazy mode the same
                // bootstrapper found in both the application folder and a pack is therefore
                // registered once, from the application folder, because it is scanned first.
                var existingMod = ModuleCatalog.Modules.FirstOrDefault(x => x.ModuleType == moduleInfo.prismBootstrapper.AssemblyQualifiedName);
                if (existingMod != null)
                {
                    Log.Debug($"Module {existingMod.ModuleName}, Ref: {existingMod.Ref} is already loaded: {moduleInfo}");
                    continue;
                }

                // Lazy mode registers an OnDemand entry pointing at the file, so the module
                // manager loads it only when it is requested; otherwise the file is read again and
                // passed on at once.
                if (appArguments.IsLazyMode)
                {
                    var module = CreateModuleInfoForBootstrapper(moduleInfo.prismBootstrapper, moduleInfo.dllFile);
                    Log.Debug($"Adding module to catalog: {module}");
                    ModuleCatalog.AddModule(module);
                }
                else
                {
                    var dllFileData = File.ReadAllBytes(moduleInfo.dllFile.FullName);
                    LoadModuleFromBytes(dllFileData, moduleInfo.dllFile.FullName);
                }
            }
        }

        /// <summary>
        /// Handler for the default load context's Resolving event, which the runtime raises after
        /// its own probing fails. It looks for "&lt;Name&gt;.dll" beside each catalog module's Ref
        /// file: a request for Foo with a module Ref of …\LorraLia\Pack\Mod.dll probes
        /// …\LorraLia\Pack\Foo.dll. The first directory in catalog order that holds the file wins,
        /// and returning null lets resolution fail as usual.
        /// </summary>
        private Assembly AssemblyResolve(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            // ModuleCatalog is set only in InnerLoad. A resolve raised before that finds no
            // catalog and returns null.
            if (ModuleCatalog != null && (string.IsNullOrEmpty(assemblyName.CultureName) || string.Equals(assemblyName.CultureName, ReferenceAssemblyCultureId, StringComparison.InvariantCultureIgnoreCase)))
            {
                // Directories are made distinct, so modules sharing a folder are probed once; Refs
                // with no directory part or pointing at missing folders are dropped.
                var availableReferenceModules = ModuleCatalog.Modules
                    .Select(module => module.Ref)
                    .Where(x => !string.IsNullOrEmpty(x))
                    .Select(x => Path.GetDirectoryName(x))
                    .Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x))
                    .Distinct()
                    .ToArray();
                foreach (var refModuleSharedDir in availableReferenceModules)
                {
                    if (string.IsNullOrEmpty(refModuleSharedDir))
                    {
                        continue;
                    }

                    // The requested version and public key token are not compared; any file with
                    // the simple name is loaded.
                    var fileName = $"{assemblyName.Name}.dll";
                    fileName = Path.Combine(refModuleSharedDir, fileName);

                    if (File.Exists(fileName))
                    {
                        return context.LoadFromAssemblyPath(fileName);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Throws when the modules directory is missing; LoadModules checks for this before
        /// calling.
        /// </summary>
        private void ExtractModulePacks()
        {
            if (!ModulesDirectory.Exists)
            {
                throw new InvalidOperationException($"Modules directory {ModulesDirectory} does not exist");
            }

            Log.Info("Extracting module packs");
            Log.Debug($"Extracting module archives from directory {ModulesDirectory.Name} ...");
            var aesEncryptedArchives = ModulesDirectory
                .GetFiles($"*{AssemblyExtension}")
                .Where(x => ArchiveExtensions.Contains(x.Extension))
                .ToArray();
            Log.Debug($"Found {aesEncryptedArchives.Length} archives in {ModulesDirectory}:\n\t{aesEncryptedArchives.Select(x => x.Name).DumpToString()}");
            foreach (var aesEncryptedFile in aesEncryptedArchives)
            {
                // The output folder is named after the archive, so Pack.7z extracts into
                // <modules>\Pack. Any existing folder of that name is deleted first so stale files
                // from an older pack do not stay mixed in.
                var archiveSubdirName = Path.GetFileNameWithoutExtension(aesEncryptedFile.Name);
                var archiveTargetDirectory = GetModulesDirectoryInfoForArchive(archiveSubdirName);
                Log.Debug($"Deleting output directory: {aesEncryptedFile}");
                if (archiveTargetDirectory.Exists)
                {
                    Log.Info($"Removing existing output directory of {archiveSubdirName}: {archiveTargetDirectory}");
                    archiveTargetDirectory.Delete(true);
                    archiveTargetDirectory.Refresh();
                    if (archiveTargetDirectory.Exists)
                    {
                        // Refresh is needed because DirectoryInfo caches Exists. A folder still
                        // present after deletion aborts the whole load.
                        throw new ApplicationException($"Failed to delete output folder {archiveTargetDirectory}");
                    }
                }
                
                ExtractPackedFileToDirectory(archiveSubdirName, aesEncryptedFile, archiveTargetDirectory);
            }
        }

        private DirectoryInfo GetModulesDirectoryInfoForArchive(string archiveId)
        {
            return new DirectoryInfo(Path.Combine(ModulesDirectory.FullName, archiveId));
        }

        /// <summary>
        /// Extracts one archive into its folder, then deletes the archive, so a pack is unpacked on
        /// the first run after it appears and not again. If extraction throws, the archive stays in
        /// place and is tried again on the next start.
        /// </summary>
        private static void ExtractPackedFileToDirectory(string archiveId, FileInfo archive, DirectoryInfo outputDirectory)
        {
            using var sw = new BenchmarkTimer($"Extracting {archive.Name}", Log, nameof(ExtractPackedFileToDirectory));
            Log.Info($"Extracting module pack {archiveId}");
            Log.Debug($"Extracting {archiveId} to {outputDirectory}, archive: {archive.FullName} ({archive.Length}b)");
            // The comparison is ordinal and case-sensitive: "Pack.7z" goes to the native
            // extractor, and anything else goes to SharpCompress.
            if (archive.Extension == AssemblyExtension)
            {
                Log.Debug($"Extracting 7z archive {archive.FullName}");
                using (var extractor = new SevenZipExtractor(archive.FullName))
                {
                    extractor.PreserveDirectoryStructure = true;
                    extractor.ExtractArchive(outputDirectory.FullName);
                }
            }
            else
            {
                Log.Debug($"Extracting archive {archive.FullName}");
                // Full paths and overwrite keep the archive's folder layout, matching
                // PreserveDirectoryStructure in the 7z branch.
                ArchiveFactory.WriteToDirectory(
                    archive.FullName,
                    outputDirectory.FullName,
                    new ExtractionOptions
                    {
                        ExtractFullPath = true,
                        PreserveFileTime = true,
                        Overwrite = true,
                        PreserveAttributes = true,
                    });
            }

            outputDirectory.Refresh();
            // The folder's existence is the only success check, and the archive is deleted only
            // after it passes.
            if (!outputDirectory.Exists)
            {
                throw new ApplicationException($"Failed to extract {archiveId} to {outputDirectory}");
            }

            Log.Debug($"Removing archive {archive}");
            archive.Delete();
            Log.Info($"Module pack {archiveId} extracted");
        }

        /// <summary>
        /// Builds an OnDemand catalog entry whose Ref is the DLL path, which AssemblyResolve later
        /// uses to probe for dependencies in the same folder. DependsOn receives the shared
        /// Dependencies collection itself, not a copy.
        /// </summary>
        private ModuleInfo CreateModuleInfoForBootstrapper(TypeDef typeDef, FileInfo file)
        {
            var moduleInfo = new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = "Module: " + typeDef.FullName,
                ModuleType = typeDef.AssemblyQualifiedName,
                Ref = file.FullName,
                DependsOn = Dependencies,
            };

            return moduleInfo;
        }

        /// <summary>
        /// Same as the FileInfo overload, except it takes the path as a string and uses a different
        /// name prefix, so the same type gets different ModuleName values from the two overloads.
        /// </summary>
        private ModuleInfo CreateModuleInfoForBootstrapper(TypeDef typeDef, string file)
        {
            var moduleInfo = new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = "LazyModule: " + typeDef.FullName,
                ModuleType = typeDef.AssemblyQualifiedName,
                Ref = file,
                DependsOn = Dependencies,
            };

            return moduleInfo;
        }

        /// <summary>
        /// dnlib's GetTypes includes nested types. Only interfaces listed on the type itself in
        /// metadata are checked, so a class that gets the interface only through a base class is
        /// not found.
        /// </summary>
        private static TypeDef[] GetBootstrapperTypes(ModuleDefMD module)
        {
            return module.GetTypes()
                .Where(x => x.HasInterfaces)
                .Where(x => x.IsClass && !x.IsAbstract)
                .Where(x => x.Interfaces.Any(x => x.Interface.FullName == prismBootstrapperInterfaceTypeName))
                .ToArray();
        }

        /// <summary>
        /// Dynamic assemblies and assemblies loaded from bytes have no file location and are
        /// excluded. The type-name check excludes the runtime's internal builder type as well as
        /// the public AssemblyBuilder.
        /// </summary>
        private static Assembly[] GetExecutingAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Cast<Assembly>()
                .Where(x => x is not AssemblyBuilder && x.GetType().FullName != "System.Reflection.Emit.InternalAssemblyBuilder" && !string.IsNullOrEmpty(x.Location))
                .ToArray();
        }

        /// <summary>
        /// Reads metadata only; the assembly is not loaded into any load context. A file that is
        /// not a valid .NET image, such as a native DLL, returns null with a warning, and so does
        /// any other parse error, so one bad file never stops the scan.
        /// </summary>
        private static ModuleDefMD LoadModuleFromBytes(byte[] dllFileData, ModuleContext moduleContext, string moduleFile = null)
        {
            try
            {
                var loadedModule = ModuleDefMD.Load(dllFileData, moduleContext);
                return loadedModule;
            }
            catch (BadImageFormatException e)
            {
                Log.Warn($"Failed to load module {(string.IsNullOrEmpty(moduleFile) ? "n/a" : $"from {moduleFile}")} (len: {dllFileData.Length}):\n{e.Message}");
                return null;
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to load module (length: {dllFileData.Length})", e);
                return null;
            }
        }

        /// <summary>
        /// Loads the image into the given context from memory, so the resulting assembly has no
        /// Location and GetExecutingAssemblies will not list it. The stream is disposed on return,
        /// after LoadFromStream has read it.
        /// </summary>
        private static Assembly LoadModuleFromBytes(AssemblyLoadContext ctx, byte[] assemblyBytes)
        {
            Log.Debug($"Loading module {ctx}, byte array length: {assemblyBytes.Length}");
            using var dllStream = new MemoryStream(assemblyBytes);
            var result = ctx.LoadFromStream(dllStream);
            string name = result.GetName().Name;
            Log.Debug($"Loaded module {name}, len: {assemblyBytes.Length}: {new {result.FullName, result.EntryPoint, result.ImageRuntimeVersion, result.IsFullyTrusted}}");
            return result;
        }

        /// <summary>
        /// Attributes are matched by T's full name, so the attribute type referenced by the scanned
        /// DLL need not be the loaded T. Returns an empty sequence when the member has no
        /// attributes.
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
