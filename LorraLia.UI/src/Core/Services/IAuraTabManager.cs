/*
 * Declares the contract for managing open overlay aura tabs. It exposes keyed caches of tabs and
 * auras, commands to close, duplicate and reopen tabs, pausing through the pause controller, and a
 * limited pool of work slots. Importing takes two steps: PrepareForImport settles id clashes
 * first, then OpenTabs adds the resulting tabs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.ViewModels;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;

namespace LorraLia.UI.Core.Services
{
    public interface IAuraTabManager : IDisposableReactiveObject, IPauseController
    {
        OverlayAuraProperties[] CollectAurasWithLinks(IEnumerable<OverlayAuraProperties> overlays);

        bool IsPaused { get; }

        CommandWrapper UndoCloseTabCommand { get; }

        CommandWrapper CloseTabCommand { get; }

        CommandWrapper DuplicateTabCommand { get; }

        IComplexAuraTrigger SystemTrigger { get; }

        IObservableCache<OverlayAuraTabViewModel, string> TabListById { get; }

        IObservableCache<IAuraViewModel, string> AurasById { get; }

        ReadOnlyObservableCollection<IAuraViewModel> AuraList { get; }

        /// <summary>
        /// Blocks until a slot is free; the returned handle must be disposed to give the slot back.
        /// </summary>
        IDisposable AcquireSlot(CancellationToken cancellationToken);

        OverlayAuraTabViewModel[] OpenTabs(bool assignMissingIds, params OverlayAuraProperties[] toAdd);

        /// <summary>
        /// Returns the subset of the requested properties that survived conflict handling, with ids
        /// assigned.
        /// </summary>
        Task<OverlayAuraProperties[]> PrepareForImport(IEnumerable<OverlayAuraProperties> requestedProperties, ConflictResolution forceConflictResolution);
    }
}
