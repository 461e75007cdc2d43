/*
 * Wraps an aura item editor so it can act as an item view model inside an owning auras editor,
 * passing nearly every member straight through to the wrapped editor. The constructor links each
 * forwarded property of the editor to the same-named property on the decorator, so bindings to the
 * decorator see changes made on the editor. All of these subscriptions and the binder attachment
 * are added to Anchors, so they end when the decorator is disposed. Context is the one value held
 * locally instead of forwarded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Windows.Input;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using PoeShared.Scaffolding;
using PropertyBinder;
using PropertyTools;

namespace LorraLia.UI.AuraEditor.ViewModels
{
    internal sealed class AuraItemEditorViewModelDecorator : DisposableReactiveObject, IAuraItemEditorViewModel, IAuraItemEditor, IDragSource, IDropTarget, ICloseable, ICanSetIndex, ICanSetContext
    {
        /// <summary>
        /// One binder is shared by every instance, and each instance attaches itself to it in the
        /// constructor.
        /// </summary>
        private static readonly Binder<AuraItemEditorViewModelDecorator> Binder = new();
        private readonly IAuraItemEditor editor;
        private readonly IAurasEditorViewModel owner;
        /// <summary>
        /// Holds the context for this decorator only, and is never passed on to the wrapped editor.
        /// </summary>
        private IAuraContext aurastaticctx;

        public AuraItemEditorViewModelDecorator(IAurasEditorViewModel owner, IAuraItemEditor editor)
        {
            this.editor = editor;
            this.owner = owner;

            {
                // The forwarded properties have no backing fields and raise nothing on their own,
                // so each of these blocks ties one editor property to the decorator property of
                // the same name.
                var disposable = this.RaiseWhenSourceValue(x => x.IsReadOnly, editor, x => x.IsReadOnly);
                disposable.AddTo(Anchors);
            }

            {
                var disposable = this.RaiseWhenSourceValue(x => x.Value, editor, x => x.Value);
                disposable.AddTo(Anchors);
            }

            {
                var disposable = this.RaiseWhenSourceValue(x => x.IsVisible, editor, x => x.IsVisible);
                disposable.AddTo(Anchors);
            }

            {
                var disposable = this.RaiseWhenSourceValue(x => x.Index, editor, x => x.Index);
                disposable.AddTo(Anchors);
            }

            {
                var disposable = this.RaiseWhenSourceValue(x => x.IsEnabled, editor, x => x.IsEnabled);
                disposable.AddTo(Anchors);
            }

            {
                var disposable = this.RaiseWhenSourceValue(x => x.DragDropController, editor, x => x.DragDropController);
                disposable.AddTo(Anchors);
            }

            {
                var disposable = this.RaiseWhenSourceValue(x => x.IsDraggable, editor, x => x.IsDraggable);
                disposable.AddTo(Anchors);
            }

            {
                var disposable = this.RaiseWhenSourceValue(x => x.CloseCommand, editor, x => x.CloseCommand);
                disposable.AddTo(Anchors);
            }

            {
                var disposable = this.RaiseWhenSourceValue(x => x.CloseController, editor, x => x.CloseController);
                disposable.AddTo(Anchors);
            }

            {
                var disposable = this.RaiseWhenSourceValue(x => x.IsLoaded, editor, x => x.IsLoaded);
                disposable.AddTo(Anchors);
            }

            {
                var disposable = this.RaiseWhenSourceValue(x => x.ValueType, editor, x => x.ValueType);
                disposable.AddTo(Anchors);
            }

            // Attached after all property links are in place, and added to Anchors like them.
            Binder.Attach(this).AddTo(Anchors);
        }
        
        public IAuraItemEditor Editor => editor;

        public IAurasEditorViewModel Owner => owner;

        /// <summary>
        /// Only the wrapped editor is detached here. The decorator's own subscriptions stay active
        /// until the decorator is disposed.
        /// </summary>
        public void Detach()
        {
            Editor.Detach();
        }

        public bool IsDraggable => Editor.IsDraggable;

        /// <summary>
        /// The wrapped editor decides whether a drop is allowed, so the decorator adds no rules of
        /// its own.
        /// </summary>
        public bool CanDrop(IDragSource source, DropPosition position, DragDropEffect desiredActions) => Editor.CanDrop(source, position, desiredActions);

        /// <summary>
        /// Sources and position go to the wrapped editor unchanged, which carries out the drop.
        /// </summary>
        public void Drop(IEnumerable<IDragSource> sources, DropPosition position, DragDropEffect effects, DragDropKeyStates keys) => Editor.Drop(sources, position, effects, keys);

        public ICloseController CloseController => Editor.CloseController;

        public int Index => Editor.Index;

        public ICommand CloseCommand => Editor.CloseCommand;

        public IAuraModel Value {
            get => Editor.Value;
            set {
                // Compares against the editor's current value through the getter. An equal
                // assignment writes nothing and raises no notification.
                if (Equals(Value, value))
                {
                    return;
                }

                Editor.Value = value;
                // Raised only after the editor has accepted the new value.
                RaisePropertyChanged();
            }
        }

        public Type ValueType => Editor.ValueType;

        public bool IsLoaded => Editor.IsLoaded;

        public bool IsVisible => Editor.IsVisible;

        public bool IsEnabled => Editor.IsEnabled;

        public bool IsReadOnly => Editor.IsReadOnly;

        public IDragDropController DragDropController => Editor.DragDropController;

        public IAuraContext Context
        {
            get => aurastaticctx;
            set
            {
                // Setting the same context again is ignored, so bindings are not refreshed without
                // cause.
                if (Equals(aurastaticctx, value))
                {
                    return;
                }

                aurastaticctx = value;
                RaisePropertyChanged();
            }
        }    
    }
}
