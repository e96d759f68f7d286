using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Zalmevik.SolraFen.Util.Properties;


namespace Zalmevik.SolraFen.Util.DirectoryServices
{
    /// <summary>
    /// This class implements dictionary as described by System.Collections.IDictionary.  However, to support reading values from server, it adds two new
    /// abstract methods; GetKeysCount and GetValuesCount.  Since each derived late binding dictionary knows how to implement the interface the
    /// quickest, implementation of IDictionary in this base class caches the results so that enumerator for keys can be called only once.
    /// </summary>
    /// <typeparam name="TKey">the type of key</typeparam>
    /// <typeparam name="TValue">the type of value</typeparam>
    internal abstract class LateBindingDictionary<TKey, TValue> : System.Collections.Generic.IDictionary<TKey, TValue>, IDisposable
    {
        /// <summary>
        /// Return key collection.
        /// </summary>
        /// <returns>key collection</returns>
        protected abstract IEnumerator GetKeysEnumerator();

        /// <summary>
        /// Determines whether or not key is valid.
        /// </summary>
        /// <param name="key">key</param>
        /// <returns>true if valid</returns>
        protected abstract bool IsValidKey(TKey key);

        /// <summary>
        /// Gets value.
        /// </summary>
        /// <param name="key">key</param>
        /// <returns>value</returns>
        protected abstract TValue GetValue(TKey key);

        /// <summary>
        /// Sets value.
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="value">value to set</param>
        protected abstract void SetValue(TKey key, TValue value);

        /// <summary>
        /// Gets count of keys.
        /// </summary>
        /// <param name="count">count</param>
        /// <returns>true if it allows getting count</returns>
        protected virtual bool GetKeysCount(out int count)
        {
            // Returning false means the derived class cannot give a count cheaply;
            // KeyCollection.Count then falls back to the collection's own count.
            count = 0;
            return false;
        }

        /// <summary>
        /// Gets count of values.
        /// </summary>
        /// <param name="count">count</param>
        /// <returns>true if it allows getting count</returns>
        protected virtual bool GetValuesCount(out int count)
        {
            // Returning false makes ValueCollection.Count fall back to the collection's own count.
            count = 0;
            return false;
        }

        #region IDisposable

        /// <summary>
        /// Set by Dispose; after it, CheckDisposed throws ObjectDisposedException.
        /// </summary>
        private bool m_hasDisposed;

        /// <summary>
        /// Implements dispose pattern for IDisposable.  It is recommended that the derived class call CheckDisposed() at the beginning of every member function.
        /// </summary>
        /// <param name="isDisposing">GC.Dispose(this) or destructor</param>
        protected virtual void Dispose(bool isDisposing)
        {
            // Members are released only on the first call, so calling Dispose again does no
            // further work.
            if (!m_hasDisposed)
            {
                // Members are touched only on an explicit Dispose; from the finalizer they may
                // already have been finalized.
                if (isDisposing)
                {
                    if (m_cachedValues != null && m_cachedValues is IDisposable)
                    {
                        (m_cachedValues as IDisposable).Dispose();
                    }

                    if (m_cacheKeysWithNoValues != null && m_cacheKeysWithNoValues is IDisposable)
                    {
                        (m_cacheKeysWithNoValues as IDisposable).Dispose();
                    }

                    // m_keys and m_values stay null until Keys or Values is first read, hence the
                    // null checks.
                    if (m_keys != null && m_keys is IDisposable)
                    {
                        (m_keys as IDisposable).Dispose();
                    }

                    if (m_values != null && m_values is IDisposable)
                    {
                        (m_values as IDisposable).Dispose();
                    }
                }
            }

            m_hasDisposed = true;
        }


        /// <summary>
        /// Finalization code for IDisposable.
        /// </summary>
        ~LateBindingDictionary()
        {
            Dispose(false);
        }


        /// <summary>
        /// Disposes object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Makes ObjectDisposedException if disposed.
        /// </summary>
        protected void CheckDisposed()
        {
            if (m_hasDisposed)
            {
                // ToString supplies the object name that the exception reports.
                throw new ObjectDisposedException(ToString());
            }
        }
        #endregion


        #region IDictionary
        /// <summary>
        /// Values already fetched, by key. Entries never expire for the life of the instance.
        /// </summary>
        Dictionary<TKey, TValue> m_cachedValues = new Dictionary<TKey, TValue>();
        /// <summary>
        /// Keys already found invalid, so IsValidKey is not asked about them again. Contains on
        /// this collection is a linear scan.
        /// </summary>
        System.Collections.ObjectModel.Collection<TKey> m_cacheKeysWithNoValues = new System.Collections.ObjectModel.Collection<TKey>();
        /// <summary>
        /// Both views are created on first use by Keys and Values and then reused.
        /// </summary>
        KeyCollection m_keys = null;
        ValueCollection m_values = null;


        /// <summary>
        /// The dictionary is read-through: Add, Remove and Clear all throw, and writes go only
        /// through the indexer setter.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            throw new NotImplementedException(Resources.ERROR_NOT_IMPLEMENTED_EXCEPTION);
        }


        public bool ContainsKey(TKey key)
        {
            // Membership is decided by the key collection, not by the value cache.
            return Keys.Contains(key);
        }


        public ICollection<TKey> Keys
        {
            get
            {
                if (m_keys == null)
                {
                    m_keys = new KeyCollection(this);
                }

                return m_keys;
            }
        }


        public bool Remove(TKey key)
        {
            throw new NotImplementedException(Resources.ERROR_NOT_IMPLEMENTED_EXCEPTION);
        }


        /// <summary>
        /// Lookup order is cached value, then cached miss, then the derived class, so each key
        /// costs at most one IsValidKey and one GetValue call. If GetValue throws, nothing is
        /// cached and the next call asks again.
        /// </summary>
        public bool TryGetValue(TKey key, out TValue value)
        {
            bool hasValue = false;

            if (m_cachedValues.ContainsKey(key))
            {
                hasValue = true;
                value = m_cachedValues[key];
            }
            else if (m_cacheKeysWithNoValues.Contains(key))
            {
                hasValue = false;
                value = default(TValue);
            }
            else
            {
                hasValue = IsValidKey(key);

                if (hasValue)
                {
                    value = GetValue(key);
                    // This cannot collide, because the first branch already found no cached entry
                    // for this key.
                    m_cachedValues.Add(key, value);
                }
                else
                {
                    value = default(TValue);
                    m_cacheKeysWithNoValues.Add(key);
                }
            }

            return hasValue;
        }


        public ICollection<TValue> Values
        {
            get
            {
                if (m_values == null)
                {
                    m_values = new ValueCollection(this);
                }

                return m_values;
            }
        }


        public TValue this[TKey key]
        {
            get
            {
                TValue value;

                if (!TryGetValue(key, out value))
                {
                    // A missing or invalid key throws KeyNotFoundException, as IDictionary
                    // requires; use TryGetValue to avoid the exception.
                    throw new KeyNotFoundException();
                }

                return value;
            }

            set
            {
                // This writes through SetValue and drops any cached entry or cached miss for the
                // key, so the next read asks the derived class again.
                SetValue(key, value);
                m_cachedValues.Remove(key);
                m_cacheKeysWithNoValues.Remove(key);
            }
        }


        public void Add(KeyValuePair<TKey, TValue> item)
        {
            throw new NotImplementedException(Resources.ERROR_NOT_IMPLEMENTED_EXCEPTION);
        }


        public void Clear()
        {
            throw new NotImplementedException(Resources.ERROR_NOT_IMPLEMENTED_EXCEPTION);
        }


        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            bool hasKey;
            TValue value;

            hasKey = TryGetValue(item.Key, out value);
            // A null item value matches only a stored null; otherwise TValue.Equals decides.
            hasKey = hasKey && (item.Value == null ? value == null : item.Value.Equals(value));

            return hasKey;
        }


        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (arrayIndex < 0)
            {
                throw new ArgumentOutOfRangeException("arrayIndex", arrayIndex, "Index out of range.");
            }

            // Count may enumerate every key. Example: with array.Length 5 and arrayIndex 2, a
            // Count of 3 fits exactly and a Count of 4 throws.
            if (arrayIndex + Count > array.Length)
            {
                throw new ArgumentException("Index out of range.", "array");
            }

            // Each pair's value is read through the indexer, so copying also fills the value
            // cache.
            foreach (KeyValuePair<TKey, TValue> kv in this)
            {
                array[arrayIndex++] = kv;
            }
        }


        /// <summary>
        /// This is KeyCollection.Count, which prefers GetKeysCount when the derived class supports
        /// it.
        /// </summary>
        public int Count
        {
            get
            {
                return Keys.Count;
            }
        }


        /// <summary>
        /// Reports writable because the indexer setter forwards to SetValue, even though Add,
        /// Remove and Clear throw.
        /// </summary>
        public virtual bool IsReadOnly
        {
            get
            {
                return false;
            }
        }


        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            throw new NotImplementedException(Resources.ERROR_NOT_IMPLEMENTED_EXCEPTION);
        }


        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return new Enumerator(this);
        }


        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


        /// <summary>
        /// This class implements an enumerator of key value pairs.
        /// </summary>
        private class Enumerator : IDisposable, IEnumerator<KeyValuePair<TKey, TValue>>
        {
            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="dict">dictionary that the instance of this enumerator is based on</param>
            public Enumerator(LateBindingDictionary<TKey, TValue> dict)
            {
                // Walks Keys and resolves each value through the dictionary indexer, so pairs come
                // out in key order and values are cached.
                m_dict = dict;
                // The key enumerator is taken once, here; Reset forwards to it.
                m_enumerator = dict.Keys.GetEnumerator();
            }


            #region IDisposable

            /// <summary>
            /// Implementation of virtual dispose for IDispsabple.  Derived class should override this method and must be
            /// careful not to dipose members twice.
            /// </summary>
            /// <param name="isDisposing">GC.Dispose(this) or destructor</param>
            protected virtual void Dispose(bool isDisposing)
            {
                if (!m_hasDisposed)
                {
                    if (isDisposing)
                    {
                        if (m_enumerator != null && m_enumerator is IDisposable)
                        {
                            (m_enumerator as IDisposable).Dispose();
                        }
                    }
                }

                m_hasDisposed = true;
            }


            /// <summary>
            /// Finalization code for IDisposable.
            /// </summary>
            ~Enumerator()
            {
                Dispose(false);
            }


            /// <summary>
            /// Disposes object.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }


            /// <summary>
            /// Makes ObjectDisposedException if disposed.
            /// </summary>
            protected void CheckDisposed()
            {
                if (m_hasDisposed)
                {
                    throw new ObjectDisposedException(ToString());
                }
            }

            private bool m_hasDisposed;
            #endregion


            #region IEnumerator
            KeyValuePair<TKey, TValue> m_current;
            IEnumerator m_enumerator = null;
            LateBindingDictionary<TKey, TValue> m_dict = null;

            public KeyValuePair<TKey, TValue> Current
            {
                get
                {
                    CheckDisposed();
                    // Before the first MoveNext, this is the default pair.
                    return m_current;
                }
            }


            object System.Collections.IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }


            public bool MoveNext()
            {
                bool hasMoved = m_enumerator.MoveNext();

                if (hasMoved)
                {
                    // The key enumerator yields object; a key of another type throws
                    // InvalidCastException here.
                    TKey key = (TKey)m_enumerator.Current;

                    // The indexer throws KeyNotFoundException if an enumerated key is not valid.
                    m_current = new KeyValuePair<TKey, TValue>(key, m_dict[key]);
                }

                return hasMoved;
            }


            public void Reset()
            {
                m_enumerator.Reset();
            }
            #endregion
        }


        /// <summary>
        /// Keys come from the derived GetKeysEnumerator, and each one is reported together with
        /// IsValidKey's answer.
        /// </summary>
        private class KeyCollection : LateBindingCollection<TKey, TKey>
        {
            public KeyCollection(LateBindingDictionary<TKey, TValue> dict)
            {
                m_dict = dict;
            }


            protected override IEnumerator GetKeysEnumerator()
            {
                return m_dict.GetKeysEnumerator();
            }


            protected override bool GetReturnValue(TKey key, out TKey value)
            {
                value = key;
                return m_dict.IsValidKey(key);
            }


            public override int Count
            {
                get
                {
                    int count;

                    // The derived count is preferred; base.Count is used only when GetKeysCount
                    // returns false.
                    if (!m_dict.GetKeysCount(out count))
                    {
                        count = base.Count;
                    }

                    return count;
                }
            }


            LateBindingDictionary<TKey, TValue> m_dict;
        }


        /// <summary>
        /// Iterates the dictionary's Keys, so there is one value per key the key collection yields.
        /// </summary>
        private class ValueCollection : LateBindingCollection<TKey, TValue>
        {
            public ValueCollection(LateBindingDictionary<TKey, TValue> dict)
            {
                m_dict = dict;
            }


            protected override IEnumerator GetKeysEnumerator()
            {
                return m_dict.Keys.GetEnumerator();
            }


            protected override bool GetReturnValue(TKey key, out TValue value)
            {
                // GetValue is called directly, bypassing the dictionary cache, so every
                // enumeration asks the derived class again.
                value = m_dict.GetValue(key);
                return true;
            }


            public override int Count
            {
                get
                {
                    int count;

                    if (!m_dict.GetValuesCount(out count))
                    {
                        count = base.Count;
                    }

                    return count;
                }
            }


            LateBindingDictionary<TKey, TValue> m_dict;
        }

        #endregion IDictionary
    }
}
