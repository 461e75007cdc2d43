/*
 * Maps aura properties types to model and editor types through keyed reactive caches, and builds
 * models and editors by asking the Unity container for the chosen type. Registration is handed to
 * a registration scheduler instead of running inside the caller. Lookups return observables, so a
 * caller receives a type as soon as its cache entry appears. Proxy properties take a longer path:
 * their metadata is watched through the replacement service, its type name is resolved in
 * typesByName, and the resulting type is then looked up in modelTypesByPropertiesType.
 */
using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using LorraLia.Shared;
using LorraLia.UI.AuraEditor.ViewModels;
using LorraLia.UI.Core.Models;
using Unity.Resolution;
using DynamicData;
using DynamicData.Kernel;
using LorraLia.Shared.Model;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using Unity;
using Prism.Modularity;

namespace LorraLia.UI.Core.Services;

internal sealed partial class AuraRegistry : DisposableReactiveObject, IAuraRegistrator, IAuraRepository
{
    private readonly SourceCache<(Type modelType, IAuraProperties properties), Type> propertiesByModelType;
    private readonly SourceCache<Type, string> typesByName;
    private readonly IScheduler registrationScheduler;
    private readonly IUnityContainer container;
    private readonly IPoeConfigMetadataReplacementService metadataReplacementService;
    private readonly SourceCache<(Type modelType, Type editorType), Type> editorsByModelType;
    private readonly SourceCache<(Type propertyType, IAuraModel model), Type> modelsByType;
    private readonly SourceCache<(Type modelType, Type editorType), Type> modelTypesByPropertiesType;
    private readonly IScheduler workScheduler;
    private static readonly IFluentLog Log = typeof(AuraRegistry).PrepareLogger();

    public IObservableList<IAuraModel> KnownEntities { get; }

    public void Register<TAuraModel>() where TAuraModel : IAuraModel
    {
        var log = Log.WithSuffix(typeof(TAuraModel));
        log.Debug(() => "Register called");
        // Only queues the work, so the registration may not have run yet when this method returns
        // and logs its completion message.
        registrationScheduler.Schedule(() => RegisterType<TAuraModel>());
        log.Debug(() => "Register completed");
    }

    public IObservable<Type> WatchModelType(IAuraProperties track)
    {
        var currentType = track.GetType();
        // An entry that is already cached gives one value at once; proxies follow their metadata;
        // any other type waits for its cache entry and skips entries with a null editorType.
        return modelTypesByPropertiesType.Lookup(currentType) switch
        {
            {HasValue: true} v => Observable.Return(v.Value.editorType),
            _ => (track as ProxyAuraProperties) switch
            {
                var x when x != null => Observable.Switch(
                    metadataReplacementService.Watch((PoeConfigMetadata)x.Metadata)
                        .Select(WatchModelConcreteType)
                ),
                _ => modelTypesByPropertiesType.WatchCurrentValue(currentType).Where(x => x.editorType != null).Select(x => x.editorType)
            }
        };
    }

    public bool TryResolveModelType(IAuraProperties track, out Type modelType)
    {
        var someType = track.GetType();
        // The matching entry is projected to its editorType element, which is what this method
        // returns as the model type.
        return modelTypesByPropertiesType.TryGetValue(someType, out modelType!, x => x.editorType);
    }

    public TAuraBaseType CreateProxy<TAuraBaseType>(IAuraProperties track)
        where TAuraBaseType : IAuraModel
    {
        // The editor type is chosen first because the container builds the model from that type;
        // Properties is set only after construction.
        var editorType = ResolveEditorType<TAuraBaseType>(track);
        var model = Resolve<TAuraBaseType>(editorType);
        model.Properties = track;
        return model;
    }

    public TAuraBaseType CreateModel<TAuraBaseType>(Type editorType) where TAuraBaseType : IAuraModel
    {
        return Resolve<TAuraBaseType>(editorType);
    }

    public TAuraBaseType CreateModel<TAuraBaseType>(IAuraProperties templateProperties) where TAuraBaseType : IAuraModel
    {
        return Resolve<TAuraBaseType>(templateProperties);
    }

    public IAuraPropertiesEditor CreateEditor(Type editorType)
    {
        Guard.ArgumentNotNull(editorType, nameof(editorType));
        Type entityType;
        // The key is whatever type the caller passes, and the cached entry's editorType element is
        // the type that gets resolved.
        if (editorsByModelType.TryGetValue(editorType, out entityType, x => x.editorType))
        {
            return Resolve<IAuraPropertiesEditor>(entityType);
        }
        
        Log.Warn($"Failed to resolve editor for emodel {editorType}");
        // Callers receive null instead of an exception when no editor is registered for the type.
        return null!;
    }

    public IAuraPropertiesEditor CreateEditor(IAuraModel model)
    {
        Guard.ArgumentNotNull(model, nameof(model));
        // The runtime type of the model is the lookup key, not its declared type.
        var editorType = model.GetType();
        return CreateEditor(editorType);
    }

    private Type ResolveEditorType<TAuraModel>(IAuraProperties track)
    {
        // The requested base type is tried first, so triggers, actions and cores need no cache
        // entry.
        var baseEditorType = ResolveEditorType(track, typeof(TAuraModel));
        if (baseEditorType != null)
        {
            return baseEditorType;
        }
        
        Log.Warn($"Trying to construct instance of {typeof(TAuraModel)} by some reason");

        // The second tuple element is the one used from here on; an unregistered properties type
        // throws instead of returning null.
        var (_, baseModelType) = modelTypesByPropertiesType.Lookup(track.GetType()).ValueOrThrow(() => new InvalidStateException($"Trying to resolve proxy of type {typeof(TAuraModel)}, but type {track.GetType()} is not registered"));
        var maybeEditorType = ResolveEditorType(track, baseModelType);
        if (maybeEditorType == null)
        {
            throw new InvalidStateException($"Proxy models are only supported for auras, editor for {baseModelType} not found or not registered");
        }

        return maybeEditorType;
    }

    private static Type ResolveEditorType(IAuraProperties track, Type knownModelType)
    {
        // The checks run in a fixed order, so a type that is both a trigger and an action gets the
        // trigger editor.
        if (typeof(IAuraTrigger).IsAssignableFrom(knownModelType))
        {
            return typeof(AuraEditorHelper);
        }
        if (typeof(IAuraAction).IsAssignableFrom(knownModelType))
        {
            return typeof(ActionEditorViewModel);
        }
        if (typeof(IAuraCore).IsAssignableFrom(knownModelType))
        {
            return typeof(CoreEditorViewModel);
        }

        return null;
    }

    private TAuraBaseType Resolve<TAuraBaseType>(Type entityType, params ResolverOverride[] resolverOverride)
    {
        // The cast throws if the container returns an object that is not a TAuraBaseType.
        return (TAuraBaseType) container.Resolve(entityType, resolverOverride);
    }

    private static Type GetModelType(Type entityType)
    {
        // Takes the first generic interface whose open definition is assignable to IAuraModel, and
        // returns that interface's first type argument.
        var someEntityModelType = entityType
            .GetInterfaces()
            .Where(x => x.IsGenericType)
            .FirstOrDefault(x => typeof(IAuraModel).IsAssignableFrom(x.GetGenericTypeDefinition()));
        if (someEntityModelType == null)
        {
            throw new ModuleTypeLoadingException($"Failed to determine entity model: type {entityType} does not inherit from {typeof(IAuraModel)}");
        }
            
        return someEntityModelType.GetGenericArguments().First();
    }

    private IObservable<Type> WatchModelConcreteType(PoeConfigMetadata track)
    {
        // Each non-default type found under the metadata's type name is passed to the type-based
        // watch below.
        return typesByName
            .WatchCurrentValue(track.TypeName)
            .SwitchIfNotDefault(WatchModelConcreteType);
    }

    private IObservable<Type> WatchModelConcreteType(Type track)
    {
        // Uses the same null filter as the fallback branch of WatchModelType, so nothing is
        // emitted until an entry with an editorType exists.
        return modelTypesByPropertiesType
            .WatchCurrentValue(track)
            .Where(x => x.editorType != null)
            .Select(x => x.editorType);
    }
}
