/*
 * Declares a keyed get-or-create contract that each implementation fulfils with its own caching
 * policy.
 */
using System;

namespace LorraLia.OpenCVAuras.Native.Caching;

internal interface IMemoryCache<TKey, TValue>
{
    TValue GetOrAdd(TKey key, Func<TKey, TValue> createValue);
}
