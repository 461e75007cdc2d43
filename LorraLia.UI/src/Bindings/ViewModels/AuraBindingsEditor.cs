/*
 * Lets the user bind one property of an aura model to a property of the same type on another
 * model. EditBindingCommand sets Value and opens the editor, and PropertyPath picks the property
 * to bind. A change to either resolves LoadedPropertyInfo and a wrapper for it. When that wrapper
 * or the aura tree's selected aura changes, the candidate tree is refreshed under six fixed group
 * nodes. AddBindingCommand binds to a chosen candidate, RemoveBindingCommand clears the binding at
 * PropertyPath, and both then close the editor. The second class is the node type those groups
 * derive from; it holds a source model, its type and display flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.Shared.Bindings;
using LorraLia.Shared.Model;
using LorraLia.Shared.Services;
using LorraLia.UI.AuraTree.Services;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Bindings.Models;
using log4net;
using PoeShared.Bindings;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;
using PropertyBinder;
using ReactiveUI;
using Unity;

namespace LorraLia.UI.Bindings.ViewModels;

internal sealed partial class AuraBindingsEditor : AuraModelBase, IAuraBindingsEditor
{
    private static readonly Binder<AuraBindingsEditor> Binder = new();

    private readonly ISharedContext context;

    private readonly IConfigProvider<BindingsEditorConfig> configProvider;
    private readonly BindablePropertyRepository bindablePropertiesProvider;
    /// <summary>
    /// Holds only the six fixed group nodes; their order here is the order shown in
    /// BindablePropertiesTree.
    /// </summary>
    private readonly SourceListEx<ITreeViewItemViewModel> nodes = new();

    /// <summary>
    /// The group nodes are created once and reused. Each rebuild renames them and refills their
    /// children instead of replacing them.
    /// </summary>
    private readonly BindablePropertyGroupTreeItemViewModel coreTreeItem;
    private readonly BindablePropertyGroupTreeItemViewModel coresTreeItem;
    private readonly BindablePropertyGroupTreeItemViewModel triggersTreeItem;
    private readonly BindablePropertyGroupTreeItemViewModel onEnterActionsTreeItem;
    private readonly BindablePropertyGroupTreeItemViewModel whileActiveActionsTreeItem;
    private readonly BindablePropertyGroupTreeItemViewModel onExitActionsTreeItem;
    
    private readonly IEyeTreeViewAdapter auraTree;
    private BindablePropertyWrapperViewModel loadedBindableProperty;
    private BindablePropertyInfo loadedPropertyInfo;

    private readonly ICommand addBindingCommand;
    private readonly ICommand removeBindingCommand;
    private readonly ICommand editBindingCommand;
    private readonly ReadOnlyObservableCollection<ITreeViewItemViewModel> bindablePropertiesTree;
    private IAuraModel value;
    private string propertyPath;
    private bool isOpen;
    private bool showBindings;

    public AuraBindingsEditor(
        ISharedContext context,
        IConfigProvider<BindingsEditorConfig> configProvider,
        BindablePropertyRepository bindablePropertiesProvider,
        IEyeTreeViewAdapter auraTree)
    {
        this.context = context;
        this.configProvider = configProvider;
        this.bindablePropertiesProvider = bindablePropertiesProvider;
        this.auraTree = auraTree;

        // No name is set here, because RebuildNodesTree names this node after the selected aura.
        coreTreeItem = new BindablePropertyGroupTreeItemViewModel(typeof(IAuraContext));
        coresTreeItem = new BindablePropertyGroupTreeItemViewModel(typeof(IAuraCore)) { Name = "Cores" };
        triggersTreeItem = new BindablePropertyGroupTreeItemViewModel(typeof(IAuraTrigger)) { Name = "Triggers" };
        onEnterActionsTreeItem = new BindablePropertyGroupTreeItemViewModel(typeof(IAuraAction)) { Name = "On enter" };
        whileActiveActionsTreeItem = new BindablePropertyGroupTreeItemViewModel(typeof(IAuraAction)) { Name = "While active" };
        onExitActionsTreeItem = new BindablePropertyGroupTreeItemViewModel(typeof(IAuraAction)) { Name = "On exit" };
        new[] { coreTreeItem, coresTreeItem, triggersTreeItem, onEnterActionsTreeItem, whileActiveActionsTreeItem, onExitActionsTreeItem }
            .ForEach(x => nodes.Add(x.AddTo(Anchors)));
        nodes.AddTo(Anchors);
        // Binding fills the read-only collection the view shows, and the empty Subscribe is what
        // starts the pipeline.
        nodes.Connect().Bind(out bindablePropertiesTree).Subscribe().AddTo(Anchors);

        addBindingCommand = CommandWrapper.Create<object>(AddBinding).AddTo(Anchors);
        // The remove command runs ApplyBinding, which clears the binding at PropertyPath; its
        // argument is ignored.
        removeBindingCommand = CommandWrapper.Create<object>(ApplyBinding).AddTo(Anchors);
        // The editors' views open the editor on a part; the property to bind is then picked from ValueProperties.
        editBindingCommand = CommandWrapper.Create<IAuraModel>(x =>
        {
            Value = x;
            IsOpen = true;
        }).AddTo(Anchors);

        // ShowBindings has no setter, so the field is updated from the config stream and the
        // change is raised by hand.
        configProvider.ListenTo(x => x.ShowBindings)
            .Subscribe(x =>
            {
                showBindings = x;
                RaisePropertyChanged(nameof(ShowBindings));
            })
            .AddTo(Anchors);

        // The property being bound is the one at PropertyPath on Value; the tree offers the
        // properties of the selected aura and its parts that have the same type.
        this.WhenAnyValue(x => x.Value, x => x.PropertyPath)
            .Subscribe(_ =>
            {
                // If either Value or PropertyPath is null, nothing is loaded. If the path is not
                // known for Value's type, the provider's default comes back and no wrapper is made
                // either.
                LoadedPropertyInfo = Value == null || PropertyPath == null ? null : ResolveByPath(Value.GetType(), PropertyPath);
                loadedBindableProperty = LoadedPropertyInfo == null ? null : new BindablePropertyWrapperViewModel(this, LoadedPropertyInfo) { Source = Value }.AddTo(Anchors);
                RaisePropertyChanged(nameof(LoadedBindableProperty));
                // ValueProperties is computed from Value on every read, so its change must be
                // raised explicitly here.
                RaisePropertyChanged(nameof(ValueProperties));
            })
            .AddTo(Anchors);
        // Either trigger rebuilds the tree, but only while a property is loaded, because
        // FillMultiple compares candidates against LoadedBindableProperty's type.
        Observable.Merge(
                this.WhenAnyValue(x => x.LoadedBindableProperty).Select(_ => Unit.Default),
                auraTree.WhenAnyValue(x => x.SelectedAura).Select(_ => Unit.Default))
            .Where(_ => LoadedBindableProperty != null)
            .Select(GetSelectedAura)
            .Subscribe(RebuildNodesTree)
            .AddTo(Anchors);
    }

    public IEyeTreeViewAdapter AuraTree => auraTree;

    public BindablePropertyWrapperViewModel LoadedBindableProperty => loadedBindableProperty;

    public BindablePropertyInfo LoadedPropertyInfo 
    {
        get => loadedPropertyInfo;
        private set => this.RaiseAndSetIfChanged(ref loadedPropertyInfo, value);
    }

    public ICommand AddBindingCommand => addBindingCommand;

    public ICommand RemoveBindingCommand => removeBindingCommand;

    public ICommand EditBindingCommand => editBindingCommand;

    /// <summary>
    /// With no Value this is an empty list; otherwise it is read from the repository each time.
    /// </summary>
    public IReadOnlyList<BindablePropertyInfo> ValueProperties => Value == null ? Array.Empty<BindablePropertyInfo>() : bindablePropertiesProvider.GetProperties(Value.GetType());

    public ReadOnlyObservableCollection<ITreeViewItemViewModel> BindablePropertiesTree => bindablePropertiesTree;

    public IAuraModel Value
    {
        get => value;
        set => this.RaiseAndSetIfChanged(ref this.value, value);
    }

    public string PropertyPath
    {
        get => propertyPath;
        set => this.RaiseAndSetIfChanged(ref propertyPath, value);
    }

    public bool IsOpen
    {
        get => isOpen;
        set => this.RaiseAndSetIfChanged(ref isOpen, value);
    }

    public bool ShowBindings => showBindings;

    public BindablePropertyInfo ResolveByPath(Type sourceType, string name)
    {
        return bindablePropertiesProvider.GetPropertyOrDefault(sourceType, name);
    }

    /// <summary>
    /// The editor keeps no saved state: loading ignores its input and saving returns empty
    /// properties.
    /// </summary>
    protected override void LoadProperties(IAuraProperties properties)
    {
    }

    protected override IAuraProperties SaveProperties()
    {
        return new EmptyAuraProperties();
    }

    private void ApplyBinding(object obj)
    {
        Value.RemoveBinding(PropertyPath);

        IsOpen = false;
    }

    /// <summary>
    /// Binds the property at PropertyPath on Value to the chosen property (a tree item or its
    /// wrapper) of another model; the editor then closes.
    /// </summary>
    private void AddBinding(object obj)
    {
        // Accepts a wrapper directly or a tree item, from which its wrapper is taken. Anything
        // else throws, as does a wrapper whose Source is null. That includes wrappers FillMultiple
        // has cleared on the last rebuild.
        var source = obj as BindablePropertyWrapperViewModel ?? (obj as BindablePropertyTreeItemViewModel)?.Wrapper;
        if (source?.Source == null)
        {
            throw new ArgumentException($"Not a bound property: {obj}");
        }

        // The target path is PropertyPath on Value; the source path comes from the chosen
        // wrapper's property info.
        Value.AddOrUpdateBinding(PropertyPath, source.Source, source.BindablePropertyInfo.PropertyPath);

        IsOpen = false;
    }

    /// <summary>
    /// Each model of a group gets a node of its own, filled with the model's top-level properties.
    /// </summary>
    private void FillReadOnly(BindablePropertyDirectoryTreeItemViewModel root, IEnumerable<IAuraModel> models)
    {
        foreach (var model in models)
        {
            // An existing group pointing at the same model is reused, so repeated rebuilds do not
            // add duplicates. A new group is placed under root through its Parent.
            var group = root.FindChildrenOfType<BindablePropertyGroupTreeItemViewModel>().FirstOrDefault(x => x.Source == model)
                        ?? new BindablePropertyGroupTreeItemViewModel(model.GetType()) { Parent = root, Source = model };
            // The name is refreshed on every rebuild from the model's ToString.
            group.Name = model.ToString();
            // Only properties with Depth 0 are offered for each model.
            FillMultiple(group, model, bindablePropertiesProvider.GetProperties(model.GetType()).Where(x => x.Depth == 0));
        }
    }

    private void RebuildNodesTree(IAuraTreeAura selectedAura)
    {
        // With no selected aura, the name, source and property list all become empty or null.
        // FillMultiple then only clears the sources of existing entries.
        coreTreeItem.Name = selectedAura?.Name;
        coreTreeItem.Source = selectedAura;
        {
            var coreModel = selectedAura?.Model;
            var properties = coreModel == null 
                ? Array.Empty<BindablePropertyInfo>() 
                : bindablePropertiesProvider
                    .GetProperties(coreModel.GetType())
                    .Where(x => x.Depth == 0)
                    .ToArray();
            FillMultiple(coreTreeItem, selectedAura?.Model, properties);
        }

        // Missing models or lists become empty sequences, so no group nodes are added for them.
        FillReadOnly(coresTreeItem, selectedAura?.Model?.Cores?.Items ?? Array.Empty<IAuraCore>());
        FillReadOnly(triggersTreeItem, selectedAura?.Model?.Triggers?.Items ?? Array.Empty<IAuraTrigger>());
        FillReadOnly(onEnterActionsTreeItem, selectedAura?.Model?.OnEnterActions?.Items ?? Array.Empty<IAuraAction>());
        FillReadOnly(whileActiveActionsTreeItem, selectedAura?.Model?.WhileActiveActions?.Items ?? Array.Empty<IAuraAction>());
        FillReadOnly(onExitActionsTreeItem, selectedAura?.Model?.OnExitActions?.Items ?? Array.Empty<IAuraAction>());
    }

    private void FillMultiple(BindablePropertyDirectoryTreeItemViewModel root, IAuraModel model, IEnumerable<BindablePropertyInfo> properties)
    {
        // Every existing entry first loses its Source. Only properties matched again below get it
        // back, so entries left over from an earlier selection remain with a null Source.
        root.Children.OfType<BindablePropertyTreeItemViewModel>().ForEach(x => x.Wrapper.Source = null);

        foreach (var property in properties)
        {
            // The type must match exactly: with an int property loaded, a string or long property
            // is skipped. The loaded property itself is also skipped when this node's source is
            // Value, so a property is never offered as its own source.
            if (LoadedBindableProperty.BindablePropertyInfo.PropertyInfo.PropertyType != property.PropertyInfo.PropertyType ||
                root.Source == Value && LoadedBindableProperty.BindablePropertyInfo == property)
            {
                continue;
            }

            // An existing entry is reused when its wrapper's property info is == to this one,
            // which keeps its node and wrapper across rebuilds.
            var existing = root
                .FindChildrenOfType<BindablePropertyTreeItemViewModel>()
                .FirstOrDefault(x => x.Wrapper.BindablePropertyInfo == property)
                ?.Wrapper;

            if (existing == null)
            {
                existing = new BindablePropertyWrapperViewModel(this, property);
                var node = new BindablePropertyTreeItemViewModel(existing);
                // The node is placed under root by setting its Parent; no other add is made here.
                node.Parent = root;
            }

            // New and reused wrappers alike point at the current model. For the core node this can
            // be null when no aura is selected.
            existing.Source = model;
        }
    }

    /// <summary>
    /// The Unit from the merged triggers is ignored. The current selection is read instead, so both
    /// triggers act on the latest aura.
    /// </summary>
    private IAuraTreeAura GetSelectedAura(Unit unit)
    {
        return AuraTree.SelectedAura;
    }
}

/// <summary>
/// Base node for the editor's groups: it records the model type it was built for, the model it
/// currently shows, and flags for display.
/// </summary>
internal class BindablePropertyDirectoryTreeItemViewModel : TreeViewItemViewModel, IDirectoryTreeViewItemViewModel
{
    private static readonly Binder<BindablePropertyDirectoryTreeItemViewModel> Binder = new();

    public BindablePropertyDirectoryTreeItemViewModel(Type sourceType)
    {
        this.sourceType = sourceType;
        // Directory nodes are marked as not expandable, with the reason attached to the flag.
        IsExpandable = new AnnotatedBoolean(false, "Directory items are not expandable");

        // The static Binder is attached to this instance, and that attachment is disposed with
        // Anchors.
        Binder.Attach(this).AddTo(Anchors);
    }

    private bool hideIfEmpty;

    public bool HideIfEmpty
    {
        [DebuggerStepThrough]
        get => hideIfEmpty;
        [DebuggerStepThrough]
        set => this.RaiseAndSetIfChanged(ref hideIfEmpty, value);
    }

    private IAuraModel source;

    public IAuraModel Source
    {
        [DebuggerStepThrough]
        get => source;
        [DebuggerStepThrough]
        set => this.RaiseAndSetIfChanged(ref source, value);
    }

    /// <summary>
    /// Fixed at construction; unlike Source it never changes.
    /// </summary>
    private readonly Type sourceType;

    public Type SourceType
    {
        [DebuggerStepThrough]
        get => sourceType;
    }

    /// <summary>
    /// Its setter is private, so only this class can change the count.
    /// </summary>
    private int visibleChildrenCount;

    public int VisibleChildrenCount
    {
        [DebuggerStepThrough]
        get => visibleChildrenCount;
        [DebuggerStepThrough]
        private set => this.RaiseAndSetIfChanged(ref visibleChildrenCount, value);
    }
}
