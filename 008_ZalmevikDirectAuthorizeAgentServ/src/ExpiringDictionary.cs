using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    /// <summary>
    /// A dictionary that remembers when each entry was set, so that entries older than an age can
    /// be removed (the agent's stores of pending requests, tokens and processes).
    /// </summary>
    public class ExpiringDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, KeyValuePair<DateTime, TValue>> m_entries = new Dictionary<TKey, KeyValuePair<DateTime, TValue>>();

        public TValue this[TKey key]
        {
            get { return m_entries[key].Value; }
            set { m_entries[key] = new KeyValuePair<DateTime, TValue>(DateTime.UtcNow, value); }
        }

        public IEnumerable<TValue> Values
        {
            get { return m_entries.Values.Select(e => e.Value).ToList(); }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            KeyValuePair<DateTime, TValue> entry;
            var found = m_entries.TryGetValue(key, out entry);
            value = entry.Value;
            return found;
        }

        public bool Remove(TKey key)
        {
            return m_entries.Remove(key);
        }

        public void Clear()
        {
            m_entries.Clear();
        }

        /// <summary>
        /// Removes the entries set longer ago than age.
        /// </summary>
        public void Clean(TimeSpan age)
        {
            var limit = DateTime.UtcNow - age;
            foreach (var key in m_entries.Where(e => e.Value.Key < limit).Select(e => e.Key).ToList())
                m_entries.Remove(key);
        }

        public void CleanCache(TimeSpan age)
        {
            Clean(age);
        }
    }
}
