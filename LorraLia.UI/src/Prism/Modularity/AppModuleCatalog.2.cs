/*
 * Discovers plugin modules for a Prism module catalog. The constructor points the SevenZip library
 * at a native DLL under the application directory and hooks assembly resolution on the default
 * load context. When Prism calls InnerLoad, the catalog and manager are taken from the service
 * locator, the names of the modules registered so far are captured as a dependency list, and
 * discovery runs. Discovery unpacks archives in the plugins folder, then scans plugin DLLs with
 * dnlib as metadata, without loading them, for concrete IPrismModuleInitializer classes. Each new
 * class is either registered as an on-demand module or handed to LoadModuleAssembly. Dispose
 * unhooks the resolver.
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
using CommonServiceLocator;
using JetBrains.Annotations;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using Prism.Modularity;
using SharpCompress.Archives;
using SharpCompress.Readers;
using LorraLia.Shared.Services;
using dnlib.DotNet;
using SevenZip;
using File = System.IO.File;

namespace LorraLia.UI.Prism.Modularity
{
    internal sealed partial class AppModuleCatalog : global::Prism.Modularity.ModuleCatalog, IAppModuleLoader, IDisposable
    {
        /// <summary>
        /// Compared with string.Equals, which is ordinal and case-sensitive, so an archive ending
        /// in ".7Z" takes the SharpCompress branch instead of 7-Zip.
        /// </summary>
        private const string SevenZipExt = ".7z";

        private static readonly IFluentLog Log = typeof(AppModuleCatalog).PrepareLogger();
        /// <summary>
        /// The set uses the default case-sensitive comparer and is matched against
        /// FileInfo.Extension, which includes the leading dot.
        /// </summary>
        private static readonly HashSet<string> ArchiveExtensions = new HashSet<string> { StringConstants.Get(6510) };
        /// <summary>
        /// Interfaces are matched by this full name in dnlib metadata, so the interface's assembly
        /// never has to be resolved during the scan.
        /// </summary>
        private static readonly string PrismModuleInitializerTypeName = typeof(IPrismModuleInitializer).FullName;
        /// <summary>
        /// Applied to the top level of the base directory and recursively to the plugins directory.
        /// </summary>
        private static readonly string PluginsSearchPattern = "Plugin.*.dll";
        private static readonly string PluginsDirectoryName = "LorraLia.Plugins";
        /// <summary>
        /// The resolver serves requests whose culture is neutral or equal to this name, and
        /// declines all others.
        /// </summary>
        private static readonly string ResourcesCultureName = StringConstants.Get(6783);

        private readonly IAppArguments appArguments;
        /// <summary>
        /// Null until InnerLoad. The same instance is assigned as DependsOn of every ModuleInfo
        /// this class creates, so each discovered module depends on all modules registered before
        /// discovery.
        /// </summary>
        private Collection<string> dependsOn;
        private IModuleManager moduleManager;
        private IModuleCatalog moduleCatalog;

        /// <summary>
        /// Holds the resolver unsubscription and a log action. Both run when Dispose is called.
        /// </summary>
        private readonly CompositeDisposable anchors = new CompositeDisposable();
        private readonly DirectoryInfo modulesDirectory;
        private readonly DirectoryInfo appDomainDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

        public AppModuleCatalog(IAppArguments arguments)
        {
            appArguments = arguments;
            // Points to a folder that may not exist. DiscoverModules checks this before extracting
            // archives or scanning it.
            modulesDirectory = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PluginsDirectoryName));
            Log.Debug(string.Format(StringConstants.Get(39193), StringConstants.Get(39291), Environment.Is64BitProcess));
            // The arguments object is cast to IAppConfig, so it must implement that interface. The
            // native library is chosen by process bitness from one of two subfolders of the
            // application directory.
            var sevenZipDllPath = Path.Combine(((IAppConfig) arguments).ApplicationDirectory.FullName,
                Environment.Is64BitProcess ? StringConstants.Get(39278) : StringConstants.Get(39274), StringConstants.Get(39250));
            Log.Debug(StringConstants.Get(39257) + sevenZipDllPath);
            {
                if (!File.Exists(sevenZipDllPath))
                {
                    // A missing native library aborts construction rather than failing later
                    // during extraction.
                    throw new FileNotFoundException(StringConstants.Get(39349), sevenZipDllPath);
                }

                // Must happen before ExtractArchive creates any SevenZipExtractor.
                SevenZipCompressor.SetLibraryPath(sevenZipDllPath);
            }

            {
                Log.Debug(string.Format(StringConstants.Get(39338), StringConstants.Get(39310), ModulesDirectory));
                // The resolver reads moduleCatalog, which is assigned only in InnerLoad, so a
                // resolve failure raised before InnerLoad runs finds no catalog and returns null.
                AssemblyLoadContext.Default.Resolving += HandleAssemblyResolve;
                anchors.Add(Disposable.Create(() => AssemblyLoadContext.Default.Resolving -= HandleAssemblyResolve));
                anchors.Add(Disposable.Create(() => Log.Info(StringConstants.Get(41370))));
            }
        }

        public DirectoryInfo ModulesDirectory => modulesDirectory;

        public DirectoryInfo AppDomainDirectory => appDomainDirectory;

        /// <summary>
        /// Lets a caller supply bytes it already holds. The file is used only for its full path.
        /// </summary>
        public void LoadModulesFromBytes(byte[] dllData, FileInfo dllFile)
        {
            LoadModuleAssembly(dllData, dllFile.FullName);
        }

        public void Dispose()
        {
            anchors.Dispose();
        }

        /// <summary>
        /// Reads ServiceLocator.Current, so the location provider must be set before Prism loads
        /// this catalog. DiscoverModules relies on moduleCatalog, moduleManager and dependsOn being
        /// assigned here first.
        /// </summary>
        protected override void InnerLoad()
        {
            Log.Debug(string.Format(StringConstants.Get(40486), StringConstants.Get(40570), ServiceLocator.Current,
                ServiceLocator.IsLocationProviderSet));
            moduleCatalog = ServiceLocator.Current.GetInstance<IModuleCatalog>();
            moduleManager = ServiceLocator.Current.GetInstance<IModuleManager>();
            // ToArray takes a snapshot: modules added later by discovery do not join this
            // dependency list.
            dependsOn = new Collection<string>(moduleCatalog.Modules.Select(x => x.ModuleName).ToArray());
            Log.Debug(StringConstants.Get(40558) + dependsOn.DumpToString());
            DiscoverModules();
        }

        /// <summary>
        /// All comparisons ignore case. The first check is an exact match and the second a suffix
        /// match: "MyPluginModule" matches "PluginModule". If the name ends with the constant
        /// suffix, that suffix is stripped and the test recurses on the shorter name. An empty
        /// expected name matches everything, because EndsWith("") is true.
        /// </summary>
        private bool IsMatchingModuleName(
            [NotNull] string moduleName,
            [NotNull] string expectedName)
        {
            if (string.Equals(expectedName, moduleName, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            if (moduleName.EndsWith(expectedName, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            if (moduleName.EndsWith(StringConstants.Get(41811), StringComparison.InvariantCultureIgnoreCase))
            {
                return IsMatchingModuleName(
                    moduleName.Substring(0, moduleName.Length - StringConstants.Get(41811).Length),
                    expectedName);
            }

            return false;
        }

        /// <summary>
        /// The module is OnDemand, so Prism does not initialize it until it is requested. Ref holds
        /// the DLL's full path, which the resolver later uses to find the module's folder.
        /// </summary>
        private global::Prism.Modularity.ModuleInfo CreateModuleInfo(
            [NotNull] TypeDef bootstrapperType,
            [NotNull] FileInfo dllFile)
        {
            return new global::Prism.Modularity.ModuleInfo()
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = StringConstants.Get(41823) + bootstrapperType.FullName,
                ModuleType = bootstrapperType.AssemblyQualifiedName,
                Ref = dllFile.FullName,
                DependsOn = dependsOn
            };
        }

        /// <summary>
        /// Attributes are found by the attribute's full type name in metadata, without
        /// instantiating them. The result is empty when the target has none.
        /// </summary>
        private static IEnumerable<CustomAttribute> FindCustomAttributes<TAttribute>([NotNull] IHasCustomAttribute target)
        {
            if (!target.HasCustomAttributes)
            {
                return ArraySegment<CustomAttribute>.Empty;
            }

            return target.CustomAttributes.FindAll(typeof(TAttribute).FullName).ToArray();
        }

        /// <summary>
        /// Same as the FileInfo overload, except that Ref is the given path string and a different
        /// name prefix is used.
        /// </summary>
        private global::Prism.Modularity.ModuleInfo CreateModuleInfo(
            [NotNull] TypeDef bootstrapperType,
            [NotNull] string dllFile)
        {
            return new global::Prism.Modularity.ModuleInfo()
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = StringConstants.Get(41799) + bootstrapperType.FullName,
                ModuleType = bootstrapperType.AssemblyQualifiedName,
                Ref = dllFile,
                DependsOn = dependsOn
            };
        }

        /// <summary>
        /// Called by the runtime only after the default context fails to find an assembly.
        /// Returning null leaves the request to any other handler, or lets it fail.
        /// </summary>
        private Assembly HandleAssemblyResolve(
            [NotNull] AssemblyLoadContext context,
            [NotNull] AssemblyName assemblyName)
        {
            if (!string.IsNullOrEmpty(assemblyName.CultureName) &&
                !string.Equals(assemblyName.CultureName, ResourcesCultureName,
                    StringComparison.InvariantCultureIgnoreCase))
            {
                return null;
            }

            if (moduleCatalog == null)
            {
                return null;
            }

            // Modules without a Ref, or whose folder is a root or no longer exists, are dropped.
            // Distinct is case-sensitive, and folders are probed in catalog order.
            var moduleFolders = moduleCatalog.Modules.Select(x => x.Ref).Where(x => !string.IsNullOrEmpty(x))
                .Select(x => Path.GetDirectoryName(x)).Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x)).Distinct().ToArray();
            foreach (var moduleFolder in moduleFolders)
            {
                if (string.IsNullOrEmpty(moduleFolder))
                {
                    continue;
                }

                // Only the top level of each module folder is probed, using the simple assembly
                // name plus a fixed extension. The first folder containing the file wins.
                var assemblyPath = Path.Combine(moduleFolder, assemblyName.Name + StringConstants.Get(40520));
                if (!File.Exists(assemblyPath))
                {
                    continue;
                }

                // Loads into the context that raised the event, which here is the default context.
                return context.LoadFromAssemblyPath(assemblyPath);
            }

            return null;
        }

        /// <summary>
        /// Throws if the plugins folder is missing, so callers check first, as DiscoverModules
        /// does. Only the top level of that folder is searched for archives.
        /// </summary>
        private void ExtractModuleArchives()
        {
            if (!ModulesDirectory.Exists)
            {
                throw new InvalidOperationException(string.Format(StringConstants.Get(40525), ModulesDirectory));
            }
            Log.Info(StringConstants.Get(40623));
            Log.Debug(StringConstants.Get(40579) + ModulesDirectory.Name + StringConstants.Get(40678));
            var archives = ModulesDirectory.GetFiles(StringConstants.Get(40680)).Where(x => ArchiveExtensions.Contains(x.Extension))
                .ToArray();
            Log.Debug(string.Format(StringConstants.Get(40682), archives.Length, ModulesDirectory,
                archives.Select(x => x.Name).DumpToString()));
            foreach (var dllArchive in archives)
            {
                Log.Debug(string.Format(StringConstants.Get(40765), dllArchive));
                // Only the last extension is removed, so "Plugin.Foo.7z" extracts into a
                // "Plugin.Foo" subfolder.
                var dllName = Path.GetFileNameWithoutExtension(dllArchive.Name);
                var expectedExtractFolder = GetExtractionDirectory(dllName);
                if (expectedExtractFolder.Exists)
                {
                    Log.Info(string.Format(StringConstants.Get(40734), dllName, expectedExtractFolder));
                    // Any earlier extraction is wiped first, so files from a previous package do
                    // not mix with the new one.
                    expectedExtractFolder.Delete(true);
                    // DirectoryInfo caches Exists, so Refresh is needed to see the result of the
                    // delete. A folder that survives deletion stops discovery with an exception.
                    expectedExtractFolder.Refresh();
                    if (expectedExtractFolder.Exists)
                    {
                        throw new ApplicationException(string.Format(StringConstants.Get(40809), expectedExtractFolder));
                    }
                }

                ExtractArchive(dllName, dllArchive, expectedExtractFolder);
            }
        }

        private DirectoryInfo GetExtractionDirectory(
            string dllName)
        {
            return new DirectoryInfo(Path.Combine(ModulesDirectory.FullName, dllName));
        }

        private static void ExtractArchive(
            string dllName,
            FileInfo archiveFile,
            DirectoryInfo extractionFolder)
        {
            // A using declaration, so the timer is disposed when the method returns or throws.
            using var benchmark = new BenchmarkTimer(StringConstants.Get(40150) + archiveFile.Name, Log,
                StringConstants.Get(40243));
            Log.Info(StringConstants.Get(40224) + dllName);
            Log.Debug(string.Format(StringConstants.Get(40210), dllName, extractionFolder, archiveFile.FullName, archiveFile.Length));
            if (archiveFile.Extension.Equals(SevenZipExt))
            {
                Log.Debug(StringConstants.Get(40276) + archiveFile.FullName);
                using var extractor = new SevenZipExtractor(archiveFile.FullName);
                extractor.PreserveDirectoryStructure = true;
                extractor.ExtractArchive(extractionFolder.FullName);
            }
            else
            {
                Log.Debug(StringConstants.Get(40375) + archiveFile.FullName);
                // SharpCompress extracts with full paths, overwriting existing files and keeping
                // timestamps and attributes.
                var readerOptions = new ExtractionOptions()
                {
                    ExtractFullPath = true, 
                    PreserveFileTime = true,
                    Overwrite = true,
                    PreserveAttributes = true
                };
                ArchiveFactory.WriteToDirectory(archiveFile.FullName, extractionFolder.FullName, readerOptions);
            }

            // An archive that produced no folder, such as an empty one, is treated as a failure
            // and the archive is kept.
            extractionFolder.Refresh();
            if (!extractionFolder.Exists)
            {
                throw new ApplicationException(string.Format(StringConstants.Get(40343), dllName, extractionFolder));
            }

            Log.Debug(string.Format(StringConstants.Get(40420), archiveFile));
            Log.Info(StringConstants.Get(40408) + dllName + StringConstants.Get(40384));
            // The archive is deleted only after a successful extraction, so a failed run leaves it
            // in place to be retried on the next start.
            archiveFile.Delete();
        }

        /// <summary>
        /// GetTypes includes nested types. Only interfaces declared directly on a type are checked,
        /// so a class that gets the interface solely through a base class is not picked.
        /// </summary>
        private static dnlib.DotNet.TypeDef[] GetBootstrapperTypes(
            [NotNull] ModuleDefMD module)
        {
            return module.GetTypes().Where(x => x.HasInterfaces).Where(
                    x => x.IsClass && !x.IsAbstract)
                .Where(x => x.Interfaces.Any(
                    y => y.Interface.FullName == PrismModuleInitializerTypeName))
                .ToArray();
        }

        /// <summary>
        /// Dynamic, location-less and one named runtime assembly type are excluded. Assemblies
        /// loaded from bytes have an empty Location, so they never appear here. The result only
        /// feeds a debug table.
        /// </summary>
        private static IEnumerable<Assembly> GetLoadedAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(x => !(x is AssemblyBuilder) &&
                            x.GetType().FullName != StringConstants.Get(41463) &&
                            !string.IsNullOrEmpty(x.Location))
                .ToArray();
        }

        private void DiscoverModules()
        {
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
                }).ToArray();
            Log.Debug(StringConstants.Get(40394) + loadedAssemblies.ToStringTable(StringConstants.Get(41506)));
            Log.Debug(StringConstants.Get(41509) + moduleCatalog.Modules.ToArray()
                .Select(x => new
                {
                    x.ModuleName,
                    x.ModuleType,
                    x.Ref,
                    x.State,
                    x.InitializationMode,
                    x.DependsOn
                }).ToStringTable(StringConstants.Get(41506)));
            // A missing plugins folder is only a warning: the base directory is still scanned.
            if (!ModulesDirectory.Exists)
            {
                Log.Warn($@"Modules directory doesn't exist {ModulesDirectory}");
            }
            else
            {
                ExtractModuleArchives();
            }

            // Each DLL is read fully into memory and parsed with its own dnlib context. Files that
            // fail to parse become null and are dropped, as are reference assemblies. The final
            // SelectMany yields one entry per bootstrapper type, so a DLL with two initializers
            // produces two entries.
            var dependencies = new[] {AppDomainDirectory.GetFiles(PluginsSearchPattern), 
                ModulesDirectory.Exists ? ModulesDirectory.GetFiles(PluginsSearchPattern, SearchOption.AllDirectories) : Enumerable.Empty<FileInfo>()}
                .SelectMany(x => x).Select(
                    dllFile => new
                    {
                        dllFile, moduleContext = ModuleDef.CreateModuleContext(),
                    }).Select(
                    entry => new
                    {
                        entry.dllFile,
                        entry.moduleContext,
                        dllFileData = File.ReadAllBytes(entry.dllFile.FullName)
                    }).Select(
                    entry => new
                    {
                        entry.dllFile,
                        module = LoadModuleDefinition(entry.dllFileData, entry.moduleContext,
                            entry.dllFile.FullName)
                    }).Select(entry => new
                    {
                        entry.dllFile,
                        entry.module,
                        isReferenceAssembly = entry.module?.Assembly?.CustomAttributes?.IsDefined(typeof(global::System.Runtime.CompilerServices.ReferenceAssemblyAttribute).FullName) ?? false
                    }).Where(
                        entry => entry.module != null &&
                                 !entry.isReferenceAssembly).Select(
                        entry => new
                        {
                            module = entry.module,
                            dllFile = entry.dllFile,
                        }).ToArray()
                .SelectMany(x => GetBootstrapperTypes(x.module), (file, type) => new
                {
                    file.dllFile, file.module,
                    prismBootstrapper = type
                }).ToArray();
            Log.Debug(
                $@"Found {dependencies.Length} potential modules, list: {dependencies.Select(x => new {x.dllFile.FullName, x.module.Metadata.VersionString, x.prismBootstrapper.AssemblyQualifiedName}).ToStringTable(StringConstants.Get(41506))}");
            foreach (var dependency in dependencies)
            {
                // The attribute is matched by name in metadata, so ignored types are skipped
                // without being loaded.
                if (FindCustomAttributes<IgnoreOnDiscoveryModule>(dependency.prismBootstrapper).Any())
                {
                    Log.Debug(string.Format(StringConstants.Get(41564), dependency.dllFile, StringConstants.Get(41715)));
                    continue;
                }

                Log.Debug(string.Format(StringConstants.Get(41707), dependency.dllFile));
                // Matching is by assembly-qualified type name against ModuleType. An existing
                // registration is left untouched and only logged.
                var alreadyRegisteredModule = moduleCatalog.Modules
                    .FirstOrDefault(x => x.ModuleType == dependency.prismBootstrapper.AssemblyQualifiedName);
                if (alreadyRegisteredModule != null)
                {
                    Log.Debug(
                        $@"Module name {alreadyRegisteredModule.ModuleName}/{alreadyRegisteredModule.Ref} module type {dependency}");
                }
                else
                {
                    // In lazy mode, a type matching none of the requested module names is
                    // registered OnDemand without loading its assembly. For example, with
                    // PrismModules ["Foo"], type "BarModule" is only registered, while "Foo" is
                    // loaded. With lazy mode off, every new type is loaded. With lazy mode on and
                    // an empty list, every type is only registered.
                    if (
                        appArguments.IsLazyMode && !appArguments.PrismModules.Any(x => IsMatchingModuleName(dependency.prismBootstrapper.Name, x)))
                    {
                        var resultingModule = CreateModuleInfo(
                            dependency.prismBootstrapper,
                            dependency.dllFile);
                        moduleCatalog.AddModule(resultingModule);
                        Log.Debug($@"Registered new module: {resultingModule}");
                        continue;
                    }

                    // The file is read again here instead of reusing the bytes from the scan.
                    var moduleBytes = File.ReadAllBytes(dependency.dllFile.FullName);
                    LoadModuleAssembly(moduleBytes, dependency.dllFile.FullName);
                }
            }
        }

        /// <summary>
        /// Returns null on any failure, after logging a warning. A native or corrupt DLL that
        /// matches the plugin pattern therefore does not stop discovery.
        /// </summary>
        private static ModuleDefMD LoadModuleDefinition(byte[] dllFileData, ModuleContext moduleContext, string dllFile = null)
        {
            try
            {
                return ModuleDefMD.Load(dllFileData, moduleContext);
            }
            catch (BadImageFormatException e)
            {
                Log.Warn(string.Format(StringConstants.Get(40970),
                    string.IsNullOrEmpty(dllFile) ? StringConstants.Get(41106) : StringConstants.Get(41127) + dllFile,
                    dllFileData.Length,
                    e.Message));
                return null;
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to load module from {dllFileData.Length}b", e);
                return null;
            }
        }

        /// <summary>
        /// Loads from an in-memory copy, so the resulting assembly has an empty Location. The
        /// stream can be disposed on return because LoadFromStream reads the whole image.
        /// </summary>
        private static Assembly LoadAssembly(
            [NotNull] AssemblyLoadContext context,
            [NotNull] byte[] assemblyData)
        {
            Log.Debug(string.Format(StringConstants.Get(41155), context, assemblyData.Length));
            using var stream = new MemoryStream(assemblyData);
            var assembly = context.LoadFromStream(stream);
            var assemblyName = assembly.GetName().Name;
            Log.Debug(string.Format(StringConstants.Get(41226), assemblyName, assemblyData.Length, new
            {
                assembly.FullName,
                EntryPoint = assembly.EntryPoint,
                assembly.ImageRuntimeVersion,
                assembly.IsFullyTrusted
            }));
            return assembly;
        }
    }
}
