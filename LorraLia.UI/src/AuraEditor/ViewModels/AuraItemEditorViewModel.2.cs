/*
 * Serves one item editor inside an aura editor, acting as its own property editor and handing
 * every drag-and-drop request to whatever DragDropController is assigned. When no controller is
 * set, it is not draggable, refuses drops and ignores Drop and Detach, so a controller can be
 * attached or replaced at any time.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using PoeShared.Scaffolding;
using PropertyTools;
using AuraEditorItemTexts = LorraLia.Resources.UI.UserControls.AuraEditor.ItemEditor.AuraEditorItemTexts;

namespace LorraLia.UI.AuraEditor.ViewModels;

internal sealed class AuraItemEditorViewModel : DisposableReactiveObject, IAuraItemEditorViewModel, IPropertyEditorViewModel
{
    /// <summary>
    /// Returns the same instance, so callers holding the item interface reach the property-editor
    /// members without a cast.
    /// </summary>
    public IPropertyEditorViewModel Editor => this;

    public IAuraEditorViewModel Owner { get; }

    public void Detach()
    {
        DragDropController?.Detach();
    }

    public bool IsDraggable => DragDropController?.IsDraggable ?? false;

    public bool CanDrop(IDragSource node, DropPosition dropPosition, DragDropEffect effect)
    {
        return DragDropController?.CanDrop(node, dropPosition, effect) ?? false;
    }

    public void Drop(IEnumerable<IDragSource> items, DropPosition dropPosition, DragDropEffect effect, DragDropKeyStates initialKeyStates)
    {
        DragDropController?.Drop(items, dropPosition, effect, initialKeyStates);
    }

    public ICloseController CloseController { get; set; }

    public int Index { get; set; }

    public ICommand CloseCommand { get; }

    public IAuraModel Value { get; set; }

    public Type ValueType { get; set; }

    public bool IsLoaded { get; set; }

    public IDragDropController DragDropController { get; set; }
}
