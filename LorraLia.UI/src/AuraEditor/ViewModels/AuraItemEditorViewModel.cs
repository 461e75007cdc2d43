/*
 * Wraps an aura editor item view model and forwards every property, command and drag-drop call to
 * it, so the wrapper can stand in for the item it holds. The constructor subscribes to each
 * forwarded property on the wrapped editor and re-raises its change notification on this object.
 * Bindings to the wrapper therefore update when the editor changes. The subscriptions are added to
 * Anchors, so they end when this object is disposed. The owning aura editor is only stored and
 * exposed through Owner.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using PoeShared.Scaffolding;
using PropertyTools;

namespace LorraLia.UI.AuraEditor.ViewModels
{
    internal sealed class AuraItemEditorViewModel : DisposableReactiveObject, IAuraItemEditorViewModel, IAuraEditorItemViewModel
    {
        /// <summary>
        /// Target of every forwarded member; it is set once in the constructor and never replaced.
        /// </summary>
        private readonly IAuraEditorItemViewModel editor;
        private readonly IAuraEditorViewModel owner;

        public AuraItemEditorViewModel(
            IAuraEditorViewModel owner,
            IAuraEditorItemViewModel editor)
        {
            this.editor = editor;
            this.owner = owner;
            // Each call re-raises PropertyChanged for the named property here whenever the same
            // property on editor changes. Without these calls, a binding to the wrapper would show
            // stale values after the editor changed.
            this.RaiseWhenSourceValue(_ => _.Index, editor, _ => _.Index).AddTo(Anchors);
            this.RaiseWhenSourceValue(_ => _.CloseCommand, editor, _ => _.CloseCommand).AddTo(Anchors);
            this.RaiseWhenSourceValue(_ => _.Value, editor, _ => _.Value).AddTo(Anchors);
            this.RaiseWhenSourceValue(_ => _.CloseController, editor, _ => _.CloseController).AddTo(Anchors);
            this.RaiseWhenSourceValue(_ => _.IsDraggable, editor, _ => _.IsDraggable).AddTo(Anchors);
            this.RaiseWhenSourceValue(_ => _.IsLoaded, editor, _ => _.IsLoaded).AddTo(Anchors);
            this.RaiseWhenSourceValue(_ => _.ValueType, editor, _ => _.ValueType).AddTo(Anchors);
            this.RaiseWhenSourceValue(_ => _.DragDropController, editor, _ => _.DragDropController).AddTo(Anchors);
        }

        public IAuraEditorItemViewModel Editor => editor;

        public IAuraEditorViewModel Owner => owner;

        /// <summary>
        /// Read-only because the command belongs to the wrapped editor; change notification comes
        /// from the subscription in the constructor.
        /// </summary>
        public ICommand CloseCommand => Editor.CloseCommand;

        public ICloseController CloseController
        {
            get => Editor.CloseController;
            set => Editor.CloseController = value;
        }

        public IAuraModel Value
        {
            get => Editor.Value;
            set => Editor.Value = value;
        }

        /// <summary>
        /// Only reported, not settable: dragging is decided by the wrapped editor.
        /// </summary>
        public bool IsDraggable => Editor.IsDraggable;

        public bool IsLoaded
        {
            get => Editor.IsLoaded;
            set => Editor.IsLoaded = value;
        }

        public Type ValueType
        {
            get => Editor.ValueType;
            set => Editor.ValueType = value;
        }

        public int Index
        {
            get => Editor.Index;
            set => editor.Index = value;
        }

        /// <summary>
        /// Drop checks are left entirely to the wrapped editor, so the wrapper accepts exactly what
        /// the editor accepts.
        /// </summary>
        public bool CanDrop(IDragSource obj, DropPosition dropPosition, DragDropEffect dragDropEffect)
        {
            return editor.CanDrop(obj, dropPosition, dragDropEffect);
        }

        public void Drop(IEnumerable<IDragSource> objs, DropPosition dropPosition, DragDropEffect actualDotEffect, DragDropKeyStates dragDropKeyStates)
        {
            editor.Drop(objs, dropPosition, actualDotEffect, dragDropKeyStates);
        }

        /// <summary>
        /// Forwards detaching to the wrapped editor; the wrapper's own subscriptions are released
        /// through Anchors instead.
        /// </summary>
        public void Detach()
        {
            editor.Detach();
        }

        public IDragDropController DragDropController
        {
            get => Editor.DragDropController;
            set => Editor.DragDropController = value;
        }
    }
}
