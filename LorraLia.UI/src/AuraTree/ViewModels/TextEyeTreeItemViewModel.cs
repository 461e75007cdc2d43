/*
 * A tree item view model with a parameterless constructor and no members of its own.
 */
using PoeShared.UI;

namespace LorraLia.UI.AuraTree.ViewModels
{
    internal sealed class TextEyeTreeItemViewModel : TreeViewItemViewModel
    {
        public TextEyeTreeItemViewModel()
        {
        }
    }
}
