/*
 * Gathers what one aura tab offers over overlay aura properties, including bounds, attached
 * window, id, name, timestamp, loading, archiving and closing. It adds initialized and archived
 * flags plus load, unload, archive and restore commands.
 */
using System.ComponentModel;
using System.Windows.Input;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using PoeShared.Native;
using PoeShared.Scaffolding;
using LorraLia.UI.Core.Models;

namespace LorraLia.UI.AuraTree.ViewModels;

internal interface IAuraTabViewModel :
    IAuraViewModel,
    IDisposableReactiveObject,
    INotifyPropertyChanged,
    IHasBounds,
    IHasAttachedWindow,
    IHasId,
    IHasTimestamp,
    IAuraModelController,
    ICanSetName,
    IHasName,
    ICanBeLoaded,
    ICanBeArchived,
    ICloseable,
    IAuraModel<OverlayAuraProperties>
{
    bool IsInitialized { get; }
    
    bool IsArchived { get; set; }
    
    ICommand LoadAuraCommand { get; }
    
    ICommand UnloadAuraCommand { get; }
    
    ICommand RestoreDirectoryCommand { get; }
    
    ICommand ArchiveDirectoryCommand { get; }
}
