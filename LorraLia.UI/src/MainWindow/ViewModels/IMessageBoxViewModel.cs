/*
 * Declares the state of a message box: content, title, hint, open and read-only flags, the chosen
 * result and the commands on offer, plus commands that close it and copy all of it.
 */
using System.Collections.ObjectModel;
using PoeShared;
using PoeShared.Dialogs.ViewModels;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;

namespace LorraLia.UI.MainWindow.ViewModels
{
    internal interface IMessageBoxViewModel : IDisposableReactiveObject, IMessageBoxHost
    {
        string Content { get; }
        
        string Title { get; }
        
        string ContentHint { get; }

        MessageBoxElement Result { get; }
        
        bool IsOpen { get; }
        
        bool IsReadOnly { get; }

        CommandWrapper CloseMessageBoxCommand { get; }

        CommandWrapper CopyAllCommand { get; }

        ObservableCollection<MessageBoxElement> AvailableCommands { get; }
    }
}
