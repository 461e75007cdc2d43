// Stand-in for the maker's PoeShared library (not served by any registry): the base of reactive
// services and view models that can be closed; here it adds nothing to DisposableReactiveObject.
namespace PoeShared.Scaffolding;

public abstract class CloseableReactiveObject : DisposableReactiveObject
{
}
