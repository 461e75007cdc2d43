// Stand-in for the maker's PoeShared library (not served by any registry): the main window's base.
// It draws its own plain frame (Themes/Generic.xaml): its title in a bar that drags the window, and
// minimize, maximize and close buttons; so it has no system frame (a transparent window requires that).
using System.Windows;
using System.Windows.Input;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace PoeShared.UI;

public class DpiAwareMetroWindow : Window
{
    static DpiAwareMetroWindow()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DpiAwareMetroWindow), new FrameworkPropertyMetadata(typeof(DpiAwareMetroWindow)));
    }

    public DpiAwareMetroWindow()
    {
        WindowStyle = WindowStyle.None;
        CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, (_, _) => SystemCommands.MinimizeWindow(this)));
        CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, (_, _) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized));
        CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, (_, _) => SystemCommands.CloseWindow(this)));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_TitleBar") is UIElement titleBar)
        {
            titleBar.MouseLeftButtonDown += (_, _) => DragMove();
        }
    }
}
