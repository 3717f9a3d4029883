/*
 * Keeps values behind Lazy wrappers in a ConcurrentDictionary. Reading Items forces each Lazy, so
 * any value not yet built is created while the items are enumerated.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace VelraTro.Caching
{
    public class LazyConcurrentDictionary<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, Lazy<TValue>> _items = new ConcurrentDictionary<TKey, Lazy<TValue>>();

        public IEnumerable<KeyValuePair<TKey, TValue>> Items => _items.Select(item => new KeyValuePair<TKey, TValue>(item.Key, item.Value.Value));

        public void Clear()
        {
            _items.Clear();
        }
    }
}
