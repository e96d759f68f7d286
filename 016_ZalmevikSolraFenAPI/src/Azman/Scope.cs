/*
 * Represents an authorization scope stored as an msDS-AzScope object in an LDAP directory under a
 * store's application entry, and moves its name, display name, description and application data
 * between memory and the directory. A Scope comes either from Create, which marks it new with a
 * fresh GUID and no reference, or from an Open overload. Those fill it from a search result, a
 * directory entry, or the Id, Ref, Name, Description and AppData of a ComputerRoleInfo or
 * ComputerScopeInfo. Commit writes the fields back, first creating the object and three child
 * containers when it is new, and then sets the reference. Delete, GetContainer and GetScopeEntry
 * locate the directory object by the objectGUID held in that reference.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.API.EffectiveUsers;

namespace Zalmevik.SolraFen.API.Azman
{
    /// <summary>
    /// Instances are built only through the static Create and Open factories, since the constructor
    /// is private; the fields hold in-memory values until Commit writes them.
    /// </summary>
    class Scope
    {
        #region Private fields
        private Store m_store;      // The store to which this object belongs.
        private bool m_isNewObject; // Object needs to be created
        /// <summary>
        /// Has the form "&lt;objectGUID&gt;@&lt;domain&gt;", so a GUID G under domain D gives
        /// "G@D"; GetScopeEntry splits it on '@', and it stays null for a new scope until Commit
        /// fills it.
        /// </summary>
        private string m_scopeRef;  // the reference of this object, changes once is committed
        /// <summary>
        /// Also the cn of the directory object: Create generates it, Commit names the object and
        /// its auxiliary containers from it, and Open parses it back from cn.
        /// </summary>
        private Guid m_scopeId;     // The GUID of this object

        private string m_name;
        private string m_displayName;
        private bool m_displayNameSet; // DisplayName was set since the scope was opened
        private string m_desc;
        /// <summary>
        /// Keys compare case-insensitively, so "Key" and "key" are one entry; Open fills it through
        /// Helper.ParseApplicationData and Commit turns it back into one attribute string through
        /// Helper.ComposeApplicationData.
        /// </summary>
        private Dictionary<string, string> m_appdata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region Constructors
        private Scope()
        {
        }

        /// <summary>
        /// Create an empty scope object, the store parameter is necessary since a scope has to belong to a store
        /// </summary>
        /// <param name="store">the parent store of this scope object once is committed</param>
        /// <param name="name">the name of this scope, = name property</param>
        /// <param name="displayName">the display name of this scope, = displayName property</param>
        internal static Scope Create(Store store, string name, string displayName)
        {
            Scope scope = new Scope();
            scope.m_store = store;
            scope.m_isNewObject = true ;
            // No reference yet, because the directory object does not exist until Commit, which
            // then derives it from the server-assigned objectGUID.
            scope.m_scopeRef = null;
            // This GUID becomes the object's cn when committed and the suffix of its auxiliary
            // container names.
            scope.m_scopeId = Guid.NewGuid();
            scope.m_name = name;
            scope.m_desc = null;
            scope.m_displayName = displayName; 

            return scope;
        }

        /// <summary>
        /// Open an existing scope object from the server
        /// </summary>
        /// <param name="store">the store contains the scope</param>
        /// <param name="scopeResult">the search result from the server</param>
        /// <returns>the scope object or null if failed to find the scope with the specified params</returns>
        internal static Scope Open(Store store, SearchResult scopeResult)
        {
            Scope scope = null;

            // cn, objectGUID and the scope name are required; without any of them the path is
            // logged and null is returned, so callers must handle a null scope.
            if (scopeResult.Properties.Contains(ATTRIBUTE_CN) &&
                scopeResult.Properties.Contains(ATTRIBUTE_GUID) &&
                scopeResult.Properties.Contains(ATTRIBUTE_NAME)
                )
            {
                // cn holds the scope id as GUID text, the string Create generated, while
                // objectGUID is the server's 16-byte identifier from which the reference is built.
                Guid id = new Guid((string)scopeResult.GetProperties(ATTRIBUTE_CN)[0]);
                Guid guid = new Guid((byte[])scopeResult.GetProperties(ATTRIBUTE_GUID)[0]);

                string domain = DirectoryServices.GetDomainNameFromLdapPath(scopeResult.Path);
                
                scope = new Scope();
                scope.m_store = store;
                scope.m_scopeId = id;
                scope.m_isNewObject = false;
                // Same "<objectGUID>@<domain>" shape that Commit produces for a new scope, so
                // GetScopeEntry can parse either.
                scope.m_scopeRef = guid.ToString() + "@" + domain;
                scope.m_name = (string)scopeResult.GetProperties(ATTRIBUTE_NAME)[0];
                scope.m_displayName = (string)scopeResult.GetProperties(ATTRIBUTE_DISPLAY_NAME)[0];

                // The description is optional: it is taken only when the collection holds at least
                // one value, otherwise m_desc stays null.
                ResultPropertyValueCollection attributes = (ResultPropertyValueCollection)scopeResult.GetProperties(ATTRIBUTE_DESCRIPTION);
                if (attributes != null && attributes.Count > 0)
                {
                    scope.m_desc = (string)attributes[0];
                }

                // Application data is optional; when the attribute is absent the dictionary stays
                // empty.
                if (scopeResult.Properties.Contains(ATTRIBUTE_APPDATA))
                {
                    Helper.ParseApplicationData(scope.m_appdata, (string)scopeResult.GetProperties(ATTRIBUTE_APPDATA)[0]);
                }

            }
            else
            {
                Trace.Warning("Corrupted DZ scope: missing rdn/objectGUID/msDS-AzScopeName,\n\tpath: {0}", scopeResult.Path);
            }

            return scope;
        }

        /// <summary>
        /// Open an existing scope object from the server
        /// </summary>
        /// <param name="store">the store contains the scope</param>
        /// <param name="scopeEntry">the search result from the server</param>
        /// <returns>the scope object or null if failed to find the scope with the specified params</returns>
        internal static Scope Open(Store store, DirectoryEntry scopeEntry)
        {
            Trace.Verbose("Open DZ scope, scope path: {0}", scopeEntry.Path);

            Scope scope = null;

            // Same checks as the SearchResult overload; the description is optional, so a scope
            // without it keeps a null description.
            if (scopeEntry.Properties.Contains(ATTRIBUTE_CN) &&
                scopeEntry.Properties.Contains(ATTRIBUTE_NAME) &&
                scopeEntry.Properties.Contains(ATTRIBUTE_GUID)
                )
            {
                // A DirectoryEntry property exposes its single value through Value, where the
                // SearchResult overload indexes the first element.
                Guid id = new Guid((string)scopeEntry.GetProperties(ATTRIBUTE_CN).Value);
                Guid guid = new Guid((byte[])scopeEntry.GetProperties(ATTRIBUTE_GUID).Value);

                string domain = DirectoryServices.GetDomainNameFromLdapPath(scopeEntry.Path);

                scope = new Scope();
                scope.m_store = store;
                scope.m_scopeId = id;
                scope.m_isNewObject = false;
                scope.m_scopeRef = guid.ToString() + "@" + domain;
                scope.m_name = (string)scopeEntry.GetProperties(ATTRIBUTE_NAME).Value;
                scope.m_displayName = (string)scopeEntry.GetProperties(ATTRIBUTE_DISPLAY_NAME).Value;
                if (scopeEntry.Properties.Contains(ATTRIBUTE_DESCRIPTION))
                {
                    scope.m_desc = (string)scopeEntry.GetProperties(ATTRIBUTE_DESCRIPTION).Value;
                }

                if (scopeEntry.Properties.Contains(ATTRIBUTE_APPDATA))
                {
                    Helper.ParseApplicationData(scope.m_appdata, (string)scopeEntry.GetProperties(ATTRIBUTE_APPDATA).Value);
                }
            }
            else
            {
                Trace.Warning("Corrupted DZ scope: missing rdn/objectGUID/msDS-AzScopeName,\n\tpath: {0}", scopeEntry.Path);
            }

            return scope;
        }

        /// <summary>
        /// Builds a scope from already-fetched role info without a directory lookup. Ref is used as
        /// the reference as is, so it must have the "&lt;objectGUID&gt;@&lt;domain&gt;" shape that
        /// GetScopeEntry splits. The display name is a fixed literal rather than a value read from
        /// cr.
        /// </summary>
        internal static Scope Open(Store store, ComputerRoleInfo cr)
        {
            Scope scope = new Scope();
             scope.m_store = store;
             scope.m_scopeId = cr.Id;
             scope.m_isNewObject = false;
             scope.m_scopeRef = cr.Ref;
             scope.m_name = cr.Name;
             scope.m_displayName = "$CimsAccessZone1";
             scope.m_desc = cr.Description;
            // Application data is parsed only when present; otherwise the dictionary stays empty.
            if (!string.IsNullOrEmpty(cr.AppData))
            {
                Helper.ParseApplicationData(scope.m_appdata, cr.AppData);
            }

            return scope;
        }

        /// <summary>
        /// Same as the ComputerRoleInfo overload, fed from a ComputerScopeInfo.
        /// </summary>
        internal static Scope Open(Store store, ComputerScopeInfo cs)
        {
            Scope scope = new Scope();
            scope.m_store = store;
            scope.m_scopeId = cs.Id;
            scope.m_isNewObject = false;
            scope.m_scopeRef = cs.Ref;
            scope.m_name = cs.Name;
            scope.m_displayName = "$CimsAccessZone1";
            scope.m_desc = cs.Description;
            if (!string.IsNullOrEmpty(cs.AppData))
            {
                Helper.ParseApplicationData(scope.m_appdata, cs.AppData);
            }

            return scope;
        }


        /// <summary>
        /// Open an existing scope object from the server
        /// </summary>
        /// <param name="cims">the instance contains the related store</param>
        /// <param name="scopeEntry">the search result from the server</param>
        /// <returns>the scope object or null if failed to find the scope with the specified params</returns>
        internal static Scope Open(Cims cims, DirectoryEntry scopeEntry)
        {
            // Resolves the owning store from the scope's path first, so a path that cannot be
            // mapped to a zone throws ApplicationException before any attribute is read.
            return Scope.Open(Scope.GetStoreFromScope(cims, scopeEntry.Path), scopeEntry);
        }

        /// <summary>
        /// Open an existing scope object from the server
        /// </summary>
        /// <param name="cims">the instance contains the related store</param>
        /// <param name="scopeResult">the search result from the server</param>
        /// <returns>the scope object or null if failed to find the scope with the specified params</returns>
        internal static Scope Open(Cims cims, SearchResult scopeResult)
        {
            return Scope.Open(Scope.GetStoreFromScope(cims, scopeResult.Path), scopeResult);
        }

        /// <summary>
        /// Finds the store a scope belongs to by walking up from the scope's LDAP path to its zone
        /// and opening the store on that zone's directory entry.
        /// </summary>
        private static Store GetStoreFromScope(Cims cims, string scopePath)
        {
            // structure: application domain > application entry > scope objects
            Store store = null;
            try
            {
                // ScopePath -> App DN -> Zone DN
                string zonedn = DirectoryServices.GetParentDN(DirectoryServices.GetParentDN(DirectoryServices.GetParentDN(scopePath)));
                // Three GetParentDN steps lead from the scope path up to the zone's DN, which is
                // resolved to a zone here.
                IZone zone = cims.GetZoneByPath(zonedn);
                store = Store.Open((Zone)zone, zone.GetDirectoryEntry());
            }
            catch (InvalidOperationException e)
            {
                // Both handled exception types are rethrown as ApplicationException whose message
                // carries the DN rather than the full LDAP path; other exception types pass
                // through unchanged.
                Trace.Warning("Invalid scope path: " + scopePath, e);
                throw new ApplicationException("Failed to get DZ store from scope DN: " + DirectoryServices.GetDNFromLdapPath(scopePath), e);
            }
            catch (ApplicationException e)
            {
                Trace.Warning("Failed to get DZ store from scope DN: " + scopePath, e);
                throw new ApplicationException("Failed to get DZ store from scope DN: " + DirectoryServices.GetDNFromLdapPath(scopePath), e);
            }

            return store;
        }

        #endregion

        #region public properties

        public Store Store { get { return m_store; } }
        /// <summary>
        /// Null for an uncommitted scope; after Open or Commit it is the
        /// "&lt;objectGUID&gt;@&lt;domain&gt;" reference.
        /// </summary>
        public string Key { get { return m_scopeRef; } }

        public string Name
        {
            get { return m_name; }

            set
            {
                // Null and empty both throw ArgumentException; any other string is accepted and
                // written on the next Commit.
                if ((value == null) || (value.Length == 0))
                {
                    throw new ArgumentException("Name cannot be null or empty");
                }

                m_name = value;
            }
        }

        public string DisplayName
        {
            get { return m_displayName; }

            set
            {
                // Null and empty both throw ArgumentNullException, named after the displayName
                // attribute.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentNullException(ATTRIBUTE_DISPLAY_NAME);
                }

                m_displayName = value;
                // Marks the display name for writing: for an existing scope, Commit writes it only
                // when this flag is set, so a display name read by Open is left as is otherwise.
                m_displayNameSet = true;
            }
        }

        public string Description
        {
            get { return m_desc; }
            // Null or empty is accepted and makes Commit clear the description attribute.
            set { m_desc = value; }

        }

        /// <summary>
        /// Returns the live dictionary, so changes made by callers are what Commit composes into
        /// the attribute.
        /// </summary>
        public Dictionary<string, string> ApplicationData { get { return m_appdata; } }

        #endregion

        #region Public methos

        /// <summary>
        /// Writes the in-memory fields to the directory. For a new scope it creates the object
        /// under the store's application entry, adds three auxiliary containers, then falls through
        /// to the shared update; for an existing scope it locates the object by objectGUID. Throws
        /// ObjectNotFoundException when the application entry or the scope cannot be found.
        /// </summary>
        public void Commit()
        {
            DirectoryEntry entry = null;
            if (m_isNewObject)
            {
                SearchResult container = m_store.GetApplicationEntry();
                if (container == null)
                {
                    throw new ObjectNotFoundException<Store>(m_store);
                }

                using (DirectoryEntry appEntry = container.GetDirectoryEntry())
                {
                    // The object is named by the scope id, and name and display name are set
                    // before its first commit so it is created with them.
                    entry = appEntry.Children.Add(
                                                DirectoryServices.GetCNFromName(m_scopeId.ToString()),
                                                Scope.CLASS);
                    entry.GetProperties(ATTRIBUTE_NAME).Value = m_name;
                    entry.GetProperties(ATTRIBUTE_DISPLAY_NAME).Value = m_displayName;
                    if (!string.IsNullOrEmpty(m_desc))
                    {
                        entry.GetProperties(ATTRIBUTE_DESCRIPTION).Value = m_desc;
                    }

                    // Creates the scope object on the server; the group, role and task containers
                    // below are then added as its children, each committed on its own.
                    DirectoryEntryEx.CommitChanges(entry);

                    // Create auxiliary containers
                    using (DirectoryEntry group = entry.Children.Add(DirectoryServices.GetCNFromName("AzGroupObjectContainer-" + m_scopeId.ToString()), "container"))
                    {
                        DirectoryEntryEx.CommitChanges(group);
                    }

                    using (DirectoryEntry role = entry.Children.Add(DirectoryServices.GetCNFromName("AzRoleObjectContainer-" + m_scopeId.ToString()), "container"))
                    {
                        DirectoryEntryEx.CommitChanges(role);
                    }

                    using (DirectoryEntry task = entry.Children.Add(DirectoryServices.GetCNFromName("AzTaskObjectContainer-" + m_scopeId.ToString()), "container"))
                    {
                        DirectoryEntryEx.CommitChanges(task);
                    }
                }
            }
            else
            {
                SearchResult scope = GetScopeEntry();
                if (scope == null)
                {
                    throw new ObjectNotFoundException<Scope>(this);
                }
                entry = scope.GetDirectoryEntry();
                // Loads the listed attributes into the entry's property cache before they are
                // changed below.
                entry.RefreshCache(REQUIRED_ATTRIBUTES);
            }

            if (entry != null)
            {
                using (entry)
                {
                    // Runs for both new and existing scopes; for a new one this rewrites the name
                    // and description already set before the first commit and adds the application
                    // data. The display name is written only once DisplayName has been set.
                    entry.GetProperties(ATTRIBUTE_NAME).Value = m_name;
                    if (m_displayNameSet)
                    {
                        entry.GetProperties(ATTRIBUTE_DISPLAY_NAME).Value = m_displayName;
                    }
                    if (!string.IsNullOrEmpty(m_desc))
                    {
                        entry.GetProperties(ATTRIBUTE_DESCRIPTION).Value = m_desc;
                    }
                    else
                    {
                        // An empty description removes the attribute instead of writing an empty
                        // string.
                        entry.GetProperties(ATTRIBUTE_DESCRIPTION).Clear();
                    }
                    // An empty composed string clears the attribute, but only when it currently
                    // holds a value; otherwise the string replaces it.
                    string appdata = Helper.ComposeApplicationData(m_appdata);
                    if (string.IsNullOrEmpty(appdata))
                    {
                        if (entry.GetProperties(ATTRIBUTE_APPDATA).Value != null)
                        {
                            entry.GetProperties(ATTRIBUTE_APPDATA).Clear();
                        }
                    }
                    else
                    {
                        entry.GetProperties(ATTRIBUTE_APPDATA).Value = appdata;
                    }

                    DirectoryEntryEx.CommitChanges(entry);

                    // Only after the changes are committed does a new scope get its reference,
                    // built from the server-assigned GUID and the entry's domain in the form Open
                    // produces. Clearing m_isNewObject makes later Commit and Delete calls look
                    // the object up instead of creating it again.
                    if (m_isNewObject)
                    {
                        m_scopeRef = entry.Guid.ToString() + "@" + DirectoryServices.GetDomainNameFromLdapPath(entry.Path);
                        m_isNewObject = false;
                    }
                }
            }
        }

        public void Delete()
        {
            // If this is a new object, nothing is created in the server.
            if (!m_isNewObject)
            {
                SearchResult entry = GetScopeEntry();
                if (entry == null)
                {
                    throw new ObjectNotFoundException<Scope>(this);
                }
                using (DirectoryEntry scopeEntry = entry.GetDirectoryEntry())
                {
                    // DeleteTree removes the scope together with its child objects, including the
                    // auxiliary containers Commit created.
                    DirectoryServices.DeleteTree(scopeEntry);
                }
            }
        }

        /// <summary>
        /// Looks the scope up by the objectGUID taken from the reference: for "G@D", G is parsed as
        /// the GUID and D is split off as the domain. Requires a committed or opened scope, since
        /// the reference is null before Commit, and returns null when no object matches.
        /// </summary>
        internal SearchResult GetScopeEntry()
        {
            SearchResult result = null;
            String[] tokens = m_scopeRef.Split(new char[] { '@' });
            Guid guid = new Guid(tokens[0]);
            String domain = tokens[1];

            // Get target store
            using (DirectorySearcherEx searcher = new DirectorySearcherEx(m_store.Cims.Server, m_store.Cims.UserName, m_store.Cims.Password))
            {
                // The search is aimed at a domain controller with the store's server and
                // credentials, and loads REQUIRED_ATTRIBUTES so the result holds every attribute
                // Open and Commit use.
                searcher.Target = DirectorySearcherEx.TargetType.DC;
                // objectGUID is matched as raw bytes from Guid.ToByteArray, the same binary form
                // Open reads back into a Guid.
                searcher.SearchFilter = SearchFilter.EqualityMatch(ATTRIBUTE_GUID, guid.ToByteArray());
                searcher.PropertiesToLoad.AddRange(REQUIRED_ATTRIBUTES);
                result = searcher.FindOne();
            }
            return result;
        }

        /// <summary>
        /// Finds the auxiliary container named prefix plus the scope id directly below the scope;
        /// the prefix "AzRoleObjectContainer-", for example, gives the role container Commit
        /// created. When the lookup returns null and createNew is true, the container is added and
        /// committed; otherwise the result is returned as is, possibly null.
        /// </summary>
        internal DirectoryEntry GetContainer(string prefix, bool createNew)
        {
            SearchResult scope = GetScopeEntry();
            if (scope == null)
            {
                throw new ObjectNotFoundException<Scope>(this);
            }

            // The DN is the container's CN followed by the scope's own DN from the search result.
            string dn = DirectoryServices.GetCNFromName(prefix + this.m_scopeId.ToString()) + "," + DirectoryServices.GetDNFromLdapPath(scope.Path);
            DirectoryEntry group = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(this.m_store.Cims.Server, dn),
                                            this.m_store.Cims.UserName, this.m_store.Cims.Password);
            if (group == null & createNew)
            {
                using (DirectoryEntry scopeEntry = scope.GetDirectoryEntry())
                {
                    group = scopeEntry.Children.Add(DirectoryServices.GetCNFromName(prefix + this.m_scopeId.ToString()), "container");
                    DirectoryEntryEx.CommitChanges(group);
                }
            }
            return group;

        }

        #endregion

        #region Constants
        /// <summary>
        /// LDAP class and attribute names; cn holds the scope id and objectGUID the server's
        /// identifier.
        /// </summary>
        internal const string CLASS = "msDS-AzScope";
        internal const string ATTRIBUTE_NAME = "msDS-AzScopeName";
        internal const string ATTRIBUTE_APPDATA = "msDS-AzApplicationData";
        internal const string ATTRIBUTE_GUID = "objectGUID";
        internal const string ATTRIBUTE_CN = "cn";
        internal const string ATTRIBUTE_DISPLAY_NAME = "displayName";
        internal const string ATTRIBUTE_DESCRIPTION = "description";

        /// <summary>
        /// Used both as the properties GetScopeEntry loads and as the attributes refreshed before
        /// an existing scope is updated.
        /// </summary>
        internal static string[] REQUIRED_ATTRIBUTES = new string[] { ATTRIBUTE_NAME, ATTRIBUTE_APPDATA, ATTRIBUTE_GUID, ATTRIBUTE_CN, ATTRIBUTE_DESCRIPTION, ATTRIBUTE_DISPLAY_NAME };
        #endregion
    }
}
