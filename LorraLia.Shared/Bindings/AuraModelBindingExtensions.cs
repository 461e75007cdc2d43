using PoeShared.Bindings;

namespace LorraLia.Shared.Bindings;

/// <summary>
/// The product's own code (no file of the first commit holds it): binds a property of an aura
/// model (a path such as "Name" or "Bounds.X") to a property of another model.
/// </summary>
public static class AuraModelBindingExtensions
{
    public static void AddOrUpdateBinding(this IAuraModel model, string targetPropertyPath, object source, string sourcePropertyPath)
    {
        ((IBindableReactiveObject) model).AddOrUpdateBinding(targetPropertyPath, source, sourcePropertyPath);
    }

    public static void RemoveBinding(this IAuraModel model, string targetPropertyPath)
    {
        ((IBindableReactiveObject) model).RemoveBinding(targetPropertyPath);
    }
}
