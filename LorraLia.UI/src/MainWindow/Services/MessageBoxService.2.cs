/*
 * Runs the main window's modal prompts one at a time. ShowMessageBox creates a message box view
 * model and publishes it through MessageBox for the view. It then awaits ShowAsync and returns the
 * chosen command together with the content. ShowConfirmation is a yes/no form of it. ShowDialog
 * publishes arbitrary content through Dialog and waits until CloseDialog is called. Each kind
 * allows one open prompt and throws NotSupportedException for a second. The message box slot and
 * the dialog slot are separate, so one of each can be open together.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using DynamicData;
using DynamicData.Kernel;
using LorraLia.UI.MainWindow.Models;
using LorraLia.UI.MainWindow.ViewModels;
using log4net;
using PoeShared.Dialogs.Services;
using PoeShared.Dialogs.ViewModels;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.UI;
using Unity;

namespace LorraLia.UI.MainWindow.Services
{
    internal sealed class MessageBoxService : DisposableReactiveObject, IMessageBoxService
    {
        #region Logging

        private static readonly ILog Log = LogManager.GetLogger(typeof(MessageBoxService));

        #endregion
        
        private readonly IFactory<MessageBoxViewModel> messageBoxFactory;

        private IMessageBoxViewModel messageBox;
        private object dialog;
        /// <summary>
        /// CloseDialog completes this to release the awaiting ShowDialog. A new source is made for
        /// each dialog.
        /// </summary>
        private TaskCompletionSource<object> dialogClosed;

        public MessageBoxService(
            IFactory<MessageBoxViewModel> messageBoxFactory)
        {
            this.messageBoxFactory = messageBoxFactory;
        }

        public IMessageBoxViewModel MessageBox
        {
            get => messageBox;
            private set => RaiseAndSetIfChanged(ref messageBox, value, nameof(MessageBox));
        }

        IMessageBoxHost IMessageBoxService.MessageBox => MessageBox;

        /// <summary>
        /// The content of the dialog shown now (one at a time), or null.
        /// </summary>
        public object Dialog
        {
            get => dialog;
            private set => RaiseAndSetIfChanged(ref dialog, value, nameof(Dialog));
        }

        public string DialogTitle { get; private set; }

        public async Task<T> ShowDialog<T>(string title, IMessageBoxViewModel<T> content)
        {
            Log.Debug($"[UI.MessageBox] Showing dialog: {new { title, content }}");
            if (Dialog != null)
            {
                throw new NotSupportedException("Dialog is already shown");
            }

            dialogClosed = new TaskCompletionSource<object>();
            try
            {
                DialogTitle = title;
                Dialog = content;
                await dialogClosed.Task;
                // CloseDialog completes with null and nothing is read back from content, so the
                // caller receives default(T).
                return default;
            }
            finally
            {
                Dialog = null;
            }
        }

        public void CloseDialog()
        {
            // Before the first dialog this is null and the call does nothing. After a dialog has
            // closed, TrySetResult on the finished source returns false, so extra calls have no
            // effect.
            dialogClosed?.TrySetResult(null);
        }

        public async Task<bool> ShowConfirmation(string title, string message)
        {
            // Shows read-only content with an empty content hint and offers Yes and No. Any result
            // other than Yes gives false.
            return (await ShowMessageBox(title, message, string.Empty, true, MessageBoxElement.Yes, MessageBoxElement.No)).DialogResult == MessageBoxElement.Yes;
        }

        public async Task<(MessageBoxElement DialogResult, string InputContent)> ShowMessageBox(string title, string content, string contentLanguage, bool readOnly, params MessageBoxElement[] messageBoxCommand)
        {
            Log.Debug($"[UI.MessageBox] Showing message box: {new { title, content, contentLanguage, readOnly, messageBoxCommand }}");
            if (MessageBox != null)
            {
                Log.Warn($"[UI.MessageBox] Message box {new { MessageBox.Title, MessageBox.Content }} is already active, rejecting");
                throw new NotSupportedException("Question is already raised");
            }
            
            // The view model is disposed when the method returns. By then the finally block has
            // already cleared MessageBox.
            using var viewModel = messageBoxFactory.Create();
            try
            {
                viewModel.Content = content;
                viewModel.ContentHint = contentLanguage;
                viewModel.Title = title;
                viewModel.IsReadOnly = readOnly;
                viewModel.AvailableCommands.Clear();
                viewModel.AvailableCommands.AddRange(messageBoxCommand);
                MessageBox = viewModel;
                await viewModel.ShowAsync();
                // Content is read back after ShowAsync finishes, so when readOnly is false the
                // caller receives the edited text.
                return (viewModel.Result, viewModel.Content);
            }
            finally
            {
                // Always cleared, even when ShowAsync throws, so a failed dialog does not block
                // every later call.
                MessageBox = null;
            }
        }
    }
}
