// Stand-in for MaterialDesignThemes (the open-source WPF theme library): the drawer host, shown
// here as its content alone (no drawers).
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf;

public class DrawerHost : ContentControl
{
}
