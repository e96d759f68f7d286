/*
 * Wraps one directory object of class serviceConnectionPoint whose keywords attribute holds a set
 * of data values (kept in a CimsData), whose displayName holds a schema version, and which links
 * to an associated directory object by SID and by managedBy DN. An instance comes from a container
 * plus name (not yet in the directory), a search result, managed-computer info, or a bare path;
 * the path form loads nothing until Bind runs on first access to Data, OriginalData or
 * AssociatedObject. Edits go to m_data while m_oldData keeps the values as loaded, and IsDirty
 * compares the in-memory state against the directory. Commit writes name, schema version, keywords
 * and managedBy back, creating the entry under m_container when there is none. Directory access
 * goes through GetDirectoryEntry, which caches the entry in m_de from m_path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    internal class CimsDataObject
    {
        /// <summary>
        /// Directory attribute names read and written here: keywords carries the data values,
        /// displayName the schema version, managedBy the DN of the associated object, and cn the
        /// name.
        /// </summary>
        internal const string OBJECT_CATEGORY = "objectCategory";
        internal const string OBJECT_CLASS = "objectClass";
        internal const string SCHEMA_CLASS_NAME = "serviceConnectionPoint";
        internal const string ADOBJECT_ATTRIBUTE_NAME = "cn";
        internal const string ADOBJECT_ATTRIBUTE_DATA = "keywords";
        internal const string ADOBJECT_ATTRIBUTE_SCHEMA_VERSION = "displayName";
        internal const string ADOBJECT_ATTRIBUTE_AD_OBJECT_DN = "managedBy";
        internal const string ADOBJECT_ATTRIBUTE_DATA_OBJECT_DN = "managedObjects";
        internal const string ADOBJECT_ATTRIBUTE_ALLOWED_ATTRIBUTES = "allowedAttributes";
        internal const string ADOBJECT_ATTRIBUTE_ALLOWED_ATTRIBUTES_EFFECTIVE = "allowedAttributesEffective";
        internal const string ADOBJECT_ATTRIBUTE_OBJECTGUID = "objectGUID";
        internal const string ADOBJECT_ATTRIBUTE_DN = "distinguishedName";
        internal const string ALLOWED_CHILD_EFFECTIVE = "allowedChildClassesEffective";
        /// <summary>
        /// parentLink and foreign are used in this class as item keys inside CimsData, not as
        /// directory attributes; parentLink holds the string SID of the associated object.
        /// </summary>
        internal const string ATTRIBUTE_PARENT_OBJECT = "parentLink";
        internal const string ATTRIBUTE_UNIX_ENABLED = "unix_enabled";
        internal const string ATTRIBUTE_FOREIGN = "foreign";
        internal const string ATTRIBUTE_UPN = "upn";
        /// <summary>
        /// Commit rejects a name longer than this, so a 65-character name throws before anything is
        /// written.
        /// </summary>
        internal const int MAX_LENGTH_NAME = 64;

        /// <summary>
        /// Matches only objects whose objectCategory and objectClass are both
        /// serviceConnectionPoint.
        /// </summary>
        internal static readonly ISearchFilter DATA_OBJECT_FILTER = 
            SearchFilter.And(new ISearchFilter[] {
                SearchFilter.EqualityMatch(OBJECT_CATEGORY, SCHEMA_CLASS_NAME),
                SearchFilter.EqualityMatch(OBJECT_CLASS, SCHEMA_CLASS_NAME) });

        /// <summary>
        /// Loaded whenever GetDirectoryEntry fetches the entry, and refreshed again after Commit
        /// and in Refresh.
        /// </summary>
        internal static readonly string[] REQUIRED_ATTRIBUTES = new string[] { ADOBJECT_ATTRIBUTE_NAME, ADOBJECT_ATTRIBUTE_DATA, ADOBJECT_ATTRIBUTE_AD_OBJECT_DN, ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, ADOBJECT_ATTRIBUTE_OBJECTGUID, ADOBJECT_ATTRIBUTE_DN };
        /// <summary>
        /// Refreshed after a rename or move so the cached cn matches the entry's new name.
        /// </summary>
        internal static readonly string[] REQUIRED_COMPUTED_ATTRIBUTES = new string[] { ADOBJECT_ATTRIBUTE_NAME };
        private Cims m_cims;
        private string m_schemaVersion;

        /// <summary>
        /// Either a braced GUID string or a lowercased DN, depending on which constructor ran, so
        /// IDs from different sources are not directly comparable.
        /// </summary>
        private string m_id;
        private string m_name;

        /// <summary>
        /// False only after the path constructor, until Bind loads the entry; every other
        /// constructor starts bound.
        /// </summary>
        private bool m_isBinded;
        private CimsData m_data;
        /// <summary>
        /// Snapshot of the data as last loaded; GetOriginalAssociatedDirectoryObject reads the
        /// original parentLink from it.
        /// </summary>
        private CimsData m_oldData;
        private string m_path;

        /// <summary>
        /// Cache for the resolved associated object; every LoadData resets it to null so it is
        /// resolved again from the new data.
        /// </summary>
        private DirectoryEntry m_associatedObject;
        /// <summary>
        /// managedBy DN as last loaded; used as the fallback lookup when the SID lookup yields
        /// nothing.
        /// </summary>
        private string m_managedBy;
        /// <summary>
        /// Set only by the container constructor and by MoveTo on an unsaved object; Commit needs
        /// it to create a missing entry.
        /// </summary>
        private DirectoryEntry m_container;
        /// <summary>
        /// Cached entry; filled lazily by GetDirectoryEntry and replaced by MoveTo and Commit.
        /// </summary>
        private DirectoryEntry m_de;
        // Constructors
        public CimsDataObject( string schemaVersion, Cims cims, DirectoryEntry container, string name)
        {
            // Builds an object that does not exist yet: m_path stays null, so GetDirectoryEntry
            // returns null and Commit creates the entry under the container. Name "web" in
            // container "OU=Z,DC=D" gives the ID "cn=web,ou=z,dc=d".
            m_cims = cims;
            m_schemaVersion = schemaVersion;

            m_id = string.Format("CN={0},{1}", name, container.GetProperties(ADOBJECT_ATTRIBUTE_DN).Value).ToLower();
            m_name = name;
            m_isBinded = true;
            m_data = new CimsData();
            // Both data sets start empty and equal, so a fresh object has no original data to
            // compare against.
            m_oldData = new CimsData(m_data);
            m_container = cims.GcToLdap(container);
        }

        public CimsDataObject( string schemaVersion, Cims cims, SearchResult result)
        {
            // The ID prefers the object's GUID in braced form and falls back to the lowercased DN
            // when objectGUID was not returned.
            m_cims = cims;
            m_schemaVersion = GetPropertyStringValue(result.GetProperties(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION));
            ResultPropertyValueCollection objectGuids = result.GetProperties(ADOBJECT_ATTRIBUTE_OBJECTGUID);
            if (objectGuids != null && objectGuids.Count > 0)
            {
                    Guid objectGuid = new Guid((byte[])objectGuids[0]);
                    m_id = objectGuid.ToString("B");
                }
            else
            {
                m_id = DirectoryServices.GetDNFromLdapPath(result.Path).ToLower();
            }
            m_name = GetPropertyStringValue(result.GetProperties(ADOBJECT_ATTRIBUTE_NAME));
            m_isBinded = true;
            string zoneDomainName = DirectoryServices.GetDomainNameFromLdapPath(result.Path);
            cims.GetDcOnDomain(zoneDomainName);
            m_path = cims.GcToLdap(result.Path);
            // LoadData sets schema version, name, data and managedBy from the same result,
            // overwriting the values read above with identical ones.
            LoadData(result);

            // The check runs after loading and is an ordinal, case-sensitive string compare; a
            // result whose displayName differs from the expected version throws
            // ApplicationException naming the path.
            if (m_schemaVersion != schemaVersion)
            {
                throw new ApplicationException(string.Format("Schema version of data object at '{0}' is not supported [{1}].", result.Path, m_schemaVersion));
            }
        }

        public CimsDataObject(string schemaVersion, Cims cims, EffectiveUsers.ManagedComputerInfo mcomp)
        {
            // Builds from managed-computer info: the path is bound to the domain controller of the
            // DN's domain, and data comes from ScpCram with a null managedBy, so the associated
            // object can only be found through the parentLink SID.
            m_cims = cims;
            m_schemaVersion = schemaVersion;

            m_id = mcomp.ScpGuid.ToString("B");
            // The name is the value of the DN's first component.
            m_name = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(mcomp.ScpDn));
            m_isBinded = true;
            string zoneDomainName = DirectoryServices.GetDomainNameFromDN(mcomp.ScpDn);
            string dcName = m_cims.Session.GetDomainController(zoneDomainName).Name;
            m_path = DirectoryServices.GetLdapPathFromDN(dcName, mcomp.ScpDn);

            LoadData(mcomp.ScpCram, null, schemaVersion, m_name);
        }

        public CimsDataObject( string schemaVersion, Cims cims, string path)
        {
            // Lazy form: only ID, name and path are set, and m_isBinded is false so the first
            // Data, OriginalData or AssociatedObject access calls Bind, which loads the entry or
            // throws.
            m_cims = cims;
            m_schemaVersion = schemaVersion;
            m_id = DirectoryServices.GetDNFromLdapPath(path).ToLower();;
            string key = DirectoryServices.GetFirstDNAttribute(path);
            m_name = DirectoryServices.GetValueFromDNComponent(key);
            m_isBinded = false;
            m_path = cims.GcToLdap(path);
        }

        // Wrapper methods for easily extracting properties
        private string GetPropertyStringValue(ICollection propertyValues)
        {
            // Returns the first element that is a string, skipping any other types; a null
            // collection or one without strings gives null.
            string val = null;

            if (propertyValues != null)
            {
                foreach (object o in propertyValues)
                {
                    if (o is string)
                    {
                        val = (string)o;
                        break;
                    }
                }
            }

            return val;
        }
        
        internal static string GetUpn(DirectoryEntry de)
        {
            // Builds samAccountName@domain, with the domain taken from the entry's DN; if either
            // part is missing or empty the result is null rather than a partial string.
            string dn = de.GetProperties(ADOBJECT_ATTRIBUTE_DN).Value as string;
            string domain = string.IsNullOrEmpty(dn) ? null : DirectoryServices.GetDomainNameFromDN(dn);
            string user = de.GetProperties("samAccountName").Value as string;
            return (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(user)) ? null : string.Format("{0}@{1}", user, domain);
        }

        internal static string GetDirectoryObjectIdentifier(DirectoryEntry de)
        {
            // The string SID is the identifier stored under parentLink and compared in
            // GetAssociatedDirectoryObject and Commit.
            return DirectoryServices.GetStringSid(de);
        }

        internal static DirectoryEntry GetDirectoryEntryFromIdentifier(String identifier, Cims cims)
        {
            // A null property list means the found entry is returned without an extra cache
            // refresh.
            return GetDirectoryEntryFromIdentifier( identifier, cims, null);
        }
        internal static DirectoryEntry GetDirectoryEntryFromIdentifier(String identifier, Cims cims, params string[] propertiesToLoad)
        {
            // Search by sid
            SearchResult entry = null;
            // COM and application errors from the SID search are logged and swallowed, so a failed
            // lookup returns null just like an object that was not found; other exception types
            // propagate.
            try
            {
                entry = cims.SearchBySid(identifier);
            }
            catch (COMException ex)
            {
                Trace.Warning("Failed to load object from identifier {0} : {1}", identifier, ex);
            }
            catch (ApplicationException ex)
            {
                Trace.Warning("Failed to load object from identifier {0} : {1}", identifier, ex);
            }
            DirectoryEntry result = entry == null ? null : entry.GetDirectoryEntry();
            // Properties are refreshed only when an entry was found and a list was given.
            if (result != null && propertiesToLoad != null)
                DirectoryEntryEx.RefreshCache(result, propertiesToLoad);
            return result;
        }
        
        internal static SearchResult GetSearchResultFromIdentifier(String identifier, Cims cims, params string[] propertiesToLoad)
        {
            // Search by sid
            SearchResult entry = null;
            try
            {
                // Same swallowing of errors as above, but the search itself is asked for the
                // properties and the raw SearchResult is returned.
                entry = cims.SearchBySid(identifier, propertiesToLoad);
            }
            catch (COMException ex)
            {
                Trace.Warning("Failed to load object from identifier {0} : {1}", identifier, ex);
            }
            catch (ApplicationException ex)
            {
                Trace.Warning("Failed to load object from identifier {0} : {1}", identifier, ex);
            }
            return entry;
        }

        // Internal methods
        private void LoadData(ICollection data, ref CimsData dataObject)
        {
            // An existing CimsData is cleared and refilled in place, so a reference a caller got
            // from Data earlier sees the reloaded values.
            if (dataObject == null)
            {
                dataObject = new CimsData();
            }else
            {
                dataObject.Clear();
            }
            dataObject.LoadData(data);
        }

        DirectoryEntry GetAssociatedDirectoryObject(string newIdentifier, string associatedDN)
        {
            return GetAssociatedDirectoryObject(newIdentifier, associatedDN, null);
        }

        /// <summary>
        /// Resolves by SID first and by DN second; in both steps, if the value matches the cached
        /// object case-insensitively, the cache is reused instead of querying the directory again.
        /// </summary>
        DirectoryEntry GetAssociatedDirectoryObject(string newIdentifier, string associatedDN, string[] propertiesToLoad)
        {
            // Prefer to use identity to retrieve the dirctory object
            DirectoryEntry associatedObject = null;
            if (string.IsNullOrEmpty(newIdentifier))
            {
                associatedObject = null;
            }
            else
            {
                // With no cached object the old identifier is null, which never matches a
                // non-empty SID, so a search always runs.
                string oldIdentifier = m_associatedObject == null ? null : GetDirectoryObjectIdentifier(m_associatedObject);
                if (string.Compare(oldIdentifier, newIdentifier, true) != 0)
                {
                    associatedObject = propertiesToLoad == null ? GetDirectoryEntryFromIdentifier(newIdentifier, m_cims) : GetDirectoryEntryFromIdentifier(newIdentifier, m_cims, propertiesToLoad);
                }
                else
                {
                    associatedObject = m_associatedObject;
                }
            }

            // Reached when no SID was given or the SID search found nothing.
            if (associatedObject == null)
            {
                // Else use the managedby attribute to retrieve the directory object
                string oldDomDN = m_associatedObject == null ? null : DirectoryServices.GetDNFromLdapPath(m_associatedObject.Path);
                string newDomDN = associatedDN;
                // No SID and an empty or null DN give null.
                if (newDomDN == null || newDomDN.Length <= 0)
                {
                    associatedObject = null;
                }
                else
                {
                    if (string.Compare(oldDomDN, newDomDN, true) != 0)
                    {
                        // The path is built against the session's connection and opened with the
                        // session credentials.
                        string path = DirectoryServices.GetLdapPathFromDN(m_cims.GetConnection(), newDomDN);
                        associatedObject = propertiesToLoad == null ? DirectoryServices.GetDirectoryEntry(path, m_cims.UserName, m_cims.Password) : DirectoryServices.GetDirectoryEntry(path, m_cims.UserName, m_cims.Password, propertiesToLoad);
                    }
                    else
                    {
                        associatedObject = m_associatedObject;
                    }
                }
            }

            return associatedObject;
        }

        DirectoryEntry GetOriginalAssociatedDirectoryObject()
        {
            // Rebuilds the associated object as loaded: SID from the original data and DN from the
            // stored managedBy; if m_de has not been fetched yet, only the SID is used. Comparison
            // is still against the current cache, so a matching value returns the cached entry.
            Bind();
            string oldId = null;
            string oldDomDN = null;
            if (m_oldData != null)
            {
                oldId = m_oldData[ATTRIBUTE_PARENT_OBJECT].Value as string;
            }
            if (m_de != null)
            {
                oldDomDN = m_de.GetProperties(ADOBJECT_ATTRIBUTE_AD_OBJECT_DN).Value as string;
            }
            return GetAssociatedDirectoryObject(oldId, oldDomDN);
        }

        public void LoadData(SearchResult result)
        {
            // Feeds the data values, managedBy, schema version and name from the search result
            // into the common loader.
            LoadData(result.GetProperties(ADOBJECT_ATTRIBUTE_DATA), GetPropertyStringValue(result.GetProperties(ADOBJECT_ATTRIBUTE_AD_OBJECT_DN)), GetPropertyStringValue(result.GetProperties(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION)), GetPropertyStringValue(result.GetProperties(ADOBJECT_ATTRIBUTE_NAME)));
        }

        public void LoadData(DirectoryEntry entry)
        {
            LoadData(entry.GetProperties(ADOBJECT_ATTRIBUTE_DATA), GetPropertyStringValue(entry.GetProperties(ADOBJECT_ATTRIBUTE_AD_OBJECT_DN)), GetPropertyStringValue(entry.GetProperties(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION)), GetPropertyStringValue(entry.GetProperties(ADOBJECT_ATTRIBUTE_NAME)));
        }

        private void LoadData(ICollection data, string associatedDN, string schemaVersion, string name)
        {
            // Current data is reloaded in place while the original data becomes a fresh copy of
            // the raw values, so both start equal after every load.
            LoadData(data, ref m_data);
            m_oldData = new CimsData(data);
            m_schemaVersion = schemaVersion;
            m_name = name;
            m_managedBy = associatedDN;
            // Cleared so the next AssociatedObject access resolves from the newly loaded
            // parentLink and managedBy.
            m_associatedObject = null;
        }

        private void Bind()
        {
            // Loads only once; a null path or an entry that cannot be opened throws
            // ApplicationException, so accessors that bind can throw on an unsaved path-only
            // object.
            if (!m_isBinded)
            {
                DirectoryEntry entry = GetDirectoryEntry();
                if (entry == null)
                {
                    throw new ApplicationException("Failed to load the directory object");
                }
                LoadData(entry);
                m_isBinded = true;
            }
        }

        // Accessors
        public string Name
        {
            get { return m_name; }
            set { m_name = value;  }
        }

        public CimsData Data
        {
            // Binds first so a path-only object returns real data rather than null.
            get { Bind();  return m_data; }
        }

        public CimsData OriginalData
        {
            get { Bind(); return m_oldData; }
        }

        public string SchemaVersion
        {
            get { return m_schemaVersion; }
            set { m_schemaVersion = value; }
        }

        public DirectoryEntry AssociatedObject
        {
            get {
                // A resolved object is cached, but a null result is not, so each get on an
                // unresolvable object searches again.
                if (m_associatedObject == null)
                {
                    Bind();
                    string id = m_data[ATTRIBUTE_PARENT_OBJECT].Value as string;
                    m_associatedObject = GetAssociatedDirectoryObject(id, m_managedBy);
                }
                return m_associatedObject; 
            }
            set { 
                
                // Setting a non-null object only replaces the cache; parentLink in the data is
                // updated to its SID at Commit. Setting null also clears managedBy and the
                // parentLink item.
                m_associatedObject = value;
                if (m_associatedObject == null)
                {
                    Bind();
                    m_managedBy = null;
                    m_data[ATTRIBUTE_PARENT_OBJECT] = null;
                }
            }
        }

        public string AssociatedObjectPath
        {
            get
            {
                string objectPath = null;
                // Triggers the same lookup as AssociatedObject and returns its path, or null when
                // nothing resolves.
                DirectoryEntry associatedObject = AssociatedObject;
                if (associatedObject != null)
                {
                    objectPath = associatedObject.Path;
                }
                return objectPath;
            }
        }

        public bool IsReadable
        {
            get
            {
                // With no entry (unsaved object) this reports readable; otherwise
                // allowedAttributes must list both keywords and displayName.
                DirectoryEntry entry = GetDirectoryEntry();
                bool readable = true;
                if (entry != null)
                {
                    DirectoryEntryEx.RefreshCache(entry, new string[] {ADOBJECT_ATTRIBUTE_ALLOWED_ATTRIBUTES});
                    readable = readable && entry.GetProperties(ADOBJECT_ATTRIBUTE_ALLOWED_ATTRIBUTES) != null;
                    readable = readable && entry.GetProperties(ADOBJECT_ATTRIBUTE_ALLOWED_ATTRIBUTES).Contains(ADOBJECT_ATTRIBUTE_DATA);
                    readable = readable && entry.GetProperties(ADOBJECT_ATTRIBUTE_ALLOWED_ATTRIBUTES).Contains(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION);
                }

                return readable;
            }
        }

        public bool IsWritable
        {
            get
            {
                // Two cases: an unsaved object is writable if it can be created under the
                // container, an existing one if its keywords attribute can be written.
                bool writable = true;
                DirectoryEntry entry = GetDirectoryEntry();
                if (entry == null)
                {
                    // Creation requires a container that is not on a read-only domain controller
                    // and whose allowedChildClassesEffective includes serviceConnectionPoint.
                    writable = writable && m_container != null;
                    writable = writable && !DirectoryServices.IsDirectoryEntryOnRodc(m_container, m_cims.UserName, m_cims.Password);
                    if (writable)
                    {
                        DirectoryEntryEx.RefreshCache(m_container, new string[] { ALLOWED_CHILD_EFFECTIVE });
                        writable = writable && m_container.GetProperties(ALLOWED_CHILD_EFFECTIVE) != null;
                        writable = writable && m_container.GetProperties(ALLOWED_CHILD_EFFECTIVE).Contains(SCHEMA_CLASS_NAME);
                    }
                }else
                {
                    // An existing entry must not be on a read-only domain controller and must list
                    // keywords in allowedAttributesEffective for the current credentials.
                    writable = writable && !DirectoryServices.IsDirectoryEntryOnRodc(entry, m_cims.UserName, m_cims.Password);
                    if (writable)
                    {
                        DirectoryEntryEx.RefreshCache(entry, new string[] { ADOBJECT_ATTRIBUTE_ALLOWED_ATTRIBUTES_EFFECTIVE });
                        writable = writable && (entry.GetProperties(ADOBJECT_ATTRIBUTE_ALLOWED_ATTRIBUTES_EFFECTIVE) != null);
                        writable = writable && (entry.GetProperties(ADOBJECT_ATTRIBUTE_ALLOWED_ATTRIBUTES_EFFECTIVE).Contains(ADOBJECT_ATTRIBUTE_DATA));
                    }
                }

                return writable;
            }
        }

        public string ADsPath
        {
            get
            {
                return m_path;
            }
        }

        public string ID
        {
            get
            {
                return m_id;
            }
        }

        public bool IsDirty
        {
            get
            {
                // Checks run in order and stop contributing once one reports a change: missing
                // entry, object deleted from the directory, schema version, associated object,
                // name, then data values.
                bool dirty = false;
                DirectoryEntry entry = GetDirectoryEntry();
                dirty = dirty || entry == null;
                // Opens the path anew, bypassing the cached entry, to confirm the object still
                // exists in the directory.
                dirty = dirty || DirectoryServices.GetDirectoryEntry(entry.Path, m_cims.UserName, m_cims.Password) == null;
                dirty = dirty || m_schemaVersion != (entry.GetProperties(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION).Value as string);

                if (!dirty)
                {
                    // Associated objects are compared by GUID; one side resolving and the other
                    // not counts as a change.
                    DirectoryEntry oldAssociatedObject = GetOriginalAssociatedDirectoryObject();
                    DirectoryEntry newAssociatedObject = AssociatedObject;
                    
                    dirty = dirty || (newAssociatedObject == null && oldAssociatedObject != null);
                    dirty = dirty || (newAssociatedObject != null && oldAssociatedObject == null);
                    dirty = dirty || (newAssociatedObject != null && oldAssociatedObject != null && oldAssociatedObject.Guid != newAssociatedObject.Guid);
                }

                // Name is compared with the stored cn by exact, case-sensitive string equality.
                dirty = dirty || m_name != (entry.GetProperties(ADOBJECT_ATTRIBUTE_NAME).Value as string);
                if (!dirty)
                {
                    // Each in-memory value must appear among the directory's keywords; the test is
                    // one-way, so memory {a,b} against directory {a,b,c} counts as equal, while
                    // empty memory against any stored value counts as changed.
                    string[] newData = Data.GetData();
                    if (newData.Length != 0)
                    {
                        bool equal = true;
                        foreach (string val in newData)
                        {
                            equal = entry.GetProperties(ADOBJECT_ATTRIBUTE_DATA).Contains(val);
                            if (!equal) break;
                        }

                        if (!equal)
                        {
                            dirty = true;;
                        }
                    }else if (entry.GetProperties(ADOBJECT_ATTRIBUTE_DATA).Count > 0)
                    {
                        dirty = true;
                    }
                }
                return dirty;
            }
        }

        private void Rename(string name)
        {
            // The in-memory name changes even without an entry; with one, the entry is renamed to
            // the CN built from the name and the path updated to match.
            m_name = name;
            DirectoryEntry entry = GetDirectoryEntry();
            if (entry != null)
            {
                string cn = DirectoryServices.GetCNFromName( name);
                entry.Rename(cn);
                m_path = entry.Path;
                DirectoryEntryEx.RefreshCache(entry, REQUIRED_COMPUTED_ATTRIBUTES);
            }
        }

        public void MoveTo(DirectoryEntry container)
        {

            // An existing entry is moved only when its parent's GUID differs from the target's; an
            // unsaved object just records the container for Commit.
            DirectoryEntry entry = GetDirectoryEntry();
            if (entry != null)
            {
                if (entry.Parent.Guid != container.Guid)
                {

                    DirectoryEntry newEntry = DirectoryServices.MoveDirectoryEntry(entry, container, m_cims.UserName, m_cims.Password);
                    m_path = newEntry.Path;
                    // The moved entry replaces the cache so later calls use its new path.
                    m_de = newEntry;
                    DirectoryEntryEx.RefreshCache(newEntry, REQUIRED_COMPUTED_ATTRIBUTES);
                }
            }else
            {
                m_container = container;
            }
        }

        public void Refresh()
        {
            // Without an entry this does nothing; otherwise it rereads the required attributes and
            // reloads, discarding unsaved data and resetting the associated-object cache.
            DirectoryEntry entry = GetDirectoryEntry();
            if (entry != null)
            {
                DirectoryEntryEx.RefreshCache(entry, REQUIRED_ATTRIBUTES);
                LoadData(entry);
            }
        }

        public void Commit()
        {
            // Name checks come first so an empty or overlong name throws before any directory
            // change.
            if (m_name == null || m_name.Length <= 0)
            {
                throw new ApplicationException("Name cannot be empty");
            }

            if (m_name.Length > MAX_LENGTH_NAME)
            {
                throw new ApplicationException(string.Format("Length of name cannot exceed {0} characters", MAX_LENGTH_NAME));
            }
   
            // A missing entry is created as a child of the container but exists in the directory
            // only after the CommitChanges below.
            DirectoryEntry entry = GetDirectoryEntry();
            if (entry == null)
            {
                if (m_container == null)
                {
                    throw new ApplicationException("Failed to load the data object");
                }
                string cn = DirectoryServices.GetCNFromName(m_name);
                entry = m_container.Children.Add( cn, SCHEMA_CLASS_NAME);
                
            }

   
            // The schema version is written only when it differs from the stored value.
            if (entry.GetProperties(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION).Value as string != m_schemaVersion)
            {
                    entry.GetProperties(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION).Value = m_schemaVersion;
            }

            // Reading this may bind and resolve; the object's SID is then copied into parentLink
            // so the stored link follows the current associated object.
            DirectoryEntry associatedObject = AssociatedObject;
            bool foreign = false;
            if (associatedObject != null)
            {
                string associatedObjectStringSid = GetDirectoryObjectIdentifier(associatedObject);
                string oldId = Data[ATTRIBUTE_PARENT_OBJECT].Value as string;
                if (associatedObjectStringSid != oldId)
                {
                    Data[ATTRIBUTE_PARENT_OBJECT].Value = associatedObjectStringSid;
                }
            }
            // The cross-forest test runs only when no foreign flag is stored yet, and the flag is
            // saved only for schema version $CimsUserVersion2; when a flag is already stored, the
            // local foreign stays false.
            if (Data[ATTRIBUTE_FOREIGN].Value == null && associatedObject != null)
            {
                string associatedObjectServerName = DirectoryServices.GetServer(associatedObject);
                string entryServerName = DirectoryServices.GetServer(entry);
                Connection newFreg = m_cims.GetConnection( associatedObjectServerName);
                Connection entryFreg = m_cims.GetConnection( entryServerName);
                foreign = DirectoryServices.IsOnDifferentForest(associatedObjectServerName, newFreg, entryServerName, entryFreg);
                if ("$CimsUserVersion2".Equals(SchemaVersion, StringComparison.OrdinalIgnoreCase) && foreign)
                {
                    Data[ATTRIBUTE_FOREIGN].Value = foreign.ToString();
                }
            }
            // Keywords are replaced as a whole with the current values; empty data clears the
            // attribute instead of writing an empty list.
            string[] data = Data.GetData();
            if (data.Length != 0)
            {
                entry.GetProperties(ADOBJECT_ATTRIBUTE_DATA).Value = data;
            }else if (entry.GetProperties(ADOBJECT_ATTRIBUTE_DATA).Count > 0)
            {
                entry.GetProperties(ADOBJECT_ATTRIBUTE_DATA).Clear();
            }

            try
            {
                DirectoryEntryEx.CommitChanges(entry);
            }
            catch (COMException ex)
            {
                // This specific COM error code is reported as ObjectAlreadyExistsException naming
                // the container by its canonical name; any other COM error is rethrown unchanged.
                if (ex.ErrorCode == -2147019886)
                {
                    throw new ObjectAlreadyExistsException(m_name, DirectoryServices.GetCanonicalNameFromDN(DirectoryServices.GetDNFromLdapPath(m_container.Path)), string.Format("An attempt was made to add an object to the directory '{0}' with a name '{1}' that is already in use.",
                                    DirectoryServices.GetCanonicalNameFromDN(DirectoryServices.GetDNFromLdapPath(m_container.Path)), m_name));
                }else
                {
                    throw;
                }
            }

            // Renaming happens after the first commit, and only when the stored cn differs exactly
            // from the in-memory name.
            if (!String.Equals(entry.GetProperties(ADOBJECT_ATTRIBUTE_NAME).Value as string, m_name))
            {
                Rename( m_name);
            }

            try
            {
                // managedBy is written in a second commit only for a non-foreign associated object
                // whose DN differs, and only when the zone at the entry's grandparent uses one of
                // the two listed schemas.
                if (associatedObject != null && !foreign)
                {
                    string newDn = associatedObject.GetProperties(ADOBJECT_ATTRIBUTE_DN).Value as string;
                    if (string.Compare(newDn, entry.GetProperties(ADOBJECT_ATTRIBUTE_AD_OBJECT_DN).Value as string, true) != 0)
                    {
                        var zone = m_cims.GetZone(entry.Parent.Parent);
                        if (zone.Schema == ZoneSchema.Dynamic_Schema_2_0 || zone.Schema == ZoneSchema.DALRIVIK_RFC_2307)
                        {
                            entry.GetProperties(ADOBJECT_ATTRIBUTE_AD_OBJECT_DN).Value = newDn;
                            DirectoryEntryEx.CommitChanges(entry);
                        }
                    }
                }
            }
            catch (COMException ex)
            {
                // This specific error code is logged and the pending managedBy value dropped so
                // Commit completes; other COM errors propagate after the data has already been
                // saved.
                if (ex.ErrorCode == -2147016657)
                {
                    Trace.Warning("ManagedBy is not set for {0} : {1}", entry.Path, ex);
                    entry.GetProperties(ADOBJECT_ATTRIBUTE_AD_OBJECT_DN).Clear();
                }
                else
                {
                    throw;
                }
            }
            // The refreshed entry and its path are cached so later calls work on the object just
            // written, including one just created.
            DirectoryEntryEx.RefreshCache(entry, REQUIRED_ATTRIBUTES);
            
            m_path = entry.Path;
            m_de = entry;
        }

        public void  Delete()
        {
            // Without an entry there is nothing to delete. The cached entry and path remain set
            // after removal.
            DirectoryEntry entry = GetDirectoryEntry();
            if (entry != null)
            {
                DirectoryEntry owner = entry.Parent;
                try
                {
                    DirectoryEntryEx.Remove(entry);
                }
                catch (UnauthorizedAccessException ex)
                {
                    // The zone named in the message is taken from the entry's grandparent path,
                    // and the access error is rethrown with that message and the original as inner
                    // exception.
                    string message = string.Format("Insufficient access rights to remove the profile in zone '{0}'", DirectoryServices.GetCanonicalNameFromDN(owner.Parent.Path));
                    Trace.Error(message, ex);
                    throw new UnauthorizedAccessException(message, ex);
                }
            }
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            // Opens the path with session credentials and the required attributes; a null path
            // returns null, and a null load is not cached, so the next call tries again.
            if (m_de == null && m_path != null)
            {
                m_de = DirectoryServices.GetDirectoryEntry(m_path, m_cims.UserName, m_cims.Password, REQUIRED_ATTRIBUTES);
            }
            return m_de;
        }
        public bool IsOrphan
        {
            get
            {
                // Reports orphaned only when no associated object resolves and a SID search for
                // the stored parentLink finds nothing; a failed search is logged and leaves the
                // result false.
                bool orphaned = false;
                Bind();
                if (AssociatedObject == null)
                {
                    string id = Data[ATTRIBUTE_PARENT_OBJECT].Value as string;
                    try
                    {
                        orphaned = m_cims.SearchBySid(id) == null;
                    }
                    catch (COMException ex)
                    {
                        Trace.Warning("IsOrphan search for sid error", ex);
                    }
                    catch (ApplicationException ex)
                    {
                        Trace.Warning("IsOrphan search for sid error", ex);
                    }
                }
                return orphaned;
            }
        }
        internal void BindAssociatedObject(string[] propertiesToLoad)
        {
            // Only the $CimsUserVersion2 and $CimsGroupVersion2 schema versions pick a required
            // attribute set; any other version returns without loading anything.
            string[] requiredAttributes;
            if ("$CimsUserVersion2".Equals(m_schemaVersion, StringComparison.OrdinalIgnoreCase))
            {
                requiredAttributes = User.RequiredAttributes;
            }
            else if ("$CimsGroupVersion2".Equals(m_schemaVersion, StringComparison.OrdinalIgnoreCase))
            {
                requiredAttributes = Group.RequiredAttributes;
            }
            else
            {
                return;
            }

            // Extra property names are merged into the required set without duplicates.
            List<string> needToLoad = new List<string>(requiredAttributes);
            if (propertiesToLoad != null)
            {
                foreach (var p in propertiesToLoad)
                {
                    if (!needToLoad.Contains(p))
                        needToLoad.Add(p);
                }
            }
             
            // An unresolved object is looked up with the merged list loaded; a cached one only has
            // those properties refreshed.
            if (m_associatedObject == null)
            {
                Bind();
                string id = m_data[ATTRIBUTE_PARENT_OBJECT].Value as string;
                m_associatedObject = GetAssociatedDirectoryObject(id, m_managedBy, needToLoad.ToArray());
            }
            else
            {
                DirectoryEntryEx.RefreshCache(m_associatedObject, needToLoad.ToArray());
            }
        } 
    }
}
