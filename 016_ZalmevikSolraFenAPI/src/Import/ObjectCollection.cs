/*
 * Provides a lazily loaded, cached collection of import objects that reads either from a directory
 * search or, when IsStoreXml is set, from a pending-data XML file. Subclasses supply the searcher,
 * the per-ID filter and the two RetrieveInstance factories. GetItem wraps those factories so that
 * each search path or XML ID maps to a single instance for the life of the collection.
 * GetEnumerator, Count and Find each branch on IsStoreXml, so StoreXmlFilePath must be set before
 * any of them is used in XML mode. The XML enumerator creates or rebuilds the file when it is
 * missing or cannot be parsed, and Dispose releases the cached search results.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;

namespace Zalmevik.SolraFen.API.Import
{
	#region ObjectCollection
	
	/// <summary>
	/// Summary description for ObjectCollection.
	/// </summary>	
	[CLSCompliant(false)]
	public abstract class ObjectCollection<T> : IEnumerable<T>, IDisposable
	{
		protected ObjectCollection() {}

        protected abstract Util.AD.DirectorySearcherEx GetSearcher();
        protected abstract Util.AD.ISearchFilter GetSearchFilter(string id);
		protected abstract T RetrieveInstance(SearchResult result);
        protected abstract T RetrieveInstance(XmlNode XMLNode, Boolean isStorePendingXml, string storePendingXmlPath);

        /// <summary>
        /// Shared by both modes. Keys are SearchResult.Path in directory mode and the ID attribute
        /// in XML mode, so repeated enumeration or Find calls return the same object, including any
        /// changes made to it.
        /// </summary>
        private readonly Dictionary<string, T> m_cachedItems = new Dictionary<string, T>();
		private bool m_storePendingXml = false;
		private string m_storePendingFilePath = null;
		
		private SearchResultCollection m_searchResults = null;
		/// <summary>
		/// Runs FindAll once on first use and keeps the results until Dispose. The searcher itself
		/// is disposed right away, while the SearchResultCollection stays alive for enumeration and
		/// Count.
		/// </summary>
		private SearchResultCollection SearchResults
		{
			get
			{
				if (m_searchResults == null)
				{
					using (Util.AD.DirectorySearcherEx searcher = GetSearcher())
					{
                    	m_searchResults = searcher.FindAll();
					}
				}
				return m_searchResults;
			}
		}
		

        /// <summary>
        /// Looks up the cache by the result's path and calls RetrieveInstance only on a miss, so
        /// the factory runs at most once per path.
        /// </summary>
        private T GetItem(SearchResult result)
        {
            T item;
            if (m_cachedItems.ContainsKey(result.Path))
            {
                item = m_cachedItems[result.Path];
            }
            else
            {
                item = RetrieveInstance(result);
                m_cachedItems.Add(result.Path, item);
            }
            return item;
        }
		
		/// <summary>
		/// Same caching as the search-result overload, keyed by the node's ID attribute. Each node
		/// passed in must carry an ID attribute.
		/// </summary>
		private T GetItem(XmlNode xmlNode)
        {
            T item;
            if (m_cachedItems.ContainsKey(xmlNode.Attributes["ID"].Value.ToString()))
            {
                item = m_cachedItems[xmlNode.Attributes["ID"].Value.ToString()];
            }
            else
            {
                item = RetrieveInstance(xmlNode, m_storePendingXml, m_storePendingFilePath);
                m_cachedItems.Add(xmlNode.Attributes["ID"].Value.ToString(), item);
            }
            return item;
        }		

		public bool IsStoreXml
		{
			get { return m_storePendingXml; }
			set { m_storePendingXml = value; }
		}
		
		public string StoreXmlFilePath 
		{ 
			get { return m_storePendingFilePath; } 
			set { m_storePendingFilePath = value; } 
		}
		
		/// <summary>
		/// Overwrites filePath with a bare document: an XML declaration and a PendingData root
		/// holding PendingGroups, then PendingUsers. The order matters because
		/// GroupInfoBase.AddtoPendingData prepends new groups to the root's first child.
		/// </summary>
		private void CreateEmptyXmlDocument(string filePath)
		{
			XmlDocument doc = new XmlDocument();
			XmlDeclaration xmlDeclaration = doc.CreateXmlDeclaration("1.0","utf-8",null);
			XmlElement xmlRoot = doc.CreateElement("PendingData");
			XmlElement xmlGroups = doc.CreateElement("PendingGroups");
			XmlElement xmlUsers = doc.CreateElement("PendingUsers");
			
			doc.InsertBefore(xmlDeclaration, doc.DocumentElement);
			doc.AppendChild(xmlRoot);
			xmlRoot.AppendChild(xmlGroups);
			xmlRoot.AppendChild(xmlUsers);
			doc.Save(filePath);
		}

        /// <summary>
        /// Stops at the first successful MoveNext without reading Current, so no item is built. In
        /// XML mode, constructing the enumerator may still create or rewrite the file.
        /// </summary>
        public bool IsEmpty
        {
            get
			{
				CheckDisposed();
                bool bEmpty = true;
                foreach (T t in this)
                {
                    bEmpty = false;
                    break;
                }
                return bEmpty;
			}
        }

        public int Count
        {
            get
            {
                CheckDisposed();
				// XML mode reloads the file on every call, and any T other than IGroupInfo is
				// counted as users. Directory mode may trigger the one-time FindAll.
				if (m_storePendingXml)
				{
					XmlDocument doc = Util.XmlHelper.GetDocumentFromFile(m_storePendingFilePath);
					if (typeof(T).Equals(typeof(IGroupInfo)))
					{
						return doc.SelectNodes("//PendingData/PendingGroups/Group").Count;
					}
					else
					{
						return doc.SelectNodes("//PendingData/PendingUsers/User").Count;
					}
				}
				else
				{
					return SearchResults.Count;
				}
            }
        }

        /// <summary>
        /// Returns default(T) when nothing matches. XML mode reloads the file and selects on the ID
        /// attribute. Directory mode runs a fresh FindOne with the subclass filter rather than
        /// scanning the cached FindAll results. A hit in either mode goes through GetItem, so the
        /// object returned is the cached one.
        /// </summary>
        public T Find(string id)
        {
            CheckDisposed();
			T item;
			if (m_storePendingXml)
			{
				XmlDocument doc = Util.XmlHelper.GetDocumentFromFile(m_storePendingFilePath);
				XmlNode xmlNode = null;
				if (typeof(T).Equals(typeof(IGroupInfo)))
				{
					xmlNode = doc.SelectSingleNode( "//PendingData/PendingGroups/Group[@ID='" + id + "']");
				}
				else
				{
					xmlNode = doc.SelectSingleNode( "//PendingData/PendingUsers/User[@ID='" + id + "']");
				}

				item = (xmlNode != null) ? GetItem(xmlNode) : default(T);
			}
			else
			{
				using (Util.AD.DirectorySearcherEx searcher = GetSearcher())
				{
					searcher.SearchFilter = GetSearchFilter(id);
					SearchResult result = searcher.FindOne();
					item = (result != null) ? GetItem(result) : default(T);
				}
			}
            return item;
        }
		
        #region IDisposable interface

        private bool m_hasDisposed = false;

        protected void CheckDisposed()
        {
            if (m_hasDisposed)
			{
                throw new ObjectDisposedException(this.ToString() );
			}
        }

        /// <summary>
        /// Only the disposing path touches m_searchResults, because a finalizer must not reach
        /// other managed objects. The flag is set on both paths so that CheckDisposed rejects any
        /// later call.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (!m_hasDisposed)
            {
                if (isDisposing)
                {
                    // release managed resources
					if (m_searchResults != null)
                    	m_searchResults.Dispose();
                }
            }
            m_hasDisposed = true;
        }

        ~ObjectCollection()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
			
        #region IEnumerable<T> Members

        public IEnumerator<T> GetEnumerator()
        {
            CheckDisposed();
			// Chooses the source at call time, so toggling IsStoreXml between enumerations
			// switches between the file and the directory.
			if (m_storePendingXml)
				return new XmlEnumerator(this);
			else
				return new Enumerator(this);
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        private class Enumerator : IEnumerator<T>
        {
            private readonly ObjectCollection<T> m_parent;
            private readonly IEnumerator m_enumerator;

            public Enumerator(ObjectCollection<T> parent)
            {
                m_parent = parent;
                m_enumerator = parent.SearchResults.GetEnumerator();
            }
            #region IEnumerator<T> Members

            public T Current
            {
                // Calls GetItem on every read; after the first read the cache returns the stored
                // instance.
                get { return m_parent.GetItem((SearchResult)m_enumerator.Current); }
            }

            #endregion

            #region IDisposable Members

            public void Dispose()
            {
            }

            #endregion

            #region IEnumerator Members

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return m_enumerator.MoveNext();
            }

            public void Reset()
            {
                m_enumerator.Reset();
            }

            #endregion

        }
		
		private class XmlEnumerator : IEnumerator<T>
        {
            private readonly ObjectCollection<T> m_parent;
            private readonly IEnumerator m_enumerator;
			private readonly string filePath;
			private XmlDocument xmlDocument = new XmlDocument();
			

            public XmlEnumerator(ObjectCollection<T> parent)
            {
                m_parent = parent;
				filePath = parent.m_storePendingFilePath;
	            // A missing file is first created empty, so the load below always has something to
	            // parse.
	            if (!System.IO.File.Exists(filePath))
	            {
		            parent.CreateEmptyXmlDocument(filePath);
	            }
	
				LoadXmlDocument();
				XmlNode xmlRoot = GetRootNode();
				// Groups iterate the children of PendingGroups and users the children of
				// PendingUsers. Any other T walks the root's direct children.
				if (typeof(T).Equals(typeof(IGroupInfo)))
				{
					XmlNode xmlPendingGroups = GetPendingGroupsNode(xmlRoot);
					m_enumerator = xmlPendingGroups.GetEnumerator();
				}
				else if (typeof(T).Equals(typeof(IUserInfo)))
				{
					XmlNode xmlPendingUsers = GetPendingUsersNode(xmlRoot);
					m_enumerator = xmlPendingUsers.GetEnumerator();
				}
				else
				{
		            m_enumerator = xmlRoot.GetEnumerator();
				}
            }

            #region IEnumerator<T> Members

            public T Current
            {
                get { return m_parent.GetItem((XmlNode)m_enumerator.Current); }
			}

            #endregion

            #region IDisposable Members

            public void Dispose()
            {
            }

			#endregion
	
            #region IEnumerator Members

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return m_enumerator.MoveNext();
        	}

            public void Reset()
            {
                m_enumerator.Reset();
            }
			
			private void LoadXmlDocument()
            {
				try
				{
					Util.XmlHelper.LoadFile(xmlDocument, filePath);
				}
				catch (XmlException)
				{
					// A file that cannot be parsed is replaced with an empty document and
					// reloaded, which discards its previous content.
					m_parent.CreateEmptyXmlDocument(filePath);
					Util.XmlHelper.LoadFile(xmlDocument, filePath);
				}
			}
			
			private XmlNode GetRootNode()
			{
				try
				{
					return xmlDocument.DocumentElement;
				}
				catch (XmlException)
				{
					m_parent.CreateEmptyXmlDocument(filePath);
					return xmlDocument.DocumentElement;
				}
				
			}
			
			/// <summary>
			/// Appends a PendingData element under the given root if none is found. This method
			/// does not save; saving is left to the caller.
			/// </summary>
			private XmlNode GetPendingDataNode(XmlNode rootNode)
			{
				XmlNode xmlData = rootNode.SelectSingleNode("//PendingData");
				if ( xmlData == null )
	            {
                    XmlElement xmlDataElement = xmlDocument.CreateElement("PendingData");
		            rootNode.AppendChild(xmlDataElement);
					xmlData = xmlDataElement;
	            }
	            
	            return xmlData;
			}
			
			private XmlNode GetPendingGroupsNode(XmlNode rootNode)
			{
				// When the section is missing it is created and the file is saved at once, so the
				// rebuilt structure persists even if enumeration yields nothing.
				XmlNode xmlPendingGroups = rootNode.SelectSingleNode("//PendingData/PendingGroups");
	            if ( xmlPendingGroups == null )
	            {
	            	XmlNode xmlData = GetPendingDataNode(rootNode);
                    XmlElement xmlGroupsElement = xmlDocument.CreateElement("PendingGroups");
		            xmlData.AppendChild(xmlGroupsElement);
		            xmlDocument.Save(filePath);	
		            xmlPendingGroups = xmlGroupsElement; 
	            }
	            
	            return xmlPendingGroups;
			}
			
			private XmlNode GetPendingUsersNode(XmlNode rootNode)
			{
				// Mirrors GetPendingGroupsNode for the PendingUsers section, including the
				// immediate save.
				XmlNode xmlPendingUsers = rootNode.SelectSingleNode("//PendingData/PendingUsers");
	            if ( xmlPendingUsers == null)
	            {
	            	XmlNode xmlData = GetPendingDataNode(rootNode);
                    XmlElement xmlUsersElement = xmlDocument.CreateElement("PendingUsers");
		            xmlData.AppendChild(xmlUsersElement);
		            xmlDocument.Save(filePath);
		            xmlPendingUsers = xmlUsersElement; 
	            }
	            
	            return xmlPendingUsers;
			}

            #endregion
        }
		
	}
	
	#endregion

}
