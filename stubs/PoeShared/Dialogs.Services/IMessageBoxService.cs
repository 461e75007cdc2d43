// Stand-in for the maker's PoeShared library (not served by any registry): the application's
// message boxes, as the workspace and the importer ask them.
using System;
using System.Threading.Tasks;
using PoeShared.Dialogs.ViewModels;

namespace PoeShared.Dialogs.Services;

public interface IMessageBoxService
{
    Task<bool> ShowConfirmation(string title, string content);

    Task<(MessageBoxElement DialogResult, string InputContent)> ShowMessageBox(string title, string content, string inputContent, bool isInputEnabled, params MessageBoxElement[] buttons);

    /// <summary>
    /// Shows a dialog whose content closes it with a result. The shell's message box host gives the
    /// body; a host that has none refuses.
    /// </summary>
    Task<T> ShowDialog<T>(string title, IMessageBoxViewModel<T> content) => throw new NotSupportedException($"This message box host shows no dialog content: {title}");
}
