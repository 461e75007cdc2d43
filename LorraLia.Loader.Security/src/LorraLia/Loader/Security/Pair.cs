/*
 * An immutable generic pair of an item and a key that compares by value. Equals and GetHashCode
 * both use the default comparers for each part. ToString gives a readable form that tolerates null
 * parts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace LorraLia.Loader.Security
{
        internal sealed class Pair<TItem, TKey>
        {
                /// <summary>
                /// Both backing fields are hidden in the debugger, so only the Item and Key
                /// properties show.
                /// </summary>
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                private readonly TItem item;
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                private readonly TKey key;

                public TItem Item
                {
                        get
                        {
                                return item;
                        }
                }

                public TKey Key
                {
                        get
                        {
                                return key;
                        }
                }

                [DebuggerHidden]
                public Pair(TItem item, TKey key)
                {
                        this.item = item;
                        this.key = key;
                }

                [DebuggerHidden]
                public override bool Equals(object obj)
                {
                        // The `as` cast gives null for null, for other types, and for a Pair with
                        // different type arguments, and each of these returns false.
                        var tuple = obj as Pair<TItem, TKey>;

                        // The item is compared first, and the key is checked only when the items
                        // match. The default comparers also accept null parts.
                        if (tuple != null && EqualityComparer<TItem>.Default.Equals(this.item, tuple.item))
                        {
                                return EqualityComparer<TKey>.Default.Equals(this.key, tuple.key);
                        }

                        return false;
                }

                [DebuggerHidden]
                public override int GetHashCode()
                {
                        // The hash is (A * B + itemHash) * B + keyHash, where A and B are the two
                        // values read from ResourceReader. Pairs that Equals treats as equal give
                        // the same part hashes.
                        return (ResourceReader.GetInt32At(1) * ResourceReader.GetInt32At(2) + EqualityComparer<TItem>.Default.GetHashCode(this.item)) * ResourceReader.GetInt32At(2) + EqualityComparer<TKey>.Default.GetHashCode(this.key);
                }

                [DebuggerHidden]
                public override string ToString()
                {
                        // The doubled braces print literal braces. A null part prints as empty, so
                        // Pair(1, null) shows as "{ Item = 1, Key =  }".
                        return string.Format(null, "{{ Item = {0}, Key = {1} }}", new object[]
                        {
                                this.item?.ToString(),
                                this.key?.ToString()
                        });
                }
        }
}
