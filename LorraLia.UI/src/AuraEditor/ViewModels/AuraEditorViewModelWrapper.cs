/*
 * Wraps an AuraItemEditor together with the owner it belongs to, and forwards state, commands and
 * drag-and-drop calls to that editor, so the wrapper can stand wherever an editor is expected. The
 * constructor ties each forwarded property to the same property on the wrapped editor, so that a
 * change notification from the editor is raised again on the wrapper. Those links and the binder
 * attachment are added to Anchors, so they end when the wrapper is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using DynamicData;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Sync.Merge;
using PoeShared;
using PoeShared.Scaffolding;
using PropertyBinder;
using PropertyTools;

namespace LorraLia.UI.AuraEditor.ViewModels
{
    internal sealed class AuraEditorViewModelWrapper : DisposableReactiveObject, IAuraItemEditorViewModel, AuraItemEditor, ICanSetContext
    {
        /// <summary>
        /// A single binder definition is shared by every instance, and each instance attaches
        /// itself to it once at the end of the constructor.
        /// </summary>
        private static readonly Binder<AuraEditorViewModelWrapper> Binder = new();

        public AuraEditorViewModelWrapper(IAuraEditorOwner owner, AuraItemEditor editor)
        {
            Editor = editor;
            Owner = owner;
            // Each getter below only reads from Editor and raises nothing on its own, so without
            // these links any bindings to the wrapper would keep showing stale values after the
            // editor changed.
            this.RaiseWhenSourceValue(vm => vm.IsReadOnly, editor, vm => vm.IsReadOnly).AddTo(Anchors);
            this.RaiseWhenSourceValue(vm => vm.IsEnabled, editor, vm => vm.IsEnabled).AddTo(Anchors);
            this.RaiseWhenSourceValue(vm => vm.Index, editor, x => x.Index).AddTo(Anchors);
            this.RaiseWhenSourceValue(vm => vm.CloseCommand, editor, vm => vm.CloseCommand).AddTo(Anchors);
            this.RaiseWhenSourceValue(vm => vm.Value, editor, vm => vm.Value).AddTo(Anchors);
            this.RaiseWhenSourceValue(vm => vm.CloseController, editor, vm => vm.CloseController).AddTo(Anchors);
            this.RaiseWhenSourceValue(vm => vm.IsDraggable, editor, vm => vm.IsDraggable).AddTo(Anchors);
            this.RaiseWhenSourceValue(vm => vm.IsLoaded, editor, vm => vm.IsLoaded).AddTo(Anchors);
            this.RaiseWhenSourceValue(vm => vm.IsVisible, editor, vm => vm.IsVisible).AddTo(Anchors);
            this.RaiseWhenSourceValue(vm => vm.ValueType, editor, vm => vm.ValueType).AddTo(Anchors);
            this.RaiseWhenSourceValue(vm => vm.DragDropController, editor, vm => vm.DragDropController).AddTo(Anchors);

            Binder.Attach(this).AddTo(Anchors);
        }

        public AuraItemEditor Editor { get; }
        public IAuraEditorOwner Owner { get; }

        public void Detach()
        {
            Editor.Detach();
        }

        public bool IsDraggable => Editor.IsDraggable;

        public bool CanDrop(IDragSource source, DropPosition position, DragDropEffect effect)
        {
            // The call goes through the IDropTarget interface, so the wrapped editor alone decides
            // whether a drop is allowed and the wrapper adds no rule of its own.
            return ((IDropTarget)Editor).CanDrop(source, position, effect);
        }

        public void Drop(IEnumerable<IDragSource> sources, DropPosition position, DragDropEffect effect, DragDropKeyStates keys)
        {
            ((IDropTarget)Editor).Drop(sources, position, effect, keys);
        }

        /// <summary>
        /// Each forwarded getter reads Editor on every access rather than caching the value.
        /// </summary>
        public ICloseController CloseController => Editor.CloseController;

        public int Index => Editor.Index;

        public ICommand CloseCommand => Editor.CloseCommand;

        public IAuraModel Value => Editor.Value;

        public Type ValueType => Editor.ValueType;

        public bool IsLoaded => Editor.IsLoaded;

        public bool IsVisible => Editor.IsVisible;

        public bool IsEnabled => Editor.IsEnabled;

        public bool IsReadOnly => Editor.IsReadOnly;

        public DragDropController DragDropController => Editor.DragDropController;

        public IAuraContext Context => context;

        private IAuraContext context;
    }
}
