/*
 * Declares what an aura editor exposes to its item editors. Source holds the aura being edited.
 * Commands add, clone, execute, reorder, load, unload and copy its triggers, cores and actions.
 * Two flags control modification, and collection views hold the editors for each part. The Known
 * collections are read-only, observable lists of trigger, action and core instances. The
 * AuraItemEditor contract declared alongside gives each item editor an IAuraModel value, its Type,
 * state flags and a DragDropController.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using log4net;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.Shared.Services;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Services;
using System.ComponentModel;
using PropertyTools;

namespace LorraLia.UI.AuraEditor.ViewModels
{
    internal interface IAuraEditorOwner : IDisposableReactiveObject
    {
        IAuraTreeAura Source { get; set; }
        
        CommandWrapper ClearDefaultPropertiesCommand { get; }

        /// <summary>
        /// Item changes and property changes have separate flags, so either can be disallowed while
        /// the other stays allowed.
        /// </summary>
        bool CanModifyItems { get; }
        
        bool CanModifyProperties { get;}

        CommandWrapper SaveAsDefaultPropertiesCommand { get; }

        CommandWrapper AddTriggerCommand { get; }

        CommandWrapper AddCoreCommand { get; }

        CommandWrapper AddOnEnterActionCommand { get; }
        
        CommandWrapper AddOnExitActionCommand { get; }
        
        CommandWrapper AddWhileActiveActionCommand { get; }

        CommandWrapper CloneActionCommand { get; }

        CommandWrapper ExecuteOnEnterActionsCommand { get; }
        
        CommandWrapper ExecuteWhileActiveActionsCommand { get; }
        
        CommandWrapper ExecuteOnExitActionsCommand { get; }

        CommandWrapper CopyIdToClipboard { get; }

        CommandWrapper CopyPropertiesToClipboard { get; }

        CommandWrapper UnloadAll { get; }
        
        CommandWrapper LoadAll { get; }

        CommandWrapper MoveItemUp { get; }

        CommandWrapper MoveItemDown { get; }

        CommandWrapper MoveItemToTop { get; }

        CommandWrapper MoveItemToBottom { get; }
        
        bool IsBusy { get; }

        ICollectionView CoreEditorsView { get; }

        ICollectionView OnEnterActionEditorsView { get; }
        
        ICollectionView OnExitActionEditorsView { get; }

        ICollectionView TriggerEditorsView { get; }

        ICollectionView WhileActiveActionEditors { get; }

        ReadOnlyObservableCollection<IAuraTrigger> KnownTriggers { get;}

        ReadOnlyObservableCollection<IAuraAction> KnownActions { get;}

        ReadOnlyObservableCollection<IAuraCore> KnownCores { get;}
    }
    
    /// <summary>
    /// Each item editor wraps one IAuraModel. ValueType and Value are set separately, and the
    /// editor is both a drag source and a drop target.
    /// </summary>
    internal interface AuraItemEditor : IDropTarget, IDragSource, ICloseable, INotifyPropertyChanged, ICanSetIndex
    {
        ICommand CloseCommand { get; }

        IAuraModel Value { get; set; }

        Type ValueType { get; set; }

        bool IsLoaded { get; set; }

        bool IsVisible { get; set; }

        bool IsEnabled { get; set; }

        bool IsReadOnly { get; set; }

        /// <summary>
        /// The drag-and-drop controller is settable per editor rather than fixed at construction.
        /// </summary>
        DragDropController DragDropController { get; set; }
    }
}
