/*
 * Turns aura property sets into models and into config metadata. A proxy property set is first
 * unwrapped to its stored metadata and rebuilt from it. The model's own ID is then checked, the
 * properties receive an ID derived from it when they lack one, and the model is built from the
 * repository. The list view model exposes its items' properties as metadata through the factory. A
 * static binder keeps its IsLoading flag equal to HasProxies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.AuraEditor.ViewModels;
using Newtonsoft.Json.Linq;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.Services;
using PropertyBinder;
using ReactiveUI;

// ReSharper disable RedundantUsingDirective

namespace LorraLia.UI.Core.Models;

internal sealed partial class AuraModelFactory : DisposableReactiveObject, IAuraModelFactory
{
    private readonly IConfigSerializer configSerializer;
    private readonly IUniqueIdGenerator idGenerator;
    private readonly IAuraRepository models;

    private PoeShared.Logging.IFluentLog Log { get; }

    public IObservable<Unit> ReloadModelsSink { get; }

    public IEnumerable<PoeConfigMetadata<IAuraProperties>> ToConfigMetadata(
        IEnumerable<IAuraProperties> original)
    {
        // Null and empty presets are dropped first, and empty ones are logged. A proxy contributes
        // the metadata it already holds, while any other preset is wrapped in new metadata.
        return original
            .Where(IsUsablePreset)
            .Select(x => x is ProxyAuraProperties ? ((ProxyAuraProperties)x).Metadata : new PoeConfigMetadata<IAuraProperties>(x));
    }

    /// <summary>
    /// Only reports whether the repository can resolve a type; the resolved type itself is
    /// discarded.
    /// </summary>
    public bool CanResolveModelType(IAuraProperties model) => models.TryResolveModelType(model, out var modelType);

    public TModel CreateModel<TModel>(IEyeAuraModel model, IAuraProperties original) where TModel : IAuraModel
    {
        // A proxy is routed through the metadata overload so its properties are rebuilt from
        // metadata before the model is constructed.
        return original is ProxyAuraProperties proxy ? CreateModel<TModel>(model, proxy.Metadata) : CreateModelCore<TModel>(this, model, original);
    }

    public TModel CreateModel<TModel>(IEyeAuraModel model, PoeConfigMetadata<IAuraProperties> original) where TModel : IAuraModel
    {
        var properties = youdukxuth(model, original);
        return CreateModelCore<TModel>(this, model, properties);
    }

    private static TModel CreateModelCore<TModel>(AuraModelFactory factory, IEyeAuraModel model, IAuraProperties properties)
        where TModel : IAuraModel
    {
        // This check must come before ID assignment, because generated IDs are prefixed with the
        // model ID and would otherwise start with a bare underscore.
        if (string.IsNullOrEmpty(model.Id))
        {
            throw new ArgumentException(
                $"[UI] Appropriate ID wasn't found in model: {model}");
        }

        var logger = factory.Log.WithSuffix(model);

        var constructedProperties = EnsureId(factory, logger, model, properties);
        return youdukxusy<TModel>(factory.models, constructedProperties);
    }

    private static IAuraProperties EnsureId(
        AuraModelFactory factory,
        IFluentLog log,
        IEyeAuraModel model,
        IAuraProperties properties)
    {
        var hasId = youdukxutb(log, model, properties.Id);
        // Properties that already carry an id pass through unchanged and no id is generated.
        if (hasId.Value)
        {
            return properties;
        }

        // Example: model ID "aura" and generator value "7" give "aura_7".
        var id = model.Id + "_" + factory.idGenerator.Next();
        log.Warn(
            $"[UI] Auto generated and set new id, old ID was empty: {properties.GetType()}, hasId: {hasId}, oldId: {properties.Id}, newId: {id}");
        // The incoming properties object is changed in place and returned, not copied.
        properties.Id = id;

        return properties;
    }

    private static bool CanUsePreset(IFluentLog log, IAuraProperties preset)
    {
        // A null preset is rejected without logging; only empty presets produce a warning.
        if (preset == null)
        {
            return false;
        }

        if (preset is EmptyAuraProperties)
        {
            log.Warn("[UI] EFFECT, preset is empty, skipping");
            return false;
        }

        return true;
    }

    private static PoeConfigMetadata<IAuraProperties> ToMetadata(IAuraProperties presetModel)
    {
        if (presetModel is ProxyAuraProperties proxy)
        {
            return proxy.Metadata;
        }

        return new PoeConfigMetadata<IAuraProperties>(presetModel);
    }

    private static readonly TimeSpan LoadingTimeout = TimeSpan.FromSeconds(1);
    
    private void OnReloadRequested(Unit _)
    {
        Log.Debug(() => $"[UI] Creating new instance of AuraList");
    }

    private bool IsUsablePreset(IAuraProperties x)
    {
        return CanUsePreset(Log, x);
    }
}

internal sealed partial class AuraListViewModel<TModel> : DisposableReactiveObject, IAuraListViewModel<TModel>, IDisposable
    where TModel : class, IAuraModel
{
    private static readonly Binder<AuraListViewModel<TModel>> Binder = new Binder<AuraListViewModel<TModel>>();

    private bool hasProxies;
    private bool isLoading;

    private readonly ISourceList<TModel> SourceList;
    private readonly IEyeAuraModel owner;
    private readonly IAuraModelFactory modelFactory;
    private readonly ISourceList<AuraEditorViewModel> editors;

    static AuraListViewModel()
    {
        // Whenever HasProxies changes, IsLoading is set to the same value, so neither setter needs
        // to update the other.
        Binder.Bind(x => x.HasProxies).To(x => x.IsLoading);
    }

    private PoeShared.Logging.IFluentLog Log { get; }

    /// <summary>
    /// Recomputed on every read as a new array. Unusable presets are filtered out, so its length
    /// can be smaller than the item count.
    /// </summary>
    public PoeConfigMetadata<IAuraProperties>[] Properties => modelFactory.ToConfigMetadata(
        SourceList.Items.Select(x => x.Properties)).ToArray();

    public bool HasProxies
    {
        get => hasProxies;
        private set => RaiseAndSetIfChanged(ref hasProxies, value);
    }

    public bool IsLoading
    {
        get => isLoading;
        private set => RaiseAndSetIfChanged(ref isLoading, value);
    }

    private void UpdateHasProxies(int x)
    {
        // A count of 0 gives false and 3 gives true. Change notification fires only when the value
        // actually flips.
        HasProxies = x > 0;
    }
}
