using System.Windows;
using System.Windows.Controls;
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
    }
}
