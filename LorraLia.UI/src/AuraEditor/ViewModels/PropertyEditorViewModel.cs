/*
 * Hosts the editor for one keyed aura property and keeps it in step with the assigned value. When
 * Value gets an object of a new runtime type, the repository builds a matching
 * IAuraPropertiesEditor. While IsLoaded is true, that editor's Source follows Value; otherwise
 * Source is cleared. CloseCommand closes through CloseController only while a controller is set
 * and the editor is enabled and not read-only. Drag-and-drop calls are passed to
 * DragDropController, which the holder must set before Detach or Drop is called, and all
 * subscriptions live in Anchors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using DynamicData;
using LorraLia.Loader;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using JetBrains.Annotations;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;
using PropertyTools;
using ReactiveUI;

namespace LorraLia.UI.AuraEditor.ViewModels;

/// <summary>
/// Editor for one keyed property of an aura item; it forwards drag-and-drop to DragDropController
/// and closes through CloseController; whoever holds the editor sets both.
/// </summary>
internal sealed class PropertyEditorViewModel : DisposableReactiveObject, AuraItemEditor, IPropertyEditorViewModel, IDragSource, IDropTarget
{
    private readonly string key;
    private readonly IAuraRepository auraRepository;
    private readonly CommandWrapper closeCommand;
    private readonly IFluentLog log;

    private IAuraPropertiesEditor valueEditor;
    private bool isEnabled;
    private bool isReadOnly;
    private bool isLoaded;
    private bool isVisible;

    private int index;
    private DragDropController dragDropController;

    private ICloseController closeController;

    private IAuraModel valueModel;
    private Type valueType;

    public PropertyEditorViewModel(
        string key,
        IAuraRepository auraRepository)
    {
        // The key must be non-empty because it tags every log line from this editor; a key of
        // Color gives the suffix [Color].
        Guard.ArgumentNotNullOrEmpty(key, nameof(key));
        Guard.ArgumentNotNull(auraRepository, nameof(auraRepository));

        log = typeof(PropertyEditorViewModel)
            .PrepareLogger()
            .WithSuffix($"[{key}]");

        this.key = key;
        this.auraRepository = auraRepository;

        // Editors start enabled, and IsReadOnly defaults to false, so CloseCommand becomes
        // executable as soon as a CloseController is assigned.
        IsEnabled = true;

        closeCommand = CommandWrapper.Create(() =>
        {
            CloseController.Close();
        }, Observable
            .CombineLatest(
                this.WhenAnyValue(x => x.CloseController),
                this.WhenAnyValue(x => x.IsEnabled),
                this.WhenAnyValue(x => x.IsReadOnly),
                (a, b, c) => a != null && b && !c));

        // Rebuilds the editor only when the runtime type of Value changes, so a new value of the
        // same type reuses the current editor. A null Value leaves both ValueType and the editor
        // as they were. This subscription is made before the Source binding below, which does not
        // watch ValueEditor. That binding therefore sees a new editor only if this subscription
        // has run first for the same change.
        this.WhenAnyValue(vm => vm.Value)
            .SubscribeSafe(model =>
            {
                if (Value != null && ValueType != Value.GetType())
                {
                    var newValueType = model.GetType();
                    Log.Debug(() => "Setting value type to " + newValueType);
                    ValueType = newValueType;
                    valueEditor = auraRepository.CreateEditor(model);
                    RaisePropertyChanged(nameof(ValueEditor));
                }
            }, Log.HandleException)
            .AddTo(Anchors);

        // Nothing is bound until an editor exists. Once loaded, Source tracks Value, or becomes
        // null when Value is null. When unloaded, Source is cleared, and the write is skipped if
        // it is already null.
        this.WhenAnyValue(vm => vm.Value, vm => vm.IsLoaded)
            .Where(x => ValueEditor != null)
            .SubscribeSafe(x =>
            {
                if (IsLoaded && Value != null)
                {
                    Log.Debug(() => "Creating new Value Editor");
                    // Value must also implement IDisposableReactiveObject, otherwise this cast
                    // throws.
                    ValueEditor.Source = (IDisposableReactiveObject)Value;
                }
                else if (IsLoaded)
                {
                    Log.Debug(() => "Null source");
                    ValueEditor.Source = null;
                }
                else if (ValueEditor.Source != null)
                {
                    Log.Debug(() => $@"Disposing ViewModel porperty editor");
                    ValueEditor.Source = null;
                }
            }, Log.HandleException)
            .AddTo(Anchors);

        // Logs when Anchors is disposed, marking the end of the subscriptions above.
        Disposable.Create(() => Log.Debug(() => "Disposing Value Editor")).AddTo(Anchors);
    }

    private IFluentLog Log => log;

    public IAuraPropertiesEditor ValueEditor => valueEditor;

    public ICommand CloseCommand => closeCommand;

    public bool IsEnabled
    {
        get => isEnabled;
        set => this.RaiseAndSetIfChanged(ref isEnabled, value);
    }

    public bool IsReadOnly
    {
        get => isReadOnly;
        set => this.RaiseAndSetIfChanged(ref isReadOnly, value);
    }

    public bool IsLoaded
    {
        get => isLoaded;
        set => this.RaiseAndSetIfChanged(ref isLoaded, value);
    }

    public bool IsVisible
    {
        get => isVisible;
        set => this.RaiseAndSetIfChanged(ref isVisible, value);
    }

    public int Index
    {
        get => index;
        set => this.RaiseAndSetIfChanged(ref index, value);
    }

    public DragDropController DragDropController
    {
        get => dragDropController;
        set => this.RaiseAndSetIfChanged(ref dragDropController, value);
    }

    public ICloseController CloseController
    {
        get => closeController;
        set => this.RaiseAndSetIfChanged(ref closeController, value);
    }

    public IAuraModel Value
    {
        get => valueModel;
        set => this.RaiseAndSetIfChanged(ref valueModel, value);
    }

    public Type ValueType
    {
        get => valueType;
        set => this.RaiseAndSetIfChanged(ref valueType, value);
    }
    
    #region DragDropController Proxy
    
    [PublicAPI]
    public bool IsDraggable => (DragDropController as IDragSource)?.IsDraggable ?? false;

    /// <summary>
    /// Requires DragDropController to be set, and the controller must also be an IDragSource or the
    /// cast below throws.
    /// </summary>
    public void Detach()
    {
        if (DragDropController == null)
        {
            throw new InvalidOperationException("Uninitialized");
        }

        ((IDragSource)DragDropController).Detach();
    }

    /// <summary>
    /// Unlike Detach and Drop, a missing or non-target controller is not an error here; it just
    /// refuses the drop.
    /// </summary>
    public bool CanDrop(IDragSource dragSource, DropPosition dropPosition, DragDropEffect dragDropEffect)
    {
        var target = DragDropController as IDropTarget;
        if (target == null)
        {
            return false;
        }

        return target.CanDrop(dragSource, dropPosition, dragDropEffect);
    }

    /// <summary>
    /// Throws when no controller is set; the controller must also be an IDropTarget or the cast
    /// below throws.
    /// </summary>
    public void Drop(IEnumerable<IDragSource> dragSources, DropPosition dropPosition, DragDropEffect dropEffect, DragDropKeyStates dragDropKeys)
    {
        if (DragDropController == null)
        {
            throw new InvalidOperationException("Uninitialized");
        }

        ((IDropTarget)DragDropController).Drop(dragSources, dropPosition, dropEffect, dragDropKeys);
    }

    #endregion
}
