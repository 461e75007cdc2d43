/*
 * Finds Prism modules and registers them without loading their assemblies into the process.
 * Archives in the modules directory are extracted into per-archive folders. DLLs from the
 * application directory and the modules tree are then parsed as metadata with dnlib, and concrete
 * classes that implement the bootstrapper interface are collected. Each bootstrapper that is not
 * ignored by attribute and not already in the catalog is added as an on-demand ModuleInfo. Unless
 * lazy mode excludes it, its load is scheduled through the scheduler. Nested context objects carry
 * each step's state and build log text through method groups passed to the logger.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using dnlib.DotNet;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Services;
using Prism.Modularity;

namespace LorraLia.UI.Prism.Modularity
{
    internal sealed partial class PrismModuleLoader : DisposableReactiveObject, IAppModuleLoader
    {
        private const string SevenZipExtension = ".7z";
        private static readonly IFluentLog Log;
        /// <summary>
        /// Compared against FileInfo.Extension (leading dot included) to pick which top-level files
        /// in the modules directory are treated as archives; case handling depends on this set's
        /// comparer.
        /// </summary>
        private static readonly HashSet<string> ArchiveExtensions;
        /// <summary>
        /// Full type name that a class must list among its own interface implementations to count
        /// as a bootstrapper in FindBootstrapperTypes.
        /// </summary>
        private static readonly string BootstrapperInterfaceName;
        private static readonly string AuxiliaryPattern;
        /// <summary>
        /// Used for a top-level search of the application directory and a recursive search of the
        /// modules directory, so DLLs inside extracted archive folders are found too.
        /// </summary>
        private static readonly string ModuleFileSearchPattern;
        private static readonly string AuxiliaryName;

        private readonly IUiSharedResourceLatch uiSharedResourceLatch;
        private readonly ISevenZipWrapper sevenZipWrapper;
        private readonly IModuleManager moduleManager;
        private readonly IAppArguments appArguments;
        private readonly IScheduler scheduler;
        private readonly IModuleManager secondaryModuleManager;
        private readonly IModuleCatalog moduleCatalog;
        /// <summary>
        /// Prepended to every new module's DependsOn list in CreateModuleInfo, ahead of the
        /// dependencies declared by attribute.
        /// </summary>
        private readonly Collection<string> baseDependencies;
        
        private readonly DirectoryInfo modulesDirectory;
        public DirectoryInfo ModulesDirectory => modulesDirectory;

        private readonly DirectoryInfo appDomainDirectory;
        public DirectoryInfo AppDomainDirectory => appDomainDirectory;

        public void LoadModulesFromBytes(byte[] dllFileData, FileInfo parentFile)
        {
            // parentFile must not be null because its FullName is read; the full path is what
            // accompanies the raw bytes.
            LoadModules(dllFileData, parentFile.FullName);
        }
        
        #region Private Methods

        /// <summary>
        /// Requires ModulesDirectory to exist and throws otherwise; DiscoverModules checks this
        /// before calling. Each archive becomes a folder named after the archive without its
        /// extension, for example "Foo.7z" goes to ModulesDirectory\Foo. Any existing folder of
        /// that name is deleted first, so stale files never mix with newly extracted ones.
        /// </summary>
        private void UnpackModules()
        {
            var context = new ArchiveContext();
            context.Owner = this;
            if (!ModulesDirectory.Exists)
            {
                throw new InvalidOperationException($"{StringTable.GetString(31415)}{ModulesDirectory}{StringTable.GetString(31394)}");
            }

            Log.Info(StringTable.GetString(31426));
            Log.Debug(context.GetModulesDirectoryMessage);
            // Only files directly in the modules directory are considered; archives in subfolders
            // are not extracted.
            context.ArchiveFiles = ModulesDirectory
                .GetFiles(StringTable.GetString(31446), SearchOption.TopDirectoryOnly)
                .Where(x => ArchiveExtensions.Contains(x.Extension))
                .ToArray();
            Log.Debug(context.GetArchiveListMessage);
            foreach (var modulePack in context.ArchiveFiles)
            {
                var entry = new ArchiveEntry();
                entry.Archive = modulePack;
                Log.Debug(entry.GetUnpackingMessage);
                var moduleName = Path.GetFileNameWithoutExtension(entry.Archive.Name);                
                var moduleDirFullPath = GetModuleDirectory(moduleName);
                if (moduleDirFullPath.Exists)
                {
                    Log.Info($"{StringTable.GetString(31448)}{moduleName}{StringTable.GetString(31474)}{moduleDirFullPath}");
                    moduleDirFullPath.Delete(true);
                    // DirectoryInfo caches Exists, so without Refresh the check below would still
                    // see the pre-delete state and throw even after a successful delete.
                    moduleDirFullPath.Refresh();
                    if (moduleDirFullPath.Exists)
                    {
                        // Extraction is refused rather than done on top of a folder that could not
                        // be removed.
                        throw new ApplicationException($"{StringTable.GetString(31486)}{moduleDirFullPath}");
                    }
                }
                ExtractArchive(sevenZipWrapper, moduleName, entry.Archive, moduleDirFullPath);
            }
        }

        private DirectoryInfo GetModuleDirectory(string modulePackName)
        {
            return new DirectoryInfo(Path.Combine(ModulesDirectory.FullName, modulePackName));
        }

        /// <summary>
        /// Runs version logging, archive extraction, DLL scanning, bootstrapper detection and
        /// catalog registration in that order. Extraction has to come before the recursive
        /// modules-directory search so that freshly unpacked DLLs are included.
        /// </summary>
        private void DiscoverModules()
        {
            var context = new DiscoveryContext();
            context.Owner = this;
            // Assemblies whose location is empty or no longer on disk get null file and product
            // versions instead of failing. These records feed the version log and FindArchivesFor.
            context.VersionRecords = GetLoadedAssemblies()
                .Select(x => new
                {
                    x.FullName,
                    x.Location,
                    FileVersionInfo = !string.IsNullOrEmpty(x.Location) && File.Exists(x.Location)
                        ? FileVersionInfo.GetVersionInfo(x.Location)
                        : null
                })
                .Select(x => new AssemblyVersionInfo<string, string, string, string>(
                    x.FullName,
                    x.FileVersionInfo?.FileVersion,
                    x.FileVersionInfo?.ProductVersion,
                    x.Location))
                .ToArray();
            Log.Debug(context.DumpVersionTable);
            // Snapshot of the catalog before any registration below, used only for the debug
            // table.
            context.ModuleInfos = moduleCatalog.Modules.ToArray();
            Log.Debug(context.DumpModuleTable);

            // A missing modules directory is only a warning; discovery still scans the application
            // directory.
            if (!ModulesDirectory.Exists)
            {
                Log.Warn($"{StringTable.GetString(30887)}{ModulesDirectory}{StringTable.GetString(30898)}");
            }
            else
            {
                UnpackModules();
            }

            var directModules = AppDomainDirectory
                .GetFiles(ModuleFileSearchPattern, SearchOption.TopDirectoryOnly);
            // Without the modules directory only DLLs next to the application are considered.
            var aotModules = !ModulesDirectory.Exists 
                ? Enumerable.Empty<FileInfo>()
                : ModulesDirectory
                    .GetFiles(ModuleFileSearchPattern, SearchOption.AllDirectories);
            // Every candidate DLL is read fully into memory and parsed by dnlib with its own
            // ModuleContext. I/O errors from ReadAllBytes are not caught here; only parse failures
            // come back as null. Files that fail to parse, and reference assemblies (marked with
            // ReferenceAssemblyAttribute), are dropped. The ToArray at the end runs all of this
            // eagerly.
            var dllFiles = new[] {directModules, aotModules }
                .SelectMany(x => x)
                .Select(context.FindArchivesFor)
                .Select(x => new
                {
                    x.dllFile,
                    moduleContext = ModuleDef.CreateModuleContext()
                })
                .Select(x => new
                {
                    x.dllFile,
                    x.moduleContext,
                    dllFileData = File.ReadAllBytes(x.dllFile.FullName)
                })
                .Select(x => new
                {
                    x.dllFile,
                    module = LoadModuleDefinition(x.dllFileData, x.moduleContext, x.dllFile.FullName)
                })
                .Select(x => new
                {
                    x.dllFile,
                    x.module,
                    isReferenceAssembly = x.module?.Assembly?.CustomAttributes?.IsDefined(typeof(ReferenceAssemblyAttribute).FullName) ?? false
                })
                .Where(x => x.module != null && !x.isReferenceAssembly)
                .Select(x => new
                {
                    module = x.module,
                    dllFile = x.dllFile
                })
                .ToArray();

            // One record per bootstrapper type, so a DLL with two bootstrapper classes yields two
            // records and one with none yields no record.
            context.BootstrapperRecords = dllFiles
                .SelectMany(
                    x => FindBootstrapperTypes(x.module), 
                    (sources, prismBootstrapper) => new BootstrapperRecord<FileInfo, ModuleDefMD, TypeDef>(
                        sources.dllFile,
                        sources.module,
                        prismBootstrapper))
                .ToArray();
            Log.Debug(context.DumpBootstrapperTable);

            foreach (var bootstrapperRecord in context.BootstrapperRecords)
            {
                var bootstrapperContext = new BootstrapperContext();
                bootstrapperContext.Context = context;
                bootstrapperContext.Bootstrapper = bootstrapperRecord;
                var registration = new ModuleRegistration();
                registration.Context = bootstrapperContext;

                // The attribute is matched by its full type name on the bootstrapper class; such
                // classes are neither registered nor loaded.
                if (FindCustomAttributes<IgnoreOnDiscoveryModule>(bootstrapperRecord.prismBootstrapper).Any())
                {
                    Log.Debug(bootstrapperContext.GetIgnoredMessage);
                    continue;
                }

                Log.Debug(bootstrapperContext.GetProcessingMessage);
                // Duplicates are detected only by an exact match of the assembly-qualified type
                // name.
                registration.ExistingModule = moduleCatalog.Modules.FirstOrDefault(bootstrapperContext.MatchesModuleType);
                if (registration.ExistingModule != null)
                {
                    Log.Debug(registration.GetAlreadyRegisteredMessage);
                    continue;
                }

                // Registration happens even in lazy mode; lazy mode only decides whether the load
                // is scheduled.
                registration.NewModule = CreateModuleInfo(bootstrapperRecord.prismBootstrapper, bootstrapperRecord.dllFile);
                Log.Debug(registration.GetRegisteringMessage);
                moduleCatalog.AddModule(registration.NewModule);

                // In lazy mode a module is loaded only if some entry in PrismModules matches its
                // bootstrapper name; otherwise it stays OnDemand in the catalog. Outside lazy mode
                // every newly registered module is scheduled.
                if (appArguments.IsLazyMode && !appArguments.PrismModules.Any(bootstrapperContext.IsMatchingPrismModule))
                {
                    continue;
                }

                Log.Debug(registration.GetSkippingMessage);
                // The load runs later on the scheduler rather than inline. The returned disposable
                // is added to Anchors, tying the pending work to this loader's lifetime.
                scheduler.Schedule(bootstrapperContext.LoadModule).AddTo(Anchors);
            }
        }

        /// <summary>
        /// Case-insensitive match that succeeds on equality or when moduleName ends with
        /// expectedName, so "MyMap" matches "map". Otherwise, if moduleName ends with the suffix
        /// from the string table, that suffix is removed and the check repeats on the shorter name.
        /// The recursion ends because the name gets shorter at each step.
        /// </summary>
        private bool IsMatchingModuleName(string moduleName, string expectedName)
        {
            if (string.Equals(expectedName, moduleName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (moduleName.EndsWith(expectedName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var suffix = StringTable.GetString(30919);
            return moduleName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) &&
                   IsMatchingModuleName(moduleName.Substring(0, moduleName.Length - suffix.Length), expectedName);
        }

        private ModuleInfo CreateModuleInfo(TypeDef moduleInformation, FileInfo moduleInformationSource)
        {
            return CreateModuleInfo(moduleInformation, moduleInformationSource.FullName);
        }

        /// <summary>
        /// ModuleName is the bootstrapper's simple type name. ModuleType is its assembly-qualified
        /// name, which MatchesModuleType compares against later. OnDemand means the catalog does
        /// not initialize the module on its own; loading is triggered by DiscoverModules or
        /// elsewhere. Ref holds the DLL path.
        /// </summary>
        private ModuleInfo CreateModuleInfo(ITypeDefOrRef prismBootstrapper, string moduleAssemblyPath)
        {
            var dependsOn = GetModuleDependencies(prismBootstrapper);
            var allowedDepends = new ObservableCollection<string>(
                baseDependencies
                    .Concat(dependsOn));

            var moduleInfo = new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = prismBootstrapper.Name,
                ModuleType = prismBootstrapper.AssemblyQualifiedName,
                Ref = moduleAssemblyPath,
                DependsOn = allowedDepends
            };
            return moduleInfo;
        }

        /// <summary>
        /// Keeps concrete classes whose own interface list contains BootstrapperInterfaceName. Base
        /// classes are not walked, so a class that gets the interface only by inheritance is not
        /// picked up.
        /// </summary>
        private static TypeDef[] FindBootstrapperTypes(ModuleDefMD module)
        {
            var moduleClasses = module
                .GetTypes()
                .Where(x => x.HasInterfaces)
                .ToArray()
                .Where(x => x.IsClass && !x.IsAbstract)
                .Where(x => x.Interfaces.Any(xInterfaceImpl => xInterfaceImpl.Interface.FullName == BootstrapperInterfaceName))
                .ToArray();
            return moduleClasses;
        }

        /// <summary>
        /// Dynamic AssemblyBuilder assemblies, one assembly runtime type excluded by name, and
        /// assemblies without a file location (for example ones loaded from bytes) are skipped,
        /// because the later steps need a path on disk.
        /// </summary>
        private static IEnumerable<Assembly> GetLoadedAssemblies()
        {
            var loadedAssemblies = AppDomain
                .CurrentDomain
                .GetAssemblies()
                .Cast<Assembly>()
                .Where(x => !(x is AssemblyBuilder))
                .Where(x => x.GetType().FullName != StringTable.GetString(32465))
                .Where(x => !string.IsNullOrEmpty(x.Location))
                .ToArray();
            return loadedAssemblies;
        }

        /// <summary>
        /// Never throws. Any parse failure is logged and null is returned, and the caller filters
        /// nulls out. A BadImageFormatException, typically from a native or non-.NET DLL, is logged
        /// with its message, the file name if given, and the byte count. Other exceptions are
        /// logged with the exception object.
        /// </summary>
        private static ModuleDefMD? LoadModuleDefinition(byte[] dllFileData, ModuleContext moduleContext, string? dllFileName = null)
        {
            try
            {
                return ModuleDefMD.Load(dllFileData, moduleContext);
            }
            catch (BadImageFormatException e)
            {
                Log.Warn($"{StringTable.GetString(30802)}{(string.IsNullOrEmpty(dllFileName) ? StringTable.GetString(32679) : StringTable.GetString(32668) + dllFileName)}{StringTable.GetString(32691)}{dllFileData.Length}{StringTable.GetString(32699)}{e.Message}");
            }
            catch (Exception e)
            {
                Log.Warn($"{StringTable.GetString(32703)}{dllFileData.Length}", e);
            }

            return null;
        }

        /// <summary>
        /// Gathers every constructor argument of every ModuleDependency attribute on the type,
        /// skips null arguments and converts the rest to strings. For example,
        /// [ModuleDependency("Core")] gives "Core". A type without the attribute gives an empty
        /// list.
        /// </summary>
        private static IReadOnlyList<string> GetModuleDependencies(IHasCustomAttribute typeSource)
        {
            return FindCustomAttributes<ModuleDependencyAttribute>(typeSource)
                .SelectMany(x => x.ConstructorArguments)
                .Where(x => x.Value != null)
                .Select(x => x.Value.ToString())
                .ToArray();
        }

        /// <summary>
        /// Attributes are matched by the full name of T as written in metadata; a type with no
        /// custom attributes returns an empty list without enumerating.
        /// </summary>
        private static IReadOnlyList<CustomAttribute> FindCustomAttributes<T>(IHasCustomAttribute customAttributes)
        {
            if (!customAttributes.HasCustomAttributes)
            {
                return ArraySegment<CustomAttribute>.Empty;
            }
            return customAttributes.CustomAttributes.FindAll(typeof(T).FullName).ToArray();
        }

        #endregion

        private void UnsubscribeFromResolving()
        {
            // Detaches HandleAssemblyResolving from the default load context; removing a handler
            // that was never attached does nothing.
            AssemblyLoadContext.Default.Resolving -= HandleAssemblyResolving;
        }

        private string DescribeBaseDependencies()
        {
            // Text for logging the configured base dependencies.
            return StringTable.GetString(32602) + baseDependencies.DumpToString();
        }

        private sealed partial class ArchiveContext
        {
            /// <summary>
            /// Must be set before GetModulesDirectoryMessage runs, because the message reads the
            /// owner's ModulesDirectory.
            /// </summary>
            public PrismModuleLoader Owner;
            public FileInfo[] ArchiveFiles;

            internal string GetModulesDirectoryMessage()
            {
                return StringTable.GetString(32313) + Owner.ModulesDirectory.Name + StringTable.GetString(32348);
            }
        }

        private sealed partial class ArchiveEntry
        {
            public FileInfo Archive;
        }

        /// <summary>
        /// Holds one archive extraction's source file, target folder and name, and builds before
        /// and after log lines from the archive's full path.
        /// </summary>
        private sealed class ExtractionState
        {
            public string ExtractedName;
            public DirectoryInfo ExtractionFolder;
            public FileInfo ArchiveFile;

            internal string GetExtractingMessage()
            {
                return StringTable.GetString(32043) + ArchiveFile.FullName;
            }

            internal string GetExtractedMessage()
            {
                return StringTable.GetString(32076) + ArchiveFile.FullName;
            }
        }

        private sealed partial class DiscoveryContext
        {
            public AssemblyVersionInfo<string, string, string, string>[] VersionRecords;
            public IModuleInfo[] ModuleInfos;
            public BootstrapperRecord<FileInfo, ModuleDefMD, TypeDef>[] BootstrapperRecords;
            public PrismModuleLoader Owner;

            internal string DumpVersionTable()
            {
                return StringTable.GetString(32125) + VersionRecords.DumpToTable(StringTable.GetString(31893));
            }

            internal string DumpModuleTable()
            {
                return StringTable.GetString(31896) + ModuleInfos
                    .Select(x => new
                    {
                        x.ModuleName,
                        x.ModuleType,
                        x.Ref,
                        x.State,
                        x.InitializationMode,
                        x.DependsOn
                    })
                    .DumpToTable(StringTable.GetString(31920));
            }

            /// <summary>
            /// The archive list is built from the loaded-assembly records and is the same for every
            /// DLL. Only entries with a non-empty location whose file still exists are included.
            /// </summary>
            internal ArchiveGroup<FileInfo, FileInfo[]> FindArchivesFor(FileInfo dllFile)
            {
                return new ArchiveGroup<FileInfo, FileInfo[]>(
                    dllFile,
                    VersionRecords
                        .Where(x => !string.IsNullOrEmpty(x.Location))
                        .Select(x => new FileInfo(x.Location))
                        .Where(x => x.Exists)
                        .ToArray());
            }
        }

        private sealed partial class BootstrapperContext
        {
            public BootstrapperRecord<FileInfo, ModuleDefMD, TypeDef> Bootstrapper;
            public DiscoveryContext Context;
            public Func<string> LogMessageFactory;

            /// <summary>
            /// Exact, case-sensitive comparison of assembly-qualified names, used to find a catalog
            /// entry that was registered earlier.
            /// </summary>
            internal bool MatchesModuleType(IModuleInfo moduleInfo)
            {
                return moduleInfo.ModuleType == Bootstrapper.prismBootstrapper.AssemblyQualifiedName;
            }

            internal bool IsMatchingPrismModule(string prismModule)
            {
                // The bootstrapper's simple name is checked against one PrismModules entry. The
                // name is what gets suffix-stripped; the entry is left unchanged.
                return Context.Owner.IsMatchingModuleName(Bootstrapper.prismBootstrapper.Name, prismModule);
            }

            internal string GetDllPathMessage()
            {
                return StringTable.GetString(31856) + Bootstrapper.dllFile.FullName;
            }
        }

        private sealed partial class ModuleRegistration
        {
            /// <summary>
            /// Set only when the catalog already has a module of the same type; NewModule stays
            /// null in that case.
            /// </summary>
            public IModuleInfo ExistingModule;
            public ModuleInfo NewModule;
            public BootstrapperContext Context;

            internal string GetRegisteringMessage()
            {
                // Valid only after NewModule has been created, because it reads
                // NewModule.ModuleName.
                return StringTable.GetString(25542) + NewModule.ModuleName + StringTable.GetString(25557);
            }

            internal string GetSkippingMessage()
            {
                return StringTable.GetString(25569) + NewModule.ModuleName;
            }
        }

        private sealed class ModuleIdentityMatcher
        {
            public IModuleInfo ModuleToMatch;
            public IModuleInfo OtherModule;

            internal bool MatchesNameOrType(IModuleInfo moduleInfo)
            {
                // Two modules count as the same if either the name or the type string is equal;
                // both comparisons are ordinal and case-sensitive.
                return moduleInfo.ModuleName == ModuleToMatch.ModuleName || moduleInfo.ModuleType == ModuleToMatch.ModuleType;
            }
        }
    }
}
