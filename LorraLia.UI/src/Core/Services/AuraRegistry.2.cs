/*
 * Keeps a registry of aura model types, tying each model type to the properties type taken from
 * its generic interface, to an instance resolved from the Unity container with its default
 * properties, and optionally to an editor type. Model/editor pairs already in the container are
 * read at construction, and later ones are caught by a container extension. Each pair is handed to
 * the background scheduler, so lookups succeed only after that scheduled work has run. The
 * resulting DynamicData caches drive model, proxy and editor creation, all built through
 * container.Resolve, and feed KnownEntities and KnownAuraTypes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.AuraEditor.ViewModels;
using LorraLia.UI.Core.Models;
using JetBrains.Annotations;
using log4net;
using Prism.Modularity;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using Unity;
using Unity.Extension;
using Unity.Resolution;

namespace LorraLia.UI.Core.Services
{
    internal sealed partial class AuraRegistry : DisposableReactiveObject, IAuraRegistrator, IAuraRepository
    {
        private static readonly IFluentLog Log = typeof(AuraRegistry).PrepareLogger();

        /// <summary>
        /// Keyed by properties type; holds the Properties of the model instance resolved at
        /// registration, which ResolveDefaultProperties hands back.
        /// </summary>
        private readonly SourceCache<(Type, IAuraProperties), Type> knownAuraModalFactories;
        /// <summary>
        /// Keyed by FullName so the TypeName string in proxy metadata can be matched against
        /// registered properties types.
        /// </summary>
        private readonly SourceCache<Type, string> propertiesTypes;
        private readonly IScheduler scheduler;
        private readonly IUnityContainer container;
        private readonly IPoeConfigMetadataReplacementService poeConfigMetadataReplacementService;
        /// <summary>
        /// The key is the tuple's first item, and RegisterImpl fills it with the model type, so
        /// editors are found by model type.
        /// </summary>
        private readonly SourceCache<(Type propertiesType, Type editorType), Type> propertiesToEditor;
        /// <summary>
        /// One resolved instance per model type; AddOrUpdate replaces the entry when the same model
        /// type is registered again, so KnownEntities holds no duplicates.
        /// </summary>
        private readonly SourceCache<(Type model, IAuraModel auraModel), Type> auraModelTypeToInstanceCache;
        /// <summary>
        /// Central properties-type to model-type table, used by model creation, proxy fallback and
        /// the watch methods.
        /// </summary>
        private readonly SourceCache<(Type properties, Type model), Type> propertiesTypeToModelTypeCache;
        private readonly IScheduler observationScheduler;

        public AuraRegistry(
            IUnityContainer container,
            IPoeConfigMetadataReplacementService poeConfigMetadataReplacementService,
            [Dependency("BackgroundScheduler")] IScheduler scheduler,
            [Dependency("UiScheduler")] IScheduler observationScheduler)
        {
            this.container = container;
            this.poeConfigMetadataReplacementService = poeConfigMetadataReplacementService;
            this.scheduler = scheduler;
            this.observationScheduler = observationScheduler;
            knownAuraModalFactories = new SourceCache<(Type, IAuraProperties), Type>(x => x.Item1).AddTo(Anchors);
            propertiesTypes = new SourceCache<Type, string>(x => x.FullName).AddTo(Anchors);
            propertiesToEditor = new SourceCache<(Type propertiesType, Type editorType), Type>(x => x.propertiesType).AddTo(Anchors);
            auraModelTypeToInstanceCache = new SourceCache<(Type model, IAuraModel auraModel), Type>(x => x.model).AddTo(Anchors);
            propertiesTypeToModelTypeCache = new SourceCache<(Type properties, Type model), Type>(x => x.properties).AddTo(Anchors);

            // Drops the keys so KnownEntities is a plain list of the registered model instances.
            KnownEntities = auraModelTypeToInstanceCache.Connect().Transform(x => x.auraModel).RemoveKey().AsObservableList().AddTo(Anchors);
            // The bound collection is changed on the scheduler injected as "UiScheduler", not on
            // the background scheduler that runs registration.
            KnownEntities.Connect().ObserveOn(observationScheduler).Bind(out var knownAuraTypes).Subscribe().AddTo(Anchors);
            KnownAuraTypes = knownAuraTypes;

            // Modules record each aura part with its editor in the container (RegisterAura); the
            // pairs recorded so far are read now, later ones as they are recorded.
            foreach (var registration in container.Registrations.Where(x => x.RegisteredType == typeof(KeyValuePair<Type, Type>)).ToArray())
            {
                // Resolving by registration name picks out each pair separately, since many pairs
                // share the same registered type.
                var pair = container.Resolve<KeyValuePair<Type, Type>>(registration.Name);
                Register(pair.Key, pair.Value);
            }
            // Added after the existing pairs are read, so pairs registered from now on arrive
            // through the RegisteringInstance event instead.
            container.AddExtension(new AuraRegistrationExtension(this));
        }

        public IObservableList<IAuraModel> KnownEntities { get; }

        public ReadOnlyObservableCollection<IAuraModel> KnownAuraTypes { get; }

        public IAuraProperties ResolveDefaultProperties(IAuraProperties auraProperties)
        {
            // Looks up the exact runtime type of the argument, so a subclass of a registered
            // properties type is not matched and throws.
            return knownAuraModalFactories
                .Lookup(auraProperties.GetType())
                .ValueOrThrow(() => new InvalidStateException($"Not found registration of default properties for {auraProperties.GetType()}"))
                .Item2;
        }

        private void Register(Type modelType, Type editorType)
        {
            // Only queues the work; the caller returns before any cache holds the new model.
            scheduler.Schedule(() => RegisterImpl(modelType, editorType));
        }

        private void RegisterImpl<TAuraModel>()
        {
            RegisterImpl(typeof(TAuraModel), null);
        }

        private void RegisterImpl(Type modelType, Type editorType)
        {
            // For example, a model whose generic aura interface has FooProperties as its type
            // argument is filed under FooProperties in the caches below.
            var propertiesType = GetDtoTypeForGenericModel(modelType);
            // This single instance both supplies the default properties and becomes the entry
            // shown in KnownEntities.
            var auraModel = ResolveModelImpl<IAuraModel>(modelType);
            knownAuraModalFactories.AddOrUpdate((propertiesType, auraModel.Properties));
            propertiesTypes.AddOrUpdate(propertiesType);
            propertiesTypeToModelTypeCache.AddOrUpdate((propertiesType, modelType));
            if (editorType != null)
            {
                propertiesToEditor.AddOrUpdate((modelType, editorType));
            }
            auraModelTypeToInstanceCache.AddOrUpdate((modelType, auraModel));
            Log.WithSuffix(modelType).Debug(() => $"Registered model of type {modelType} for properties {propertiesType}, editor: {editorType}");
        }

        private TAuraBaseType ResolveModelForProperties<TAuraBaseType>(Type propertiesType, params ResolverOverride[] overrides)
        {
            // Optional.Value has no fallback here; the only caller checks the cache with
            // TryGetValue first.
            var modelType = propertiesTypeToModelTypeCache.Lookup(propertiesType).Value.model;
            return ResolveModelImpl<TAuraBaseType>(modelType, overrides);
        }

        private sealed class AuraRegistrationExtension : UnityContainerExtension
        {
            private readonly AuraRegistry owner;

            public AuraRegistrationExtension(AuraRegistry owner)
            {
                this.owner = owner;
            }

            protected override void Initialize()
            {
                // Every instance registration raises this event, but only KeyValuePair<Type, Type>
                // instances are treated as model/editor pairs.
                Context.RegisteringInstance += (_, args) =>
                {
                    if (args.Instance is KeyValuePair<Type, Type> pair)
                    {
                        owner.Register(pair.Key, pair.Value);
                    }
                };
            }
        }
        
        public void Register<TAuraModel>()
            where TAuraModel : IAuraModel
        {
            var modelType = typeof(TAuraModel);
            Log.WithSuffix(modelType).Debug(() => $"Registering model of type {modelType}");
            // The generic overload passes a null editor, so models registered this way get no
            // editor entry.
            scheduler.Schedule(RegisterImpl<TAuraModel>);

            Log.WithSuffix(modelType).Debug(() => $"Registered model of type {modelType} for static properties {typeof(ProxyAuraProperties)}");
        }

        public IObservable<Type> WatchModelType(IAuraProperties auraProperties)
        {
            var auraPropertiesType = auraProperties.GetType();
            var cachedModelType = propertiesTypeToModelTypeCache.Lookup(auraPropertiesType);
            if (cachedModelType.HasValue)
            {
                // Already registered: a single value that then completes.
                return Observable.Return(cachedModelType.Value.Item2);
            }

            if (auraProperties is ProxyAuraProperties proxyAuraProperties)
            {
                // Each metadata change starts a fresh lookup by TypeName, and Switch drops the
                // lookup for the previous metadata.
                return poeConfigMetadataReplacementService.Watch(proxyAuraProperties.Metadata)
                    .Select(metadata => ResolveModelTypeImpl(metadata))
                    .Switch();
            }

            // Not yet registered: keeps watching and emits only entries that carry a model type,
            // so subscribers wait until registration runs.
            return propertiesTypeToModelTypeCache
                .WatchCurrentValue(auraPropertiesType)
                .Where(x => x.Item2 != null)
                .Select(x => x.Item2);
        }

        public bool TryResolveModelType(IAuraProperties auraProperties, out Type modelType)
        {
            var auraPropertiesType = auraProperties.GetType();
            // Projects the cached tuple to its model type; modelType is left at its default when
            // the properties type is not registered.
            return propertiesTypeToModelTypeCache.TryGetValue(auraPropertiesType, out modelType, x => x.Item2);
        }

        public TAuraBaseType CreateProxy<TAuraBaseType>(IAuraProperties auraProperties)
            where TAuraBaseType : IAuraModel
        {
            // The container builds the type chosen by ResolveProxyType, and the given properties
            // are then assigned to it.
            var modelType = ResolveProxyType<TAuraBaseType>(auraProperties);
            var result = ResolveModelImpl<TAuraBaseType>(modelType);
            result.Properties = auraProperties;
            return result;
        }

        public TAuraBaseType CreateModel<TAuraBaseType>(Type auraProperties)
            where TAuraBaseType : IAuraModel
        {
            // The argument is the concrete type handed to the container, despite its name.
            return ResolveModelImpl<TAuraBaseType>(auraProperties);
        }

        public TAuraBaseType CreateModel<TAuraBaseType>(IAuraProperties auraProperties)
            where TAuraBaseType : IAuraModel
        {
            return ResolveAuraModelFromIAuraPropertiesType<TAuraBaseType>(auraProperties);
        }

        public IAuraPropertiesEditor CreateEditor(Type auraPropertiesType)
        {
            Guard.ArgumentNotNull(auraPropertiesType, nameof(auraPropertiesType));
            // Since the cache is keyed by model type, a model type must be passed here for a
            // lookup to succeed.
            if (propertiesToEditor.TryGetValue(auraPropertiesType, out var editorType, x => x.Item2))
            {
                return ResolveModelImpl<IAuraPropertiesEditor>(editorType);
            }

            Log.Warn($"Not found registration of aura editor for properties type {auraPropertiesType}");

            return null;
        }

        public IAuraPropertiesEditor CreateEditor(IAuraModel model)
        {
            Guard.ArgumentNotNull(model, nameof(model));

            // The model's own type is the key, matching how RegisterImpl records editors.
            var auraPropertiesType = model.GetType();
            return CreateEditor(auraPropertiesType);
        }

        private Type ResolveProxyType<TAuraBaseType>(IAuraProperties auraProperties)
        {
            // First tries the requested base type itself. For example, TAuraBaseType deriving from
            // IAuraTrigger yields TriggerEditorViewModel without any cache lookup.
            var proxyType = ResolveModelType(auraProperties, typeof(TAuraBaseType));
            if (proxyType != null)
            {
                return proxyType;
            }

            Log.Warn($"Failed to resolve proxy type for base type {typeof(TAuraBaseType)}");
            var propertiesType = auraProperties.GetType();
            var modelTypes = propertiesTypeToModelTypeCache
                .Lookup(propertiesType)
                .ValueOrThrow(() => new InvalidStateException($"Not found registration of Model for Properties {propertiesType}"));

            // Fallback for broader base types: maps the model type registered for these properties
            // instead, throwing if none is registered or it matches none of the three interfaces.
            var result = ResolveModelType(auraProperties, modelTypes.Item2);
            if (result == null)
            {
                throw new InvalidStateException($"Failed to resolve proxy type for model {modelTypes.Item2}");
            }
            return result;
        }

        private IObservable<Type> ResolveModelTypeImpl(Type editorType)
        {
            // The argument is used as a properties-type key, fed by the TypeName lookup below.
            return propertiesTypeToModelTypeCache
                .WatchCurrentValue(editorType)
                .Where(x => x.Item2 != null)
                .Select(x => x.Item2);
        }

        private IObservable<Type> ResolveModelTypeImpl(PoeConfigMetadata auraType)
        {
            // Finds the registered properties type whose full name matches the metadata, then
            // watches that type's model entry.
            return propertiesTypes
                .WatchCurrentValue(auraType.TypeName)
                .SwitchIfNotDefault(ResolveModelTypeImpl);
        }

        private TAuraBaseType ResolveModelImpl<TAuraBaseType>(Type auraModelType, params ResolverOverride[] overrides)
        {
            // Resolution fails at this cast with InvalidCastException if the resolved object does
            // not implement TAuraBaseType.
            return (TAuraBaseType) container.Resolve(auraModelType, overrides);
        }

        private static Type ResolveModelType(IAuraProperties auraProperties, Type baseModelType)
        {
            // Checked in this order, so a type implementing more than one of these interfaces gets
            // the first match; null means none applied.
            if ((typeof(IAuraTrigger)).IsAssignableFrom(baseModelType))
            {
                return typeof(TriggerEditorViewModel);
            }
            if (typeof(IAuraAction).IsAssignableFrom(baseModelType))
            {
                return typeof(ActionEditorViewModel);
            }
            if (typeof(IAuraCore).IsAssignableFrom(baseModelType))
            {
                return typeof(AuraCoreEditorViewModel);
            }

            return null;
        }

        private TAuraBaseType ResolveAuraModelFromIAuraPropertiesType<TAuraBaseType>(IAuraProperties auraProperties, params ResolverOverride[] overrides)
            where TAuraBaseType : IAuraModel
        {
            // EmptyAuraProperties is rejected outright, before either the registered or the proxy
            // path can be tried.
            if (auraProperties is EmptyAuraProperties)
            {
                throw new InvalidOperationException($"Failed to create model of type {typeof(TAuraBaseType)} from {nameof(EmptyAuraProperties)}, actual properties are required");
            }

            var propertiesType = auraProperties.GetType();
            // Unregistered properties types fall back to a proxy model rather than failing.
            if (!propertiesTypeToModelTypeCache.TryGetValue(propertiesType, out _))
            {
                Log.Warn($"Not found registration of proper Model for Properties {propertiesType} - using proxy instead");
                return CreateProxy<TAuraBaseType>(auraProperties);
            }

            var auraModel = ResolveModelForProperties<TAuraBaseType>(propertiesType, overrides);
            auraModel.Properties = auraProperties;
            return auraModel;
        }

        private static Type GetDtoTypeForGenericModel(Type auraModelType)
        {
            var baseType = typeof(IAuraModel);
            // Picks the first generic interface whose open definition is assignable to IAuraModel;
            // a model implementing only the non-generic interface throws below.
            var gg = auraModelType.GetInterfaces().Where(x => x.IsGenericType).FirstOrDefault(x => baseType.IsAssignableFrom(x.GetGenericTypeDefinition()));
            if (gg == null)
            {
                throw new ModuleTypeLoadingException($"Type {auraModelType} is not assignable from {baseType}");
            }

            // The first type argument of that interface is taken as the model's properties type.
            return gg.GetGenericArguments().First();
        }
    }
}
