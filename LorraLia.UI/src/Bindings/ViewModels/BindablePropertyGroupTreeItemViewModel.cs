/*
 * A tree node for a group of bindable properties that adds nothing to the directory node it
 * extends.
 */
using System;
using LorraLia.Shared.Bindings;
using PropertyBinder;
using PoeShared.UI;

namespace LorraLia.UI.Bindings.ViewModels;

internal sealed class BindablePropertyGroupTreeItemViewModel : BindablePropertyDirectoryTreeItemViewModel
{
    public BindablePropertyGroupTreeItemViewModel(Type type) : base(type)
    {
    }
}
