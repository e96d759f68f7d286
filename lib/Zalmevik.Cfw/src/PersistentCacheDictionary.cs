using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// A cache from string keys to values (or to the exception met when the value was looked up),
    /// kept in memory with the time of each entry and written through to a BTree file, one
    /// SerializedBTree entry a key (a negative entry as an Error). Entries read back from the file
    /// count as stale: they serve when no fresh value can be had.
    /// </summary>
    public class PersistentCacheDictionary<TValue> : IDisposable where TValue : Serializable, new()
    {
        private class Entry
        {
            public TValue Value;
            public Exception Exception;
            public DateTime LastUpdated;
            public DateTime LastAccessed;
        }

        private readonly object m_mutex = new object();
        private readonly Dictionary<string, Entry> m_entries = new Dictionary<string, Entry>();
        private readonly string m_path;
        private readonly int m_keyPrefixLength;
        private BTree m_tree;
        private SerializedBTree<TValue> m_file;

        public PersistentCacheDictionary(string path, FileMode mode, int keyPrefixLength)
        {
            m_path = path;
            m_keyPrefixLength = keyPrefixLength;
            m_tree = new BTree(path, mode, keyPrefixLength);
            m_file = new SerializedBTree<TValue>(m_tree);
            foreach (var key in m_file.Keys)
            {
                TValue value;
                Error error;
                if (m_file.TryGetValue(key, out value, out error))
                    m_entries[key] = new Entry { Value = value, Exception = error == null ? null : new Exception(error.ShortMessage), LastUpdated = DateTime.MinValue };
            }
        }

        public IEnumerable<string> Keys
        {
            get { lock (m_mutex) return m_entries.Keys.ToList(); }
        }

        public TValue this[string key]
        {
            set { SetValueIfUnlocked(key, value); }
        }

        /// <summary>
        /// Any entry of the key, fresh or stale. A negative entry throws its exception.
        /// </summary>
        public bool TryGetValue(string key, out TValue value)
        {
            return TryGetValue(key, Utilities.TimeSpanInfinite, Utilities.TimeSpanInfinite, out value);
        }

        /// <summary>
        /// The entry of the key when it is younger than maximumAge. A negative entry throws its
        /// exception.
        /// </summary>
        public bool TryGetValue(string key, TimeSpan maximumAge, TimeSpan refreshTimeout, out TValue value)
        {
            value = null;
            lock (m_mutex)
            {
                Entry entry;
                if (!m_entries.TryGetValue(key, out entry) || !IsFresh(entry, maximumAge))
                    return false;
                entry.LastAccessed = DateTime.UtcNow;
                if (entry.Exception != null)
                    throw entry.Exception;
                value = entry.Value;
                return true;
            }
        }

        public void GetValues(IEnumerable<string> keys, TimeSpan maximumAge, TimeSpan refreshTimeout, out List<CacheResult<string, TValue>> results)
        {
            results = new List<CacheResult<string, TValue>>();
            lock (m_mutex)
            {
                foreach (var key in keys)
                {
                    Entry entry;
                    var found = m_entries.TryGetValue(key, out entry) && IsFresh(entry, maximumAge);
                    if (found) entry.LastAccessed = DateTime.UtcNow;
                    results.Add(new CacheResult<string, TValue> { Key = key, Found = found, Value = found ? entry.Value : null, Exception = found ? entry.Exception : null });
                }
            }
        }

        public void SetValues(IEnumerable<Result<string, TValue>> results)
        {
            foreach (var result in results)
                Set(result.Key, result.Value, result.Exception);
        }

        public void SetValueIfUnlocked(string key, TValue value)
        {
            Set(key, value, null);
        }

        public void SetException(string key, Exception exception)
        {
            Set(key, null, exception);
        }

        /// <summary>
        /// Removes the entries older than expirationAge.
        /// </summary>
        public void CleanCache(TimeSpan expirationAge)
        {
            lock (m_mutex)
            {
                foreach (var key in m_entries.Where(e => !IsFresh(e.Value, expirationAge)).Select(e => e.Key).ToList())
                {
                    m_entries.Remove(key);
                    m_file.Remove(key);
                }
            }
        }

        public void Clear()
        {
            lock (m_mutex)
            {
                foreach (var key in m_entries.Keys.ToList())
                    m_file.Remove(key);
                m_entries.Clear();
            }
        }

        public List<CacheEntryInfo<TValue>> DumpCache()
        {
            lock (m_mutex)
            {
                return m_entries.Select(e => new CacheEntryInfo<TValue> { Key = e.Key, Value = e.Value.Value, LastUpdated = e.Value.LastUpdated, LastAccessed = e.Value.LastAccessed, Error = e.Value.Exception == null ? null : new Error(e.Value.Exception.Message, e.Value.Exception.ToString()) }).ToList();
            }
        }

        /// <summary>
        /// Moves a cache file into directory (under a new unique name), where it exists.
        /// </summary>
        public static void Move(string path, string directory)
        {
            if (!File.Exists(path)) return;
            Directory.CreateDirectory(directory);
            File.Move(path, Path.Combine(directory, Guid.NewGuid() + "_" + Path.GetFileName(path)));
        }

        public void Dispose()
        {
            lock (m_mutex)
            {
                if (m_tree != null)
                {
                    m_tree.Dispose();
                    m_tree = null;
                }
            }
        }

        private void Set(string key, TValue value, Exception exception)
        {
            lock (m_mutex)
            {
                m_entries[key] = new Entry { Value = value, Exception = exception, LastUpdated = DateTime.UtcNow, LastAccessed = DateTime.UtcNow };
                // The file holds values and errors only: an entry of neither is kept in memory.
                if (value == null && exception == null)
                    m_file.Remove(key);
                else
                    m_file.Set(key, value, exception == null ? null : new Error(exception.Message, exception.ToString()));
            }
        }

        private static bool IsFresh(Entry entry, TimeSpan maximumAge)
        {
            return maximumAge == Utilities.TimeSpanInfinite || DateTime.UtcNow - entry.LastUpdated < maximumAge;
        }
    }
}
