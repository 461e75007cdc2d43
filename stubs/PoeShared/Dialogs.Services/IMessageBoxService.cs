// Stand-in for the maker's PoeShared library (not served by any registry): the application's
// message boxes, as the workspace and the importer ask them.
using System.Threading.Tasks;
using PoeShared.Dialogs.ViewModels;

namespace PoeShared.Dialogs.Services;

public interface IMessageBoxService
{
    /// <summary>The message box shown now, or null.</summary>
    IMessageBoxHost MessageBox => null;

    Task<bool> ShowConfirmation(string title, string content);

    /// <summary>Shows a dialog's content under a title until the dialog is closed; closed from outside, it gives no result.</summary>
    Task<T> ShowDialog<T>(string title, IMessageBoxViewModel<T> content) => Task.FromResult(default(T));

    /// <summary>Closes the dialog shown now, if any.</summary>
    void CloseDialog()
    {
    }

    Task<(MessageBoxElement DialogResult, string InputContent)> ShowMessageBox(string title, string content, string inputContent, bool isInputEnabled, params MessageBoxElement[] buttons);
}
