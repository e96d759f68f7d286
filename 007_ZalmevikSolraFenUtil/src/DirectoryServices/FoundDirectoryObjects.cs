/*
 * Wraps the SearchResultCollection from a directory search as a collection of DirectoryObject
 * values. The raw results are enumerated as keys, and each one becomes a DirectoryObject bound to
 * the same DirectoryService as it is returned.
 */
using System.Collections;
using System.DirectoryServices;
using System.Diagnostics.CodeAnalysis;

namespace Zalmevik.SolraFen.Util.DirectoryServices
{
    internal class FoundDirectoryObjects : LateBindingCollection<SearchResult, DirectoryObject>
    {
        private DirectoryService m_ds;
        private SearchResultCollection m_results;
        private bool m_hasDisposed;

        public FoundDirectoryObjects(DirectoryService ds, SearchResultCollection results)
        {
            m_ds = ds;
            m_results = results;
        }

        /// <summary>
        /// Releases the result collection only on an explicit dispose, and only once. The flag
        /// makes later calls do nothing, including the base call.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            if (!m_hasDisposed)
            {
                if (isDisposing)
                {
                    m_results.Dispose();
                }

                base.Dispose(isDisposing);
            }
            
            m_hasDisposed = true;
        }

        protected override IEnumerator GetKeysEnumerator()
        {
            return m_results.GetEnumerator();
        }

        /// <summary>
        /// Every result maps to a value, so this always returns true.
        /// </summary>
        protected override bool GetReturnValue(SearchResult key, out DirectoryObject value)
        {
            value = DirectoryObject.CreateInstance(m_ds, key);
            return true;
        }

        public override int Count
        {
            get { return m_results.Count; }
        }
    }
}
