/*
 * Declares two layers of tree node for the aura tree. The general node has a name, a creation
 * time, rename and expand or collapse commands, and aura counts. The directory node adds a path
 * and directory properties on top of it.
 */
using System;
using DynamicData;
using LorraLia.Shared;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.ViewModels;
using PoeShared;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;
using ReactiveUI;

namespace LorraLia.UI.AuraTree.ViewModels
{
    internal interface IEyeAuraTreeDirViewModel : IDirectoryTreeViewItemViewModel, IEyeAuraDirTreeViewItemViewModel, IHasAuraProperties<AuraDirectoryProperties>
    {
        string Path { get; }
    }
    
    internal interface IEyeAuraDirTreeViewItemViewModel : ITreeViewItemViewModel, IDisposableReactiveObject
    {
        string Name { get; set; }
        DateTime CreatedAt { get; set; }
        CommandWrapper RenameCommand { get; }
        CommandWrapper CollapseAllCommand { get; }
        CommandWrapper ExpandAllCommand { get; }
        int AuraCount { get; }
        int LoadedAuraCount { get; }
        int UnloadedAuraCount { get; }
        int InitializedAuraCount { get; }
        
        bool AllInitialized { get; }
    }
}
