using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reflection;
using System.Runtime.Loader;
using dnlib.DotNet;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.Services;
using Prism.Modularity;
using Unity;

namespace LorraLia.UI.Prism.Modularity
{
    // The parts of PrismModuleLoader that the first commit lacks: its constructors, the loading
    // of a module from its bytes, the unpacking of one archive, the resolving of module
    // dependencies and the rest of its nested helpers.
    internal sealed partial class PrismModuleLoader
    {
        static PrismModuleLoader()
        {
            Log = typeof(PrismModuleLoader).PrepareLogger();
            ArchiveExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { SevenZipExtension };
            // Plugin modules list IDynamicModule directly (LorraLia.Social, LorraLia.OpenCVAuras, LorraLia.NetworkAuras, LorraLia.Loader).
            BootstrapperInterfaceName = typeof(IDynamicModule).FullName;
            ModuleFileSearchPattern = "*.dll";
        }

        /// <summary>
        /// Every module in the catalog at this point becomes a dependency of each module found
        /// later. Discovery runs on the given scheduler; disposing the loader cancels it if it has
        /// not started and stops resolving module dependencies.
        /// </summary>
        public PrismModuleLoader(
            ISevenZipWrapper sevenZipWrapper,
            IModuleCatalog moduleCatalog,
            IModuleManager moduleManager,
            IAppArguments appArguments,
            [Dependency("BackgroundScheduler")] IScheduler scheduler)
        {
            this.sevenZipWrapper = sevenZipWrapper;
            this.moduleCatalog = moduleCatalog;
            this.moduleManager = moduleManager;
            this.appArguments = appArguments;
            this.scheduler = scheduler;
            appDomainDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            modulesDirectory = new DirectoryInfo(Path.Combine(appDomainDirectory.FullName, "Modules"));

            AssemblyLoadContext.Default.Resolving += HandleAssemblyResolving;
            Disposable.Create(UnsubscribeFromResolving).AddTo(Anchors);

            baseDependencies = new Collection<string>(moduleCatalog.Modules.Select(x => x.ModuleName).ToArray());
            Log.Debug(DescribeBaseDependencies);
            scheduler.Schedule(DiscoverModules).AddTo(Anchors);
        }

        /// <summary>
        /// Loads the assembly from its bytes, then adds each module type it declares to the catalog
        /// (unless a module of that name or type is there) and initializes it.
        /// </summary>
        private void LoadModules(byte[] dllFileData, string dllFileName)
        {
            var module = LoadModuleDefinition(dllFileData, ModuleDef.CreateModuleContext(), dllFileName);
            if (module == null)
            {
                return;
            }

            if (AppDomain.CurrentDomain.GetAssemblies().All(x => x.FullName != module.Assembly.FullName))
            {
                AssemblyLoadContext.Default.LoadFromStream(new MemoryStream(dllFileData));
            }

            foreach (var bootstrapper in FindBootstrapperTypes(module))
            {
                var matcher = new ModuleIdentityMatcher { ModuleToMatch = CreateModuleInfo(bootstrapper, dllFileName) };
                matcher.OtherModule = moduleCatalog.Modules.FirstOrDefault(matcher.MatchesNameOrType);
                if (matcher.OtherModule == null)
                {
                    moduleCatalog.AddModule(matcher.ModuleToMatch);
                }

                Log.Debug(() => $"Loading module {matcher.ModuleToMatch.ModuleName} from {dllFileName}");
                moduleManager.LoadModule(matcher.ModuleToMatch.ModuleName);
            }
        }

        /// <summary>
        /// Unpacks a module archive handed over as bytes into Modules\&lt;assemblyName&gt;, as
        /// UnpackModules does with the archives found there.
        /// </summary>
        public DirectoryInfo UnzipCompressedModule(string assemblyName, byte[] data)
        {
            ModulesDirectory.Create();
            var archive = new FileInfo(Path.Combine(ModulesDirectory.FullName, assemblyName + SevenZipExtension));
            File.WriteAllBytes(archive.FullName, data);
            var moduleDirectory = GetModuleDirectory(assemblyName);
            if (moduleDirectory.Exists)
            {
                moduleDirectory.Delete(true);
            }

            ExtractArchive(sevenZipWrapper, assemblyName, archive, moduleDirectory);
            return moduleDirectory;
        }

        /// <summary>
        /// Unpacks the archive into its folder, then deletes the archive.
        /// </summary>
        private static void ExtractArchive(ISevenZipWrapper sevenZipWrapper, string moduleName, FileInfo archive, DirectoryInfo extractionFolder)
        {
            var state = new ExtractionState { ExtractedName = moduleName, ExtractionFolder = extractionFolder, ArchiveFile = archive };
            Log.Debug(state.GetExtractingMessage);
            sevenZipWrapper.ExtractArchive(state.ArchiveFile, state.ExtractionFolder);
            state.ArchiveFile.Delete();
            Log.Debug(state.GetExtractedMessage);
        }

        /// <summary>
        /// Finds an assembly that a module needs in the folders of the catalog's module files;
        /// neutral culture only, so satellite assemblies are left to the runtime.
        /// </summary>
        private Assembly HandleAssemblyResolving(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            if (!string.IsNullOrEmpty(assemblyName.CultureName))
            {
                return null;
            }

            var assemblyPath = moduleCatalog.Modules
                .Where(x => !string.IsNullOrEmpty(x.Ref))
                .Select(x => Path.Combine(Path.GetDirectoryName(x.Ref), assemblyName.Name + ".dll"))
                .FirstOrDefault(File.Exists);
            return assemblyPath == null ? null : context.LoadFromAssemblyPath(assemblyPath);
        }

        private sealed record AssemblyVersionInfo<TFullName, TFileVersion, TProductVersion, TLocation>(TFullName FullName, TFileVersion FileVersion, TProductVersion ProductVersion, TLocation Location);

        private sealed record BootstrapperRecord<TFile, TModule, TType>(TFile dllFile, TModule module, TType prismBootstrapper);

        private sealed record ArchiveGroup<TFile, TLoadedFiles>(TFile dllFile, TLoadedFiles loadedAssemblyFiles);

        private sealed partial class ArchiveContext
        {
            internal string GetArchiveListMessage()
            {
                return ArchiveFiles.Select(x => x.FullName).DumpToTable($"Module archives found: {ArchiveFiles.Length}");
            }
        }

        private sealed partial class ArchiveEntry
        {
            internal string GetUnpackingMessage()
            {
                return $"Unpacking module archive {Archive.FullName}";
            }
        }

        private sealed partial class DiscoveryContext
        {
            internal string DumpBootstrapperTable()
            {
                return BootstrapperRecords
                    .Select(x => new { DllFile = x.dllFile.FullName, Type = x.prismBootstrapper.AssemblyQualifiedName })
                    .DumpToTable($"Module types found: {BootstrapperRecords.Length}");
            }
        }

        private sealed partial class BootstrapperContext
        {
            internal string GetIgnoredMessage()
            {
                return $"{Bootstrapper.prismBootstrapper.FullName} is marked with {nameof(IgnoreOnDiscoveryModule)}, skipping";
            }

            internal string GetProcessingMessage()
            {
                return $"Processing module type {Bootstrapper.prismBootstrapper.FullName} of {Bootstrapper.dllFile.FullName}";
            }

            /// <summary>Initializes the discovered module, which the catalog holds as OnDemand.</summary>
            internal void LoadModule()
            {
                Log.Debug(GetDllPathMessage);
                Context.Owner.moduleManager.LoadModule(Bootstrapper.prismBootstrapper.Name);
            }
        }

        private sealed partial class ModuleRegistration
        {
            internal string GetAlreadyRegisteredMessage()
            {
                return $"Module {ExistingModule.ModuleName} is already in the catalog, skipping";
            }
        }
    }
}
