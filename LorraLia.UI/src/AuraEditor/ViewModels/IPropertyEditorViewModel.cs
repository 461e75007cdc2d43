/*
 * Contract for one editable aura part: it holds the model and its type, carries an index, can be
 * closed, and drags and drops through an assignable controller.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using PoeShared.Scaffolding;
using PropertyTools;

namespace LorraLia.UI.AuraEditor.ViewModels;

internal interface IPropertyEditorViewModel :
    IDragSource,
    IDropTarget,
    ICloseable,
    INotifyPropertyChanged,
    ICanSetIndex
{
    ICommand CloseCommand { get; }

    IAuraModel Value { get; set; }

    Type ValueType { get; set; }

    bool IsLoaded { get; set; }

    IDragDropController DragDropController { get; set; }
}
