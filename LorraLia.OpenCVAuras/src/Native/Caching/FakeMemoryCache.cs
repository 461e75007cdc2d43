/*
 * Implements the cache contract without storing anything, so every lookup calls the factory again.
 */
using System;

namespace LorraLia.OpenCVAuras.Native.Caching;

internal sealed class FakeMemoryCache<TKey, TValue> : IMemoryCache<TKey, TValue>
{
    public TValue GetOrAdd(TKey key, Func<TKey, TValue> createValue)
    {
        return createValue(key);
    }
}
