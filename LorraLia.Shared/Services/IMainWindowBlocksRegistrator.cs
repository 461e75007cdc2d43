using System;

namespace LorraLia.Shared.Services;

/// <summary>
/// Lets a module add an item to the main window's title bar; disposing the returned handle removes
/// it.
/// </summary>
public interface IMainWindowBlocksRegistrator
{
    IDisposable AddTitleBarItem(object item);
}
