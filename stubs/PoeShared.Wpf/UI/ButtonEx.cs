// Stand-in for the maker's PoeShared library (not served by any registry): the toolbar button of
// the main window, a plain button here.
using System.Windows.Controls;

namespace PoeShared.UI;

public class ButtonEx : Button
{
}
