using PoeShared.Scaffolding;

namespace LorraLia.UI.MainWindow.ViewModels;

/// <summary>
/// The main window's view model, the DataContext of the shell.
/// </summary>
internal interface IMainWindowShell : IDisposableReactiveObject
{
}
