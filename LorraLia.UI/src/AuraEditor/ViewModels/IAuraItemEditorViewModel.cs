/*
 * Links an item editor to its owner: Editor exposes the wrapped AuraItemEditor, and Owner reaches
 * its IAuraEditorOwner.
 */
using System.ComponentModel;
using PropertyTools;
using PoeShared.Scaffolding;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;

namespace LorraLia.UI.AuraEditor.ViewModels
{
    internal interface IAuraItemEditorViewModel : AuraItemEditor, IDropTarget, IDragSource, IDisposableReactiveObject, ICloseable, ICanSetIndex, ICanSetContext
    {
        AuraItemEditor Editor { get; }

        IAuraEditorOwner Owner { get; }
    }
}
