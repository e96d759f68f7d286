using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// A collection of data objects (profiles) read from a directory search on first use. The
    /// owner hands in how a search result becomes an object, how an object is identified, and
    /// how one is validated and committed; objects are kept once per ID, sources and added
    /// objects before the search results.
    /// </summary>
    [ComVisible(false)]
    internal class DataObjectCollection : IEnumerable
    {
        internal delegate object CreateDataObjectDelegate(SearchResult result);
        internal delegate string GetObjectIDDelegate(object dataObject);
        internal delegate void CommitObjectDelegate(object dataObject);
        internal delegate void ValidateObjectDelegate(object dataObject);

        private readonly CreateDataObjectDelegate m_create;
        private readonly GetObjectIDDelegate m_getId;
        private readonly CommitObjectDelegate m_commit;
        private readonly ValidateObjectDelegate m_validate;
        private readonly DirectorySearcherEx m_searcher;
        private readonly bool m_cacheEnabled;
        private readonly List<object> m_sources = new List<object>();
        private readonly List<object> m_added = new List<object>();
        private List<object> m_items;

        /// <summary>
        /// Sources are copied when the collection is made; later changes to the passed collection
        /// are not seen. Null sources give an empty list.
        /// </summary>
        internal DataObjectCollection(CreateDataObjectDelegate create, GetObjectIDDelegate getId, CommitObjectDelegate commit,
            ValidateObjectDelegate validate, ICollection sources, DirectorySearcherEx searcher, bool cacheEnabled)
        {
            m_create = create;
            m_getId = getId;
            m_commit = commit;
            m_validate = validate;
            m_searcher = searcher;
            m_cacheEnabled = cacheEnabled;
            if (sources != null)
            {
                foreach (object o in sources)
                    m_sources.Add(o);
            }
        }

        /// <summary>
        /// Whether the owner keeps the objects it creates between enumerations.
        /// </summary>
        internal bool CacheEnabled
        {
            get { return m_cacheEnabled; }
        }

        internal int Count
        {
            get { return Items.Count; }
        }

        internal bool IsEmpty
        {
            get { return Items.Count == 0; }
        }

        /// <summary>
        /// Kept in m_added so it survives Refresh. If a read list exists it is merged now, but only
        /// when no object with the same ID is already there.
        /// </summary>
        internal void Add(object dataObject)
        {
            m_added.Add(dataObject);
            if (m_items != null)
                Put(m_items, dataObject);
        }

        /// <summary>
        /// Sources come before added objects when the list is rebuilt, so on an ID clash a source
        /// wins after Refresh.
        /// </summary>
        internal void AddSource(object dataObject)
        {
            m_sources.Add(dataObject);
            if (m_items != null)
                Put(m_items, dataObject);
        }

        /// <summary>
        /// Removes every object with this ID from all lists. Refresh runs the search again and can
        /// bring a search result with this ID back.
        /// </summary>
        internal void Remove(object dataObject)
        {
            string id = m_getId(dataObject);
            m_added.RemoveAll(o => m_getId(o) == id);
            m_sources.RemoveAll(o => m_getId(o) == id);
            if (m_items != null)
                m_items.RemoveAll(o => m_getId(o) == id);
        }

        /// <summary>
        /// Drops what was read, so the next use searches again.
        /// </summary>
        internal void Refresh()
        {
            m_items = null;
        }

        /// <summary>
        /// Drops the objects added since the collection was made.
        /// </summary>
        internal void Clear()
        {
            m_added.Clear();
            m_items = null;
        }

        internal void Validate()
        {
            // Enumerating Items runs the search if it has not run yet.
            foreach (object o in Items)
                m_validate(o);
        }

        internal void Commit()
        {
            foreach (object o in Items)
                m_commit(o);
        }

        public IEnumerator GetEnumerator()
        {
            // Enumerates a snapshot, so Add or Remove during enumeration does not invalidate it.
            return Items.ToArray().GetEnumerator();
        }

        private List<object> Items
        {
            get
            {
                // Built once per Refresh: sources, then added objects, then search results. The
                // first object with a given ID wins, and a null from m_create is skipped.
                if (m_items == null)
                {
                    List<object> items = new List<object>();
                    foreach (object o in m_sources)
                        Put(items, o);
                    foreach (object o in m_added)
                        Put(items, o);
                    if (m_searcher != null)
                    {
                        using (SearchResultCollection results = m_searcher.FindAll())
                        {
                            foreach (SearchResult result in results)
                            {
                                object o = m_create(result);
                                if (o != null)
                                    Put(items, o);
                            }
                        }
                    }
                    m_items = items;
                }
                return m_items;
            }
        }

        private void Put(List<object> items, object dataObject)
        {
            string id = m_getId(dataObject);
            // IDs are compared with ordinal, case-sensitive string equality, and each Put scans
            // the whole list.
            if (!items.Exists(o => m_getId(o) == id))
                items.Add(dataObject);
        }
    }
}
