/*
 * Declares the shared context for aura tabs: a system trigger, a cache of tab view models keyed by
 * a string id, helpers to create and import auras, and commands to close, reopen and duplicate
 * tabs. It also registers cancellation tokens and acts as a pause controller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.ViewModels;
using PoeShared.Scaffolding.WPF;

namespace LorraLia.UI.Core.Services
{
    internal interface IAuraTabsContext : ISharedContext, IPauseController
    {
        IComplexAuraTrigger SystemTrigger { get; }

        IObservableCache<IEyeAuraViewModel, string> TabListById { get; }

        IEyeAuraViewModel[] CreateAuras(bool activate, params OverlayAuraProperties[] properties);

        Task<OverlayAuraProperties[]> ResolveConflicts(IEnumerable<OverlayAuraProperties> auras, ConflictResolution conflictResolution);

        OverlayAuraProperties[] PrepareForImport(IEnumerable<OverlayAuraProperties> auras);

        CommandWrapper CloseTabCommand { get; }

        CommandWrapper UndoCloseTabCommand { get; }

        CommandWrapper DuplicateTabCommand { get; }

        /// <summary>
        /// Returns an IDisposable, so the caller holds the registration and decides when to dispose
        /// it.
        /// </summary>
        IDisposable RegisterCancellation(CancellationToken cancellationToken);
    }
}
