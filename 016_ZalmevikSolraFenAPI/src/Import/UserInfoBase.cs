/*
 * Provides the shared base for pending import records. ObjectInfoBase holds static helpers that
 * read the first usable value from a directory property collection, or write a value only when it
 * differs and report the change through a dirty flag. UserInfoBase keeps the Unix fields, the
 * import source and time, the status, and the candidate AD account, held either as GUID plus
 * domain or as a DN. Commit creates or updates the stored object through the abstract hooks,
 * UpdateStatus resolves a candidate before computing the status, Import commits and then converts
 * the record, and Delete removes the stored object. Records can also be mirrored into a pending
 * XML document, keyed by the ID attribute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices;
using System.Globalization;
using System.Security.AccessControl;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using Zalmevik.SolraFen.API;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using System.Collections;

using Trace = Zalmevik.SolraFen.Util.Trace;
using Validation = Zalmevik.SolraFen.Util.Validation;

namespace Zalmevik.SolraFen.API.Import
{
    /// <summary>
    /// Static read and write helpers over directory property collections, shared by the import
    /// record classes.
    /// </summary>
    public abstract class ObjectInfoBase
    {
        #region Properties
        /// <summary>
        /// Set a int property value of directory object
        /// </summary>
        /// <param name="property">Property to set the value</param>
        /// <param name="value">Value to set</param>
        /// <param name="isDirty">If the property value is set </param>
        protected static void SetProperty(PropertyValueCollection property, int value, ref bool isDirty)
        {
            // Object.Equals compares the boxed int with the stored value, so a stored value of any
            // other type counts as different and is overwritten.
            if (!Object.Equals(value, property.Value))
            {
                property.Value = value;
                isDirty = true;
            }
        }

        /// <summary>
        /// Set a string property value of directory object
        /// </summary>
        /// <param name="property">Property to set the value</param>
        /// <param name="value">Value to set</param>
        /// <param name="isDirty">If the property value is set</param>
        protected static void SetProperty(PropertyValueCollection property, string value, ref bool isDirty)
        {
            // Example: a null value against an unset property compares equal, so nothing changes;
            // an empty string against a set property clears it and marks the object dirty.
            if (!Object.Equals(value, property.Value))
            {
                if (String.IsNullOrEmpty(value))
                {
                    property.Clear();
                }
                else
                {
                    property.Value = value;
                }
                isDirty = true;
            }
        }

        /// <summary>
        /// Set a string-set property value of directory object, the order of values are not checked
        /// </summary>
        /// <param name="property">Property to set the value</param>
        /// <param name="value">Value to set</param>
        /// <param name="isDirty">If the property value is set</param>
        protected static void SetProperty(PropertyValueCollection property, string[] value, ref bool isDirty)
        {
            // value must not be null, because the List constructor throws on null. Non-string
            // values already stored are ignored in the comparison.
            List<string> newMembers = new List<string>(value);
            List<string> oldMembers = new List<string>();

            // Copy the old values from the property
            foreach (object item in property)
            {
                if (item is string)
                {
                    oldMembers.Add((string)item);
                }
            }

            // Check if the values are euqaled
            if (!(Array.TrueForAll(newMembers.ToArray(), delegate(string target) { return oldMembers.Contains(target); }) &&
                Array.TrueForAll(oldMembers.ToArray(), delegate(string target) { return newMembers.Contains(target); })))
            {
                if (value.Length == 0)
                {
                    property.Clear();
                }
                else
                {
                    property.Value = value;
                }

                isDirty = true;
            }
        }

        /// <summary>
        /// Get Originalstring property from directory object
        /// </summary>
        /// <param name="property">Property to set the value</param>
        /// <param name="defaultValue">If the value doesn't existing use the default value</param>
        /// <returns>The string value from the property</returns>
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        protected static string GetStringFromProperty(ICollection property, string defaultValue)
        {
            // Returns the first string value. Non-string values are skipped, and a null or empty
            // collection gives defaultValue.
            string value = defaultValue;
            if ((property != null) && (property.Count > 0))
            {
                foreach (object valueObject in property)
                {
                    if (valueObject is string)
                    {
                        value = (string)valueObject;
                        break;
                    }
                }
            }

            return value;
        }


        /// <summary>
        /// Get DateTime property from directory object
        /// </summary>
        /// <param name="property">Property to set the value</param>
        /// <param name="defaultValue">If the value doesn't existing use the default value</param>
        /// <returns>Datetime from the property</returns>
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        protected static DateTime GetDateTimeFromProperty(ICollection property, DateTime defaultValue)
        {
            // A string that does not parse is logged and skipped, and the next one is tried; if
            // none parses, defaultValue is returned.
            DateTime value = defaultValue;
            if ((property != null) && (property.Count > 0))
            {
                foreach (object valueObject in property)
                {
                    if (valueObject is string)
                    {
                        try
                        {
                            value = DateTime.Parse((string)valueObject);
                            break;
                        }
                        catch (FormatException e)
                        {
                            Trace.Warning("Invalid format date stored : " + valueObject, e);
                        }

                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Get unint property from the directory
        /// </summary>
        /// <param name="property">Property to set the value</param>
        /// <param name="defaultValue">If the value doesn't existing use the default value</param>
        /// <returns>Unsigned int from the property</returns>
        /// <remarks>
        /// This function should return unsigned int, but we can't do it. The caller will write the value to the PRIMARY_GID
        /// Because the PRIMARY_GID is unsigned int, we must this AD schema type which is int, and check if we need to set this PRIMARY_GID as '-1'
        /// </remarks>
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        [SuppressMessage("Microsoft.Usage", "CA2233:OperationsShouldNotOverflow", MessageId = "result - valueInt * 2", Justification = "The adding is for 32bit unsigned int, and the left shift is also due to the 32bit that's normal for us")]
        protected static long GetUnsignedIntFromProperty(ICollection property, long defaultValue)
        {
            // An int value is reread as unsigned 32-bit, so -1 becomes 4294967295, and the loop
            // goes on, so a later value can replace it. The first numeric string is parsed as
            // Int64 and ends the loop.
            long value = defaultValue;
            if ((property != null) && (property.Count > 0))
            {
                foreach (object valueObject in property)
                {
                    // In .Net the int is signed 32bit already, so we don't need to do more calculation
                    if (valueObject is int)
                    {
                        value = (uint)((int)valueObject);
                    }
                    else if ((valueObject is string) && Validation.IsValidNumber((string)valueObject))
                    {
                        value = Int64.Parse((string)valueObject);
                        break;
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Get int property from the directory
        /// </summary>
        /// <param name="property">Property to set the value</param>
        /// <param name="defaultValue">If the value doesn't existing use the default value</param>
        /// <returns>Int from the property</returns>
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        protected static int GetIntFromProperty(ICollection property, int defaultValue)
        {
            // Only numeric strings count; values stored as int are skipped, and defaultValue is
            // returned when there is no numeric string.
            int value = defaultValue;
            if ((property != null) && (property.Count > 0))
            {
                foreach (object valueObject in property)
                {
                    if ((valueObject is string) && Validation.IsValidNumber((string)valueObject))
                    {
                        value = int.Parse((string)valueObject);
                        break;
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Removes duplicates while keeping the order of first occurrence, so [a, b, a] gives [a,
        /// b]. The Contains scan makes this quadratic in the input length.
        /// </summary>
        protected static string[] GetUniqueStringSet(string[] strings)
        {
            List<string> uniqueMember = new List<string>();
            foreach (string stringValue in strings)
            {
                if (!uniqueMember.Contains(stringValue))
                {
                    uniqueMember.Add(stringValue);
                }
            }
            return uniqueMember.ToArray();
        }
        #endregion
    }

    /// <summary>
    /// Common state and lifecycle for a pending user record. It is bound either to a zone or to a
    /// hierarchical zone computer.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]    
    public abstract class UserInfoBase : ObjectInfoBase, IUserInfoImportXml
    {
        #region Member variables
        protected readonly Cims m_cims;
        protected readonly Zone m_zone;
        /// <summary>
        /// Set only by the second constructor. Each constructor sets one of m_zone and
        /// m_hZoneComputer, and UpdateStatus and Import test which one is present to choose a path.
        /// </summary>
        protected readonly API.DALRIVIK50.HierarchicalZoneComputer m_hZoneComputer;

        // Data source (LDAP) attributes
        protected string m_dn;
        /// <summary>
        /// A GUID string: the stored object's objectGuid for AD records, or the ID attribute of the
        /// User element for XML records.
        /// </summary>
        protected string m_id;

        // Unix attributes
        protected string m_name;
        /// <summary>
        /// Stored as long so that -1 can mark a missing value and the full unsigned 32-bit range
        /// still fits.
        /// </summary>
        protected long m_uid;
        protected string m_shell;
        protected string m_homeDirectory;
        protected long m_gid;
        protected string m_gecos;

        // Parameters attributes
        protected string m_importSource;
        protected DateTime m_importTime;

        // Status information
        protected string m_candidateDN;
        /// <summary>
        /// The candidate is identified by the GUID plus domain when both are set; otherwise
        /// m_candidateDN is used.
        /// </summary>
        protected Guid m_candidateGuid;
        protected string m_candidateDomain;

        /// <summary>
        /// The numeric StatusType value, as stored in keywords or XML.
        /// </summary>
        protected int m_statusId;
        protected string m_statusDesc;
        protected string m_pendingXmlFilePath;
        #endregion

        #region Instance
        /// <summary>
        /// Hooks for each record type. Commit calls CreateNewDirectoryEntry, UpdateObject and
        /// GetID; UpdateStatus calls FindCandidate and GetStatus; Import calls ImportObject.
        /// </summary>
        protected abstract string GetID(DirectoryEntry de);
        protected abstract SearchResult FindCandidate(DirectoryEntry searchRoot);
        protected abstract void GetStatus(Zone zone, DirectoryEntry searchRoot, out StatusType status,
                                          out string statusDesc);
        protected abstract DirectoryEntry CreateNewDirectoryEntry();
        protected abstract void UpdateObject(DirectoryEntry de, bool isDirty);
        protected abstract void ImportObject(DirectoryEntry de, IUser user, bool isDirty);

        protected UserInfoBase(Cims cims, Zone zone)
        {
            m_cims = cims;
            m_zone = zone;
        }

        protected UserInfoBase(Cims cims, API.DALRIVIK50.HierarchicalZoneComputer hZoneComputer)
        {
            m_cims = cims;
            m_hZoneComputer = hZoneComputer;
        }

        #region IDisposable support

        /// <summary>
        /// Holds no unmanaged state, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
            // Do nothing.
        }

        #endregion

        #region Internal interface

        internal Cims Cims
        {
            get
            {
                return m_cims;
            }
        }

        internal IZone Zone
        {
            get
            {
                return m_zone;
            }
        }

        internal string DN
        {
            get
            {
                return m_dn;
            }
        }
        #endregion

        #region Web service interface

        /// <summary>
        /// Looks up the candidate by objectGuid bytes in the subtree of the container that
        /// GetDcOnDomain returns for the stored domain. The search is skipped when the returned
        /// value equals the domain name itself, ignoring case. Directory, access and application
        /// errors are logged and yield null.
        /// </summary>
        protected SearchResult GetCandidateByGuidDomain()
        {
            SearchResult result = null;
            if (m_candidateGuid != Guid.Empty && !String.IsNullOrEmpty(m_candidateDomain))
            {
                try
                {
                    string containerPath = m_cims.GetDcOnDomain(m_candidateDomain);
                    if (!containerPath.Equals(m_candidateDomain, StringComparison.CurrentCultureIgnoreCase))
                    {
                        result = new DirectorySearcherEx(containerPath, Cims.UserName, Cims.Password)
                        {
                            SearchFilter = SearchFilter.EqualityMatch("objectGuid", m_candidateGuid.ToByteArray()),
                            SearchScope = SearchScope.Subtree,
                        }.FindOne();
                    }
                }
                catch (COMException e)
                {
                    Trace.Warning(String.Format(CultureInfo.CurrentCulture, "Failed to get the import candidate, GUID: {0}, domain: {1}", m_candidateGuid.ToString(), m_candidateDomain), e);
                }
                catch (UnauthorizedAccessException e)
                {
                    Trace.Warning(String.Format(CultureInfo.CurrentCulture, "Failed to get the import candidate, GUID: {0}, domain: {1}", m_candidateGuid.ToString(), m_candidateDomain), e);
                }
                catch (ApplicationException e)
                {
                    Trace.Warning(String.Format(CultureInfo.CurrentCulture, "Failed to get the import candidate, GUID: {0}, domain: {1}", m_candidateGuid.ToString(), m_candidateDomain), e);
                }
            }
            return result;
        }

        /// <summary>
        /// Get/Set Pending xml file path
        /// </summary>
        public string PendingXmlFilePath
        {
            get
            {
                return m_pendingXmlFilePath;
            }
            [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes")]
            set
            {
                m_pendingXmlFilePath = value;
            }
        }


        /// <summary>
        /// Get an id uniquely identifying this instance
        /// </summary>
        public string ID
        {
            get
            {
                return m_id;
            }
        }

        /// <summary>
        /// Get the source from where this information was loaded or imported from
        /// </summary>
        public string Source
        {
            get
            {
                return m_importSource;
            }
        }

        /// <summary>
        /// Get the timestamp of when this information was last imported
        /// </summary>
        public DateTime TimeStamp
        {
            get
            {
                return m_importTime;
            }
        }

        /// <summary>
        /// Reading with no DN calls GetCandidate, which may query the directory and fill in the DN,
        /// GUID and domain.
        /// </summary>
        public string CandidateDN
        {
            get
            {
                if (String.IsNullOrEmpty(m_candidateDN))
                {
                    GetCandidate();
                }
                return m_candidateDN;
            }
            set
            {
                // Setting a DN clears the GUID/domain pair, so the new DN becomes the form that
                // identifies the candidate.
                m_candidateDN = value;
                m_candidateGuid = Guid.Empty;
                m_candidateDomain = null;
            }
        }

        public StatusType Status
        {
            get
            {
                return (StatusType)m_statusId;
            }
        }

        public string StatusDescription
        {
            get
            {
                return m_statusDesc;
            }
        }


        public int UID
        {
            get
            {
                // The unchecked cast to int wraps values above the int range: a UserId of
                // 4294967295 reads back as -1.
                return (int)UserId;
            }
            set
            {
                UserId = value;
            }
        }

        public long UserId
        {
            get
            {
                return m_uid;
            }
            set
            {
                m_uid = value;
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }

        public int PrimaryGroupID
        {
            get
            {
                // The same wrapping applies to the GID: 4294967295 reads back as -1.
                return (int)GroupId;
            }
            set
            {
                GroupId = value;
            }
        }

        public long GroupId
        {
            get
            {
                return m_gid;
            }
            set
            {
                m_gid = value;
            }
        }

        public string HomeDirectory
        {
            get
            {
                return m_homeDirectory;
            }
            set
            {
                m_homeDirectory = value;
            }
        }

        public string Shell
        {
            get
            {
                return m_shell;
            }
            set
            {
                m_shell = value;
            }
        }

        public string Gecos
        {
            get
            {
                return m_gecos;
            }
            set
            {
                m_gecos = value;
            }
        }

        /// <summary>
        /// Add the node
        /// </summary>
        /// <param name="pendingDocument">Document containing the user </param>
        /// <param name="parentNode">The node will be add to</param>
        /// <param name="name">Node name</param>
        /// <param name="value">The value of the node</param>
        private void AddNode(XmlDocument pendingDocument, XmlElement parentNode, string name, string value)
        {
            // The new element holds only the text node for value and becomes the last child of
            // parentNode.
            XmlElement newNode = pendingDocument.CreateElement(name);
            XmlText textNode = pendingDocument.CreateTextNode(value);
            parentNode.AppendChild(newNode);
            newNode.AppendChild(textNode);
        }

        /// <summary>
        /// Find the pending user node with the given ID without building a query from the ID
        /// </summary>
        private static XmlNode FindPendingUserNode(XmlDocument pendingDocument, string id)
        {
            // Every User element under /PendingData/PendingUsers is checked and the first one
            // whose ID equals id is returned; a null id is compared as the empty string.
            XmlNodeList userNodes = pendingDocument.SelectNodes("//PendingData/PendingUsers/User");
            if (userNodes != null)
            {
                foreach (XmlNode node in userNodes)
                {
                    XmlElement element = node as XmlElement;
                    if (element != null && element.HasAttribute("ID") && element.GetAttribute("ID") == (id ?? String.Empty))
                    {
                        return node;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Rewrites the fields of the User element whose ID equals m_id and saves the file; when no
        /// element matches, the file is neither changed nor saved. The fixed children must already
        /// exist, and the candidate elements are reconciled so that only one form remains.
        /// </summary>
        public void ModifyPendingData(string pendingXmlFilePath)
        {
            XmlDocument pendingDocument = XmlHelper.GetDocumentFromFile(pendingXmlFilePath);
            XmlNode userNode = null; 

            // Check existing userinfo
            userNode = FindPendingUserNode(pendingDocument, m_id);
            if (userNode != null)
            {
                userNode["uid"].InnerText = m_uid.ToString();
                userNode["Name"].InnerText = m_name;
                userNode["Gecos"].InnerText = m_gecos;
                userNode["Shell"].InnerText = m_shell;
                userNode["HomeDirectory"].InnerText = m_homeDirectory;
                userNode["PrimaryGroupID"].InnerText = m_gid.ToString();

                userNode["src"].InnerText = m_importSource;
                userNode["ts"].InnerText = m_importTime.ToString();

                XmlElement candidateIdNode = userNode["candidateId"];
                if (m_candidateGuid != Guid.Empty && !String.IsNullOrEmpty(m_candidateDomain))
                {
                    if (candidateIdNode == null)
                    {
                        candidateIdNode = pendingDocument.CreateElement("candidateId");
                        userNode.AppendChild(candidateIdNode);
                    }
                    candidateIdNode.InnerText = String.Format(CultureInfo.InvariantCulture, "{0}@{1}", m_candidateGuid.ToString(), m_candidateDomain); 
                }
                else if (candidateIdNode != null)
                {
                    userNode.RemoveChild(candidateIdNode);
                    candidateIdNode = null;
                }
                
                // candidateIdNode is non-null here only when the GUID form was just written, so
                // any leftover candidate element is dropped. Otherwise the candidate element is
                // created if needed and set to the DN.
                XmlElement candidateNode = userNode["candidate"];
                if (candidateIdNode != null && candidateNode != null)
                {
                    userNode.RemoveChild(candidateNode);
                }
                else if (candidateIdNode == null)
                {
                    if (candidateNode == null)
                    {
                        candidateNode = pendingDocument.CreateElement("candidate");                    
                        userNode.AppendChild(candidateNode);
                    }
                    candidateNode.InnerText = m_candidateDN;
                }

                userNode["statusId"].InnerText = m_statusId.ToString();
                userNode["status"].InnerText = m_statusDesc;

                pendingDocument.Save(pendingXmlFilePath);
            }
        }

        /// <summary>
        /// Gives the record a fresh GUID as its ID, replacing any earlier one, and puts a new User
        /// element first under the last child of the document element. FindPendingUserNode finds
        /// the element only if that last child is PendingUsers under a PendingData root.
        /// </summary>
        public void AddtoPendingData(ref XmlDocument pendingXmlData)
        {
            XmlElement userElement = pendingXmlData.CreateElement("User");

            // Generate new ID
            m_id = Guid.NewGuid().ToString();
            userElement.SetAttribute("ID", m_id);            

            pendingXmlData.DocumentElement.LastChild.PrependChild(userElement);

            AddNode(pendingXmlData, userElement, "uid", m_uid.ToString());
            AddNode(pendingXmlData, userElement, "Name", m_name);
            AddNode(pendingXmlData, userElement, "Gecos", m_gecos);
            AddNode(pendingXmlData, userElement, "Shell", m_shell);
            AddNode(pendingXmlData, userElement, "HomeDirectory", m_homeDirectory);
            AddNode(pendingXmlData, userElement, "PrimaryGroupID", m_gid.ToString());

            AddNode(pendingXmlData, userElement, "statusId", m_statusId.ToString());
            AddNode(pendingXmlData, userElement, "status", m_statusDesc);

            AddNode(pendingXmlData, userElement, "ts", m_importTime.ToString());
            AddNode(pendingXmlData, userElement, "src", m_importSource);
            if (m_candidateGuid != Guid.Empty && !String.IsNullOrEmpty(m_candidateDomain))
            {
                AddNode(pendingXmlData, userElement, "candidateId", String.Format(CultureInfo.InvariantCulture, "{0}@{1}", m_candidateGuid.ToString(), m_candidateDomain));
            }
            else
            {
                AddNode(pendingXmlData, userElement, "candidate", m_candidateDN);
            }

        }

        /// <summary>
        /// Removes this record's User element, found by m_id, and saves only when a match was
        /// removed.
        /// </summary>
        public void DeletePendingData(string pendingXmlFilePath)
        {
            XmlDocument pendingDocument = XmlHelper.GetDocumentFromFile(pendingXmlFilePath);
            XmlElement root = pendingDocument.DocumentElement;
            XmlNode userNode = FindPendingUserNode(pendingDocument, m_id);

            // Check existing userinfo
            if (userNode != null)
            {
                userNode.ParentNode.RemoveChild(userNode);
                pendingDocument.Save(pendingXmlFilePath);
            }
        }

        /// <summary>
        /// Does the same as the overload above, but for an explicit id instead of this record's ID.
        /// </summary>
        public void DeletePendingData(string id, string pendingXmlFilePath)
        {
            XmlDocument pendingDocument = XmlHelper.GetDocumentFromFile(pendingXmlFilePath);
            XmlNode userNode = null;
            XmlElement root = pendingDocument.DocumentElement;
            userNode = FindPendingUserNode(pendingDocument, id);

            // Check existing userinfo
            if (userNode != null)
            {
                userNode.ParentNode.RemoveChild(userNode);
                pendingDocument.Save(pendingXmlFilePath);
            }
        }

        /// <summary>
        /// With no DN, a new storage object is created and UpdateObject receives true so that it
        /// commits. Otherwise the existing object is opened with the Cims credentials and committed
        /// only if a value changed. The finally block refreshes m_dn and m_id from the entry even
        /// when UpdateObject throws, so a created object stays linked to this record.
        /// </summary>
        public void Commit()
        {
            bool isNewObject = false;
            DirectoryEntry de = null;

            try
            {
                if (m_dn == null)
                {
                    de = CreateNewDirectoryEntry();
                    isNewObject = true;
                }
                else
                {
                    de = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(m_cims.GetConnection(), m_dn), m_cims.UserName, m_cims.Password);
                }

                UpdateObject(de, isNewObject);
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
        /// Records bound to a hierarchical zone computer get Unknown and an empty description
        /// unless a subclass overrides this.
        /// </summary>
        protected virtual void GetStatus(API.DALRIVIK50.HierarchicalZoneComputer hZoneComputer, out StatusType status, out string statusDesc)
        {
            status = StatusType.Unknown;
            statusDesc = String.Empty;
        }

        /// <summary>
        /// When GetCandidate resolves nothing, FindCandidate searches for one. A hit that carries
        /// both objectGuid and distinguishedName sets all three candidate fields; otherwise all
        /// three are cleared. The status then comes from the zone or the computer variant of
        /// GetStatus, and with neither set it stays Unknown with an empty description.
        /// </summary>
        public void UpdateStatus(DirectoryEntry searchRoot)
        {
            // Update the candidate first
            if (GetCandidate() == null)
            {
                bool candidateFound = false;
                SearchResult result = FindCandidate(searchRoot);
                if (result != null)
                {
                    ResultPropertyValueCollection objectGuidProperties = DirectoryEntryEx.GetProperties(result, "objectGuid");
                    ResultPropertyValueCollection distinguishedName = DirectoryEntryEx.GetProperties(result, "distinguishedName");
                    if (objectGuidProperties != null && objectGuidProperties.Count > 0 && distinguishedName != null && distinguishedName.Count > 0)
                    {
                        this.m_candidateGuid = new Guid((byte[])objectGuidProperties[0]);
                        // The domain is taken from the DN, not from the search path.
                        this.m_candidateDomain = DirectoryServices.GetDomainNameFromDN((string)distinguishedName[0]);
                        this.m_candidateDN = (string)distinguishedName[0];
                        candidateFound = true;
                    }
                }

                if (!candidateFound)
                {
                    this.m_candidateGuid = Guid.Empty;
                    this.m_candidateDomain = null;
                    this.m_candidateDN = null;
                }
            }


            // Reset the status value before the new one is calculated
            StatusType status = StatusType.Unknown;
            string statusDesc = String.Empty;
            if (m_zone != null)
            {
                GetStatus(m_zone, searchRoot, out status, out statusDesc);
            }
            else if (m_hZoneComputer != null)
            {
                GetStatus(m_hZoneComputer, out status, out statusDesc);
            }

            m_statusId = (int)status;
            m_statusDesc = statusDesc;
        }

        public void UpdateStatus()
        {
            // A null search root makes FindCandidate in UserInfo search the zone's whole SFU
            // domain.
            UpdateStatus(null);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId="1")]
        public void Import(IUser user)
        {
            // Commit to AD first
            Commit();

            // Import from AD
            using (DirectoryEntry de = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(m_cims.GetConnection(), m_dn), m_cims.UserName, m_cims.Password))
            {
                ImportObject(de, user, false);

                // We have to update them here since the user could import
                // from new source. Also the import  can fail the source must be
                // untouched.
                m_dn = DirectoryServices.GetDNFromLdapPath(de.Path);
                m_id = GetID(de);
            }


            // Update the group relationship if need
            if ((m_zone != null && m_zone.MustMaintainADGroupMembership) ||
                (m_hZoneComputer != null && m_hZoneComputer.Zone.MustMaintainADGroupMembership))
            {
                IGroupUnixProfile groupProfile = null;
                if(m_hZoneComputer != null)
                {
                    // A hierarchical zone computer takes precedence when looking up the group.
                    groupProfile = m_hZoneComputer.Zone.GetGroupUnixProfileByGid(GroupId);
                }
                else if(m_zone != null)
                {
                    groupProfile = m_zone.GetGroupUnixProfileByGid(GroupId);
                }
                
                if (groupProfile != null && groupProfile.Group != null)
                {
                    DirectoryEntry groupEntry = groupProfile.Group.GetDirectoryEntry();
                    DirectoryEntry userEntry = user.GetDirectoryEntry();

                    Trace.Information("Adding user '{0}' as member of group '{1}'",
                                        userEntry == null ? "null" : userEntry.Path, groupEntry == null ? "null" : groupEntry.Path);
                    
                    try
                    {
                        DirectoryServices.AddMember(groupEntry, userEntry, m_cims.GetConnection());
                    }
                    catch (ApplicationException e)
                    {
                        Trace.Warning("Failed to add user to group", e);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when there is no DN. If removal is refused for lack of access, the error is
        /// logged and rethrown with the zone named by the canonical name of the parent of the
        /// object's container. Both entries are disposed in finally.
        /// </summary>
        public void Delete()
        {
            DirectoryEntry de = null;
            DirectoryEntry zoneEntry = null;

            try
            {
                if (m_dn != null)
                {
                    de = DirectoryServices.GetDirectoryEntry(
                        DirectoryServices.GetLdapPathFromDN(Cims.GetConnection(), m_dn), Cims.UserName, Cims.Password);
                    zoneEntry = de.Parent;

                    try
                    {
                        DirectoryEntryEx.Remove(de);
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        string errorMessage
                            = string.Format(CultureInfo.CurrentCulture,
                                            "Insufficient access rights to remove the UNIX profile in zone '{0}'",
                                            DirectoryServices.GetCanonicalNameFromDN(zoneEntry.Parent.Path));
                        Trace.Error(errorMessage, e);
                        throw new UnauthorizedAccessException(errorMessage, e);
                    }
                }
            }
            finally
            {
                if (de != null)
                {
                    de.Dispose();
                }
                if (zoneEntry != null)
                {
                    zoneEntry.Dispose();
                }
            }
        }

        /// <summary>
        /// Prefers the GUID/domain lookup and refreshes the DN from it; otherwise it opens the
        /// stored DN and fills the GUID and domain from that entry. In an SFU zone, a candidate
        /// whose domain differs from the zone's SFU domain (ignoring case) is returned as null, but
        /// the fields updated above keep their new values.
        /// </summary>
        public DirectoryEntry GetCandidate()
        {
            DirectoryEntry candidate = null;
            if (m_candidateGuid != Guid.Empty && !String.IsNullOrEmpty(m_candidateDomain))
            {
                SearchResult searchResult = GetCandidateByGuidDomain();
                if (searchResult != null)
                {
                    m_candidateDN = DirectoryServices.GetDNFromLdapPath(searchResult.Path);
                    candidate = searchResult.GetDirectoryEntry();
                }
            }
            else if (!String.IsNullOrEmpty(m_candidateDN))
            {
                candidate = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(this.Cims.GetConnection(), m_candidateDN), m_cims.UserName, m_cims.Password);
                if (candidate != null)
                {
                    byte[] guid = (byte[])DirectoryEntryEx.GetProperties(candidate, "objectGuid").Value;
                    m_candidateGuid = new Guid(guid);
                    m_candidateDomain = DirectoryServices.GetDomainNameFromLdapPath(candidate.Path);
                    m_candidateDN = DirectoryServices.GetDNFromLdapPath(candidate.Path);
                }
            }

            if(candidate != null && this.Zone != null && this.Zone.IsSFU && !String.Equals(DirectoryServices.GetDomainNameFromLdapPath(candidate.Path), this.Zone.SFUDomain, StringComparison.OrdinalIgnoreCase))
            {               
                candidate = null;
            }

            return candidate;
        }

        /// <param name="entry"></param>
        public void SetCandidate(DirectoryEntry entry)
        {
            if (entry == null)
            {
                m_candidateGuid = Guid.Empty;
                m_candidateDomain = null;
                m_candidateDN = null;
            }
            else
            {
                byte[] guid = DirectoryEntryEx.GetProperties(entry, "objectGuid").Value as byte[];
                m_candidateGuid = (guid == null) ? Guid.Empty : new Guid(guid);
                m_candidateDomain = (guid == null) ? null : DirectoryServices.GetDomainNameFromLdapPath(entry.Path);
                m_candidateDN = DirectoryServices.GetDNFromLdapPath(entry.Path);
            }
        }
        #endregion
        #endregion
    }
}
