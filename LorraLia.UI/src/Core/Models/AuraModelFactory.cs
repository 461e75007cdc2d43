/*
 * Turns aura settings into config metadata and builds aura models for an owner through the aura
 * repository. Listing settings as metadata drops null and empty settings. A proxy maps back to the
 * metadata it wraps, and any other settings are wrapped in new metadata. To create a model, a
 * proxy is first unwrapped to its metadata, and metadata without a value becomes a fresh proxy.
 * Settings whose id can be set get an id under the owner's id, and the repository then builds the
 * model. The owner must have a non-empty id, and ReloadModelsSink never emits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.Core.Services;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.Services;

namespace LorraLia.UI.Core.Models;

internal sealed partial class AuraModelFactory : DisposableReactiveObject,
    IAuraModelFactory
{
    private readonly IConfigSerializer configSerializer;
    private readonly IUniqueIdGenerator idGenerator;
    private readonly IAuraRepository auraRepository;
    private readonly IFluentLog log;
    private readonly IObservable<Unit> reloadModelsSink;

    public AuraModelFactory(IConfigSerializer configSerializer, IUniqueIdGenerator idGenerator, IAuraRepository auraRepository)
    {
        this.configSerializer = configSerializer;
        this.idGenerator = idGenerator;
        this.auraRepository = auraRepository;
        log = GetType().PrepareLogger();
        // Observable.Never gives subscribers no values and no completion, so nothing is recreated
        // through this sink.
        reloadModelsSink = Observable.Never<Unit>();
    }

    private IFluentLog Log => log;

    public IObservable<Unit> ReloadModelsSink => reloadModelsSink;

    public IEnumerable<PoeConfigMetadata<IAuraProperties>> ToConfigMetadata(
        IEnumerable<IAuraProperties> properties)
    {
        // Filtering runs before mapping, so ToMetadata never sees null. The sequence is lazy and
        // is evaluated again on each enumeration.
        return properties
            .Where(IsValid)
            .Select(ToMetadata);
    }

    public bool CanResolveModelType(IAuraProperties properties)
    {
        // Only whether the repository can resolve a model type matters here; the resolved type
        // itself is discarded.
        return auraRepository.TryResolveModelType(properties, out _);
    }

    public TModel CreateModel<TModel>(IEyeAuraModel owner, IAuraProperties properties) where TModel: IAuraModel
    {
        if (properties is ProxyAuraProperties proxy)
        {
            // Going back through the metadata re-reads it: if the metadata now holds a value, that
            // value is used; otherwise a new proxy over the same metadata reaches CreateModelCore.
            return CreateModel<TModel>(owner, proxy.Metadata);
        }

        return CreateModelCore<TModel>(this, owner, properties);
    }

    public TModel CreateModel<TModel>(IEyeAuraModel owner, PoeConfigMetadata<IAuraProperties> metadata) where TModel: IAuraModel
    {
        var properties = ResolveProperties(owner, metadata);
        return CreateModelCore<TModel>(this, owner, properties);
    }

    private static IAuraProperties
        EnsureUniqueId(AuraModelFactory factory,
            IFluentLog log,
            IEyeAuraModel owner,
            IAuraProperties properties)
    {
        // The Lazy defers the prefix check until Value is read on the next line. The log message
        // reuses that computed result.
        var isDuplicate = HasDuplicateId(log, owner, ((ICanSetId)properties).Id);
        if (isDuplicate.Value)
        {
            // For example, owner id "panel1" and generated "abc" give "panel1_abc". It starts with
            // the owner id, so a later check keeps it.
            var newId = string.Concat(((IHasId)owner).Id, "_", factory.idGenerator.Next());
            log.Warn($"Property type {properties.GetType()} ({isDuplicate}) duplicate {((ICanSetId)properties).Id} in the panel, changing it to {newId}");
            ((ICanSetId)properties).Id = newId;
        }

        return properties;
    }

    public IEnumerable<PoeConfigMetadata<IAuraProperties>> ResolveConfigs(IEnumerable<IAuraProperties> baseProperties) => ToConfigMetadata(baseProperties);

    public IAuraProperties CreateProperties(IEyeAuraModel model, PoeConfigMetadata<IAuraProperties> propertiesTypeMetadata) => ResolveProperties(model, propertiesTypeMetadata);

    public bool IsSupported(IAuraProperties properties) => CanResolveModelType(properties);

    public TAura CreateTypedModel<TAura>(IEyeAuraModel eyeAuraModel, PoeConfigMetadata<IAuraProperties> propertiesTypeMetadata) where TAura : IAuraModel => CreateModel<TAura>(eyeAuraModel, propertiesTypeMetadata);

    public TAura CreateModelFromProperties<TAura>(IEyeAuraModel eyeAuraModel, IAuraProperties properties) where TAura : IAuraModel => CreateModel<TAura>(eyeAuraModel, properties);

    public TAura CreateModelFromMetadata<TAura>(IEyeAuraModel eyeAuraModel, PoeConfigMetadata<IAuraProperties> propertiesTypeMetadata) where TAura : IAuraModel => CreateModel<TAura>(eyeAuraModel, propertiesTypeMetadata);

    /// <summary>
    /// The settings the metadata holds; settings whose type could not be read (their module is not
    /// loaded) are kept as a proxy of the metadata.
    /// </summary>
    private static IAuraProperties ResolveProperties(IEyeAuraModel owner, PoeConfigMetadata<IAuraProperties> metadata)
    {
        return metadata.Value ?? new ProxyAuraProperties(metadata);
    }

    private static TModel CreateModelCore<TModel>(AuraModelFactory factory, IEyeAuraModel owner, IAuraProperties properties) where TModel : IAuraModel
    {
        // The owner's id is rejected up front because replacement ids are built from it and
        // checked against it as a prefix.
        if (string.IsNullOrEmpty(owner.Id))
        {
            throw new ArgumentException($"Aura {owner} does not have an Id assigned");
        }

        // Only settings implementing ICanSetId are checked and possibly renamed. Others reach the
        // repository unchanged. The logger is suffixed with the owner so warnings name the panel.
        var constructedProperties = properties is ICanSetId ? EnsureUniqueId(factory, factory.Log.WithSuffix(owner), owner, properties) : properties;
        return factory.auraRepository.CreateModel<TModel>(constructedProperties);
    }

    /// <summary>
    /// Part ids are kept under the owner's id, so an empty id, or one without the owner's id as
    /// its prefix, clashes and is replaced.
    /// </summary>
    private static Lazy<bool> HasDuplicateId(IFluentLog log, IEyeAuraModel owner, string id)
    {
        // With owner "panel1", "panel1_x" is kept, while "other_x" and "" are replaced. The test
        // is a plain prefix match.
        return new Lazy<bool>(() => string.IsNullOrEmpty(id) || !id.StartsWith(owner.Id));
    }

    private static readonly TimeSpan ThrottlingTimeout = TimeSpan.FromSeconds(value: 1);

    private void OnReloadRequested(Unit unit)
    {
        Log.Debug(() => "Recreating models after IAuraRepository request");
    }

    private bool IsValid(IAuraProperties properties)
    {
        return IsValidProperties(Log, properties);
    }

    private static bool IsValidProperties(IFluentLog log,
        IAuraProperties properties)
    {
        // Null settings are dropped without a log entry.
        if (properties == null)
        {
            return false;
        }

        if (properties is EmptyAuraProperties)
        {
            // Empty settings are dropped with a warning, so they never turn into metadata.
            log.Warn(
                $"Failed to load aura {properties} from repository, ignoring empty aura properties. If aura model was created / updated recently from UI, this is most likely a bug. You may attempt to recover this properties from .bak file");
            return false;
        }

        return true;
    }

    private static PoeConfigMetadata<IAuraProperties> ToMetadata(
        IAuraProperties properties)
    {
        if (properties is ProxyAuraProperties proxy)
        {
            // A proxy gives back its original metadata, so settings whose type could not be read
            // keep their stored form instead of being wrapped again.
            return proxy.Metadata;
        }

        return new PoeConfigMetadata<IAuraProperties>(properties);
    }
}
