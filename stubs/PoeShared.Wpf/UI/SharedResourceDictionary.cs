// Stand-in for the maker's PoeShared library (not served by any registry): the resource dictionary
// that Resources/Icons.xaml is written as, a plain dictionary here.
using System.Windows;

namespace PoeShared.UI;

public class SharedResourceDictionary : ResourceDictionary
{
}
