/*
 * Declares two aura view-model contracts. IAuraTreeAura combines the aura, load, archive, close
 * and edit-mode contracts with readiness state and load, unload, restore and archive commands.
 * IOverlayAuraTabViewModel extends it with overlay, trigger-only and icon details.
 */
using System;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.Core.Models;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using System.Windows.Input;

namespace LorraLia.UI.AuraTree.ViewModels
{
    internal interface IOverlayAuraTabViewModel : IAuraTreeAura
    {
        bool HasOnlyTriggers { get; }
        
        bool HasOverlay { get; }

        string Icon { get;  }
    }
    
    internal interface IAuraTreeAura : IAuraViewModel, ICanBeLoaded, ICanBeArchived, ICloseable, IHasEffectiveEditMode, IAuraModel<OverlayAuraProperties>
    {
        bool IsInitialized { get; }

        DateTime CreatedAt { get; }

        /// <summary>
        /// The new modifier hides the inherited FullPath, so callers using this interface get a
        /// settable property.
        /// </summary>
        new string FullPath { get; set; }
        
        /// <summary>
        /// Nullable, so null is a third state besides true and false.
        /// </summary>
        bool? IsReady { get; }

        ICommand LoadAuraCommand { get; }

        ICommand UnloadAuraCommand { get; }

        ICommand RestoreDirectoryCommand { get; }
        
        ICommand ArchiveDirectoryCommand { get; }
    }
}
