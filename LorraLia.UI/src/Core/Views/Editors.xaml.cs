using System.Windows;
using LorraLia.UI.Core.ViewModels;

namespace LorraLia.UI.Core.Views;

/// <summary>
/// The aura editor's and the parts' templates. The aura editor is loaded while its view shows.
/// </summary>
public partial class Editors
{
    public Editors()
    {
        InitializeComponent();
    }

    private void OnEditorShownOrHidden(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is AuraEditorViewModel editor)
        {
            editor.IsLoaded = e.RoutedEvent == FrameworkElement.LoadedEvent;
        }
    }
}
