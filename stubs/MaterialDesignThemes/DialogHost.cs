// Stand-in for MaterialDesignThemes (the open-source WPF theme library): the dialog host, shown
// here as its content alone (no dialog overlay).
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf;

public class DialogHost : ContentControl
{
}
