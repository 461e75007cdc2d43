// Stand-in for the maker's PoeShared library (not served by any registry): the application's
// message boxes, as the workspace and the importer ask them.
using System;
using System.Threading.Tasks;
using PoeShared.Dialogs.ViewModels;

namespace PoeShared.Dialogs.Services;

public interface IMessageBoxService
{
    /// <summary>The message box shown now, or null.</summary>
    IMessageBoxHost MessageBox => null;

    /// <summary>The content of the dialog shown now, or null.</summary>
    object Dialog => null;

    /// <summary>The title of the dialog shown now.</summary>
    string DialogTitle => null;

    Task<bool> ShowConfirmation(string title, string content);

    /// <summary>Closes the dialog shown now, if any.</summary>
    void CloseDialog()
    {
    }

    Task<(MessageBoxElement DialogResult, string InputContent)> ShowMessageBox(string title, string content, string inputContent, bool isInputEnabled, params MessageBoxElement[] buttons);

    /// <summary>
    /// Shows a dialog whose content closes it with a result. The shell's message box host gives the
    /// body; a host that has none refuses.
    /// </summary>
    Task<T> ShowDialog<T>(string title, IMessageBoxViewModel<T> content) => throw new NotSupportedException($"This message box host shows no dialog content: {title}");
}
