// Stand-in for System.Windows.Interactivity (not served by any registry): what a behavior
// collection attaches to the element that holds it.
namespace System.Windows.Interactivity;

public interface IAttachedObject
{
    void Attach(DependencyObject dependencyObject);
}
