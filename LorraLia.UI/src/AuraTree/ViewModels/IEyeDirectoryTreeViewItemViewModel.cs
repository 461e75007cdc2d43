/*
 * Tree node for a directory, with its path and directory-level aura properties.
 */
using LorraLia.Shared;
using PoeShared.UI;
using LorraLia.UI.Core.Models;

namespace LorraLia.UI.AuraTree.ViewModels;

internal interface IEyeDirectoryTreeViewItemViewModel : IDirectoryTreeViewItemViewModel, IEyeTreeItemViewModel, IHasAuraProperties<AuraDirectoryProperties>
{
    string Path { get; }
}
