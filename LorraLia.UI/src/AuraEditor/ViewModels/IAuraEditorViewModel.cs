/*
 * Describes the editor for a single aura. The aura's parts are kept in five read-only collections
 * of item editors: cores, triggers, and three phases of actions. Beside these are catalogs of the
 * triggers, actions and cores that can be added. Views act only through CommandWrapper properties,
 * which cover adding, cloning, reordering, running each action phase, clipboard copies, loading
 * and unloading, and default properties.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;

namespace LorraLia.UI.AuraEditor.ViewModels;

internal interface IAuraEditorViewModel : IDisposableReactiveObject, INotifyPropertyChanged
{
    ReadOnlyObservableCollection<IAuraItemEditorViewModel> CoreEditors { get; }

    ReadOnlyObservableCollection<IAuraItemEditorViewModel> OnEnterActionEditors { get; }

    ReadOnlyObservableCollection<IAuraItemEditorViewModel> OnExitActionEditors { get; }

    ReadOnlyObservableCollection<IAuraItemEditorViewModel> TriggerEditors { get; }

    ReadOnlyObservableCollection<IAuraItemEditorViewModel> WhileActiveActionEditors { get; }
    
    bool IsLoaded { get; set; }

    /// <summary>
    /// Catalogs of available types, kept apart from the editor collections above, which hold the
    /// parts already added to the aura.
    /// </summary>
    ReadOnlyObservableCollection<IAuraTrigger> KnownTriggers { get; }

    ReadOnlyObservableCollection<IAuraAction> KnownActions { get; }

    ReadOnlyObservableCollection<IAuraCore> KnownCores { get; }

    CommandWrapper ClearDefaultPropertiesCommand { get; }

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

    /// <summary>
    /// The aura tab being edited; it has a setter, so the edited tab can be replaced.
    /// </summary>
    IAuraTabViewModel Source { get; set; }

    bool IsBusy { get; }
}
