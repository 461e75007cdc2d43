/*
 * Declares a service that shows message boxes through one shared view model. ShowYesNo yields a
 * bool. ShowAsync also takes a text box hint, a read-only flag and the commands to offer, and
 * yields the chosen command with a string.
 */
using System.Threading.Tasks;
using LorraLia.UI.MainWindow.ViewModels;
using PoeShared.Scaffolding;

namespace LorraLia.UI.MainWindow.Services
{
    internal interface IUserMessageBoxService: IDisposableReactiveObject
    {
        IMessageBoxViewModel MessageBox { get; }
        
        Task<bool> ShowYesNo(string title, string message);
        
        Task<(MessageBoxCommand, string)> ShowAsync(string title, string message, string textBoxHint, bool isTextBoxReadOnly, params MessageBoxCommand[] commands);
    }
}
