/*
 * Tree node that holds one aura tab as its value.
 */
using PoeShared.UI;

namespace LorraLia.UI.AuraTree.ViewModels;

internal interface IEyeAuraTreeViewItemViewModel : IEyeTreeItemViewModel, ITreeViewItemViewModel
{
    IAuraTabViewModel Value { get; }
}
