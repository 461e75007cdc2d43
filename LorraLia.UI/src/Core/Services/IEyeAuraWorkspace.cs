/*
 * Combines shared context, pause control and busy control with the aura collection. It holds
 * caches of tabs, auras and folders keyed by id or path, per-folder listings and the aura tree.
 * Async operations load, find, create, show, execute, close, move and remove items, and resolve
 * import conflicts. IAuraActivation, declared alongside, models one named activation with settable
 * active and paused flags and a while-active period. It also provides three observable streams of
 * ActivityWatcher snapshots: on activation, while active and on deactivation.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using log4net;
using ReactiveUI;
using Unity;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.Shared.Services;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Prism.Modularity;

namespace LorraLia.UI.Core.Services
{
    internal interface IEyeAuraWorkspace : ISharedContext, IPauseController, IBusyController
    {
        IObservableCache<IAuraTreeAura, string> TabListById { get; }

        IObservableCache<IAuraViewModel, string> AurasByPath { get; }

        IObservableCache<IAuraFolderModel, string> FoldersById { get; }

        IObservableCache<IAuraFolderModel, string> FoldersByPath { get; }

        /// <summary>
        /// The folders, the auras and both, that lie directly in the folder at that path.
        /// </summary>
        IReadOnlyList<IAuraFolderModel> GetDirectories(string folderPath);

        /// <summary>
        /// Takes a folder path, as GetDirectories does, but returns aura view models instead of
        /// folders.
        /// </summary>
        IReadOnlyList<IAuraViewModel> GetAuras(string folderPath);

        /// <summary>
        /// Returns entries typed as IAuraItemModel, the same item type the AuraTree nodes carry.
        /// </summary>
        IReadOnlyList<IAuraItemModel> GetTreeItems(string folderPath);

        IObservableCache<Node<IAuraItemModel, string>, string> AuraTree { get; }

        IComplexAuraTrigger SystemTrigger { get; }

        CommandWrapper UndoCloseTabCommand { get; }

        Task<IAuraFolderModel> LoadFolderAsync(string absPath);
        Task RemoveFoldersAsync(ImportOptions options);
        Task<IReadOnlyList<IAuraTreeAura>> FindAurasAsync(ImportOptions options);
        Task<IReadOnlyList<IAuraFolderModel>> FindFoldersAsync(ImportOptions options);
        Task<IAuraViewModel> CreateAura(OverlayAuraProperties proposal);
        Task<IAuraFolderModel> CreateFolderAsync(AuraFolderProperties proposal);
        Task ExecuteAsync(object parameter);
        Task ShowAsync(object parameter);
        Task CloseTabAsync(string itemId);
        Task MoveToMainCollection(string itemId);
        /// <summary>
        /// IAuraImportExporter.ResolveImportConflicts takes the same snapshot and choice, plus the
        /// tab and folder-by-path caches this workspace exposes as TabListById and FoldersByPath.
        /// </summary>
        Task<AuraTreeSnapshot> ResolveConflictAsync(AuraTreeSnapshot snapshot, ConflictResolution conflictResolution);
        /// <summary>
        /// tagsProvider maps each aura to its tags. Because the parameter is params, callers may
        /// pass any number of auras, including none.
        /// </summary>
        IReadOnlyList<IAuraTreeAura> GetAurasByTags(Func<IAuraTreeAura, IEnumerable<string>> tagsProvider, params IAuraTreeAura[] auras);
        /// <summary>
        /// Generic over any AuraModelProperties subtype, so the returned list keeps the caller's
        /// concrete type.
        /// </summary>
        IReadOnlyList<TAura> FilterModels<TAura>(IEnumerable<TAura> auras) where TAura : AuraModelProperties;
        /// <summary>
        /// The returned IDisposable belongs to the caller to dispose, and the token lets the caller
        /// cancel the asynchronous call.
        /// </summary>
        Task<IDisposable> BeginOperationAsync(CancellationToken cancellationToken);
    }

    internal interface IAuraActivation : IDisposableReactiveObject
    {
        bool IsActive { get; set; }
        
        bool IsPaused { get; set; }
		
        IObservable<ActivityWatcher.IActivitySnapshot> WhenActivated { get; }
		
        IObservable<ActivityWatcher.IActivitySnapshot> WhileActive { get; }
			
        IObservable<ActivityWatcher.IActivitySnapshot> WhenDeactivated { get; }
        
        string Name { get; set; }
        
        TimeSpan WhileActivePeriod { get; set; }
	}
}
