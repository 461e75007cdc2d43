/*
 * Application-wide services for the UI: the system trigger and observable caches of tabs and
 * models keyed by id. It also covers creating auras from overlay properties, preparing properties
 * under a default conflict resolution, tracing links between auras, tab commands, and quota
 * requests.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using PoeShared.Scaffolding.WPF;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;

namespace LorraLia.UI.Core.Services;

internal interface IAppContext : ISharedContext, IPauseController, INotifyPropertyChanged
{
    IComplexAuraTrigger SystemTrigger { get; }

    IObservableCache<IAuraTabViewModel, string> TabListById { get; }
    
    IObservableCache<IAuraModel, string> ModelsById { get; }

    IAuraTabViewModel[] CreateAura(bool fixAuraIds, params OverlayAuraProperties[] properties);

    Task<OverlayAuraProperties[]> PrepareAuras(IEnumerable<OverlayAuraProperties> properties, ConflictResolution defaultSolution);

    /// <summary>
    /// linksExtractor returns the link strings of each tab, so one method serves whichever kind of
    /// link the caller picks.
    /// </summary>
    IAuraTabViewModel[] FindLinkedAuras(Func<IAuraTabViewModel, IEnumerable<string>> linksExtractor, params IAuraTabViewModel[] auras);

    T[] FindAllLinkedAuras<T>(IEnumerable<T> properties)
        where T : AuraModelProperties;
    
    CommandWrapper CloseTabCommand { get; }
    
    CommandWrapper UndoCloseTabCommand { get; }
    
    CommandWrapper DuplicateTabCommand { get; }
    
    IDisposable RequestQuota(CancellationToken cancellationToken);
}
