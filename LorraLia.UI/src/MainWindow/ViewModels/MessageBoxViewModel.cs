/*
 * View model for one dialog, holding its title, text, hint, read-only flag, the list of offered
 * commands and the chosen Result, all with change notification. ShowAsync sets IsOpen and waits
 * until IsOpen turns false again. CloseMessageBoxCommand records the pressed element as Result and
 * then closes the dialog, which ends that wait. CopyAllCommand copies the current text to the
 * clipboard.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData;
using log4net;
using PoeShared.Dialogs.ViewModels;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using ReactiveUI;

namespace LorraLia.UI.MainWindow.ViewModels
{
    internal sealed class MessageBoxViewModel : DisposableReactiveObject, IMessageBoxViewModel
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MessageBoxViewModel));

        private string content;
        private string contentHint;
        private bool isOpen;
        private string title;
        private MessageBoxElement result;
        private bool isReadOnly;

        private readonly CommandWrapper closeMessageBoxCommand;
        private readonly CommandWrapper copyAllCommand;
        private readonly ObservableCollection<MessageBoxElement> availableCommands = new ObservableCollection<MessageBoxElement>();

        public MessageBoxViewModel()
        {
            closeMessageBoxCommand = CommandWrapper.Create<MessageBoxElement>(x =>
            {
                // Result is set before closing, so ShowAsync, which resumes once IsOpen turns
                // false, reads the element just chosen.
                Result = x;
                IsOpen = false;
            });
            // Clipboard.SetText throws on null, so missing content is copied as an empty string.
            copyAllCommand = CommandWrapper.Create(() => System.Windows.Clipboard.SetText(Content ?? string.Empty));
        }

        public CommandWrapper CloseMessageBoxCommand => closeMessageBoxCommand;

        public CommandWrapper CopyAllCommand => copyAllCommand;

        public string ContentHint
        {
            get => contentHint;
            set => RaiseAndSetIfChanged(ref contentHint, value);
        }

        public string Content
        {
            get => content;
            set => RaiseAndSetIfChanged(ref content, value);
        }

        public string Title
        {
            get => title;
            set => RaiseAndSetIfChanged(ref title, value);
        }

        public bool IsOpen
        {
            get => isOpen;
            set => RaiseAndSetIfChanged(ref isOpen, value);
        }

        /// <summary>
        /// Only the close command sets this; closing by setting IsOpen directly keeps the earlier
        /// value, which is null on a new instance.
        /// </summary>
        public MessageBoxElement Result
        {
            get => result;
            private set => RaiseAndSetIfChanged(ref result, value);
        }

        public bool IsReadOnly
        {
            get => isReadOnly;
            set => RaiseAndSetIfChanged(ref isReadOnly, value);
        }

        public ObservableCollection<MessageBoxElement> AvailableCommands => availableCommands;
        
        /// <summary>
        /// The first offered command, or null when the list is empty.
        /// </summary>
        public MessageBoxElement DefaultCommand => AvailableCommands.FirstOrDefault();
        
        public async Task<MessageBoxElement> ShowAsync()
        {
            try
            {
                IsOpen = true;
                // WhenAnyValue first emits the current value, true from the line above, which the
                // filter drops; Take(1) then completes on the first false, and awaiting the
                // observable yields that value.
                await this.WhenAnyValue(vm => vm.IsOpen).Where(isOpen => !isOpen).Take(1);
                return Result;
            }
            finally
            {
                // Makes sure the dialog is closed if the wait ends with an exception.
                IsOpen = false;
            }
        }
    }
}
