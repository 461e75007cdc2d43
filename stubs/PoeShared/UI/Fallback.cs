// Stand-in for the maker's PoeShared library (not served by any registry): a value that falls
// back to a default while no acceptable value is set; it raises changes of Value and DefaultValue.
using System;
using System.Collections.Generic;
using ReactiveUI;

namespace PoeShared.UI;

public class Fallback<T> : ReactiveObject
{
    private readonly Func<T, bool> isAcceptable;
    private T actualValue;
    private T defaultValue;

    // By default a value is acceptable when it is not the type's default (null for a string).
    public Fallback() : this(x => !EqualityComparer<T>.Default.Equals(x, default))
    {
    }

    public Fallback(Func<T, bool> isAcceptable)
    {
        this.isAcceptable = isAcceptable ?? throw new ArgumentNullException(nameof(isAcceptable));
    }

    public T Value => isAcceptable(actualValue) ? actualValue : defaultValue;

    public T DefaultValue
    {
        get => defaultValue;
        set
        {
            this.RaiseAndSetIfChanged(ref defaultValue, value);
            this.RaisePropertyChanged(nameof(Value));
        }
    }

    public void SetValue(T value)
    {
        actualValue = value;
        this.RaisePropertyChanged(nameof(Value));
    }
}
