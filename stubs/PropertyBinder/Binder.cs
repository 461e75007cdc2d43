// Stand-in for the PropertyBinder library (not served by any registry): the binder type that
// classes of the loader declare; none of its members is called there yet.
namespace PropertyBinder;

public class Binder<TTarget> where TTarget : class
{
}
