/*
 * Maps one role assignment stored as a directory object to an in-memory object that tracks which
 * role and which trustee it grants, and writes changes back. Instances come only from Create, for
 * a new unsaved assignment, or from one of the two Open overloads, which load an existing one from
 * a search result or a cached record. The trustee kind lives in the custom app-data dictionary
 * under the ptype key, so the TrusteeType getter, the trustee properties and Commit all read it
 * from there. Callers change Role, TrusteeDn, LocalTrustee or ApplicationData, then call Commit or
 * Delete; both resolve the stored entry through the guid@domain key.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Text.RegularExpressions;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API;
using Zalmevik.SolraFen.API.EffectiveUsers;

namespace Zalmevik.SolraFen.API.Azman
{

    internal class RoleAssignment
    {
        /// <summary>
        /// Object class given to the directory entry that Commit creates for a new assignment.
        /// </summary>
        internal const string CLASS = "msDS-AzRole";
        internal const string ATTRIBUTE_APPDATA = "msDS-AzApplicationData";
        /// <summary>
        /// Holds the DN of the role's entry; Commit writes it for a new assignment or after the
        /// Role setter ran.
        /// </summary>
        internal const string ATTRIBUTE_ROLE = "msDS-TasksForAzRole";
        /// <summary>
        /// Holds the DN, or a &lt;SID=...&gt; reference, of a User or Group trustee; it is cleared
        /// for every other trustee kind.
        /// </summary>
        internal const string ATTRIBUTE_MEMBERS = "msDS-MembersForAzRole";
        /// <summary>
        /// Holds the name of a local trustee, or one of the "all users" display names; it is
        /// cleared for User and Group trustees.
        /// </summary>
        internal const string ATTRIBUTE_LOCAL = "displayName";

        internal const string ATTRIBUTE_GUID = "objectGUID";
        /// <summary>
        /// App-data key whose value is one of the single-character type flags below; TrusteeType
        /// reads and writes it.
        /// </summary>
        internal const string ATTRIBUTE_PRINCIPAL_TYPE = "ptype";

        /// <summary>
        /// Prefix of the CN of each new entry, followed by a fresh GUID in Commit.
        /// </summary>
        internal const string NAME_PREFIX = "CRA_";

        /// <summary>
        /// Flags stored under ptype to record the trustee kind; the TrusteeType getter and setter
        /// map each flag to one enum value and back.
        /// </summary>
        internal const string GROUP_TYPE_FLAG = "g";
        internal const string USER_TYPE_FLAG = "u";

        internal const string LOCAL_GROUP_TYPE_FLAG = "%";
        internal const string LOCAL_USER_TYPE_FLAG = "#";

        internal const string ALL_UNIX_USER_TYPE_FLAG = "x";
        internal const string ALL_AD_USER_TYPE_FLAG = "a";

        /// <summary>
        /// Written to displayName in place of a trustee name when the assignment covers all users
        /// of a kind.
        /// </summary>
        internal const string ALL_AD_USER_DISPLAY_NAME = "allAD";
        internal const string ALL_UNIX_USER_DISPLAY_NAME = "allUnix";

        internal const string LOCAL_WINDOWS_GROUP_TYPE_FLAG = ":";
        internal const string LOCAL_WINDOWS_USER_TYPE_FLAG = "$";

        internal const string ALL_WINDOWS_USER_TYPE_FLAG = "w";
        internal const string ALL_WINDOWS_USER_DISPLAY_NAME = "allWindows";

        // The legal forms of a user name and of a group name
        // user@localhost, group@localhost
        private const string NAME_PATTERN = @"^%?[\.a-zA-Z0-9_-]+\$?@localhost$";

        //user#1023@localhost
        private const string ID_PATTERN = @"^#[0-9]+@localhost$";
        private const string UNIX_LOCAL_HOST = @"@localhost";

        // Store object that this assignment is created from
        private Store m_store;

        // Whether this assignment is brand new and not saved yet
        private bool m_isNewObject;

        // The reference of this assignment, empty if it's a new object
        private string m_assignRef;

        // Scope object
        private Scope m_scope;

        // Role object
        private Role m_role;
        /// <summary>
        /// Set by the Role setter and cleared by Commit once the role attribute has been written.
        /// </summary>
        private bool m_roleUpdated;
        /// <summary>
        /// Cleared by the Role setter, because a newly assigned role is no longer orphaned.
        /// </summary>
        private bool m_roleOrphaned;

        // Trustee dn 
        private string m_trusteeDn;
        /// <summary>
        /// For local trustee kinds, Open sets this when displayName is missing; the LocalTrustee
        /// setter clears it.
        /// </summary>
        private bool m_isTrusteeOrphaned;
        /// <summary>
        /// Set by the TrusteeDn setter; Commit rewrites the members attribute only when this is set
        /// or the object is new.
        /// </summary>
        private bool m_trusteeUpdated;

        //local trustee name
        private string m_localTrustee;
        /// <summary>
        /// Set by the LocalTrustee setter; Commit rewrites displayName only when this is set or the
        /// object is new.
        /// </summary>
        private bool m_localTrusteeUpdated;

        // custom data of this assignment
        private Dictionary<string, string> m_appdata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds an unsaved assignment whose key stays null until the first Commit. The trustee
        /// string goes to the DN field for User and Group and to the local name for the four local
        /// kinds; for any other kind it is dropped. TrusteeType is assigned last, which stores the
        /// flag in app data.
        /// </summary>
        internal static RoleAssignment Create(Store store, Scope scope, Role role, 
            string trustee, bool isRoleOrphaned, bool isTrusteeOrphaned, TrusteeType type)
        {
            var roleAssignment = new RoleAssignment();
            roleAssignment.m_store = store;
            roleAssignment.m_isNewObject = true;
            roleAssignment.m_assignRef = null;

            roleAssignment.m_scope = scope;

            roleAssignment.m_role = role;
            roleAssignment.m_roleUpdated = false;
            roleAssignment.m_roleOrphaned = isRoleOrphaned;

            // For the "all users" kinds and Unknown, neither trustee field is set, and Commit
            // needs neither of them.
            if (type == TrusteeType.User || type == TrusteeType.Group)
            {
                roleAssignment.m_trusteeDn = trustee;
            }
            else if (type == TrusteeType.LocalGroup || type == TrusteeType.LocalUser 
                || type == TrusteeType.LocalWindowsGroup || type == TrusteeType.LocalWindowsUser)
            {
                roleAssignment.m_localTrustee = trustee;
            }

            roleAssignment.m_isTrusteeOrphaned = isTrusteeOrphaned;
            roleAssignment.m_trusteeUpdated = false;
            roleAssignment.TrusteeType = type;

            return roleAssignment;
        }

        /// <summary>
        /// Loads an existing assignment from a search result and returns null, after a warning,
        /// when the result has no objectGUID.
        /// </summary>
        internal static RoleAssignment Open(Store store, Role role, Scope scope,
                string trusteeDn, SearchResult result, bool isRoleOrphaned, bool isTrusteeOrphaned)
        {
            RoleAssignment roleAssignment = null;

            if (result.Properties.Contains(ATTRIBUTE_GUID))
            {
                // It is said that query is very slow by guid, so we construct assignRef and bind it to 
                // the object move it to find one at run time.
                Guid guid = new Guid(
                    (byte[])DirectoryEntryEx.GetProperties(result, ATTRIBUTE_GUID)[0]);
                string domainName = DirectoryServices.GetDomainNameFromLdapPath(result.Path);

                roleAssignment = new RoleAssignment();
                roleAssignment.m_store = store;

                roleAssignment.m_isNewObject = false;
                // Builds the key as guid@domain, the form that GetAssignmentEntry splits again at
                // the '@'.
                roleAssignment.m_assignRef = guid.ToString() + "@" + domainName;

                roleAssignment.m_scope = scope;

                roleAssignment.m_role = role;
                roleAssignment.m_roleUpdated = false;
                roleAssignment.m_roleOrphaned = isRoleOrphaned;

                roleAssignment.m_trusteeDn = trusteeDn;
                roleAssignment.m_isTrusteeOrphaned = isTrusteeOrphaned;
                roleAssignment.m_trusteeUpdated = false;

                roleAssignment.m_localTrustee = string.Empty;
                roleAssignment.m_localTrusteeUpdated = false;

                // App data must be parsed before the checks below, because TrusteeType reads the
                // ptype entry from it; with no app data the kind is Unknown and both branches are
                // skipped.
                if (result.Properties.Contains(ATTRIBUTE_APPDATA))
                {
                    Helper.ParseApplicationData(roleAssignment.m_appdata,
                        (String)DirectoryEntryEx.GetProperties(result, ATTRIBUTE_APPDATA)[0]);
                }

                // The "all users" kinds name no real trustee, so they are never orphaned, whatever
                // the caller passed.
                if (roleAssignment.TrusteeType == TrusteeType.AllUnixUser
                    || roleAssignment.TrusteeType == TrusteeType.AllADUsers
                    || roleAssignment.TrusteeType == TrusteeType.AllWindowsUsers)
                {
                    roleAssignment.m_isTrusteeOrphaned = false;
                }
                else if (roleAssignment.TrusteeType == TrusteeType.LocalUser
                    || roleAssignment.TrusteeType == TrusteeType.LocalGroup || 
                    roleAssignment.TrusteeType == TrusteeType.LocalWindowsUser
                    || roleAssignment.TrusteeType == TrusteeType.LocalWindowsGroup)
                {
                    // A local trustee counts as orphaned unless displayName carries its name.
                    roleAssignment.m_isTrusteeOrphaned = true;
                    if (result.Properties.Contains(ATTRIBUTE_LOCAL))
                    {
                        roleAssignment.m_localTrustee = DirectoryEntryEx.GetProperties(result, ATTRIBUTE_LOCAL)[0] as string;
                        roleAssignment.m_isTrusteeOrphaned = false;
                    }
                }
            }
            else
            {
                Trace.Warning("Corrupted DZ assignment: missing objectGUID/{0},\n\tpath: {1}", new object[] { ATTRIBUTE_MEMBERS, result.Path });
            }

            return roleAssignment;
        }

        /// <summary>
        /// Loads an existing assignment from a cached record without any directory access. The role
        /// and trustee are never marked orphaned here, and trusteeDn is reused as either the DN or
        /// the local name depending on the cached trustee kind.
        /// </summary>
        internal static RoleAssignment Open(
            Store store,
            Role role,
            Scope scope,
            string trusteeDn,
            RoleAssignmentInfo cache)
        {
            RoleAssignment raOut = new RoleAssignment();
            raOut.m_store = store;

            raOut.m_isNewObject = false;
            raOut.m_assignRef = cache.Ref;

            raOut.m_scope = scope;

            raOut.m_role = role;
            raOut.m_roleUpdated = false;
            raOut.m_roleOrphaned = false;

            // Only User and Group keep the DN, and only the local trustee types get it as the
            // local name.
            raOut.m_trusteeDn = (cache.TrusteeType == TrusteeType.User || cache.TrusteeType == TrusteeType.Group)
                ? trusteeDn : string.Empty;
            raOut.m_localTrustee = (cache.TrusteeType == TrusteeType.LocalUser || cache.TrusteeType == TrusteeType.LocalGroup
                || cache.TrusteeType == TrusteeType.LocalWindowsUser || cache.TrusteeType == TrusteeType.LocalWindowsGroup) 
                ? trusteeDn : string.Empty;
            raOut.m_isTrusteeOrphaned = false;
            raOut.m_trusteeUpdated = false;
            raOut.m_localTrusteeUpdated = false;

            // Parsing the cached app data also restores the ptype entry, which sets this object's
            // TrusteeType.
            if (!string.IsNullOrEmpty(cache.AppData))
            {
                Helper.ParseApplicationData(raOut.m_appdata, cache.AppData);
            }
            return raOut;
        }

        ////////////////////////////////////////////////////////////////////////////////
        //////////////////////////// Instance methods //////////////////////////////////

        private RoleAssignment()
        { }

        public Store Store
        {
            get { return m_store; }
        }

        public Scope Scope
        {
            get { return m_scope; }
        }

        public bool IsRoleOrphaned
        {
            get { return m_roleOrphaned; }
        }

        /// <summary>
        /// Assigning a role marks it for rewriting on the next Commit and clears the orphan flag.
        /// </summary>
        public Role Role
        {
            get { return m_role; }
            set
            {
                m_role = value;
                m_roleUpdated = true;
                m_roleOrphaned = false;
            }
        }

        public string TrusteeDn
        {
            // Returns null for every kind other than User and Group, even if a DN was stored
            // before.
            get
            {
                if (this.TrusteeType != TrusteeType.User && this.TrusteeType != TrusteeType.Group)
                {
                    return null;
                }
                else
                {
                    return m_trusteeDn;
                }
            }
            // Validates the DN by binding to it with the connection for its domain, then derives
            // User or Group from objectClass. An entry listing "user" counts as User before
            // "group" is checked.
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("TrusteeDn cannot be null or empty");
                }

                // Validate the trustee
                string domain = DirectoryServices.GetDomainNameFromDN(value);
                Connection cnn = m_store.Cims.GetConnection(domain);
                using (DirectoryEntry trusteeEntry = DirectoryServices.GetDirectoryEntry(
                    DirectoryServices.GetLdapPathFromDN(m_store.Cims.GetDcOnDomain(domain), value),
                    cnn.UserName, cnn.Password,
                    new string[] { "objectClass" }))
                {
                    if (trusteeEntry == null)
                    {
                        throw new ApplicationException("Failed to get the trustee");
                    }
                    else
                    {
                        if (DirectoryEntryEx.GetProperties(trusteeEntry, "objectClass").Contains("user"))
                        {
                            this.TrusteeType = TrusteeType.User;
                        }
                        else if (DirectoryEntryEx.GetProperties(trusteeEntry, "objectClass").Contains("group"))
                        {
                            this.TrusteeType = TrusteeType.Group;
                        }
                        else
                        {
                            // The kind is set to Unknown before throwing, so a rejected DN still
                            // removes the ptype entry from app data while the old DN stays in
                            // place.
                            this.TrusteeType = TrusteeType.Unknown;
                            throw new ApplicationException("Trustee is neither a user or a group");
                        }
                    }
                }

                // Stored only after validation passes, and flagged so that Commit rewrites the
                // members attribute.
                m_trusteeDn = value;
                m_trusteeUpdated = true;
            }
        }

        public bool IsTrusteeOrphaned
        {
            get { return m_isTrusteeOrphaned; }
        }

        /// <summary>
        /// Derived from app data on every read, so it changes whenever the ptype entry changes
        /// through this setter or through ApplicationData.
        /// </summary>
        public TrusteeType TrusteeType
        {
            get
            {
                //set default value to Unknown
                TrusteeType ptype = TrusteeType.Unknown;
                // A missing ptype entry or an unknown flag both give Unknown.
                if (m_appdata.ContainsKey(ATTRIBUTE_PRINCIPAL_TYPE)) switch (m_appdata[ATTRIBUTE_PRINCIPAL_TYPE])
                    {
                        case USER_TYPE_FLAG:
                            ptype = TrusteeType.User;
                            break;
                        case GROUP_TYPE_FLAG:
                            ptype = TrusteeType.Group;
                            break;
                        case LOCAL_USER_TYPE_FLAG:
                            ptype = TrusteeType.LocalUser;
                            break;
                        case LOCAL_GROUP_TYPE_FLAG:
                            ptype = TrusteeType.LocalGroup;
                            break;
                        case ALL_AD_USER_TYPE_FLAG:
                            ptype = TrusteeType.AllADUsers;
                            break;
                        case ALL_UNIX_USER_TYPE_FLAG:
                            ptype = TrusteeType.AllUnixUser;
                            break;
                        case LOCAL_WINDOWS_GROUP_TYPE_FLAG:
                            ptype = TrusteeType.LocalWindowsGroup;
                            break;
                        case LOCAL_WINDOWS_USER_TYPE_FLAG:
                            ptype = TrusteeType.LocalWindowsUser;
                            break;
                        case ALL_WINDOWS_USER_TYPE_FLAG:
                            ptype = TrusteeType.AllWindowsUsers;
                            break;
                        default:
                            break;
                    }

                return ptype;
            }
            set
            {
                string principalType;
                switch (value)
                {
                    case TrusteeType.User:
                        principalType = USER_TYPE_FLAG;
                        break;
                    case TrusteeType.Group:
                        principalType = GROUP_TYPE_FLAG;
                        break;
                    case TrusteeType.LocalUser:
                        principalType = LOCAL_USER_TYPE_FLAG;
                        break;
                    case TrusteeType.LocalGroup:
                        principalType = LOCAL_GROUP_TYPE_FLAG;
                        break;
                    case TrusteeType.AllADUsers:
                        principalType = ALL_AD_USER_TYPE_FLAG;
                        break;
                    case TrusteeType.AllUnixUser:
                        principalType = ALL_UNIX_USER_TYPE_FLAG;
                        break;
                    case TrusteeType.LocalWindowsUser:
                        principalType = LOCAL_WINDOWS_USER_TYPE_FLAG;
                        break;
                    case TrusteeType.LocalWindowsGroup:
                        principalType = LOCAL_WINDOWS_GROUP_TYPE_FLAG;
                        break;
                    case TrusteeType.AllWindowsUsers:
                        principalType = ALL_WINDOWS_USER_TYPE_FLAG;
                        break;
                    default:
                        principalType = string.Empty;
                        break;
                }

                // Unknown or any unmapped value removes the ptype entry, so a later read gives
                // Unknown again.
                if (string.IsNullOrEmpty(principalType))
                {
                    if (m_appdata.ContainsKey(ATTRIBUTE_PRINCIPAL_TYPE))
                    {
                        m_appdata.Remove(ATTRIBUTE_PRINCIPAL_TYPE);
                    }
                }
                else
                {
                    m_appdata[ATTRIBUTE_PRINCIPAL_TYPE] = principalType;
                }


            }
        }

        public string LocalTrustee
        {
            // Returns null unless the kind is one of the four local kinds.
            get
            {
                if(this.TrusteeType !=  TrusteeType.LocalUser && this.TrusteeType !=  TrusteeType.LocalGroup
                    && this.TrusteeType != TrusteeType.LocalWindowsUser && this.TrusteeType != TrusteeType.LocalWindowsGroup)
                {
                    return null;
                }
                else
                {
                    return m_localTrustee;
                }
            }
            // Derives the local kind from the form of the value; every rejection throws before any
            // field changes. Examples: "%staff@localhost" matches NAME_PATTERN and starts with
            // '%', giving LocalGroup; "build@localhost" gives LocalUser; "#1023@localhost" fails
            // NAME_PATTERN because '#' is not allowed there but matches ID_PATTERN, giving
            // LocalUser.
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("LocalTrustee cannot be null or empty");
                }
                else
                {
                    if (Regex.IsMatch(value, NAME_PATTERN))
                    {
                        if (value[0] == LOCAL_GROUP_TYPE_FLAG[0])
                        {
                            this.TrusteeType = TrusteeType.LocalGroup;
                        }
                        else
                        {
                            this.TrusteeType = TrusteeType.LocalUser;
                        }
                    }
                    else if (Regex.IsMatch(value, ID_PATTERN))
                    {
                        this.TrusteeType = TrusteeType.LocalUser;
                    }
                    else if (value.EndsWith(UNIX_LOCAL_HOST))
                    {
                        throw new ArgumentException("Invalid LocalTrustee format");
                    }
                    else
                    {
                        // Without @localhost, the first character decides: ":name" gives
                        // LocalWindowsGroup, "$name" gives LocalWindowsUser, and anything else is
                        // rejected.
                        if (value[0] == LOCAL_WINDOWS_GROUP_TYPE_FLAG[0])
                        {
                            this.TrusteeType = TrusteeType.LocalWindowsGroup;
                        }
                        else if (value[0] == LOCAL_WINDOWS_USER_TYPE_FLAG[0])
                        {
                            this.TrusteeType = TrusteeType.LocalWindowsUser;
                        }
                        else
                        {
                            throw new ArgumentException("Invalid LocalTrustee format");
                        }
                    }

                    this.m_isTrusteeOrphaned = false;
                    this.m_localTrustee = value;
                    this.m_localTrusteeUpdated = true;
                }
            }
        }
        /// <summary>
        /// Parses the part of the key before '@' as a GUID and returns Guid.Empty when that part
        /// does not parse.
        /// </summary>
        public Guid Id
        {
            get
            {
                string[] container = m_assignRef.Split(new char[] { '@' });
                try
                {
                    return new Guid(container[0]);
                }
                catch
                {
                    return Guid.Empty;
                }
            }
        }
        /// <summary>
        /// The guid@domain reference, or null for an assignment that has not been committed yet.
        /// </summary>
        public string Key
        {
            get
            {
               return m_assignRef;
            }
        }
        /// <summary>
        /// The live dictionary, not a copy; edits made here, including to ptype, are saved by the
        /// next Commit.
        /// </summary>
        public Dictionary<string, string> ApplicationData
        {
            get { return m_appdata; }
        }

        /// <summary>
        /// Set by Commit and Delete before any directory write, so it reflects the last operation
        /// attempted even if that operation then throws.
        /// </summary>
        internal DcAuditTrail.OpType OperationType { get; private set; }

        /// <summary>
        /// Checks that the role and the trustee field required by the kind are set, then gets the
        /// target entry: a new child of the scope's role container, or of the store's when there is
        /// no scope, or the existing entry found by GUID. It writes the role, trustee and app-data
        /// attributes, commits them, sets the key on first save, and updates the store's assignment
        /// timestamp last.
        /// </summary>
        public void Commit()
        {
            DirectoryEntry target = null;

            if (null == m_role)
            {
                throw new ApplicationException("Role cannot be null");
            }

            if (String.IsNullOrEmpty(m_trusteeDn))
            {
                if (this.TrusteeType == TrusteeType.User || this.TrusteeType == TrusteeType.Group)
                {
                    throw new ApplicationException("TrusteeDn cannot be null or empty");
                }
            }

            if (String.IsNullOrEmpty(m_localTrustee))
            {
                if (this.TrusteeType == TrusteeType.LocalUser || this.TrusteeType == TrusteeType.LocalGroup
                    || this.TrusteeType == TrusteeType.LocalWindowsUser || this.TrusteeType == TrusteeType.LocalWindowsGroup)
                {
                    throw new ApplicationException("LocalTrustee cannot be null or empty");
                }
            }
            OperationType = m_isNewObject ? DcAuditTrail.OpType.Create : DcAuditTrail.OpType.Update;
            if (m_isNewObject)
            {
                DirectoryEntry parent = (m_scope == null) ?
                    m_store.GetContainer("AzRoleObjectContainer-", true) :
                    m_scope.GetContainer("AzRoleObjectContainer-", true);
                // Only the parent is disposed here; the new child entry stays in target and is
                // disposed after the write.
                using(parent)
                {
                    target = parent.Children.Add(
                        DirectoryServices.GetCNFromName(RoleAssignment.NAME_PREFIX + Guid.NewGuid().ToString()),
                        CLASS);
                }
            }
            else
            {
                SearchResult result = GetAssignmentEntry();
                if (result == null)
                {
                    throw new ObjectNotFoundException<RoleAssignment>(this);
                }

                target = result.GetDirectoryEntry();
                // Reloads the attributes read below, so the null checks before each Clear see the
                // stored values.
                target.RefreshCache(REQUIRED_ATTRIBUTES);
            }

            using(target)
            {
                //write role attribute for new role assiagnment
                if (m_isNewObject || m_roleUpdated)
                {
                    // Looks up the role's entry again, so a role that no longer exists fails the
                    // commit before anything is written.
                    SearchResult result = m_role.GetRoleEntry();
                    if (result == null)
                    {
                        throw new ObjectNotFoundException<Role>(m_role);
                    }

                    string[] roles = new string[] { DirectoryServices.GetDNFromLdapPath(result.Path) };
                    DirectoryEntryEx.GetProperties(target, ATTRIBUTE_ROLE).Value = roles;

                    m_roleUpdated = false;
                }

                if (this.TrusteeType == TrusteeType.User || this.TrusteeType == TrusteeType.Group)
                {
                    if (m_isNewObject || m_trusteeUpdated)
                    {
                        string domain = DirectoryServices.GetDomainNameFromDN(m_trusteeDn);
                        string dc = m_store.Cims.GetDcOnDomain(domain);
                        Connection cnn = m_store.Cims.GetConnection(domain);
                        using (DirectoryEntry trusteeEntry = DirectoryServices.GetDirectoryEntry(
                                DirectoryServices.GetLdapPathFromDN(dc, m_trusteeDn),
                                cnn.UserName, cnn.Password,
                                new string[] { "objectSid" }))
                        {
                            if (trusteeEntry == null)
                            {
                                throw new ApplicationException("Cannot find the assigned user");
                            }
                            else
                            {
                                // When the trustee's domain controller is in a different forest
                                // from the store's server, the member is stored as a "<SID=...>"
                                // reference built from the trustee's objectSid; otherwise the
                                // plain DN is stored.
                                bool isDifferentForest = DirectoryServices.IsOnDifferentForest(
                                   m_store.Cims.Server,
                                   m_store.Cims.GetConnection(),
                                   dc,
                                   cnn);

                                string[] members = isDifferentForest ? new string[] { String.Format("<SID={0}>", DirectoryServices.GetStringSid(trusteeEntry)) } : new string[] { m_trusteeDn };

                                DirectoryEntryEx.GetProperties(target, ATTRIBUTE_MEMBERS).Value = members;

                                // A User or Group trustee keeps no local name, so displayName is
                                // cleared if present.
                                if (DirectoryEntryEx.GetProperties(target, ATTRIBUTE_LOCAL).Value != null)
                                {
                                    DirectoryEntryEx.GetProperties(target, ATTRIBUTE_LOCAL).Clear();
                                }
                            }
                        }

                        m_trusteeUpdated = false;
                    }
                }
                else if (this.TrusteeType == TrusteeType.LocalUser || this.TrusteeType == TrusteeType.LocalGroup
                || this.TrusteeType == TrusteeType.LocalWindowsUser || this.TrusteeType == TrusteeType.LocalWindowsGroup)
                {
                    if (m_isNewObject || m_localTrusteeUpdated)
                    {
                        // Reads the value through the LocalTrustee getter, which returns it
                        // because the kind was checked as local just above.
                        DirectoryEntryEx.GetProperties(target, ATTRIBUTE_LOCAL).Value = LocalTrustee;
                        if (DirectoryEntryEx.GetProperties(target, ATTRIBUTE_MEMBERS).Value != null)
                        {
                            DirectoryEntryEx.GetProperties(target, ATTRIBUTE_MEMBERS).Clear();
                        }

                        m_localTrusteeUpdated = false;
                    }
                }
                else if(this.TrusteeType == TrusteeType.AllADUsers || this.TrusteeType == TrusteeType.AllUnixUser || this.TrusteeType == TrusteeType.AllWindowsUsers)
                {
                    // Rewritten on every commit, not only on change: allAD, allUnix or allWindows
                    // according to the kind, with members cleared.
                    DirectoryEntryEx.GetProperties(target, ATTRIBUTE_LOCAL).Value = this.TrusteeType == TrusteeType.AllADUsers ? ALL_AD_USER_DISPLAY_NAME : this.TrusteeType == TrusteeType.AllUnixUser ? ALL_UNIX_USER_DISPLAY_NAME : ALL_WINDOWS_USER_DISPLAY_NAME;
                    if (DirectoryEntryEx.GetProperties(target, ATTRIBUTE_MEMBERS).Value != null)
                    {
                        DirectoryEntryEx.GetProperties(target, ATTRIBUTE_MEMBERS).Clear();
                    }
                }

                // An empty composed string clears the attribute instead of storing an empty value.
                string value = Helper.ComposeApplicationData(m_appdata);
                if (String.IsNullOrEmpty(value))
                {
                    if (DirectoryEntryEx.GetProperties(target, ATTRIBUTE_APPDATA).Value != null)
                    {
                        DirectoryEntryEx.GetProperties(target, ATTRIBUTE_APPDATA).Clear();

                    }
                }
                else
                {
                    DirectoryEntryEx.GetProperties(target, ATTRIBUTE_APPDATA).Value = value;
                }

                DirectoryEntryEx.CommitChanges(target);

                // Update this object's status
                if (m_isNewObject)
                {
                    // Key formed like the one in Open: the entry GUID in its default string form,
                    // '@', and the domain from the entry path, so both paths give keys that
                    // GetAssignmentEntry can parse.
                    m_assignRef = target.Guid + "@" + DirectoryServices.GetDomainNameFromLdapPath(target.Path);
                    m_isNewObject = false;
                }
            }

            m_store.UpdateTimeStamp(Store.TimeStampType.Assignment);
        }

        /// <summary>
        /// Removes the stored entry and updates the assignment timestamp; for an uncommitted
        /// assignment it only records the operation type and writes nothing.
        /// </summary>
        public void Delete()
        {
            OperationType = DcAuditTrail.OpType.Delete;
            if (!m_isNewObject)
            {
                SearchResult result = GetAssignmentEntry();
                if (result == null)
                {
                    throw new ObjectNotFoundException<RoleAssignment>(this);
                }

                using (DirectoryEntry entry = result.GetDirectoryEntry())
                {
                    DirectoryEntryEx.Remove(entry);
                }

                m_store.UpdateTimeStamp(Store.TimeStampType.Assignment);
            }
        }

        /// <summary>
        /// Finds the stored entry by an exact objectGUID match in a global catalog search and
        /// returns null when none is found. It needs a key, so it only works after the assignment
        /// has been opened or committed once.
        /// </summary>
        internal SearchResult GetAssignmentEntry()
        {
            SearchResult result = null;

            // Get the object guid bytes
            string[] container = m_assignRef.Split(new char[] { '@' });
            Guid guid = new Guid(container[0]);
            string domain = container[1];

            using (DirectorySearcherEx searcher = new DirectorySearcherEx(
                m_store.Cims.Server, m_store.Cims.UserName, m_store.Cims.Password))
            {
                searcher.Target = DirectorySearcherEx.TargetType.GC;
                searcher.SearchFilter = SearchFilter.EqualityMatch(ATTRIBUTE_GUID, guid.ToByteArray());
                searcher.PropertiesToLoad.AddRange(REQUIRED_ATTRIBUTES);
                result = searcher.FindOne();
            }

            return result;
        }

        /// <summary>
        /// Two assignments are equal only when both have a non-empty key and the keys match
        /// ignoring case; an uncommitted assignment equals no other object, not even itself.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool ret = false;
            if (obj as RoleAssignment != null)
            {
                RoleAssignment ob = (RoleAssignment)obj;
                ret = !String.IsNullOrEmpty(m_assignRef) && !String.IsNullOrEmpty(ob.m_assignRef) && m_assignRef.Equals(ob.m_assignRef, StringComparison.OrdinalIgnoreCase);
            }
            return ret;
        }

        /// <summary>
        /// Hashes the key with the same case-insensitive comparer that Equals uses, and uses the
        /// default object hash while there is no key.
        /// </summary>
        public override int GetHashCode()
        {
            if (!String.IsNullOrEmpty(m_assignRef))
            {
                return StringComparer.OrdinalIgnoreCase.GetHashCode(m_assignRef);
            }
            else
            {
                return base.GetHashCode();
            }
        }

        /// <summary>
        /// Attributes loaded by GetAssignmentEntry's search and refreshed on the target in Commit
        /// before it is changed.
        /// </summary>
        internal static string[] REQUIRED_ATTRIBUTES = new string[]
        { ATTRIBUTE_APPDATA, ATTRIBUTE_ROLE, ATTRIBUTE_MEMBERS, ATTRIBUTE_GUID, ATTRIBUTE_LOCAL };
    }
}
