/*
 * Holds a MainWindowViewModel in a dependency property on a Freezable, so bindings can set and
 * read it; the value starts out null.
 */
using System.Windows;

namespace LorraLia.UI.MainWindow.ViewModels;

internal sealed class MainWindowProxy : Freezable
{
    public static readonly DependencyProperty DataContextProperty = DependencyProperty.Register(
        "DataContext",
        typeof(MainWindowViewModel),
        typeof(MainWindowProxy), new PropertyMetadata(default(MainWindowViewModel)));

    public MainWindowViewModel DataContext
    {
        get { return (MainWindowViewModel)GetValue(DataContextProperty); }
        set { SetValue(DataContextProperty, value); }
    }

    /// <summary>
    /// Freezable requires this override, and WPF calls it when the object is cloned, so it must
    /// return a new MainWindowProxy.
    /// </summary>
    protected override Freezable CreateInstanceCore()
    {
        return new MainWindowProxy();
    }
}
