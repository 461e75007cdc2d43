/*
 * Caches one value per key for TimeToLive, measured from when the value was stored. A lookup first
 * checks without locking, then takes that key's semaphore and checks again, so callers that miss
 * on the same key at the same time run the factory only once.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using PoeShared.Scaffolding;

namespace LorraLia.OpenCVAuras.Native.Caching;

internal sealed class NaiveMemoryCache<TKey, TValue> : DisposableReactiveObject, IMemoryCache<TKey, TValue>
{
    private readonly ConcurrentDictionary<TKey, Item> itemsByKey = new();
    private readonly ConcurrentDictionary<TKey, SemaphoreSlim> locksByKey = new();

    public TimeSpan TimeToLive { get; set; }
    public TimeSpan CleanupPeriod { get; set; }
    public double TimeToLiveInMilliseconds => TimeToLive.TotalMilliseconds;
    public TValue GetOrAdd(TKey key, Func<TKey, TValue> createValue)
    {
        if (TryGetAlive(key, out var cached))
        {
            return cached;
        }

        // A lock entry is created the first time a key is seen, and nothing in this class removes
        // it.
        var keyLock = locksByKey.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        keyLock.Wait();
        try
        {
            // Checking again after the wait matters: a caller that held the lock may have just
            // stored a fresh value.
            if (TryGetAlive(key, out cached))
            {
                return cached;
            }

            var item = new Item(createValue(key));
            // Disposing the replaced item only stops its stopwatch.
            if (itemsByKey.TryGetValue(key, out var expired))
            {
                expired.Dispose();
            }
            itemsByKey[key] = item;
            return item.Value;
        }
        finally
        {
            keyLock.Release();
        }
    }

    private bool TryGetAlive(TKey key, out TValue value)
    {
        // An entry is alive while its whole-millisecond age is at most TimeToLive; with a
        // TimeToLive of zero, an item read within its first millisecond still counts.
        if (itemsByKey.TryGetValue(key, out var item) && item.ElapsedMilliseconds <= TimeToLiveInMilliseconds)
        {
            value = item.Value;
            return true;
        }

        value = default;
        return false;
    }

    private sealed class Item : IDisposable
    {
        public Item(TValue value)
        {
            Value = value;
        }

        private Stopwatch Watch { get; } = Stopwatch.StartNew();
        public TValue Value { get; }
        public long ElapsedMilliseconds => Watch.ElapsedMilliseconds;
        public void Dispose()
        {
            Watch.Stop();
        }
    }
}
