// Stand-in for System.Windows.Interactivity (not served by any registry): the behaviors of one
// element; each behavior added (as XAML adds them) is attached to that element.
using System.Collections.ObjectModel;

namespace System.Windows.Interactivity;

public sealed class BehaviorCollection : Collection<IAttachedObject>
{
    private readonly DependencyObject associatedObject;

    internal BehaviorCollection(DependencyObject associatedObject)
    {
        this.associatedObject = associatedObject;
    }

    protected override void InsertItem(int index, IAttachedObject item)
    {
        base.InsertItem(index, item);
        item.Attach(associatedObject);
    }
}
