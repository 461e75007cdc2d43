// Stand-in for System.Windows.Interactivity (not served by any registry): a behavior attached to
// one element, which it reaches through AssociatedObject between OnAttached and OnDetaching.
using System;

namespace System.Windows.Interactivity;

public abstract class Behavior<T> : DependencyObject, IAttachedObject where T : DependencyObject
{
    public T AssociatedObject { get; private set; }

    public void Attach(T associatedObject)
    {
        if (AssociatedObject != null)
        {
            throw new InvalidOperationException($"{GetType().Name} is already attached to {AssociatedObject}");
        }

        AssociatedObject = associatedObject ?? throw new ArgumentNullException(nameof(associatedObject));
        OnAttached();
    }

    public void Detach()
    {
        if (AssociatedObject == null)
        {
            return;
        }

        OnDetaching();
        AssociatedObject = null;
    }

    void IAttachedObject.Attach(DependencyObject dependencyObject) => Attach((T) dependencyObject);

    protected virtual void OnAttached()
    {
    }

    protected virtual void OnDetaching()
    {
    }
}
