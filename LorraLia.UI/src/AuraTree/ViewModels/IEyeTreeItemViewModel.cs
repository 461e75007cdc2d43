/*
 * Common contract for aura tree nodes: a renamable name, a creation time, rename and collapse or
 * expand commands, and counts of the auras below the node by archived, loaded and initialized
 * state.
 */
using System;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;
using LorraLia.UI.AuraTree.Services;

namespace LorraLia.UI.AuraTree.ViewModels;

internal interface IEyeTreeItemViewModel : ITreeViewItemViewModel
{
    string Name { get; set; }

    DateTime CreatedAt { get; set; }

    CommandWrapper RenameCommand { get; }

    CommandWrapper CollapseAllCommand { get; }

    CommandWrapper ExpandAllCommand { get; }
        
    int AuraCount { get; }
        
    int ArchivedAuraCount { get; }

    int LoadedAuraCount { get; }

    int UnloadedAuraCount { get; }

    int InitializedAuraCount { get; }

    int NotInitializedCount { get; }

    bool AllInitialized { get; }

    IEyeTreeViewAdapter Owner { get; set; }
}
