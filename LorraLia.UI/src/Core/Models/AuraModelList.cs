/*
 * Holds one owner's aura models in a source list and reports their settings as config metadata. It
 * tracks whether any model is still a proxy, and a static binder copies that flag into IsLoading.
 * SyncItems swaps an editor item for a recreated model at the same position in the list.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.AuraEditor.ViewModels;
using PoeShared;
using PoeShared.Bindings;
using PoeShared.Converters;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.Wpf.Scaffolding;
using PropertyBinder;
using PoeShared.Logging;

namespace LorraLia.UI.Core.Models;

internal sealed partial class AuraModelList<T> : DisposableReactiveObject,
    IAuraModelList<T>,
    IDisposable
    where T : class, IAuraModel
{
    private static readonly Binder<AuraModelList<T>> Binder;
    private readonly ISourceList<T> models;
    private readonly IEyeAuraModel owner;
    private readonly IAuraModelFactory modelFactory;
    private readonly ISourceList<AuraEditorItemViewModel> editorItems;
    private readonly IFluentLog log;
    private bool hasProxies;
    private bool isLoading;

    static AuraModelList()
    {
        Binder = new Binder<AuraModelList<T>>();
        // Every list instance reports IsLoading as true exactly while HasProxies is true.
        Binder.Bind(x => x.HasProxies).To(x => x.IsLoading);
    }
        
    private IFluentLog Log => log;

    /// <summary>
    /// The array is rebuilt on every read from the current models. The factory leaves out null and
    /// empty settings, so its length can be smaller than the model count.
    /// </summary>
    public PoeConfigMetadata<IAuraProperties>[] Properties => modelFactory.ToConfigMetadata(models.Items.Select(x => x.Properties)).ToArray();
        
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

    private void OnProxyCountChanged(int count)
    {
        // A count of zero or below clears the flag.
        HasProxies = count > 0;
    }

    private void SyncItems(AuraEditorItemViewModel editorItem, IExtendedList<T> items)
    {
        // An editor item that is not a T becomes null through the cast. A negative index logs a
        // warning and leaves the list unchanged.
        var itemIndex = items.IndexOf(editorItem as T);
        if (itemIndex < 0)
        {
            Log.Warn($"Failed to find proxied aura model {editorItem} in the panel, skipping");
            return;
        }

        var proxyItem = RecreateModel(this, editorItem);
        Log.Debug(() => "Recreated proxied aura model due to properties changing");
        // Assigning by index replaces the item where it stands, so the model keeps its position in
        // the list.
        items[itemIndex] = proxyItem;
    }
}
