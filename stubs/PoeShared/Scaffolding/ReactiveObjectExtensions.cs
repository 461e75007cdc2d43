// Stand-in for the maker's PoeShared library (not served by any registry): re-raises a property
// of an owner whenever a property of a source object changes.
using System;
using System.Linq.Expressions;
using ReactiveUI;

namespace PoeShared.Scaffolding;

public static class ReactiveObjectExtensions
{
    public static IDisposable RaiseWhenSourceValue<TTarget, TTargetProperty, TSource, TSourceProperty>(
        this TTarget owner,
        Expression<Func<TTarget, TTargetProperty>> targetProperty,
        TSource source,
        Expression<Func<TSource, TSourceProperty>> sourceProperty)
        where TTarget : IDisposableReactiveObject
    {
        var targetName = ((MemberExpression) targetProperty.Body).Member.Name;
        return source.WhenAnyValue(sourceProperty).Subscribe(_ => owner.RaisePropertyChanged(targetName));
    }
}
