// Stand-in for BidirectionalMap (not served by any registry): a one-to-one map whose Reverse side
// looks keys up by value. Keys and values must each be unique.
using System;
using System.Collections;
using System.Collections.Generic;

namespace BidirectionalMap;

public class BiMap<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
{
    private readonly Dictionary<TKey, TValue> forward = new();
    private readonly Dictionary<TValue, TKey> reverse = new();

    public IReadOnlyDictionary<TKey, TValue> Forward => forward;

    public IReadOnlyDictionary<TValue, TKey> Reverse => reverse;

    public void Add(TKey key, TValue value)
    {
        if (forward.ContainsKey(key))
        {
            throw new ArgumentException($"Key {key} is already mapped", nameof(key));
        }

        if (reverse.ContainsKey(value))
        {
            throw new ArgumentException($"Value {value} is already mapped", nameof(value));
        }

        forward.Add(key, value);
        reverse.Add(value, key);
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => forward.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
