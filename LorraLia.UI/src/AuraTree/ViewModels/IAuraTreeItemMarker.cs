using System;
using DynamicData;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.Services;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;

namespace LorraLia.UI.AuraTree.ViewModels
{
    /// <summary>
    /// Common contract for aura and folder tree nodes, with counts taken over the whole subtree.
    /// </summary>
    internal interface IAuraTreeItemMarker : ITreeViewItemViewModel, ICanBeSelected, IHasId, System.ComponentModel.INotifyPropertyChanged
    {
        DateTime CreatedAt { get; set; }

        string FullPath { get; }
        
        CommandWrapper RenameCommand { get; }

        CommandWrapper CollapseAllCommand { get; }

        CommandWrapper ExpandAllCommand { get; }

        /// <summary>
        /// Number of all auras included in this folder and all it's subfolders 
        /// </summary>
        int AuraCount { get; }

        /// <summary>
        /// Number of all archived auras included in this folder and all it's subfolders 
        /// </summary>
        int ArchivedAuraCount { get; }
        
        /// <summary>
        /// Number of loaded auras included in this folder and all it's subfolders 
        /// </summary>
        int LoadedAuraCount { get; }
        
        /// <summary>
        /// Number of ready auras included in this folder and all it's subfolders 
        /// </summary>
        int ReadyAuraCount { get; }
        
        /// <summary>
        /// Number of unloaded auras included in this folder and all it's subfolders 
        /// </summary>
        int UnloadedAuraCount { get; }

        /// <summary>
        /// Number of Initialized auras included in this folder and all it's subfolders 
        /// </summary>
        int InitializedAuraCount { get; }
        
        /// <summary>
        /// Number of not Initialized auras included in this folder and all it's subfolders 
        /// </summary>
        int NotInitializedCount { get; }
        
        /// <summary>
        /// VisibleCount is the only count here without a summary.
        /// </summary>
        int VisibleCount { get; }
        
        bool AllInitialized { get; }

        bool IsFlipped { get; set; }
        
        bool IsLoaded { get; }
        
        /// <summary>
        /// AnnotatedBoolean lets expandability carry an annotation next to the flag.
        /// </summary>
        AnnotatedBoolean IsExpandable { get; set; }
        
        /// <summary>
        /// Owner is settable, so a node can be attached to an adapter after it is created.
        /// </summary>
        IEyeTreeViewAdapter Owner { get; set;}
    }
    
    /// <summary>
    /// Tree node over a DynamicData cache. Equality is declared against the same node interface.
    /// </summary>
    internal interface ITreeNodeWithChildren<TValue, TKey, TChild> : IDisposable, IEquatable<ITreeNodeWithChildren<TValue, TKey, TChild>> 
        where TValue : class
        where TChild : class
    {
        TValue Item { get; }

        /// <summary>
        /// Parent is Optional, so a root node has no value here rather than null.
        /// </summary>
        Optional<TValue> Parent { get; }
        
        IObservableCache<TChild, TKey> Children { get; }
    }
}
