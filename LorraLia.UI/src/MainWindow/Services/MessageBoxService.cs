/*
 * Shows one dialog at a time by publishing a freshly built message box view model through the
 * MessageBox property, whose change notifications let a bound view show or hide it.
 * ShowMessageBoxAsync fills the view model, publishes it, awaits its ShowAsync and clears the
 * property again. ConfirmAsync wraps it as a read-only Yes/No question. A call made while a dialog
 * is still published throws instead of waiting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using DynamicData;
using LorraLia.UI.MainWindow.ViewModels;
using log4net;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using ReactiveUI;

namespace LorraLia.UI.MainWindow.Services
{
    internal sealed class MessageBoxService : DisposableReactiveObject, DialogService
    {
        private readonly IFactory<MessageBoxViewModel> messageBoxFactory;
        private static readonly ILog Log = LogManager.GetLogger(typeof(MessageBoxService));

        private IMessageBoxViewModel messageBox;

        public MessageBoxService(
            IFactory<MessageBoxViewModel> messageBoxFactory)
        {
            this.messageBoxFactory = messageBoxFactory;
        }

        public IMessageBoxViewModel MessageBox
        {
            get => messageBox;
            private set => RaiseAndSetIfChanged(ref messageBox, value);
        }
        
        public async Task<bool> ConfirmAsync(string title, string content)
        {
            // True only when Yes was chosen; No, or a box closed without any command, gives false.
            return (await ShowMessageBoxAsync(title, content, string.Empty, true, MessageBoxOption.Yes, MessageBoxOption.No)).result == MessageBoxOption.Yes;
        }

        public async Task<(MessageBoxOption result, string inputText)> ShowMessageBoxAsync(string title, string content, string contentHint, bool isReadOnly, params MessageBoxOption[] commands)
        {
            Log.Debug($"[MessageBox] {new {title, content, contentHint, isReadOnly, commands}}");
            // There is no queue: a second caller gets NotSupportedException until the first
            // dialog's finally block has run.
            if (messageBox != null)
            {
                Log.Warn($"[MessageBox] Trying to display message box while another is shown: {new {messageBox.Title, messageBox.Content}}"); 
                throw new NotSupportedException("Another dialog is shown at the moment");
            }

            // Disposal happens at method exit, after the finally block below has already
            // unpublished the box.
            using var tmpMessageBox = messageBoxFactory.Create();
            tmpMessageBox.Content = content;
            tmpMessageBox.ContentHint = contentHint;
            tmpMessageBox.Title = title;
            tmpMessageBox.IsReadOnly = isReadOnly;
            tmpMessageBox.AvailableCommands.Clear();
            tmpMessageBox.AvailableCommands.AddRange(commands);
            try
            {
                MessageBox = tmpMessageBox;
                await tmpMessageBox.ShowAsync();
                // Content is returned as the input text, so when isReadOnly is false the caller
                // gets whatever the user left in the box.
                return (tmpMessageBox.Result, tmpMessageBox.Content);
            }
            finally
            {
                // Cleared even when ShowAsync throws, so a failed dialog does not block every
                // later call with the exception above.
                MessageBox = null;
            }
        }
    }
}
