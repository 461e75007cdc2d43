// Stand-in for MaterialDesignThemes (the open-source WPF theme library): a plain popup.
using System.Windows.Controls.Primitives;

namespace MaterialDesignThemes.Wpf;

public class PopupEx : Popup
{
}
