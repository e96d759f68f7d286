/*
 * Wraps one computer role, which is stored as a scope in a zone's authorization store, in a
 * COM-visible class. The factories either load an existing scope or build an unsaved role. An
 * existing scope is found by name among scopes whose display name starts with the version prefix.
 * Edits to name, description and group only change fields and a dirty flag until Commit validates
 * them, writes the scope and audits the outcome. The name the scope was loaded or last committed
 * under is kept apart from the edited name, so later lookups, renames and deletes find the stored
 * scope by that original name. Other members look up, create or list role assignments for users
 * and groups in the scope, and grant, list or check delegation rights for three defined tasks,
 * with ALL expanding to those three.
 */
using System;
using System.Collections;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

using Zalmevik.SolraFen.API;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.Dz;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.AD.Delegation;
using Zalmevik.SolraFen.Interface;

using DC = Zalmevik.SolraFen.API;
using DZ = Zalmevik.SolraFen.API.Dz.Role;
using Zalmevik.Cfw.Core;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    /// <summary>
    /// Represents a computer role.
    /// </summary>
    [ProgId("Zalmevik.SolraFen.ComputerRole")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class ComputerRole : IComputerRole
    {
        /// <summary>
        /// This value has three uses: the objectClass value that marks a group, the ApplicationData
        /// key under which the scope keeps the role's group as "sam@domain", and the parameter name
        /// reported by ArgumentNullException for group arguments.
        /// </summary>
        internal const string ATTR_GROUP = "group";
        /// <summary>
        /// Each lookup by name keeps only scopes whose display name starts with this prefix, so
        /// scopes without it are not treated as computer roles.
        /// </summary>
        internal const string AZ_VERSION_PREFIX = "$CimsAccessZone";
        /// <summary>
        /// Commit passes this to CreateScope for a new role. Because it begins with
        /// AZ_VERSION_PREFIX, the new scope matches the filter that the factories and GetScope use.
        /// </summary>
        internal const string CURRENT_AZ_VERSION = "$CimsAccessZone1";
        /// <summary>
        /// This is a constructed attribute computed per request for the bound credentials, so
        /// IsCreateRoleAssignmentAllowed requests it with RefreshCache before reading it.
        /// </summary>
        private const string ALLOWED_CHILD_CLASSES_EFF = "allowedChildClassesEffective";

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        private ComputerRole()
        {
            // The constructor is private, so instances come only from the factory methods, which
            // fill the fields through Initialize or InitCreate. InitCreate overwrites m_isCreate
            // with true for new roles.
            m_isCreate       = false;
        }

        /// <summary>
        /// Read-only
        /// The Key property gets the key of the computer role.
        /// </summary>
        public string Key
        {
            // m_key is set only by Initialize. A role built by Create therefore returns null here,
            // also after its Commit, because Commit does not assign m_key.
            get
            {
                return m_key;
            }
        }

        /// <summary>
        /// Finds a stored role by name. It returns null both when the store cannot be opened (that
        /// ApplicationException is swallowed) and when no prefixed scope has this name, so callers
        /// cannot tell the two cases apart.
        /// </summary>
        internal static ComputerRole CreateInstance(Zone zone, string name)
        {
            API.Azman.Scope scope = null;
            API.Azman.Store store = null;

            try
            {
                store = zone.GetDzStore(false);
            }
            catch(ApplicationException)
            {
                //
                // Zone maybe not in NG mode.. but we need still enumerate the computer role to list it in the utility..
                //
            }

            if (store != null)
            {
                // The prefix filter keeps scopes of other kinds out of the match, and FindOne
                // yields at most one scope.
                scope = store.GetScopeFilter().DisplayNameStartsWith(new string[] { AZ_VERSION_PREFIX }).NameEquals(name).FindOne();
            }

            ComputerRole cr = null;
            if (scope != null)
            {
                cr = new ComputerRole();
                // Initialize reads the group through GroupName, which runs its own GetScope lookup
                // by the original name.
                cr.Initialize(zone, scope);
            }

            return cr;
        }
        /// <summary>
        /// Wraps a scope that was already found; a null scope gives a null role rather than an
        /// exception.
        /// </summary>
        internal static ComputerRole CreateInstance(Zone zone, API.Azman.Scope scope)
        {
            ComputerRole cr = null;
            if (scope != null)
            {
                cr = new ComputerRole();
                cr.Initialize(zone, scope);
            }

            return cr;
        }
        /// <summary>
        /// Opens the scope that the directory entry refers to and takes the zone from that scope's
        /// store, so the caller needs no Zone object. The result is null when Scope.Open yields
        /// null.
        /// </summary>
        internal static ComputerRole CreateInstance(Cims cims, DirectoryEntry entry)
        {
            ComputerRole cr = null;
            API.Azman.Scope scope = API.Azman.Scope.Open(cims, entry);

            if (scope != null)
            {
                cr = CreateInstance(scope.Store.Zone, scope);
            }

            return cr;
        }

        /// <summary>
        /// Builds a role that exists only in memory. GetScope returns null for it, and nothing is
        /// written to the store until Commit succeeds.
        /// </summary>
        internal static ComputerRole Create(Zone zone, string name)
        {
            ComputerRole co = new ComputerRole();

            co.InitCreate(zone, name);

            return co;
        }
        /// <summary>
        /// Initializes a new computer role that is not yet stored
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="name"></param>
        private void InitCreate(Zone zone, string name)
        {
            // m_origName stays null, so GetScope returns null and Validate runs the name-in-use
            // check for whatever name is chosen. m_group, m_desc, m_key and m_fullname stay null
            // until they are set.
            m_isCreate = true;
            m_zone = zone;
            m_name = name;
            m_origName = null;            
        }

        /// <summary>
        /// Initializes the computer role from an existing scope
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="scope"></param>
        private void Initialize(Zone zone, API.Azman.Scope scope)
        {
            // Order matters here. m_zone and m_origName must be set before the GroupName
            // constructor runs, because it calls GetScope, which needs both and a false
            // m_isCreate.
            m_zone = zone;
            m_name = scope.Name;
            m_origName = scope.Name;
            m_desc = scope.Description;
            // For example, zone full name "Z" and scope name "web" give "Z/web". The value is
            // fixed here and is not rebuilt when Name changes.
            m_fullname = String.Format("{0}/{1}", m_zone.FullName, m_name);
            m_key = scope.Key;
            m_group = new GroupName(this);  // Note: Azman is lowercase independent.
        }

        #endregion

        #region Public members

        /// <summary>
        /// Looks the scope up afresh on each call, by m_origName, so a pending rename has no effect
        /// until Commit updates m_origName. Returns null for unsaved roles and when the store
        /// cannot be opened. Store-not-found and COM failures are rethrown as ApplicationException
        /// with the inner exception kept.
        /// </summary>
        internal API.Azman.Scope GetScope()
        {
            API.Azman.Scope scope = null;

            if (false == m_isCreate
                && false == String.IsNullOrEmpty(m_origName))
            {
                try
                {
                    API.Azman.Store store = null;
                    try
                    {
                        store = m_zone.GetDzStore(false);
                    }
                    catch(ApplicationException)
                    {
                        //
                        // Zone maybe not in NG mode.. but we need still enumerate the computer role to list it in the utility..
                        //
                    }

                    if (store != null)
                    {
                        scope = store.GetScopeFilter().DisplayNameStartsWith(new string[] { AZ_VERSION_PREFIX }).NameEquals(m_origName).FindOne();
                    }
                }
                catch (API.Azman.ObjectNotFoundException<API.Azman.Store> e)
                {
                    // The message uses the canonical name of the zone whose store is missing,
                    // taken from the exception's object.
                    throw new ApplicationException(String.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(e.Object.Zone.ADsPath)), e);
                }
                catch (COMException e)
                {
                    throw new ApplicationException(String.Format("Failed to get computer role. Reason: {0}", e.Message), e);
                }
            }

            return scope;
        }

        /// <summary>
        /// Exposes the attribute list that Scope needs, so a caller searching the directory can
        /// load those attributes before passing an entry to CreateInstance.
        /// </summary>
        public static string[] RequiredAttributes
        {
            get { return API.Azman.Scope.REQUIRED_ATTRIBUTES; }
        }

        /// <summary>
        /// Get the DE of the AzScope of the computer role
        /// </summary>
        /// <returns></returns>
        public DirectoryEntry GetDzScopeContainer()
        {
            // Returns null when the role is unsaved, the store is unavailable, or the scope yields
            // no search entry. Otherwise the caller receives a DirectoryEntry created from the
            // search result.
            DirectoryEntry result = null;
            API.Azman.Scope scope = GetScope();
            if (null != scope)
            {
                SearchResult se = scope.GetScopeEntry();
                if (null != se)
                {
                    result = se.GetDirectoryEntry();
                }
            }

            return result;
        }

        /// <summary>
        /// Get the DE of the RolesContainer of the computer role
        /// </summary>
        /// <returns></returns>
        public DirectoryEntry GetDzRolesContainer()
        {
            // Returns null in the same cases as GetDzScopeContainer, since both begin with
            // GetScope; the container name prefix and false flag go to GetContainer unchanged.
            DirectoryEntry result = null;
            API.Azman.Scope scope = GetScope();
            if (null != scope)
            {
                result = scope.GetContainer("AzRoleObjectContainer-", false);
            }
            return result;
        }

        public bool IsCreateRoleAssignmentAllowed()
        {
            // Returns true only if the roles container exists and msDS-AzRole is among the classes
            // the current credentials may create under it. This answers whether a role object
            // could be created there without trying to create one.
            bool result = false;

            DirectoryEntry container = GetDzRolesContainer();
            if (null != container)
            {
                // Without this refresh the constructed attribute is absent from the property
                // cache, and the Contains test below would always be false.
                DirectoryEntryEx.RefreshCache(container, new string[] { ALLOWED_CHILD_CLASSES_EFF });
                result = DirectoryEntryEx.GetProperties(container, ALLOWED_CHILD_CLASSES_EFF).Contains("msDS-AzRole");
            }
            return result;
        }

        /// <summary>
        /// Set only by Initialize, so it is null for a role built by Create; the Group setter
        /// passes it into error messages.
        /// </summary>
        internal string FullName { get { return m_fullname; } }

        /// <summary>
        /// Sets or gets the name of this computer role.
        /// </summary>
        public string Name
        {
            // Returns the edited name, which can differ from the name the scope is still stored
            // under until Commit.
            get
            {
                return m_name;
            }
            set
            {
                // A change in letter case alone does not mark the role dirty, because the compare
                // ignores case. An earlier change to the description or group stays marked.
                m_dirty |= 0 != String.Compare(m_name, value, true);
                m_name = value;
            }
        }

        /// <summary>
        /// Sets or gets the description of this computer role.
        /// </summary>
        public string Description
        {
            get
            {
                return m_desc;
            }
            set
            {
                // Any assignment marks the role dirty, even one with the same text, so the next
                // Commit rewrites the scope.
                m_desc = value;
                m_dirty = true;
            }
        }

        public string PreferredServer
        {
            // Returns the server of the Cims object behind the zone's store, or null when the
            // store cannot be opened, since that ApplicationException is swallowed.
            get
            {
                string server = null;
                try
                {
                    server = m_zone.GetDzStore(false).Cims.Server;
                }
                catch (ApplicationException)
                {
                    //
                    // Zone maybe not in NG mode.. but we need still enumerate the computer role to list it in the utility..
                    //
                }

                return server;
            }
        }

        public bool IsOrphan
        {
            // True when no group is set or GetGroup finds no matching group. Each read runs a
            // directory search.
            get { return GetGroup() == null; }
        }

        public string Group
        {
            // A role with no group reads as an empty string. A group loaded from stored data
            // without a domain reads as "Ops@", because ToString joins both parts even when one is
            // null.
            get { return m_group == null ? string.Empty : m_group.ToString(); }
            set
            {
                // Both sides are normalised before comparing: null becomes empty and the new value
                // is trimmed. The comparison ignores case, so assigning "ops@sales" over
                // "Ops@Sales" changes nothing and leaves the dirty flag alone.
                string oldGroup = m_group == null ? string.Empty : m_group.ToString();
                string newGroup = value == null ? string.Empty : value.Trim();

                if (0 != String.Compare(newGroup, oldGroup, true))
                {
                    // GroupName throws FormatException when the value has no domain part.
                    // "Ops@sales" is accepted, but "Ops", "@sales" (the empty part is dropped,
                    // leaving only "sales") and a non-empty value without "@" all throw, leaving
                    // m_group and m_dirty unchanged. Assigning "" when no group exists compares
                    // equal and does not throw.
                    m_group = new GroupName(newGroup, FullName);
                    m_dirty = true;
                }
            }
        }

        public DirectoryEntry GetGroup()
        {
            // Searches through a DC of the group's domain with the zone's credentials, over the
            // whole subtree and with the GC target, for an object of class group whose
            // sAMAccountName equals the stored Sam. Returns null when no group is set or nothing
            // matches; Validate disposes the entry it receives.
            DirectoryEntry result = null;
            if (null != m_group)
            {
                Cims cims = m_zone.Cims;
                using (DirectorySearcherEx deSearcher = new DirectorySearcherEx(cims.GetDcOnDomain(m_group.Domain), cims.UserName, cims.Password))
                {
                    deSearcher.SearchFilter
                        = SearchFilter.And(
                        SearchFilter.EqualityMatch("objectClass", ATTR_GROUP),
                        SearchFilter.EqualityMatch("sAMAccountName", m_group.Sam));
                    deSearcher.SearchScope = SearchScope.Subtree;
                    deSearcher.Target = DirectorySearcherEx.TargetType.GC;

                    SearchResult sr = deSearcher.FindOne();
                    // Only the first match is used; null when the search finds nothing.
                    result = sr == null ? null : sr.GetDirectoryEntry();
                }
            }
            return result;
        }

        public IHierarchicalZone Zone { get { return m_zone; } }

        /// <summary>
        /// Add a new access group to this computer role
        /// </summary>
        /// <param name="group"></param>
        /// <returns></returns>
        public IAzRoleAssignment AddAccessGroup(DirectoryEntry group)
        {
            // Reads the entry's distinguished name and objectClass values, rejects anything whose
            // objectClass does not include group, then creates a group-type assignment in this
            // role for that DN.
            if (null == group)
            {
                throw new ArgumentNullException(ATTR_GROUP);
            }

            // The DN is read from the property's Value, while the SearchResult overload takes
            // element 0 of its property collection.
            string dn = DirectoryEntryEx.GetProperties(group, "distinguishedName").Value as string;
            bool isGroup = DirectoryEntryEx.GetProperties(group, "objectClass").Contains(ATTR_GROUP);

            if (!isGroup)
            {
                // The DN is converted to a canonical name only to make the error message readable.
                string groupName = DirectoryServices.GetCanonicalNameFromDN(dn);
                throw new ApplicationException(String.Format("Cannot create access group because {0} is not a group.", groupName));
            }
            return API.Dz.AzRoleAssignment.Create(this, null, dn, TrusteeType.Group);
        }

        /// <summary>
        /// Add a new access group to this computer role
        /// </summary>
        /// <param name="group"></param>
        /// <returns></returns>
        public IAzRoleAssignment AddAccessGroup(SearchResult group)
        {
            // Performs the same check and creation as the DirectoryEntry overload, reading the
            // properties from the search result instead of from an entry.
            if (null == group)
            {
                throw new ArgumentNullException(ATTR_GROUP);
            }

            string dn = DirectoryEntryEx.GetProperties(group, "distinguishedName")[0] as string;
            bool isGroup = DirectoryEntryEx.GetProperties(group, "objectClass").Contains(ATTR_GROUP);

            if (!isGroup)
            {
                string groupName = DirectoryServices.GetCanonicalNameFromDN(dn);
                throw new ApplicationException(String.Format("Cannot create access group because {0} is not a group.", groupName));
            }
            return API.Dz.AzRoleAssignment.Create(this, null, dn, TrusteeType.Group);
        }

        /// <summary>
        /// Add a new access group to this computer role
        /// </summary>
        /// <param name="group"></param>
        /// <returns></returns>
        public IAzRoleAssignment AddAccessGroup(IADsGroup group)
        {
            // Converts the ADSI group to a DirectoryEntry without binding it and reuses the
            // DirectoryEntry overload, so the group check and the DN come from that path.
            if (null == group)
            {
                throw new ArgumentNullException(ATTR_GROUP);
            }
            return AddAccessGroup(DirectoryServices.GetDirectoryEntryNoBind(group));
        }

        /// <summary>
        /// Add a new access group to this computer role
        /// </summary>
        /// <param name="group"></param>
        /// <returns></returns>
        public IAzRoleAssignment AddAccessGroup(string group)
        {
            // Takes a DN and derives its domain. It builds an LDAP path to a DC of that domain,
            // opens the entry with that domain's connection credentials, and reuses the
            // DirectoryEntry overload. A null or empty DN is rejected with ArgumentNullException.
            if (String.IsNullOrEmpty(group))
            {
                throw new ArgumentNullException(ATTR_GROUP);
            }
            IAzRoleAssignment asg = null;
            string domain = DirectoryServices.GetDomainNameFromDN(group);
            string g = DirectoryServices.GetLdapPathFromDN(m_zone.Cims.GetDcOnDomain(domain), group);
            Connection c = m_zone.Cims.GetConnection(domain);

            using (DirectoryEntry de = DirectoryServices.GetDirectoryEntry(g, c.UserName, c.Password))
            {
                if (null == de)
                {
                    throw new ApplicationException(String.Format("Failed to create role assignment. Cannot find group {0}", DirectoryServices.GetCanonicalNameFromDN(group)));
                }
                // Reading NativeObject forces the entry to bind. A DN that does not exist or
                // cannot be reached therefore fails here with a COMException, not inside
                // AddAccessGroup.
                object o = de.NativeObject;
                // The entry is disposed when the using block ends, after the assignment has been
                // built from its DN.
                asg = AddAccessGroup(de);
            }
            return asg;
        }

        public IAzRoleAssignment GetAccessGroup(IRole role, DirectoryEntry group)
        {
            // Finds the assignment in this role's scope that names the group explicitly and grants
            // the given role. Returns null when there is none or when the store cannot be opened.
            // Not-found failures for the scope, role or store, and COM errors, are rethrown as
            // ApplicationException with a readable message.
            if (null == group)
            {
                throw new ArgumentNullException(ATTR_GROUP);
            }
            if (null == role)
            {
                throw new ArgumentNullException("role");
            }

            try
            {
                API.Azman.RoleAssignment asg = null;
                API.Azman.Store store = null;

                try
                {
                    store = m_zone.GetDzStore(false);
                }
                catch (ApplicationException)
                {
                    //
                    // Zone maybe not in NG mode.. but we need still enumerate the computer role to list it in the utility..
                    //
                }

                if (store != null)
                {
                    // Works from the entry's path, so that path must contain a DN that
                    // GetDNFromLdapPath can extract.
                    string dn = DirectoryServices.GetDNFromLdapPath(group.Path);
                    // The cast accepts only the API.Dz.Role implementation of IRole. Any other
                    // implementation throws InvalidCastException, which none of the catch clauses
                    // below converts.
                    API.Dz.Role internalRole = (API.Dz.Role)role;
                    // InScope receives whatever GetScope returns, which is null for an unsaved
                    // role. An ApplicationException raised by GetScope itself propagates
                    // unchanged, because the handlers below catch only not-found and COM
                    // exceptions.
                    asg = store.GetAssignmentFilter().InScope(GetScope()).ExplicitlyAssignedToGroup(dn).AssignedToRole(internalRole.InternalRole).FindOne();
                }
                // Wraps the raw assignment in the API type only when one was found.
                return asg == null ? null : API.Dz.AzRoleAssignment.Create(asg);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Scope> nf)
            {
                // nf.Object is the scope that could not be found; its store supplies the zone name
                // for the message.
                throw new ApplicationException(String.Format("Cannot find computer role {0} in zone {1}. It may be deleted already.", nf.Object.Name, nf.Object.Store.Zone.Name), nf);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Role> nf)
            {
                // The role name is shown through GetDisplayName rather than as the raw stored
                // name.
                throw new ApplicationException(String.Format("Cannot find role {0}/{1}. It may be deleted already.", API.Dz.Role.GetDisplayName(nf.Object.Name), nf.Object.Store.Zone.Name), nf);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Store> nf)
            {
                throw new ApplicationException(String.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(nf.Object.Zone.ADsPath)), nf);
            }
            catch (COMException e)
            {
                throw new ApplicationException(String.Format("Failed to get role assignment. Reason: {0}", e.Message),e);
            }
        }

        public IAzRoleAssignment GetAccessGroup(IRole role, SearchResult group)
        {
            // Performs the same lookup as the DirectoryEntry overload, taking the DN from the
            // search result's path.
            if (null == group)
            {
                throw new ArgumentNullException(ATTR_GROUP);
            }
            if (null == role)
            {
                throw new ArgumentNullException("role");
            }

            try
            {
                API.Azman.RoleAssignment asg = null;
                API.Azman.Store store = null;

                try
                {
                    store = m_zone.GetDzStore(false);
                }
                catch (ApplicationException)
                {
                    //
                    // Zone maybe not in NG mode.. but we need still enumerate the computer role to list it in the utility..
                    //
                }

                if (store != null)
                {
                    string dn = DirectoryServices.GetDNFromLdapPath(group.Path);
                    API.Dz.Role internalRole = (API.Dz.Role)role;
                    asg = store.GetAssignmentFilter().InScope(GetScope()).ExplicitlyAssignedToGroup(dn).AssignedToRole(internalRole.InternalRole).FindOne();
                }
                return asg == null ? null : API.Dz.AzRoleAssignment.Create(asg);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Scope> nf)
            {
                throw new ApplicationException(String.Format("Cannot find computer role {0} in zone {1}. It may be deleted already.", nf.Object.Name, nf.Object.Store.Zone.Name), nf);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Role> nf)
            {
                throw new ApplicationException(String.Format("Cannot find role {0}/{1}. It may be deleted already.", API.Dz.Role.GetDisplayName(nf.Object.Name), nf.Object.Store.Zone.Name), nf);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Store> nf)
            {
                throw new ApplicationException(String.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(nf.Object.Zone.ADsPath)), nf);
            }
            catch (COMException e)
            {
                throw new ApplicationException(String.Format("Failed to get role assignment. Reason: {0}", e.Message), e);
            }
        }

        /// <summary>
        /// Return IAzRoleAssignment, which is allocated with IADsGroup object
        /// </summary>
        /// <param name="role"></param>
        /// <param name="group"></param>
        /// <returns></returns>
        public IAzRoleAssignment GetAccessGroup(IRole role, IADsGroup group)
        {
            // Performs the same lookup, taking the DN from the ADSI object's ADsPath.
            if (null == group)
            {
                throw new ArgumentNullException(ATTR_GROUP);
            }
            if (null == role)
            {
                throw new ArgumentNullException("role");
            }

            try
            {
                API.Azman.RoleAssignment asg = null;
                API.Azman.Store store = null;

                try
                {
                    store = m_zone.GetDzStore(false);
                }
                catch (ApplicationException)
                {
                    //
                    // Zone maybe not in NG mode.. but we need still enumerate the computer role to list it in the utility..
                    //
                }

                if (store != null)
                {
                    string dn = DirectoryServices.GetDNFromLdapPath(group.ADsPath);
                    API.Dz.Role internalRole = (API.Dz.Role)role;

                    asg = store.GetAssignmentFilter().InScope(GetScope()).ExplicitlyAssignedToGroup(dn).AssignedToRole(internalRole.InternalRole).FindOne();
                }
                return asg == null ? null : API.Dz.AzRoleAssignment.Create(asg);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Scope> nf)
            {
                throw new ApplicationException(String.Format("Cannot find computer role {0} in zone {1}. It may be deleted already.", nf.Object.Name, nf.Object.Store.Zone.Name), nf);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Role> nf)
            {
                throw new ApplicationException(String.Format("Cannot find role {0}/{1}. It may be deleted already.", API.Dz.Role.GetDisplayName(nf.Object.Name), nf.Object.Store.Zone.Name), nf);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Store> nf)
            {
                throw new ApplicationException(String.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(nf.Object.Zone.ADsPath)), nf);
            }
            catch (COMException e)
            {
                throw new ApplicationException(String.Format("Failed to get role assignment. Reason: {0}", e.Message), e);
            }
        }

        /// <summary>
        /// Return IAzRoleAssignment, which is allocated with Distinguished Name string
        /// </summary>
        /// <param name="role"></param>
        /// <param name="group"></param>
        /// <returns></returns>
        public IAzRoleAssignment GetAccessGroup(IRole role, string group)
        {
            // Performs the same lookup, but uses the string directly as the DN, without parsing it
            // or checking that a group exists. An empty string is rejected first.
            if (String.IsNullOrEmpty(group))
            {
                throw new ArgumentNullException(ATTR_GROUP);
            }
            if (null == role)
            {
                throw new ArgumentNullException("role");
            }

            try
            {
                API.Azman.RoleAssignment asg = null;
                API.Azman.Store store = null;

                try
                {
                    store = m_zone.GetDzStore(false);
                }
                catch (ApplicationException)
                {
                    //
                    // Zone maybe not in NG mode.. but we need still enumerate the computer role to list it in the utility..
                    //
                }

                if (store != null)
                {
                    API.Dz.Role internalRole = (API.Dz.Role)role;

                    asg = store.GetAssignmentFilter().InScope(GetScope()).ExplicitlyAssignedToGroup(group).AssignedToRole(internalRole.InternalRole).FindOne();
                }
                return asg == null ? null : API.Dz.AzRoleAssignment.Create(asg);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Scope> nf)
            {
                throw new ApplicationException(String.Format("Cannot find computer role {0} in zone {1}. It may be deleted already.", nf.Object.Name, nf.Object.Store.Zone.Name), nf);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Role> nf)
            {
                throw new ApplicationException(String.Format("Cannot find role {0}/{1}. It may be deleted already.", API.Dz.Role.GetDisplayName(nf.Object.Name), nf.Object.Store.Zone.Name), nf);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Store> nf)
            {
                throw new ApplicationException(String.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(nf.Object.Zone.ADsPath)), nf);
            }
            catch (COMException e)
            {
                throw new ApplicationException(String.Format("Failed to get role assignment. Reason: {0}", e.Message),e);
            }
        }

        public IRoleAssignments GetAccessGroups()
        {
            // Delegates to RoleAssignments.CreateAzGroupAsgs with this role; GetUsers is its
            // counterpart for user assignments.
            return API.Dz.RoleAssignments.CreateAzGroupAsgs(this);
        }

        public IRoleAssignments GetRoleAssignments()
        {
            IRoleAssignments asgs;
            // Returns an empty collection rather than null when the role has no stored scope or
            // the store cannot be opened, so callers can enumerate the result without a null
            // check.
            API.Azman.Scope scope = GetScope();
            if (null == scope)
            {
                asgs = API.Dz.RoleAssignments.CreateEmpty();
            }
            else
            {
                asgs = API.Dz.RoleAssignments.Create(scope.Store.GetAssignmentFilter().InScope(scope));
            }
            return asgs;
        }

        public IRoleAssignment GetRoleAssignmentById(Guid id)
        {
            // Guid.Empty is rejected as if it were null. The method then takes the first
            // assignment from the collection built for this id, and returns null when that
            // collection is null or empty.
            if (Guid.Empty == id)
            {
                throw new ArgumentNullException("id");
            }
            IAzRoleAssignment result = null;
            API.Dz.RoleAssignments asgs = API.Dz.RoleAssignments.CreateAzAsgs(this, id);
            if (null != asgs)
            {
                foreach (IAzRoleAssignment asg in asgs)
                {
                    result = asg;
                    break;
                }
            }
            return result;
        }

        public IRoleAssignment GetRoleAssignment(IRole role, string dn)
        {
            // Uses the same first-or-null pattern as GetRoleAssignmentById, for assignments of the
            // given role to the given DN.
            if (null == role)
            {
                throw new ArgumentNullException("role");
            }
            if (String.IsNullOrEmpty(dn))
            {
                throw new ArgumentNullException("dn");
            }
            IAzRoleAssignment result = null;
            API.Dz.RoleAssignments asgs = API.Dz.RoleAssignments.CreateAzAsgs(this, role, dn);
            if (null != asgs)
            {
                foreach (IAzRoleAssignment asg in asgs)
                {
                    result = asg;
                    break;
                }
            }
            return result;
        }

        // assigned to "All Unix User"
        public IRoleAssignment GetRoleAssignmentToAllUnixUsers(IRole role)
        {
            // Filters the scope's assignments to the given role and the special all-Unix-users
            // principal. FirstOrDefault gives null when there is none, and the result is also null
            // for a role without a stored scope.
            if (null == role)
            {
                throw new ArgumentNullException("role");
            }

            IRoleAssignment asg = null;
            API.Azman.Scope scope = GetScope();
            if (null != scope)
            {
                asg = API.Dz.RoleAssignments.Create(scope.Store.GetAssignmentFilter().InScope(scope).AssignedToRole(((API.Dz.Role)role).InternalRole).AssignedToPrincipal(TrusteeType.AllUnixUser)).Cast<IRoleAssignment>().FirstOrDefault();
            }
            return asg;
        }

        // assigned to "All AD Users"
        public IRoleAssignment GetRoleAssignmentToAllADUsers(IRole role)
        {
            // Works like GetRoleAssignmentToAllUnixUsers, with the all-AD-users principal instead.
            if (null == role)
            {
                throw new ArgumentNullException("role");
            }
            IRoleAssignment asg = null;
            API.Azman.Scope scope = GetScope();
            if (null != scope)
            {
                asg = API.Dz.RoleAssignments.Create(scope.Store.GetAssignmentFilter().InScope(scope).AssignedToRole(((API.Dz.Role)role).InternalRole).AssignedToPrincipal(TrusteeType.AllADUsers)).Cast<IRoleAssignment>().FirstOrDefault();
            }
            return asg;
        }

        /// <summary>
        /// Create user role assignment
        /// </summary>
        /// <returns></returns>
        public IRoleAssignment AddRoleAssignment()
        {
            // Creates an assignment tied to this role with neither a trustee DN nor a known
            // trustee type.
            return API.Dz.AzRoleAssignment.Create(this, null, null, TrusteeType.Unknown);
        }

        #region Mainly for the C# command lets.

        /// <summary>
        /// Add a new user to this computer role
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public IAzRoleAssignment AddUser(DirectoryEntry user)
        {
            // Has the same shape as AddAccessGroup, but requires user among the objectClass values
            // and creates a User-type assignment. objectClass lists every class in the object's
            // chain, so objects of classes derived from user also pass.
            if (null == user)
            {
                throw new ArgumentNullException("user");
            }

            string dn = DirectoryEntryEx.GetProperties(user, "distinguishedName").Value as string;
            bool isUser = DirectoryEntryEx.GetProperties(user, "objectClass").Contains("user");

            if (!isUser)
            {
                string userName = DirectoryServices.GetCanonicalNameFromDN(dn);
                throw new ApplicationException(String.Format("Cannot create user role because {0} is not a user.", userName));
            }
            return API.Dz.AzRoleAssignment.Create(this, null, dn, TrusteeType.User);
        }

        /// <summary>
        /// Add a new user to this computer role
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public IAzRoleAssignment AddUser(SearchResult user)
        {
            // Performs the same check as the DirectoryEntry overload, reading distinguishedName as
            // element 0 of the search result's property collection.
            if (null == user)
            {
                throw new ArgumentNullException("user");
            }

            string dn = DirectoryEntryEx.GetProperties(user, "distinguishedName")[0] as string;
            bool isUser = DirectoryEntryEx.GetProperties(user, "objectClass").Contains("user");

            if (!isUser)
            {
                string userName = DirectoryServices.GetCanonicalNameFromDN(dn);
                throw new ApplicationException(String.Format("Cannot create user role because {0} is not a user.", userName));
            }
            return API.Dz.AzRoleAssignment.Create(this, null, dn, TrusteeType.User);
        }

        /// <summary>
        /// Add a new user to this computer role
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public IAzRoleAssignment AddUser(IADsUser user)
        {
            // Wraps the ADSI user in an unbound DirectoryEntry and reuses the DirectoryEntry
            // overload.
            if (null == user)
            {
                throw new ArgumentNullException("user");
            }
            return AddUser(DirectoryServices.GetDirectoryEntryNoBind(user));
        }

        /// <summary>
        /// Add a new user to this computer role
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public IAzRoleAssignment AddUser(string user)
        {
            // Resolves the DN through a DC and the connection credentials of its own domain, the
            // same way AddAccessGroup(string) does.
            if (String.IsNullOrEmpty(user))
            {
                throw new ArgumentNullException("user");
            }

            IAzRoleAssignment asg = null;
            string domain = DirectoryServices.GetDomainNameFromDN(user);
            string g = DirectoryServices.GetLdapPathFromDN(m_zone.Cims.GetDcOnDomain(domain), user);
            Connection c = m_zone.Cims.GetConnection(domain);

            using (DirectoryEntry de = DirectoryServices.GetDirectoryEntry(g, c.UserName, c.Password))
            {
                if (null == de)
                {
                    throw new ApplicationException(String.Format("Failed to create role assignment. Cannot find user {0}", DirectoryServices.GetCanonicalNameFromDN(user)));
                }
                // Binding through NativeObject makes a missing user fail here with a COMException
                // rather than later.
                object o = de.NativeObject;
                asg = AddUser(de);
            }
            return asg;
        }

        /// <summary>
        /// Return IAzRoleAssignment, which is allocated with DirectoryEntry object
        /// </summary>
        /// <param name="role"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public IAzRoleAssignment GetUser(IRole role, DirectoryEntry user)
        {
            // Performs the same lookup as GetAccessGroup, but matches assignments made explicitly
            // to the user's DN instead of a group's DN; it returns null when there is no match or
            // no store.
            if (null == user)
            {
                throw new ArgumentNullException("user");
            }
            if (null == role)
            {
                throw new ArgumentNullException("role");
            }

            try
            {
                API.Azman.RoleAssignment asg = null;
                API.Azman.Store store = null;

                try
                {
                    store = m_zone.GetDzStore(false);
                }
                catch (ApplicationException)
                {
                    //
                    // Zone maybe not in NG mode.. but we need still enumerate the computer role to list it in the utility..
                    //
                }

                if (store != null)
                {
                    string dn = DirectoryServices.GetDNFromLdapPath(user.Path);
                    API.Dz.Role internalRole = (API.Dz.Role)role;

                    asg = store.GetAssignmentFilter().InScope(GetScope()).ExplicitlyAssignedToUser(dn).AssignedToRole(internalRole.InternalRole).FindOne();
                }
                return asg == null ? null : API.Dz.AzRoleAssignment.Create(asg);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Scope> nf)
            {
                throw new ApplicationException(String.Format("Cannot find computer role {0} in zone {1}. It may be deleted already.", nf.Object.Name, nf.Object.Store.Zone.Name), nf);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Role> nf)
            {
                throw new ApplicationException(String.Format("Cannot find role {0}/{1}. It may be deleted already.", API.Dz.Role.GetDisplayName(nf.Object.Name), nf.Object.Store.Zone.Name), nf);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Store> nf)
            {
                throw new ApplicationException(String.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(nf.Object.Zone.ADsPath)), nf);
            }
            catch (COMException e)
            {
                throw new ApplicationException(String.Format("Failed to get role assignment. Reason: {0}", e.Message),e);
            }
        }

        /// <summary>
		/// Return IAzRoleAssignment, which is allocated with DirectorySearcher result
        /// </summary>
        /// <param name="role"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public IAzRoleAssignment GetUser(IRole role, SearchResult user)
        {
            // Performs the same user lookup, taking the DN from the search result's path.
            if (null == user)
            {
                throw new ArgumentNullException("user");
            }
            if (null == role)
            {
                throw new ArgumentNullException("role");
            }

            try
            {
                API.Azman.RoleAssignment asg = null;
                API.Azman.Store store = null;

                try
                {
                    store = m_zone.GetDzStore(false);
                }
                catch (ApplicationException)
                {
                    //
                    // Zone maybe not in NG mode.. but we need still enumerate the computer role to list it in the utility..
                    //
                }

                if (store != null)
                {
                    string dn = DirectoryServices.GetDNFromLdapPath(user.Path);
                    API.Dz.Role internalRole = (API.Dz.Role)role;

                    asg = store.GetAssignmentFilter().InScope(GetScope()).ExplicitlyAssignedToUser(dn).AssignedToRole(internalRole.InternalRole).FindOne();
                }
                return asg == null ? null : API.Dz.AzRoleAssignment.Create(asg);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Scope> nf)
            {
                throw new ApplicationException(String.Format("Cannot find computer role {0} in zone {1}. It may be deleted already.", nf.Object.Name, nf.Object.Store.Zone.Name), nf);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Role> nf)
            {
                throw new ApplicationException(String.Format("Cannot find role {0}/{1}. It may be deleted already.", API.Dz.Role.GetDisplayName(nf.Object.Name), nf.Object.Store.Zone.Name), nf);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Store> nf)
            {
                throw new ApplicationException(String.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(nf.Object.Zone.ADsPath)), nf);
            }
            catch (COMException e)
            {
                throw new ApplicationException(String.Format("Failed to get role assignment. Reason: {0}", e.Message), e);
            }
        }

        /// <summary>
        /// Return IAzRoleAssignment, which is allocated with IADsUser object
        /// </summary>
        /// <param name="role"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public IAzRoleAssignment GetUser(IRole role, IADsUser user)
        {
            // Here the role is checked before the user, so a call with both null reports role.
            if (null == role)
            {
                throw new ArgumentNullException("role");
            }
            if (null == user)
            {
                throw new ArgumentNullException("user");
            }

            try
            {
                API.Azman.RoleAssignment asg = null;
                API.Azman.Store store = null;

                try
                {
                    store = m_zone.GetDzStore(false);
                }
                catch (ApplicationException)
                {
                    //
                    // Zone maybe not in NG mode.. but we need still enumerate the computer role to list it in the utility..
                    //
                }

                if (store != null)
                {
                    string dn = DirectoryServices.GetDNFromLdapPath(user.ADsPath);
                    API.Dz.Role internalRole = (API.Dz.Role)role;

                    asg = store.GetAssignmentFilter().InScope(GetScope()).ExplicitlyAssignedToUser(dn).AssignedToRole(internalRole.InternalRole).FindOne();
                }
                return asg == null ? null : API.Dz.AzRoleAssignment.Create(asg);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Scope> nf)
            {
                throw new ApplicationException(String.Format("Cannot find computer role {0} in zone {1}. It may be deleted already.", nf.Object.Name, nf.Object.Store.Zone.Name), nf);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Role> nf)
            {
                throw new ApplicationException(String.Format("Cannot find role {0}/{1}. It may be deleted already.", API.Dz.Role.GetDisplayName(nf.Object.Name), nf.Object.Store.Zone.Name), nf);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Store> nf)
            {
                throw new ApplicationException(String.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(nf.Object.Zone.ADsPath)), nf);
            }
            catch (COMException e)
            {
                throw new ApplicationException(String.Format("Failed to get role assignment. Reason: {0}", e.Message), e);
            }
        }

        /// <summary>
        /// Return IAzRoleAssignment, which is allocated with Distinguished Name string
        /// </summary>
        /// <param name="role"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public IAzRoleAssignment GetUser(IRole role, string user)
        {
            // The string is used directly as the user DN in the assignment filter.
            if (null == role)
            {
                throw new ArgumentNullException("role");
            }
            if (String.IsNullOrEmpty(user))
            {
                throw new ArgumentNullException("user");
            }

            try
            {
                API.Azman.RoleAssignment asg = null;
                API.Azman.Store store = null;

                try
                {
                    store = m_zone.GetDzStore(false);
                }
                catch (ApplicationException)
                {
                    //
                    // Zone maybe not in NG mode.. but we need still enumerate the computer role to list it in the utility..
                    //
                }

                if (store != null)
                {
                    API.Dz.Role internalRole = (API.Dz.Role)role;
                    asg = store.GetAssignmentFilter().InScope(GetScope()).ExplicitlyAssignedToUser(user).AssignedToRole(internalRole.InternalRole).FindOne();
                }
                return asg == null ? null : API.Dz.AzRoleAssignment.Create(asg);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Scope> nf)
            {
                throw new ApplicationException(String.Format("Cannot find computer role {0} in zone {1}. It may be deleted already.", nf.Object.Name, nf.Object.Store.Zone.Name), nf);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Role> nf)
            {
                throw new ApplicationException(String.Format("Cannot find role {0}/{1}. It may be deleted already.", API.Dz.Role.GetDisplayName(nf.Object.Name), nf.Object.Store.Zone.Name), nf);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Store> nf)
            {
                throw new ApplicationException(String.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(nf.Object.Zone.ADsPath)), nf);
            }
            catch (COMException e)
            {
                throw new ApplicationException(String.Format("Failed to get role assignment. Reason: {0}", e.Message), e);
            }
        }

        public IRoleAssignments GetUsers()
        {
            // Delegates to RoleAssignments.CreateAzUserAsgs with this role, the user counterpart
            // of GetAccessGroups.
            return API.Dz.RoleAssignments.CreateAzUserAsgs(this);
        }

        public void Validate()
        {
            // Check name
            if (String.IsNullOrEmpty(m_name))
            {
                throw new ApplicationException(String.Format("Invalid computer role name. Computer role name cannot be empty."));
            }
            else if (!String.Equals(m_name, m_origName, StringComparison.OrdinalIgnoreCase) && IsExist(m_name))
            {
                // Reached when the name differs from the stored name ignoring case and the zone
                // already has a role with that name. A case-only rename skips the check, and a new
                // role (original name null) is always checked. Renaming "web" to "WEB" passes;
                // renaming "web" to "db" fails if "db" exists.
                throw new ApplicationException(String.Format("Computer role {0} already exists, please use a different name.", m_name));
            }

            // Check in zone
            m_zone.AssertNGZone("Create Computer Role");

            // Check scope
            API.Azman.Scope scope = GetScope();
            if (m_isCreate)
            {
                if (null != scope)
                {
                    throw new ApplicationException(String.Format("Duplicated computer role name {0} in zone {1}", m_name, m_zone.Name));
                }
            }
            else
            {
                if (null == scope)
                {
                    // A stored role whose scope can no longer be found by its original name fails
                    // here, including when the store cannot be opened.
                    throw new ApplicationException(String.Format("Cannot locate computer role {0} in zone {1}, this may already be deleted.", m_name, m_zone.Name));
                }
            }

            // Check if group is valid
            if (null == m_group)
            {
                // The group must have been loaded from the scope or assigned through Group.
                throw new ApplicationException("Please specify an AD group for this computer role.");
            }
            // The entry found is only checked for existence and then disposed.
            using (DirectoryEntry de = GetGroup())
            {
                if (null == de)
                {
                    throw new ApplicationException(String.Format("Cannot locate group {0}", Group));
                }
            }
        }

        private bool IsExist(string crName)
        {
            // Asks the zone for a role with this name; true when GetComputerRole returns non-null.
            bool result = false;
            if (null != m_zone.GetComputerRole(crName))
            {
                result = true;
            }
            return result;
        }

        public void Commit()
        {
            // Validate runs before the try block, so validation failures throw without any audit
            // record.
            Validate();

            // The operation type is chosen before the try so the failure handlers can record
            // whether a create or an update failed.
            DcAuditTrail.OpType type = m_isCreate?DcAuditTrail.OpType.Create:DcAuditTrail.OpType.Update;
            try
            {
                if (m_isCreate)
                {
                    // Creates the scope on the store obtained with argument true, unlike the false
                    // used by the lookups. It passes the role's name and CURRENT_AZ_VERSION, so
                    // the scope will later match the prefix filter.
                    API.Azman.Scope scope = m_zone.GetDzStore(true).CreateScope(m_name, CURRENT_AZ_VERSION);
                    scope.Description = m_desc;
                    // The group is stored under the group key in its "sam@domain" form, which is
                    // what GroupName parses when the role is loaded again.
                    scope.ApplicationData[ATTR_GROUP] = m_group.ToString();
                    scope.Commit();
                    // Updating m_origName and clearing both flags turns this object into a stored
                    // role. Later GetScope calls find the new scope, and Validate takes the
                    // existing-role path.
                    m_origName = scope.Name;
                    m_isCreate = false;
                    m_dirty = false;
                    new DcAuditTrail.ComputerRoleOperation().Success(type, Zone.FullName, Name);
                }
                else if (m_dirty)
                {
                    // The scope is fetched by the original name, which is how renaming works: the
                    // scope found under the old name receives the new name.
                    API.Azman.Scope scope = GetScope();
                    scope.Name = m_name;
                    scope.Description = m_desc;
                    scope.ApplicationData[ATTR_GROUP] = m_group.ToString();
                    scope.Commit();
                    // Later lookups use the committed name. If Commit throws before this line,
                    // m_origName still holds the old name and the role stays dirty.
                    m_origName = scope.Name;
                    m_dirty = false;
                    new DcAuditTrail.ComputerRoleOperation().Success(type, Zone.FullName, Name);
                }
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Scope> nf)
            {
                // A missing scope is audited under the zone and name taken from the exception's
                // scope object, then rethrown as ApplicationException.
                string s = String.Format("Cannot find computer role {0} in zone {1}. It may be deleted already.", nf.Object.Name, nf.Object.Store.Zone.FullName);
                new DcAuditTrail.ComputerRoleOperation().Failure(type, nf.Object.Store.Zone.FullName, nf.Object.Name, s);
                throw new ApplicationException(s, nf);
            }
            catch (API.Azman.ObjectNotFoundException<API.Azman.Store> nf)
            {
                string s = String.Format("Cannot find authorization data for zone {0}. It may be deleted already.", nf.Object.Zone.FullName);
                new DcAuditTrail.ComputerRoleOperation().Failure(type, nf.Object.Zone.FullName, Name, s);
                throw new ApplicationException(s, nf);
            }
            catch (COMException e)
            {
                new DcAuditTrail.ComputerRoleOperation().Failure(type, Zone.FullName, Name, e.Message);
                throw new ApplicationException(String.Format("Failed to commit computer role. Reason: {0}", e.Message), e);
            }
            catch(Exception e)
            {
                // Any other exception is audited and rethrown with throw; so its type and stack
                // trace are kept. The ApplicationExceptions thrown by the handlers above do not
                // reach this block, because an exception thrown in one catch clause is not handled
                // by its sibling clauses.
                new DcAuditTrail.ComputerRoleOperation().Failure(type, Zone.FullName, Name, e.Message);
                throw;
            }
        }

        public void Delete()
        {
            // Only a stored role is deleted. For an unsaved role, or when GetScope finds nothing,
            // the call does nothing and records nothing, and the object's fields are not reset
            // afterwards.
            if (false == m_isCreate)
            {
                try
                {
                    API.Azman.Scope scope = GetScope();
                    if (null != scope)
                    {
                        scope.Delete();
                        // The audit uses the current Name, which differs from the deleted scope's
                        // name if a rename was pending.
                        new DcAuditTrail.ComputerRoleOperation().Success(DcAuditTrail.OpType.Delete, Zone.FullName, Name);
                    }
                }
                catch (API.Azman.ObjectNotFoundException<API.Azman.Scope> nf)
                {
                    string s = String.Format("Cannot find computer role {0} in zone {1}. It may be deleted already.", nf.Object.Name, nf.Object.Store.Zone.FullName);
                    new DcAuditTrail.ComputerRoleOperation().Failure(DcAuditTrail.OpType.Delete, nf.Object.Store.Zone.FullName, nf.Object.Name, s);
                    throw new ApplicationException(s, nf);
                }
                catch (API.Azman.ObjectNotFoundException<API.Azman.Store> nf)
                {
                    string s = String.Format("Cannot find authorization data for zone {0}. It may be deleted already.", nf.Object.Zone.FullName);
                    new DcAuditTrail.ComputerRoleOperation().Failure(DcAuditTrail.OpType.Delete, nf.Object.Zone.FullName, Name, s);
                    throw new ApplicationException(s, nf);
                }
                catch (COMException e)
                {
                    new DcAuditTrail.ComputerRoleOperation().Failure(DcAuditTrail.OpType.Delete, Zone.FullName, Name, e.Message);
                    throw new ApplicationException(String.Format("Failed to delete computer role. Reason: {0}", e.Message), e);
                }
                catch(Exception e)
                {
                    new DcAuditTrail.ComputerRoleOperation().Failure(DcAuditTrail.OpType.Delete, Zone.FullName, Name, e.Message);
                    throw;
                }
            }
        }

        public void DelegateTask(IEnumerable<ComputerRoleDelegationTasks> tasks, IEnumerable<SecurityIdentifier> trustees)
        {
            // Checks the requested tasks and expands ALL to the defined tasks. It then commits
            // each task for every trustee in turn, auditing each success. The first failing commit
            // audits a failure for the trustees not yet in the success list and throws, so later
            // tasks are not attempted and earlier commits remain.
            List<ComputerRoleDelegationTasks> definedTasks = InitTasks();
            string invalidTasks = string.Empty;
            // invalidTasks collects every unknown task for the message. With unknown values X and
            // Y it becomes " 'X' 'Y'", giving "Cannot delegate invalid task 'X' 'Y'."
            bool isValidTasks = ValidateTasks(tasks, definedTasks, out invalidTasks);

            Dictionary<string, ITask> taskCollection = new Dictionary<string, ITask>();
            if (isValidTasks)
            {
                // When ALL is listed, any other tasks given with it are ignored and each defined
                // task is used once.
                if (tasks.Contains(ComputerRoleDelegationTasks.ALL))
                {
                    foreach (ComputerRoleDelegationTasks td in definedTasks)
                    {
                        taskCollection.Add(td.ToString(), GetDelegationTask(td));
                    }
                }
                else
                {
                    // Tasks are keyed by name, so a task listed twice makes Dictionary.Add throw
                    // ArgumentException before any commit runs.
                    foreach (ComputerRoleDelegationTasks td in tasks)
                    {
                        taskCollection.Add(td.ToString(), GetDelegationTask(td));
                    }
                }

                // Holds the SID strings committed so far; it is cleared only in the failure
                // handlers.
                List<string> succeededUserList = new List<string>();
                foreach (KeyValuePair<string, ITask> task in taskCollection)
                {
                    try
                    {
                        foreach (SecurityIdentifier trusteeSid in trustees)
                        {
                            task.Value.Commit(trusteeSid.ToString());
                            // A trustee counts as succeeded only after its Commit returns, so the
                            // trustee whose commit threw is still reported as failed.
                            succeededUserList.Add(trusteeSid.ToString());
                            ReportToEventsViewer(true, task.Key, trusteeSid.ToString(), null);
                        }
                    }
                    catch (LoadTaskException ex)
                    {
                        string recoverySeqMsg = String.Format("Failed to load delegation rights {0}.", task.Key);
                        string warnMsg = ex.Message;
                        // Line breaks are removed so the audited warning stays on one line.
                        if (warnMsg.Contains("\r\n"))
                        {
                            warnMsg = warnMsg.Replace("\r\n", string.Empty);
                        }
                        // Every trustee whose SID string is not in the success list is reported as
                        // failed for this task.
                        IEnumerable<object> restTrustees = from userSid in trustees.Cast<object>() where !succeededUserList.Contains(userSid.ToString()) select userSid;

                        foreach (object userSid in restTrustees)
                        {
                            ReportToEventsViewer(false, task.Key, userSid.ToString(), warnMsg);
                        }
                        succeededUserList.Clear();
                        // The thrown message names only the task and carries no inner exception;
                        // the underlying reason appears only in the audit records.
                        throw new ApplicationException(recoverySeqMsg);
                    }
                    catch (ApplicationException ex)
                    {
                        // Same handling as for LoadTaskException, for failures raised as
                        // ApplicationException.
                        string recoverySeqMsg = String.Format("Failed to load delegation rights {0}.", task.Key);
                        string warnMsg = ex.Message;
                        if (warnMsg.Contains("\r\n"))
                        {
                            warnMsg = warnMsg.Replace("\r\n", string.Empty);
                        }
                        IEnumerable<object> restTrustees = from userSid in trustees.Cast<object>() where !succeededUserList.Contains(userSid.ToString()) select userSid;
                        foreach (object userSid in restTrustees)
                        {
                            ReportToEventsViewer(false, task.Key, userSid.ToString(), warnMsg);
                        }
                        succeededUserList.Clear();
                        throw new ApplicationException(recoverySeqMsg);
                    }
                }
            }
            else
            {
                throw new ApplicationException(String.Format("Cannot delegate invalid task{0}.", invalidTasks));
            }
        }

        private void ReportToEventsViewer(bool isSucceeded, string task, string userSid, string warningMsg)
        {
            // Resolves the zone's canonical name and, through the zone's server, the trustee's
            // account name from the SID. It then records a success or, with the warning text, a
            // failure in the delegation audit trail.
            string cnRpname = DirectoryServices.GetCanonicalNameFromLdapPath(Zone.ADsPath);
            string userName = DirectoryServices.GetAccountNameFromSid(userSid, Zone.Cims.Server);

            if (isSucceeded)
            {
                new DcAuditTrail.ComputerRoleDelegation().Success(userName, task, cnRpname, Name);
            }
            else
            {
                new DcAuditTrail.ComputerRoleDelegation().Failiure(userName, task, cnRpname, Name, warningMsg);
            }
        }

        public ITask GetDelegationTask(ComputerRoleDelegationTasks task)
        {
            // Maps each of the three defined tasks to its delegation task object for this role.
            // ALL and any other value give null, so callers expand ALL before calling.
            ITask ret = null;
            switch(task)
            {
                case ComputerRoleDelegationTasks.RemoveComputerRole:
                    ret = ComputerRoleDelegation.GetRemoveComputerRoleTask(this);
                    break;

                case ComputerRoleDelegationTasks.ModifyComputerRole:
                    ret = ComputerRoleDelegation.GetModifyComputerRoleTask(this);
                    break;

                case ComputerRoleDelegationTasks.ManageRoleAssignments:
                    ret = ComputerRoleDelegation.GetManageRoleAssignmentsInComputerRoleTask(this);
                    break;
            }
            return ret;
        }

        private List<ComputerRoleDelegationTasks> InitTasks()
        {
            // Returns the defined tasks in a fixed order, which is the order ALL expands to when
            // delegating, listing and checking.
            return new List<ComputerRoleDelegationTasks>()
            {
                ComputerRoleDelegationTasks.ManageRoleAssignments,
                ComputerRoleDelegationTasks.ModifyComputerRole,
                ComputerRoleDelegationTasks.RemoveComputerRole
            };
        }

        private bool ValidateTasks(IEnumerable<ComputerRoleDelegationTasks> userSpecifiedTasks, List<ComputerRoleDelegationTasks> sysSpecifiedTasks, out string invalidTasks)
        {
            // ALL always passes; every other value must be in the defined list. Each failing value
            // adds a space and its quoted name to invalidTasks, and all failures are collected
            // rather than stopping at the first.
            bool result = true;
            invalidTasks = string.Empty;
            foreach (ComputerRoleDelegationTasks userTask in userSpecifiedTasks)
            {
                if (ComputerRoleDelegationTasks.ALL != userTask &&
                    !sysSpecifiedTasks.Contains(userTask))
                {
                    invalidTasks +=  " '" + userTask.ToString() + "'";
                    result = false;
                }
            }
            return result;
        }

        private IEnumerable<SecurityIdentifier> GetTrusteesOnDelegationTask(ComputerRoleDelegationTasks task, ComputerRoleGetDelegation compRoleGetDelegation)
        {
            // Returns null for any value outside the three defined tasks. GetDelegation passes
            // only validated defined tasks, so ALL never reaches this method.
            IEnumerable<SecurityIdentifier> result = null;
            switch(task)
            {
                case ComputerRoleDelegationTasks.RemoveComputerRole:
                    result = compRoleGetDelegation.GetTrusteeOnRemoveComputerRoleTask();
                    break;

                case ComputerRoleDelegationTasks.ModifyComputerRole:
                    result = compRoleGetDelegation.GetTrusteeOnModifyComputerRoleTask();
                    break;

                case ComputerRoleDelegationTasks.ManageRoleAssignments:
                    result = compRoleGetDelegation.GetTrusteeOnManageRoleAssignmentsInComputerRoleTask();
                    break;
            }return result;
        }

        private IEnumerable<ComputerRoleDelegationEffectiveTrustee> GetEffectiveTrusteesOnDelegationTask(DirectoryEntry[] trustees, ComputerRoleDelegationTasks task, ComputerRoleGetDelegation compRoleGetDelegation)
        {
            // Uses the same dispatch as GetTrusteesOnDelegationTask, but for effective trustees
            // among the given entries.
            IEnumerable<ComputerRoleDelegationEffectiveTrustee> result = null;
            switch (task)
            {
                case ComputerRoleDelegationTasks.RemoveComputerRole:
                    result = compRoleGetDelegation.GetEffectiveTrusteeOnRemoveComputerRoleTask(trustees);
                    break;

                case ComputerRoleDelegationTasks.ModifyComputerRole:
                    result = compRoleGetDelegation.GetEffectiveTrusteeOnModifyComputerRoleTask(trustees);
                    break;

                case ComputerRoleDelegationTasks.ManageRoleAssignments:
                    result = compRoleGetDelegation.GetEffectiveTrusteeOnManageRoleAssignmentsInComputerRoleTask(trustees);
                    break;
            }
            return result;
        }

        public IEnumerable<ComputerRoleDelegationTrustee> GetDelegation(IEnumerable<ComputerRoleDelegationTasks> tasks)
        {
            // This is an iterator, so validation and its ApplicationException for invalid tasks
            // run only when enumeration begins, not when the method is called. It yields one
            // record per SID per task; with ALL it walks each defined task once.
            List<ComputerRoleDelegationTasks> definedTasks = InitTasks();
            string invalidTasks = string.Empty;
            if (ValidateTasks(tasks, definedTasks, out invalidTasks))
            {
                // One ComputerRoleGetDelegation is shared across all tasks in the enumeration.
                ComputerRoleGetDelegation compRoleGetDelegation = new ComputerRoleGetDelegation(this);
                if (tasks.Contains(ComputerRoleDelegationTasks.ALL))
                {
                    foreach (ComputerRoleDelegationTasks task in definedTasks)
                    {
                        foreach (SecurityIdentifier sid in GetTrusteesOnDelegationTask(task, compRoleGetDelegation))
                        {
                            yield return new ComputerRoleDelegationTrustee() { Trustee = sid, ComputerRoleTask = task };
                        }
                    }
                }
                else
                {
                    foreach (ComputerRoleDelegationTasks task in tasks)
                    {
                        foreach (SecurityIdentifier sid in GetTrusteesOnDelegationTask(task, compRoleGetDelegation))
                        {
                            yield return new ComputerRoleDelegationTrustee() { Trustee = sid, ComputerRoleTask = task };
                        }
                    }
                }
            }
            else
            {
                throw new ApplicationException(String.Format("Cannot get invalid task{0}.", invalidTasks));
            }
        }

        public IEnumerable<ComputerRoleDelegationEffectiveTrustee> GetEffectiveDelegation(DirectoryEntry[] trustees, IEnumerable<ComputerRoleDelegationTasks> tasks)
        {
            // This is also an iterator with deferred validation. It yields the effective trustee
            // records returned for each selected task, in task order.
            List<ComputerRoleDelegationTasks> definedTasks = InitTasks();
            string invalidTasks = string.Empty;
            if (ValidateTasks(tasks, definedTasks, out invalidTasks))
            {
                ComputerRoleGetDelegation compRoleGetDelegation = new ComputerRoleGetDelegation(this);
                if (tasks.Contains(ComputerRoleDelegationTasks.ALL))
                {
                    foreach (ComputerRoleDelegationTasks task in definedTasks)
                    {
                        foreach (ComputerRoleDelegationEffectiveTrustee effTrustee in GetEffectiveTrusteesOnDelegationTask(trustees, task, compRoleGetDelegation))
                        {
                            yield return effTrustee;
                        }
                    }
                }
                else
                {
                    foreach (ComputerRoleDelegationTasks task in tasks)
                    {
                        foreach (ComputerRoleDelegationEffectiveTrustee effTrustee in GetEffectiveTrusteesOnDelegationTask(trustees, task, compRoleGetDelegation))
                        {
                            yield return effTrustee;
                        }
                    }
                }
            }
            else
            {
                throw new ApplicationException(String.Format("Cannot get invalid task{0}.", invalidTasks));
            }
        }

        /// <summary>
        /// Checks whether the given trustee has the effective delegation rights of a task.
        /// </summary>
        /// <param name="trustee"> the specific DirectoryEntry</param>
        /// <param name="task"> task, you want to check</param>
        /// <returns>if all the task includes the given DE</returns>
        public bool CheckEffectiveDelegationLegacy(DirectoryEntry trustee, ComputerRoleDelegationTasks task)
        {
            // Unlike GetDelegation, this check is eager, so an invalid task throws at the call.
            // For ALL, the trustee must be effective on every defined task; && stops at the first
            // false, so later tasks are not queried.
            bool isEffective = false;
            List<ComputerRoleDelegationTasks> definedTasks = InitTasks();
            string s;
            if (ValidateTasks(new ComputerRoleDelegationTasks[] { task }, definedTasks, out s))
            {
                ComputerRoleGetDelegation compRoleGetDelegation = new ComputerRoleGetDelegation(this);
                if (ComputerRoleDelegationTasks.ALL == task)
                {
                    if (null != definedTasks && definedTasks.Count > 0)
                    {
                        isEffective = true;
                        foreach (ComputerRoleDelegationTasks t in definedTasks)
                        {
                            isEffective = isEffective && CheckEffectiveOnDelegationTask(trustee, t, compRoleGetDelegation);
                        }
                    }
                }
                else
                {
                    isEffective = CheckEffectiveOnDelegationTask(trustee, task, compRoleGetDelegation);
                }
            }
            else
            {
                throw new ApplicationException(String.Format("Cannot get invalid task{0}.", s));
            }
            return isEffective;
        }

        private static bool CheckEffectiveOnDelegationTask(DirectoryEntry trustee, ComputerRoleDelegationTasks task, ComputerRoleGetDelegation crGetDelegation)
        {
            // False for any value outside the three defined tasks.
            bool sann = false;
            switch (task)
            {
                case ComputerRoleDelegationTasks.RemoveComputerRole:
                    sann = crGetDelegation.CheckEffectiveOnRemoveComputerRoleTask(trustee);
                    break;

                case ComputerRoleDelegationTasks.ModifyComputerRole:
                    sann = crGetDelegation.CheckEffectiveOnModifyComputerRoleTask(trustee);
                    break;

                case ComputerRoleDelegationTasks.ManageRoleAssignments:
                    sann = crGetDelegation.CheckEffectiveOnManageRoleAssignmentsTask(trustee);
                    break;
            }
            return sann;
        }
        #endregion Mainly for the C# command lets.

        #endregion

        #region Private data.

        /// <summary>
        /// Local data members, some exposed through public properties.
        /// </summary>
        private bool          m_isCreate;
        /// <summary>
        /// Set by changes to Name (except case-only changes), Description and Group. Only a
        /// successful Commit clears it, and while it is false Commit skips the update path.
        /// </summary>
        private bool          m_dirty;
        private string        m_name;
        /// <summary>
        /// The name the scope was loaded or last committed under. GetScope always searches by this
        /// name, never by m_name.
        /// </summary>
        private string        m_origName;
        private string        m_desc;
        /// <summary>
        /// Null for a new role until Group is set; for a loaded role it is parsed from the scope's
        /// stored group value.
        /// </summary>
        private GroupName     m_group;
        /// <summary>
        /// Private by default. The zone supplies the store, credentials and audit names for every
        /// operation.
        /// </summary>
        Zone                  m_zone;
        private string        m_fullname;
        private string        m_key;

        #region Nested type

        /// <summary>
        /// Represents group name
        /// </summary>
        class GroupName
        {
            public string Sam { get; set; }
            public string Domain { get; set; }
            /// <summary>
            /// Parses the stored group value of the role's scope: "Ops@sales" gives Sam "Ops" and
            /// Domain "sales". A missing key gives both parts null. A value without a domain, such
            /// as "Ops", leaves Domain null and is only traced, so loading a role never fails on
            /// bad group data.
            /// </summary>
            public GroupName(ComputerRole az)
            {
                Zalmevik.SolraFen.API.Azman.Scope scope = az.GetScope();
                string oriName = scope.ApplicationData.ContainsKey(ComputerRole.ATTR_GROUP) ? scope.ApplicationData[ComputerRole.ATTR_GROUP] : string.Empty;
                // RemoveEmptyEntries drops empty parts, so "@sales" yields only "sales", which
                // then becomes Sam. From "a@b@c" only "a" and "b" are kept.
                string[] names = oriName.Split(new string[] { "@" }, StringSplitOptions.RemoveEmptyEntries);
                Sam = names.Length > 0 ? names[0] : null;
                Domain = names.Length > 1 ? names[1] : null;
                if (string.IsNullOrEmpty(Domain))
                {
                    // out-dated data
                    Trace.Error("incorrect group {0} detected under computer role {1}", oriName, az.FullName);
                }
            }
            /// <summary>
            /// Uses the same parsing for a value set through Group, but a missing domain throws
            /// FormatException, so bad input is refused instead of stored.
            /// </summary>
            public GroupName(string samAtDomain, string azFullname)
            {
                string[] names = samAtDomain.Split(new string[] { "@" }, StringSplitOptions.RemoveEmptyEntries);
                Sam = names.Length > 0 ? names[0] : null;
                Domain = names.Length > 1 ? names[1] : null;
                if (string.IsNullOrEmpty(Domain))
                {
                    // in-correct format
                    string err = string.Format("incorrect group {0} detected under computer role {1}", samAtDomain, azFullname);
                    Trace.Error(err);
                    throw new System.FormatException(err);
                }
            }
            /// <summary>
            /// Rejoins the parts using the invariant culture. This is the exact text Commit stores
            /// and Group returns, so "a@b@c" comes back as "a@b".
            /// </summary>
            public override string ToString()
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}@{1}", Sam, Domain);
            }
        }
        #endregion
        #endregion

    } // End of ComputerRole class
}
