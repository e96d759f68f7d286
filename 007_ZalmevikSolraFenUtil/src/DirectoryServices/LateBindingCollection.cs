/*
 * Provides a read-only collection whose values are looked up lazily from keys a subclass supplies
 * through GetKeysEnumerator and GetReturnValue. Each key is resolved at most once: keys that yield
 * a value are cached with it, and keys that yield none are remembered so they are not asked again.
 * Enumeration walks the keys, returns only values and stays one item ahead, while Count and
 * Contains first enumerate everything once so the cache is complete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices;

using Properties = Zalmevik.SolraFen.Util.Properties;

namespace Zalmevik.SolraFen.Util.DirectoryServices
{
internal abstract class LateBindingCollection<TKey, TValue> : ICollection<TValue>, IDisposable
{
    Dictionary<TKey, TValue>    m_cachedValues = new Dictionary<TKey, TValue>();
    Collection<TKey> m_cachedNoValueKeys = new Collection<TKey>();

    bool m_hasRetrievedAllItems;
    bool m_hasDisposed;

    protected LateBindingCollection()
    {
    }

    ~LateBindingCollection()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// No resources are held, so disposing only sets the flag that makes later CheckDisposed calls
    /// throw ObjectDisposedException.
    /// </summary>
    protected virtual void Dispose(bool isDisposing)
    {
        if (!m_hasDisposed)
        {
            if (isDisposing)
            {
            }
        }
        m_hasDisposed = true;
    }

    protected void CheckDisposed()
    {
        if (m_hasDisposed)
        {
            throw new ObjectDisposedException(ToString());
        }
    }

    protected abstract IEnumerator GetKeysEnumerator();
    protected abstract bool GetReturnValue(TKey key, out TValue value);

    /// <summary>
    /// The first request for a key calls GetReturnValue; if that returns false the key goes into
    /// m_cachedNoValueKeys, and later requests return false with default(TValue) without calling
    /// the subclass again.
    /// </summary>
    bool GetReturnValueCached(TKey key, out TValue value)
    {
        bool returnValue;
        if (m_cachedValues.ContainsKey(key))
        {
            value = m_cachedValues[key];
            returnValue = true;
        }
        else if (m_cachedNoValueKeys.Contains(key))
        {
            value = default(TValue);
            returnValue = false;
        }
        else
        {
            returnValue = GetReturnValue(key, out value);

            if (returnValue)
            {
                m_cachedValues.Add(key, value);
            }
            else
            {
                m_cachedNoValueKeys.Add(key);
            }
        }
        return returnValue;
    }

    /// <summary>
    /// Count is the number of keys that produced a value, which is only known after every key has
    /// been tried.
    /// </summary>
    protected void RetrieveAllItems()
    {
        if (!m_hasRetrievedAllItems)
        {
            // Just loop through to retrieve all values into the cache
            foreach (TValue value in this)
            {
            }
            m_hasRetrievedAllItems = true;
        }
    }

    #region ICollection<TValue> Members

    public void Add(TValue item)
    {
        throw new NotImplementedException(Properties.Resources.ERROR_NOT_IMPLEMENTED_EXCEPTION);
    }

    public void Clear()
    {
        throw new NotImplementedException(Properties.Resources.ERROR_NOT_IMPLEMENTED_EXCEPTION);
    }

    public bool Contains(TValue item)
    {
        CheckDisposed();

        RetrieveAllItems();

        return m_cachedValues.ContainsValue(item);
    }

    public void CopyTo(TValue[] array, int arrayIndex)
    {
        CheckDisposed();

        if (array == null)
        {
            throw new ArgumentNullException("array");
        }
        if (arrayIndex < 0)
        {
            throw new ArgumentOutOfRangeException("arrayIndex", arrayIndex, "Index out of range.");
        }
        // Count forces a full retrieval first. Example: array length 5, index 3 and Count 3 need
        // slots 3 to 5, and 3 + 3 = 6 > 5 throws before anything is copied.
        if (arrayIndex + Count > array.Length)
        {
            throw new ArgumentException("Index out of range.", "array");
        }

        foreach (TValue value in this)
        {
            array[arrayIndex++] = value;
        }
    }

    public virtual int Count
    {
        get
        {
            CheckDisposed();

            RetrieveAllItems();

            return m_cachedValues.Count;
        }
    }

    public bool IsReadOnly
    {
        get
        {
            CheckDisposed();

            return true;
        }
    }

    public bool Remove(TValue item)
    {
        throw new NotImplementedException(Properties.Resources.ERROR_NOT_IMPLEMENTED_EXCEPTION);
    }

    #endregion

    #region IEnumerable<TValue> Members

    public IEnumerator<TValue> GetEnumerator()
    {
        CheckDisposed();

        return new Enumerator(this);
    }

    #endregion

    #region IEnumerable Members

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    #endregion

    /// <summary>
    /// Reads one item ahead: m_next holds the next value found, and Current is valid only between a
    /// MoveNext that returned true and the end of the keys.
    /// </summary>
    private class Enumerator : IEnumerator<TValue>, IDisposable
    {
        TValue m_current;   // If m_isCurrentValid is true, this the valid value
        bool m_isCurrentValid;
        TValue m_next;
        bool m_isNextValid;

        private readonly LateBindingCollection<TKey, TValue> m_collection;

        IEnumerator m_keysEnumerator; // This enumerator is just used for keys.

        bool m_hasDisposed;

        public Enumerator(LateBindingCollection<TKey, TValue> collection)
        {
            CheckDisposed();

            m_collection = collection;

            GetNextItem();
        }

        ~Enumerator()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (!m_hasDisposed)
            {
                if (isDisposing)
                {
                    if (m_keysEnumerator != null && m_keysEnumerator is IDisposable)
                    {
                        ((IDisposable)m_keysEnumerator).Dispose();
                    }
                }
            }
            m_hasDisposed = true;
        }

        protected void CheckDisposed()
        {
            if (m_hasDisposed)
            {
                throw new ObjectDisposedException(ToString());
            }
        }

        private IEnumerator KeysEnumerator
        {
            get
            {
                CheckDisposed();

                if (m_keysEnumerator == null)
                {
                    m_keysEnumerator = m_collection.GetKeysEnumerator();
                }
                return m_keysEnumerator;
            }
        }

        private void GetNextItem()
        {
            CheckDisposed();

            bool foundNext = false;
            // Keys without a value are skipped; the loop stops at the first key with a value, or
            // when keys run out, which leaves m_isNextValid false.
            while (!foundNext && this.KeysEnumerator.MoveNext())
            {
                TKey key = (TKey)m_keysEnumerator.Current;
                foundNext = m_collection.GetReturnValueCached(key, out m_next);
            }
            m_isNextValid = foundNext;
        }

        #region IEnumerator<TValue> Members

        public TValue Current
        {
            get
            {
                CheckDisposed();

                if (!m_isCurrentValid)
                    throw new InvalidOperationException();
                return m_current;
            }
        }

        #endregion

        #region IEnumerator Members

        object IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }

        /// <summary>
        /// Moves the prefetched item into Current, then prefetches again; once keys are exhausted
        /// it keeps returning false and Current throws.
        /// </summary>
        public bool MoveNext()
        {
            CheckDisposed();

            m_current = m_next;
            m_isCurrentValid = m_isNextValid;

            GetNextItem();

            return m_isCurrentValid;
        }

        /// <summary>
        /// Relies on the subclass's key enumerator supporting Reset; walking the keys again uses
        /// the cached results, so the subclass is not queried again.
        /// </summary>
        public void Reset()
        {
            CheckDisposed();

            this.KeysEnumerator.Reset();

            m_current = default(TValue);
            m_isCurrentValid = false;

            GetNextItem();
        }
        #endregion
    }
}
}
