/*
 * Code-behind for a splash window; its constructor loads the XAML-defined layout.
 */
using System.Windows;

namespace LorraLia.UI.SplashWindow.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }
}
