using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using JetBrains.Annotations;
using log4net;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Services;
using Prism.Modularity;
using Unity;
using dnlib.DotNet;
using dnlib.DotNet.Emit;
using ModuleInfo = Prism.Modularity.ModuleInfo;
using MethodAttributes = dnlib.DotNet.MethodAttributes;
using TypeAttributes = dnlib.DotNet.TypeAttributes;

namespace LorraLia.UI.Prism.Modularity
{
    internal sealed partial class ModuleLoader : DisposableReactiveObject, IAppModuleLoader
    {
        private const string ArchiveExtension = ".7z";
        private static readonly IFluentLog Log = typeof(ModuleLoader).PrepareLogger();
        private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase) { ArchiveExtension };
        private static readonly string PrismModuleType = typeof(IModule).AssemblyQualifiedName;
        private static readonly string PrismModuleTypeFullName = typeof(IModule).FullName;
        private static readonly string PrismModuleAssemblyName = typeof(IModule).Assembly.GetName().Name;

        private readonly IUiSharedResourceLatch uiSharedResourceLatch;
        private readonly ISevenZipWrapper sevenZipWrapper;
        private readonly IModuleManager moduleManagerAppDomain;
        private readonly IAppArguments appArguments;
        private readonly IScheduler scheduler;
        private readonly IModuleManager moduleManager;
        private readonly IModuleCatalog prismModuleCatalog;
        private readonly Collection<string> defaultDependencies;
        private readonly DirectoryInfo modulesDirectory = new(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Modules"));
        private readonly DirectoryInfo appDomainDirectory = new(AppDomain.CurrentDomain.BaseDirectory);

        public DirectoryInfo ModulesDirectory => modulesDirectory;
        
        public DirectoryInfo AppDomainDirectory => appDomainDirectory;

        public ModuleLoader(
            IUiSharedResourceLatch uiSharedResourceLatch,
            ISevenZipWrapper sevenZipWrapper,
            IModuleManager moduleManagerAppDomain,
            IModuleCatalog prismModuleCatalog,
            IModuleManager moduleManager,
            IAppArguments appArguments,
            [Dependency("BackgroundScheduler")] IScheduler scheduler)
        {
            this.uiSharedResourceLatch = uiSharedResourceLatch;
            this.sevenZipWrapper = sevenZipWrapper;
            this.moduleManagerAppDomain = moduleManagerAppDomain;
            this.appArguments = appArguments;
            this.scheduler = scheduler;
            this.moduleManager = moduleManager;
            this.prismModuleCatalog = prismModuleCatalog;
            Log.Debug(GetPrismModulesMessage);
            // Lets the default load context resolve assemblies that modules ask for. The handler
            // is removed again when Anchors is disposed.
            AssemblyLoadContext.Default.Resolving += OnAssemblyResolving;
            Disposable
                .Create(UnsubscribeAssemblyResolver)
                .AddTo(Anchors);
            Log.Debug(GetResolverSubscribedMessage);
            // Every module present in the catalog at construction becomes a dependency of each
            // module loaded later, so those load first. The list is a snapshot and does not pick
            // up modules added afterwards.
            defaultDependencies = new Collection<string>(prismModuleCatalog.Modules.Select(x => x.ModuleName).ToArray());
            Log.Debug(() => $"List of default prism module dependencies: {defaultDependencies.DumpToString()}");
            // Loading runs on the background scheduler, not inside the constructor. Disposing
            // Anchors cancels it if it has not started yet.
            scheduler.Schedule(LoadModules).AddTo(Anchors);
            Disposable
                .Create(() => Log.Info("OnLibraryResolve start"))
                .AddTo(Anchors);
        }

        public void LoadModulesFromBytes(byte[] data, FileInfo dllFile)
        {
            LoadModuleArchive(data, dllFile.FullName);
        }

        private DirectoryInfo GetModuleAssemblyDirectory(string extractionDirectoryTemplate)
        {
            return new DirectoryInfo(Path.Combine(ModulesDirectory.FullName, extractionDirectoryTemplate));
        }

        /// <summary>
        /// Matches case-insensitively, either exactly or as a suffix of the dependency. A trailing
        /// "Module" is also stripped and the check repeated. For example, "FooModule" matches "Foo"
        /// once the suffix is removed, and "Bar.Foo" matches "Foo" as a suffix.
        /// </summary>
        private bool DependencyMatchesModuleName(string dependency, string moduleNameCheck)
        {
            if (string.Equals(moduleNameCheck, dependency, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (dependency.EndsWith(moduleNameCheck, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (dependency.EndsWith("Module", StringComparison.OrdinalIgnoreCase))
            {
                return DependencyMatchesModuleName(dependency[..^"Module".Length], moduleNameCheck);
            }

            return false;
        }

        private ModuleInfo DefineFileDependant(TypeDef prismBootstrapper, FileInfo dllFile)
        {
            return DefineFileDependant(prismBootstrapper, dllFile.FullName);
        }

        private ModuleInfo DefineFileDependant(ITypeDefOrRef prismBootstrapper, string dllFile)
        {
            var bootstrapDependencies = GetModuleDependencies(prismBootstrapper);
            // Default dependencies come first, followed by those declared through
            // ModuleDependencyAttribute. Duplicates are not removed.
            var dependsOn = new ObservableCollection<string>(defaultDependencies.Concat(bootstrapDependencies));
            return new ModuleInfo
            {
                InitializationMode = InitializationMode.OnDemand,
                ModuleName = prismBootstrapper.Name,
                ModuleType = prismBootstrapper.AssemblyQualifiedName,
                Ref = dllFile,
                DependsOn = dependsOn,
            };
        }

        private static TypeDef[] GetPrismBootstrappers(ModuleDefMD moduleDefMd)
        {
            // Only concrete classes that directly list IModule count as entry types. A class that
            // only inherits IModule from a base type is not matched.
            return moduleDefMd.GetTypes()
                .Where(x => x.HasInterfaces)
                .Where(x => x.IsClass && !x.IsAbstract)
                .Where(x => x.Interfaces.Any(y => y.Interface.FullName == PrismModuleTypeFullName))
                .ToArray();
        }

        private static IEnumerable<Assembly> GetAssemblyLocationsFromContext()
        {
            // Dynamic assemblies have no file location, so they are left out; only assemblies
            // loaded from disk are returned.
            return AppDomain.CurrentDomain
                .GetAssemblies()
                .Where(x => x is not System.Reflection.Emit.AssemblyBuilder && x.GetType().FullName != "DynamicAssemblyType" && !string.IsNullOrEmpty(x.Location))
                .ToArray();
        }

        /// <summary>
        /// Returns null for anything dnlib cannot parse, so callers must check for null. Non-PE
        /// data is logged separately from other load errors.
        /// </summary>
        private static ModuleDefMD TryLoadAssembly(byte[] data, ModuleContext moduleContext, string fileName = null)
        {
            try
            {
                return ModuleDefMD.Load(data, moduleContext);
            }
            catch (BadImageFormatException ex)
            {
                Log.Warn($"Skipping file as its not in PE format - '{(string.IsNullOrEmpty(fileName) ? "dataOnly" : "file: " + fileName)}' fileSize: {data.Length}, error: {ex.Message}");
                return null;
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to load file in PE format, fileSize: {data.Length}", ex);
                return null;
            }
        }

        private static IReadOnlyList<string> GetModuleDependencies(IHasCustomAttribute type)
        {
            var attributes = FindCustomAttributes<ModuleDependencyAttribute>(type);
            return attributes
                .SelectMany(x => x.ConstructorArguments)
                .Where(x => x.Value != null)
                .Select(x => x.Value.ToString())
                .ToArray();
        }
        
        private static IReadOnlyList<CustomAttribute> FindCustomAttributes<T>(IHasCustomAttribute type)
        {
            // Returns an empty array when the type has no attributes, never null.
            return type.HasCustomAttributes
                ? type.CustomAttributes.FindAll(typeof(T).FullName).ToArray()
                : ArraySegment<CustomAttribute>.Empty;
        }

        /// <summary>
        /// Builds, once per process, a static method body that can be copied into loaded module
        /// assemblies and run when they start. Only one instance exists, created through Instance
        /// on first use.
        /// </summary>
        private sealed class TimeoutGuard
        {
            private readonly CilBody cleanupMethodBody;
            private static readonly Lazy<TimeoutGuard> LazyBuilder = new();

            public static TimeoutGuard Instance => LazyBuilder.Value;
            private readonly Random random = new();
            
            public TimeoutGuard()
            {
                // Read once and then shared by every proxy method this guard creates, so each
                // injected method gets the same body.
                cleanupMethodBody = PrepareMethodBody();
            }
            
            private static CilBody PrepareMethodBody()
            {
                var methodHolderTypeName = typeof(MethodHolder);
                // Reads this assembly's own metadata with dnlib to find MethodHolder. Single()
                // requires MethodHolder to keep exactly one static method, or the lookup throws.
                var methodHolderMethod = ModuleDefMD
                    .Load(methodHolderTypeName.Assembly.Location, (ModuleCreationOptions)null)
                    .GetTypes()
                    .First(x => x.Name == methodHolderTypeName.Name)
                    .Methods
                    .Single(x => x.IsStatic);
                return methodHolderMethod.Body;
            }

            private MethodDef CreateProxyCleanupMethod(ModuleDef module, TypeDef type)
            {
                // A new GUID without dashes gives each proxy a unique name, so repeated injection
                // into the same type never collides. The signature is static void(long), matching
                // MethodHolder.ProcessLoad.
                var newMethod = new MethodDefUser(Guid.NewGuid().ToString().Replace("-", string.Empty), MethodSig.CreateStatic(module.CorLibTypes.Void, module.CorLibTypes.Int64))
                {
                    Body = cleanupMethodBody,
                    Attributes = MethodAttributes.Static,
                }.AddTo(type.Methods);
                return newMethod;
            }

            private void EnsureCleanupMethodExists(ModuleDef module)
            {
                const string cleanupName = nameof(MethodHolder.ProcessLoad);
                const string className = "";
                var prismBootstrapperInterfaceType = module.Types.FirstOrDefault(x => x.Name == className);
                if (prismBootstrapperInterfaceType == null)
                {
                    prismBootstrapperInterfaceType = new TypeDefUser(className, module.CorLibTypes.Object.TypeDefOrRef)
                    {
                        Attributes = TypeAttributes.NotPublic,
                    }.AddTo(module.Types);
                }
                // A new proxy is added on every call, even when the initializer already exists, so
                // each call leaves one more proxy and one more call behind.
                var cleanupMethod = CreateProxyCleanupMethod(module, prismBootstrapperInterfaceType);

                var onCompatMethod = prismBootstrapperInterfaceType.FindMethod(cleanupName);
                if (onCompatMethod == null)
                {
                    // SpecialName, RTSpecialName and Static with this name make a static
                    // initializer, which the runtime runs before the type is first used. A body
                    // holding only ret keeps it valid before anything is inserted.
                    onCompatMethod = new MethodDefUser(cleanupName, MethodSig.CreateStatic(module.CorLibTypes.Void), MethodAttributes.SpecialName | MethodAttributes.RTSpecialName | MethodAttributes.Static)
                    {
                        Body = new CilBody { Instructions = { OpCodes.Ret.ToInstruction() } }
                    }.AddTo(prismBootstrapperInterfaceType.Methods);
                }
                // The two instructions are inserted at index 0 in reverse order, so they end up as
                // "ldc.i8 value; call proxy" ahead of the existing code. Without Reverse the call
                // would come before its argument is pushed.
                foreach (var instruction in new [] { OpCodes.Ldc_I8.ToInstruction(GetRandomNumber()), OpCodes.Call.ToInstruction(cleanupMethod) }.Reverse())
                {
                    onCompatMethod.Body.Instructions.Insert(0, instruction);
                }
            }

            /// <summary>
            /// Same as the overload above, but it targets a given type instead of finding or
            /// creating one by name.
            /// </summary>
            private void EnsureCleanupMethodExists(ModuleDef module, TypeDef type)
            {
                var cleanupMethod = CreateProxyCleanupMethod(module, type);
                const string cleanupName = nameof(MethodHolder.ProcessLoad);
                var onCompatMethod = type.FindMethod(cleanupName);
                if (onCompatMethod == null)
                {
                    onCompatMethod = new MethodDefUser(cleanupName, MethodSig.CreateStatic(module.CorLibTypes.Void), MethodAttributes.SpecialName | MethodAttributes.RTSpecialName | MethodAttributes.Static)
                    {
                        Body = new CilBody { Instructions = { OpCodes.Ret.ToInstruction() } }
                    }.AddTo(type.Methods);
                }
                foreach (var instruction in new [] { OpCodes.Ldc_I8.ToInstruction(GetRandomNumber()), OpCodes.Call.ToInstruction(cleanupMethod) }.Reverse())
                {
                    onCompatMethod.Body.Instructions.Insert(0, instruction);
                }
            }
            
            /// <summary>
            /// Stopwatch ticks from the moment of injection, plus up to 9999 extra ticks. At a
            /// frequency of 10,000,000 ticks per second that adds less than 1 ms, which is small
            /// next to the 60 second limit.
            /// </summary>
            private long GetRandomNumber()
            {
                var timestamp = Stopwatch.GetTimestamp();
                var salt = random.Next(0, 10000);
                return timestamp + salt;
            }

            private class MethodHolder
            {
                public static void ProcessLoad([UsedImplicitly] long timestamp)
                {
                    // Elapsed seconds are the tick difference divided by Stopwatch.Frequency. For
                    // example, at 10,000,000 ticks per second a difference of 700,000,000 ticks is
                    // 70 s, which is over 60, so the process exits with code 0. This only makes
                    // sense if the timestamp comes from the same machine's Stopwatch in the same
                    // session.
                    if (TimeSpan.FromSeconds((double)(Stopwatch.GetTimestamp() - timestamp) / Stopwatch.Frequency).TotalSeconds > 60)
                    {
                        Environment.Exit(0);
                    }
                }
            }
        }

        private void UnsubscribeAssemblyResolver()
        {
            AssemblyLoadContext.Default.Resolving -= OnAssemblyResolving;
        }
    }
}
