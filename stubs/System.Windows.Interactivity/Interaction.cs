// Stand-in for System.Windows.Interactivity (not served by any registry): the attached
// Interaction.Behaviors collection, written in XAML as <i:Interaction.Behaviors>; each behavior
// added to it is attached to the element that holds the collection.
namespace System.Windows.Interactivity;

public static class Interaction
{
    private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
        "ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

    public static BehaviorCollection GetBehaviors(DependencyObject obj)
    {
        if (obj.GetValue(BehaviorsProperty) is not BehaviorCollection behaviors)
        {
            behaviors = new BehaviorCollection(obj);
            obj.SetValue(BehaviorsProperty, behaviors);
        }

        return behaviors;
    }
}
