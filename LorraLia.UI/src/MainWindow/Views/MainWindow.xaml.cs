using System.Windows;
using System.Windows.Controls;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.MainWindow.ViewModels;
using log4net;
using PoeShared.UI;

namespace LorraLia.UI.MainWindow.Views
{
    public partial class MainWindow : DpiAwareMetroWindow
    {
        /// <summary>
        /// InitializeComponent builds the elements declared in the XAML.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A tree view's selected item can't be bound, so the item the user selects is handed to the
        /// tree adapter here.
        /// </summary>
        private void OnTreeSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ((MainWindowViewModel) DataContext).TreeViewAdapter.SelectedItem = e.NewValue as IAuraTreeItemMarker;
        }
    }
}
