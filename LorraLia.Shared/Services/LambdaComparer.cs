// The product's own code (no file of the first commit holds it): an equality comparer from a
// function; every item hashes alike, so the function alone decides equality.
using System;
using System.Collections.Generic;

namespace LorraLia.Shared.Services;

public sealed class LambdaComparer<T> : IEqualityComparer<T>
{
    private readonly Func<T, T, bool> equals;

    public LambdaComparer(Func<T, T, bool> equals)
    {
        this.equals = equals;
    }

    public bool Equals(T x, T y) => equals(x, y);

    public int GetHashCode(T obj) => 0;
}
