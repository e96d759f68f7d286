using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API.DALRIVIK50;

namespace Zalmevik.SolraFen.API.Import
{
	#region GroupInfoBase

    /// <summary>
    /// Summary description for GroupInfoBase.
    /// </summary>	
    public abstract class GroupInfoBase : ObjectInfoBase, IGroupInfoImportXml
	{
		protected readonly Cims m_cims;
		protected readonly Zone m_zone;
		protected readonly HierarchicalZoneComputer m_hZoneComputer;
		
		protected string m_dn;
		protected string m_id;
        protected bool m_isImported;
		
		protected string m_name;
		protected long m_gid;
        protected GroupMembers m_members;
		
		protected string m_importSource;
		protected DateTime m_importTime;
        protected string m_candidateDN;
        protected int m_statusId;
		protected string m_statusDesc;
		protected string m_pendingXmlFilePath;
		
		/// <summary>
		/// Upper bound on the stored status text; UpdateStatus trims longer messages to fit, suffix
		/// included.
		/// </summary>
		private const int STATUS_DESC_MAX_LENGTH = 900;

        protected GroupInfoBase(Cims cims, Zone zone)
        {
			m_cims = cims;
			m_zone = zone;
        }

        protected GroupInfoBase(Cims cims, HierarchicalZoneComputer hZoneComputer)
        {
			m_cims = cims;
			m_hZoneComputer = hZoneComputer;
        }

        protected abstract string GetID(DirectoryEntry de);
        
        protected abstract string FindCandidateDN(DirectoryEntry searchRoot);

        protected abstract string FindMemberCandidateDN(IGroupMember member);

		#region IDisposable Members

        /// <summary>
        /// Dispose active resources
        /// 
        /// NOTE: Do not call Dispose() in a c'tor, destructor or
        /// as part of a recursive Dispose() chain or while a related
        /// object is disposing
        /// </summary>
		public void Dispose()
		{
		}
		#endregion
	
		#region GroupInfoBase Members

		internal Cims Cims
		{
			get { return m_cims; }
		}
		
		internal IZone Zone
		{
			get { return m_zone; }
		}

		internal string DN 
		{ 
			get { return m_dn; } 
		}
		
		public string PendingXmlFilePath 
		{
			get { return m_pendingXmlFilePath; }
			set { m_pendingXmlFilePath = value; }
		}
		
		public string ID 
		{ 
			get { return m_id; } 
		}
			
        public string Source 
        {
            get { return m_importSource; } 
        }

        public DateTime TimeStamp 
        {
            get { return m_importTime; } 
        }

        public string CandidateDN 
        {
            get { return m_candidateDN; }
            set { m_candidateDN = value; }
        }
        
        public bool IsImported
        {
            get { return m_isImported; }
        }
        
        public StatusType Status 
        {
           get { return (StatusType)m_statusId; } 
        }

        public string StatusDescription 
        {
           get { return m_statusDesc; } 
        }

        /// <summary>
        /// Narrows to int; a GroupId beyond the int range wraps instead of throwing.
        /// </summary>
        public int GID
        {
            get { return (int)GroupId; }
            set { GroupId = value; }
        }
			
		public long GroupId 
		{ 
			get { return m_gid; } 
			set { m_gid = value; } 
		}
		
		public string Name 
		{ 
			get { return m_name; } 
			set { m_name = value; } 
		}
			
		public IGroupMembers Members 
		{
			get { return m_members; } 
		}

		private void AddNode(XmlDocument pendingDocument, XmlElement parentNode, string name, string value)
		{
			XmlElement xmlNode = pendingDocument.CreateElement(name);
			XmlText xmlText = pendingDocument.CreateTextNode(value);
			parentNode.AppendChild(xmlNode);
			xmlNode.AppendChild(xmlText);
		}
		
		/// <summary>
		/// Rewrites one pending group by ID. Each child element named here must already exist, or
		/// the indexer returns null and this throws; if no node has the ID the file is still saved
		/// unchanged.
		/// </summary>
		public void ModifyPendingData(string pendingXmlFilePath)
		{
			XmlDocument pendingDocument = XmlHelper.GetDocumentFromFile(pendingXmlFilePath);
			XmlNode xmlNode = null;
			xmlNode = pendingDocument.SelectSingleNode( "//PendingData/PendingGroups/Group[@ID='" + m_id + "']");
			if ( xmlNode != null )
			{
				xmlNode["gid"].InnerText = m_gid.ToString();
				xmlNode["name"].InnerText = m_name;
				xmlNode["src"].InnerText = m_importSource;
				xmlNode["ts"].InnerText = m_importTime.ToString();
				xmlNode["candidate"].InnerText = m_candidateDN;
				xmlNode["statusId"].InnerText = m_statusId.ToString();
				xmlNode["status"].InnerText = m_statusDesc;

				XmlElement xmlMembersNode = xmlNode["Members"];
				// Members are rebuilt from scratch, so entries removed from m_members also leave
				// the file.
				xmlMembersNode.RemoveAll();
				foreach (IGroupMember member in m_members)
				{
					XmlElement xmlMemberNode = pendingDocument.CreateElement("Member");
                    
                    // A stored candidate DN is checked against the directory and normalised to the
                    // DN the entry reports; when the entry cannot be bound it is cleared and
                    // searched for again below.
                    if (member.CandidateDN != null && member.CandidateDN.Length > 0)
	                {
	                    using (DirectoryEntry memberCandidateDE = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(m_cims.GetConnection(), member.CandidateDN), m_cims.UserName, m_cims.Password))
	                    {
							member.CandidateDN = (memberCandidateDE == null) ? null : DirectoryServices.GetDNFromLdapPath(memberCandidateDE.Path);
					    }
				    }
				    if (member.CandidateDN == null || member.CandidateDN.Length <= 0)
				    {
	                    member.CandidateDN = FindMemberCandidateDN(member);
	                }
					
					xmlMemberNode.SetAttribute("CandidateDN", member.CandidateDN);

					// Written as name followed by a comma, the same name,candidate form
					// GroupMember parses, with the candidate here held in the attribute.
					XmlText xmlText = pendingDocument.CreateTextNode(member.Name + ",");
					xmlMemberNode.AppendChild(xmlText);
					xmlMembersNode.AppendChild(xmlMemberNode);
				}
			}

			pendingDocument.Save(pendingXmlFilePath);
		}
		
		public void DeletePendingData(string pendingXmlFilePath)
		{
			XmlDocument pendingDocument = XmlHelper.GetDocumentFromFile(pendingXmlFilePath);
			XmlElement xmlRootNode = pendingDocument.DocumentElement;
               
            XmlNode xmlNode = pendingDocument.SelectSingleNode( "//PendingData/PendingGroups/Group[@ID='" + m_id + "']");
			if ( xmlNode != null )
			{
				xmlNode.ParentNode.RemoveChild(xmlNode);
				pendingDocument.Save(pendingXmlFilePath);
			}
		}
		
		public void DeletePendingData(string id, string pendingXmlFilePath)
		{
			XmlDocument pendingDocument = XmlHelper.GetDocumentFromFile(pendingXmlFilePath);
			XmlElement xmlRootNode = pendingDocument.DocumentElement;
               
	        XmlNodeList xmlGroupNodelist = xmlRootNode.SelectNodes("//PendingData/PendingGroups/Group");
	               
            XmlNode xmlNode = pendingDocument.SelectSingleNode( "//PendingData/PendingGroups/Group[@ID='" + id + "']");
			if ( xmlNode != null )
			{
				xmlNode.ParentNode.RemoveChild(xmlNode);
				pendingDocument.Save(pendingXmlFilePath);
			}
		}
		
		/// <summary>
		/// Assigns a fresh GUID as the ID each time, so adding the same group twice gives two
		/// records. The first child of the root must be PendingGroups, as CreateEmptyXmlDocument
		/// makes it; new groups go to the front.
		/// </summary>
		public void AddtoPendingData(ref XmlDocument pendingDataXmlDoc)
		{
			XmlElement xmlGroupElement = pendingDataXmlDoc.CreateElement("Group");
			m_id = Guid.NewGuid().ToString();
            xmlGroupElement.SetAttribute("ID", m_id);
            pendingDataXmlDoc.DocumentElement.FirstChild.PrependChild(xmlGroupElement);
            
			AddNode(pendingDataXmlDoc, xmlGroupElement, "gid", m_gid.ToString());
            AddNode(pendingDataXmlDoc, xmlGroupElement, "name", m_name);
			AddNode(pendingDataXmlDoc, xmlGroupElement, "src", m_importSource);
			AddNode(pendingDataXmlDoc, xmlGroupElement, "ts", m_importTime.ToString());
            AddNode(pendingDataXmlDoc, xmlGroupElement, "candidate", m_candidateDN);
            AddNode(pendingDataXmlDoc, xmlGroupElement, "statusId", m_statusId.ToString());
            AddNode(pendingDataXmlDoc, xmlGroupElement, "status", m_statusDesc);
            
            XmlElement xmlMembersElement = pendingDataXmlDoc.CreateElement("Members");
            
            // Duplicate name,candidate strings are written only once.
            foreach (string member in GetUniqueStringSet(m_members.GetData()))
            {
                XmlElement xmlMemberElement = pendingDataXmlDoc.CreateElement("Member");
                xmlMemberElement.SetAttribute("CandidateDN", string.Empty);
                XmlText xmlText = pendingDataXmlDoc.CreateTextNode(member);
                xmlMemberElement.AppendChild(xmlText);
                xmlMembersElement.AppendChild(xmlMemberElement);
            }
            
            xmlGroupElement.AppendChild(xmlMembersElement);

		}

		protected abstract DirectoryEntry CreateNewDirectoryEntry();

        protected abstract void UpdateObject(DirectoryEntry de, bool isDirty);
        
        protected abstract void UpdateObjectMembers(DirectoryEntry de, bool isDirty);
        
        protected abstract void ImportObject(DirectoryEntry de, IGroup group, bool isDirty);
        
		protected abstract void GetStatus(Zone zone, DirectoryEntry searchRoot, out StatusType status, out string statusDesc);
		
		/// <summary>
		/// A group with no DN gets a new directory entry and is fully written (isDirty true); an
		/// existing one is only updated. The finally block still records DN and ID if UpdateObject
		/// throws after the entry was obtained.
		/// </summary>
		public void Commit()
        {
            bool isDirty = false;
            
			DirectoryEntry de = null;
            try
            {
            	// Confirm if we need to commit original data to AD
				isDirty = m_dn == null;
				if (m_dn == null)
                {
	                de = CreateNewDirectoryEntry();
	            }
                else
            	{
	                de = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(m_cims.GetConnection(), m_dn), m_cims.UserName, m_cims.Password);
	            }

                UpdateObject(de, isDirty);
            }
            finally
            {
                if (de != null)
                {
                    m_dn = DirectoryServices.GetDNFromLdapPath(de.Path);
                    m_id = GetID(de);
                    de.Dispose();
                }
            }
        }

		/// <summary>
		/// Determine whether the group candidate is on the computer's hierarchical zone
		/// </summary>
		/// <param name="hZoneComputer"></param>
		/// <returns></returns>
		private bool IsCandidateOnComputerZone(HierarchicalZoneComputer hZoneComputer)
		{
			string candidateDN = this.CandidateDN;
			// With no candidate there is nothing to look up, so the group counts as not in the
			// zone.
			if (candidateDN == null || candidateDN.Length <= 0) return false;
			Connection connection = hZoneComputer.Zone.Cims.GetConnection();
			DirectoryEntry de = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(connection, candidateDN), connection.UserName, connection.Password);
			IGroup candidateGroup = hZoneComputer.Zone.Cims.GetGroup(de);
			return ((IHierarchicalZoneComputer)hZoneComputer).GroupUnixProfileExists(candidateGroup);
		}

		/// <summary>
		/// Default for hierarchical zones: Unknown with no description unless a subclass overrides
		/// it.
		/// </summary>
		protected virtual void GetStatus(HierarchicalZoneComputer hZoneComputer, out StatusType status, out string statusDesc)
		{
			status = StatusType.Unknown;
			statusDesc = string.Empty;
		}

		/// <summary>
		/// Update status information
		/// </summary>
		/// <param name="searchRoot">DirectoryEntry to use as a search root for the candidate search</param>
		public void UpdateStatus(DirectoryEntry searchRoot)
        {
            // Imported groups keep their candidate; only pending ones are re-resolved.
            if (!IsImported)
            {
	            // Find the candidate DN for group when it is not an imported group
	            if (CandidateDN != null && CandidateDN.Length > 0)
	            {
	                string candidateLdapPath = DirectoryServices.GetLdapPathFromDN(m_cims.GetConnection(), CandidateDN);
	                using (DirectoryEntry groupCandidateDE = DirectoryServices.GetDirectoryEntry(candidateLdapPath, m_cims.UserName, m_cims.Password))
	                {
						CandidateDN = (groupCandidateDE == null) ? null : DirectoryServices.GetDNFromLdapPath(groupCandidateDE.Path);
				    }
	                // For SFU zones the candidate must be in the zone's SFU domain, compared
	                // case-insensitively, or it is dropped and searched for again below.
	                if (m_zone != null && CandidateDN != null && CandidateDN.Length > 0 && m_zone.IsSFU)
                    {
                        // For SFU: if candidate DN is not in the same dns domain, clear candidate
                        if (!String.Equals(DirectoryServices.GetDomainNameFromLdapPath(candidateLdapPath), m_zone.SFUDomain, StringComparison.OrdinalIgnoreCase))
                        {
                            CandidateDN = null;
                        }
                    }
			    }
                if (CandidateDN == null || CandidateDN.Length <= 0)
                {
                    CandidateDN = FindCandidateDN(searchRoot);
                }
            }	

            // Find the candidate DN for group members
            foreach (IGroupMember member in this.Members)
            {
                if (member.CandidateDN != null && member.CandidateDN.Length > 0)
                {
                    using (DirectoryEntry memberCandidateDE = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(m_cims.GetConnection(), member.CandidateDN), m_cims.UserName, m_cims.Password))
                    {
						member.CandidateDN = (memberCandidateDE == null) ? null : DirectoryServices.GetDNFromLdapPath(memberCandidateDE.Path);
				    }
                }
                if (member.CandidateDN == null || member.CandidateDN.Length <= 0)
                {
                    member.CandidateDN = FindMemberCandidateDN(member);
                }
			}
            
            StatusType status = StatusType.Unknown;
            string statusDesc = string.Empty;
            if (m_zone != null)
            {
	            GetStatus(m_zone, searchRoot, out status, out statusDesc);
            }
            else if (m_hZoneComputer != null)
            {
				GetStatus(m_hZoneComputer, out status, out statusDesc);
            }

            // Example: a 1000-character message is cut to 897 characters, then back to the last
            // line break if one exists after position 0, and "..." is appended, giving at most
            // 900.
            if (statusDesc.Length > STATUS_DESC_MAX_LENGTH)
            {
               string suffix = "...";
               Trace.Warning("Pending group status message exceeded length limit.  Message: {0}", statusDesc);
               statusDesc = statusDesc.Substring(0, STATUS_DESC_MAX_LENGTH - suffix.Length);
               int lastLineBreak = statusDesc.LastIndexOf('\n');
               if (lastLineBreak > 0)
               {
                  statusDesc = statusDesc.Substring(0, lastLineBreak) + suffix;
               }
               else
               {
                  statusDesc += suffix;
               }
            }
            
            m_statusId = (int)status;
            m_statusDesc = statusDesc;
        }

		public void UpdateStatus()
		{
			UpdateStatus(null);
		}

        public void Import(IGroup group)
        {
            // Commit runs first so that m_dn is set before the entry is bound below.
            Commit();
            using(DirectoryEntry de = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(m_cims.GetConnection(), m_dn), m_cims.UserName, m_cims.Password))
            {
                ImportObject(de, group, false);

                m_dn = DirectoryServices.GetDNFromLdapPath(de.Path);
                m_id = GetID(de);
                m_isImported = true;
                // Iterates over a copy because members found in the directory are removed from
                // m_members during the loop.
                List<IGroupMember> members = new List<IGroupMember>(this.Members);
                // Cache zone prefix for domain in member candidates, because getting DC is an expensive operation
                Dictionary<string, string> cachedZonePrefix = new Dictionary<string, string>();

                foreach (IGroupMember m in members)
                {
                    Connection connection = m_cims.GetConnection();

                    string zoneDomain = !String.IsNullOrEmpty(m.CandidateDN) ? DirectoryServices.GetDomainNameFromDN(m.CandidateDN) : null;
                    if (!String.IsNullOrEmpty(zoneDomain) && !cachedZonePrefix.ContainsKey(zoneDomain))
                    {
                        string zonePrefix = m_cims.GetDcOnDomain(zoneDomain);
                        cachedZonePrefix.Add(zoneDomain, zonePrefix);
                    }

                    // Members with no candidate DN are skipped and stay in the member list.
                    string ldapPath = (m.CandidateDN != null && m.CandidateDN.Length > 0) ? DirectoryServices.GetLdapPathFromDN(cachedZonePrefix[zoneDomain], m.CandidateDN) : null;
                    using (DirectoryEntry memberde = (ldapPath == null) ? null : DirectoryServices.GetDirectoryEntry(ldapPath, connection.UserName, connection.Password))
                    {
                        if (memberde != null)
                        {
                            DirectoryServices.AddMember(group.GetDirectoryEntry(), memberde, connection);
                            // Only members that were added to the directory group are removed, so
                            // Members.Count then counts those that could not be resolved.
                            m_members.Remove(m);
                        }
                    }
                }

                // With no member left for an SFU zone, the group just imported is deleted instead
                // of having its members updated.
                if (m_zone != null && m_zone.IsSFU && Members.Count == 0)
                {
                    // For SFU, delete the generated unix group if it does not have any candidate member
                    Delete();
                }
                else
                {
                    UpdateObjectMembers(de, false);
                }
            }
        }

        protected abstract void DeleteImportedObject(DirectoryEntry de);

        public abstract string[] GetMembers();

        /// <summary>
        /// Does nothing when the group has no DN. Imported groups go through DeleteImportedObject;
        /// others have their entry removed directly.
        /// </summary>
        public void Delete()
        {
            DirectoryEntry de = null;
            try
            {
                if (m_dn != null)
                {
                	de = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(m_cims.GetConnection(), m_dn), m_cims.UserName, m_cims.Password);
                    if (IsImported )
                    {
                        DeleteImportedObject(de);
                    }
                    else
                    {
                        DirectoryEntry parentDE = null;
                        try
                        {
                            parentDE = de.Parent;
                            DirectoryEntryEx.Remove(de);
                        }
                        catch (System.UnauthorizedAccessException e)
                        {
                            // parentDE.Parent is the zone named in the message; if the exception
                            // came before parentDE was set, this line throws
                            // NullReferenceException instead.
                            string errorText = String.Format("Insufficient access rights to remove the UNIX profile in zone '{0}'", DirectoryServices.GetCanonicalNameFromDN(parentDE.Parent.Path));
                            Trace.Error(errorText, e);
                            throw new System.UnauthorizedAccessException(errorText, e);
                        }
                        finally
                        {
                            if (parentDE != null)
                            {
                                parentDE.Dispose();
                            }
                        }
                    }
                }
            }
            finally
            {
                if (de != null)
                {
                    de.Dispose();
                }
            }
        }

		#endregion
	}
	
	#endregion
	
	#region GroupMembers

	/// <summary>
    /// GroupMembers is a collection of <see cref="GroupMember">GroupMember</see>.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), ComVisible(true)]
    public class GroupMembers : IGroupMembers
    {
        #region Data members
        /// <summary>
        /// m_keys keeps order and may hold duplicates; m_members holds one GroupMember per distinct
        /// key and fills lazily.
        /// </summary>
        private List<string> m_keys = new List<string>();
        private Dictionary<string, GroupMember> m_members = new Dictionary<string, GroupMember>();
        #endregion

        #region Constructors
        /// <summary>
        /// Internal constructor used to create an instance.
        /// </summary>
        /// <param name="memberNames">The member names</param>
        internal GroupMembers(System.Collections.IList memberNames)
        {
            if (memberNames != null)
            {
                foreach (string value in memberNames)
                {
                    m_keys.Add(value);
                }
            }
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Dispose active resources
        /// </summary>
        public void Dispose()
        {
        }
        #endregion

        #region Interface with script HTML pages.
        /// <summary>
        /// Retrieves the <see cref="GroupMember">GroupMember</see> corresponding to the given <paramref name="key"/>.
        /// </summary>
        /// <param name="key">key</param>
        /// <returns>The retrieved <see cref="GroupMember">GroupMember</see></returns>
        private GroupMember GetItem(string key)
        {
            // Creates the member the first time its key is read, so enumerating also fills
            // m_members.
            GroupMember item = m_members.ContainsKey(key) ? m_members[key] : new GroupMember(key);
            if (!m_members.ContainsKey(key))
                m_members.Add(key, item);
            return item;
        }

        /// <summary>
        /// Retrieves the data of group member names and candidate DNs separated by comma as a string array.
        /// </summary>
        /// <returns>The retrieved data</returns>
        internal string[] GetData()
        {
            List<string> list = new List<string>();
            foreach (string key in m_keys)
            {
                GroupMember item = GetItem(key);
                list.Add(item.GetData());
            }
            return list.ToArray();
        }
        #endregion

        #region IGroupMembers Members
        /// <summary>
        /// Returns the number of members in this group.
        /// </summary>
        public int Count
        {
            get { return m_keys.Count; }
        }
        /// <summary>
        /// Removes all <see cref="GroupMember">GroupMember</see> objects from the group
        /// </summary>
        public void Clear()
        {
            m_keys.Clear();
            m_members.Clear();
        }
        /// <summary>
        /// Adds a new <see cref="GroupMember">GroupMember</see> to group.
        /// </summary>
        /// <param name="memberName">member name</param>
        public IGroupMember Add(string memberName)
        {
            m_keys.Add(memberName);
            return GetItem(memberName);
        }
        /// <summary>
        /// Adds a range of group member names.
        /// </summary>
        /// <param name="memberNames">member names</param>
        public void AddRange(ICollection<string> memberNames)
        {
            // Keys are added without creating members; they are built on first access.
            m_keys.AddRange(memberNames);
        }
        /// <summary>
        /// Removes one <see cref="GroupMember">GroupMember</see> from the group.
        /// </summary>
        /// <param name="member">member to be removed.</param>
        public void Remove(IGroupMember member)
        {
            string key = null;
            // Keeps the last matching key, and Remove then drops only its first occurrence from
            // m_keys while deleting the shared member object.
            foreach (string k in m_keys)
            {
                if (GetItem(k).Equals(member))
                    key = k;
            }
            if (key != null)
            {
                m_keys.Remove(key);
                m_members.Remove(key);
            }
        }
        #endregion

        #region IEnumerable<GroupMember> Members
        /// <summary>
        /// Returns an <see cref="IEnumerator">enumerator</see> that can be used to
        /// iterate through the collection
        /// </summary>
        /// <returns>An enumerator for this data set</returns>
        public IEnumerator<IGroupMember> GetEnumerator()
        {
            return new Enumerator(this);
        }
        #endregion

        #region IEnumerable Members
        /// <summary>
        /// Returns an enumerator that can be used to iterate through the collection.
        /// </summary>
        /// <returns>Returns an IEnumerator object that can enumerate through the collection.</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region Enumerator
        /// <summary>
        /// Internal class that implements IEnumerable so that we can iterate through the collection
        /// </summary>
        private class Enumerator : IEnumerator<IGroupMember>
        {
            #region Constructors
            /// <summary>
            /// Constructor for this class taking the GroupMembers object we are enumerating as the
            /// argument.
            /// </summary>
            /// <param name="parent">The GroupMembers object owning this enumerator.</param>
            public Enumerator(GroupMembers parent)
            {
                m_parent = parent;
                m_enumerator = parent.m_keys.GetEnumerator();
            }
            #endregion

            #region IDisposable interface

            private bool m_hasDisposed = false;

            /// <summary>
            /// If this object has been disposed and member functions are called
            /// this function throws an ObjectDisposedException.
            /// </summary>
            protected void CheckDisposed()
            {
                if (m_hasDisposed)
                    throw new ObjectDisposedException(this.ToString());
            }

            /// <summary>
            /// Releases the unmanaged resources used by the enumerator and
            /// optionally releases the managed resources.
            /// </summary>
            /// <param name="isDisposing">
            /// true to release managed and unmanaged resources;
            /// false to release only unmanaged resources.
            /// </param>
            protected virtual void Dispose(bool isDisposing)
            {
                if (!m_hasDisposed)
                {
                    if (isDisposing)
                    {
                        if (m_enumerator is IDisposable)
                            ((IDisposable)m_enumerator).Dispose();
                    }
                }
                m_hasDisposed = true;
            }

            /// <summary>
            /// Releases the unmanaged resources used by the enumerator.
            /// </summary>
            ~Enumerator()
            {
                Dispose(false);
            }

            /// <summary>
            /// Releases the resources used by the enumerator.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            #endregion

            #region IEnumerator<GroupMember> Members
            /// <summary>
            /// Current returns the current GroupMembers object that the enumerator
            /// is pointing to.
            /// </summary>
            public IGroupMember Current
            {
                get { return m_parent.GetItem((string)m_enumerator.Current); }
            }
            #endregion

            #region IEnumerator Members
            /// <summary>
            /// Current returns the current GroupMemebers object that the enumerator
            /// is pointing to.
            /// </summary>
            object System.Collections.IEnumerator.Current
            {
                get { return Current; }
            }

            /// <summary>
            /// MoveNext advances the enumerator to the next GroupMembers object in our
            /// collection.  Returns true if there is a next object or false if we are at
            /// the end of collection.
            /// </summary>
            public bool MoveNext()
            {
                return m_enumerator.MoveNext();
            }

            /// <summary>
            /// Reset sets the enumerator to the first element in the collection.
            /// </summary>
            public void Reset()
            {
                m_enumerator.Reset();
            }
            #endregion

            #region Data members

            /// <summary>
            /// Parent actually owns the enumerator
            /// We need to hold a reference for it so the enumerator won't get collected
            /// if the GroupMembers object is collected
            /// </summary>
            private readonly GroupMembers m_parent;

            private readonly System.Collections.IEnumerator m_enumerator;

            #endregion
        }
        #endregion
    }
    #endregion

    #region GroupMember
    /// <summary>
    /// GroupMember provides an object wrapper to access group member.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), ComVisible(true)]
    public class GroupMember : IGroupMember
    {
        #region Data members
        private const char SEPARATOR = ',';
        private string m_name;
        private string m_candidate; 
        #endregion

        #region Constructors
        /// <summary>
        /// Default internal constructor used to create an instance.
        /// </summary>
        /// <param name="key">combined name and candidate</param>
        internal GroupMember(string key)
        {
            if (key != null && key.Length > 0)
            {
                // Splits at the first comma only; the candidate DN holds commas itself, so the
                // rest is kept whole. Example: "alice,CN=a,DC=x" gives the name alice and the
                // candidate CN=a,DC=x.
                string[] strValues = key.Split(new char[] { SEPARATOR }, 2);
                if (strValues.Length >= 1)
                {
                    m_name = strValues[0];
                }
                if (strValues.Length >= 2)
                {
                    m_candidate = strValues[1];
                }
            }
            // Missing parts become empty strings, so Name and CandidateDN never return null right
            // after construction.
            if (m_name == null)
                m_name = string.Empty;
            if (m_candidate == null)
                m_candidate = string.Empty;
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Dispose active resources
        /// 
        /// NOTE: Do not call Dispose() in a c'tor, destructor or
        /// as part of a recursive Dispose() chain or while a related
        /// object is disposing
        /// </summary>
        public void Dispose()
        {
        }
        #endregion

        #region IGroupMember Members
        /// <summary>
        /// Specifies the name of the group member.
        /// </summary>
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }
        /// <summary>
        /// Specifies the DN of candidate group object if available; NULL otherwise.
        /// </summary>
        public string CandidateDN
        {
            get { return m_candidate; }
            set { m_candidate = value; }
        }
        /// <summary>
        /// Refer to the <see cref="Name">Name</see> property.
        /// </summary>
        /// <returns>group member name</returns>
        public override string ToString()
        {
            return Name;
        }

        #endregion

        #region Interface with script HTML pages.
        /// <summary>
        /// Returns name and candidate DN separated by a comma character.
        /// </summary>
        /// <returns>The result</returns>
        internal string GetData()
        {
            // Inverse of the constructor's split while the name has no comma.
            StringBuilder buf = new StringBuilder();
            buf.Append(m_name);
            buf.Append(SEPARATOR);
            buf.Append(m_candidate);
            return buf.ToString();
        }
        #endregion
    } // class GroupMember
    #endregion
}
