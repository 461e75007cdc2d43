/*
 * A tree node that wraps one property wrapper and is shown only while that wrapper holds a value.
 */
using PropertyBinder;
using PoeShared.Scaffolding;
using PoeShared.UI;

namespace LorraLia.UI.Bindings.ViewModels;

internal sealed class BindablePropertyTreeItemViewModel : TreeViewItemViewModel
{
    private static readonly Binder<BindablePropertyTreeItemViewModel> Binder = new();
        
    private readonly BindablePropertyWrapperViewModel wrapper;

    static BindablePropertyTreeItemViewModel()
    {
        // Visibility follows Wrapper.HasValue, and the note carries the current value, so a
        // wrapper holding 5 gives "Has value: 5".
        Binder.Bind(x => new AnnotatedBoolean(x.Wrapper.HasValue, $"Has value: {x.Wrapper.Value}")).To(x => x.IsVisible);
    }
        
    public BindablePropertyTreeItemViewModel(BindablePropertyWrapperViewModel wrapper)
    {
        this.wrapper = wrapper;
        // Attach applies the static binding rule to this instance, and the attachment is added to
        // Anchors.
        Binder.Attach(this).AddTo(Anchors);
    }

    public BindablePropertyWrapperViewModel Wrapper => wrapper;
}
