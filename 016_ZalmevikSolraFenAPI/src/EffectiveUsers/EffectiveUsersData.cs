/*
 * Turns directory search results for roles, rights, computer roles and role assignments into
 * internal records, and turns those records into the public API objects that report a user's
 * effective roles and rights. Each record type has a static Get factory that reads attributes from
 * a SearchResult. If a required attribute is missing, Get writes a trace warning and returns null.
 * Records link to each other: an assignment points to a role and a scope, and a role holds its
 * rights. EffectiveUserInfo collects roles and rights under case-insensitive keys, along with the
 * assignments that grant them. GetApiEffectiveUser then uses an EffectiveUserSearcher to build the
 * EffectiveUser and its roles and rights, and each record opens its Azman object once and caches
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zalmevik.SolraFen.API;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.API.Dz;
using Zalmevik.SolraFen.Util.AD;
using System.Diagnostics;

namespace Zalmevik.SolraFen.API.EffectiveUsers
{
    /// <summary>
    /// Enum representing each type of right.
    /// </summary>
    public enum RightTypes
    {
        /// <summary>
        /// Indicates this right represents a PAM privilege.
        /// </summary>
        PAM = 0x08,
        /// <summary>
        /// Indicates this right represents a SSH privilege.
        /// </summary>
        SSH = 0x09,
        /// <summary>
        /// Indicates this right represents a Command privilege.
        /// </summary>
        Command = 0x05,
        /// <summary>
        /// Indicates this right represents a desktop privilege.
        /// </summary>
        Desktop = 0x02,
        /// <summary>
        /// Indicates this right represents a application privilege.
        /// </summary>
        Application = 0x03,
        /// <summary>
        /// Indicates this right represents a NetworkAccess privilege.
        /// </summary>
        NetworkAccess = 0x01,
    };

    /// <summary>
    /// Contains information for an Hierarchical user or a local user.
    /// </summary>
    public class EffectiveUser
    {
        #region Constructors

        /// <summary>
        /// Creates an effective user with no computer, so Computer stays null. The user argument
        /// may also be null. Profiles, roles and rights start empty and are filled by
        /// EffectiveUserInfo.GetApiEffectiveUser.
        /// </summary>
        internal EffectiveUser(User user)
        {
            User = user;
            Profiles = new List<IHierarchicalUser>();
            // Role and right keys compare ordinally and ignore case, so "Admin" and "ADMIN" are
            // the same entry. Adding both throws, as Dictionary.Add does for any duplicate key.
            InternalRoles = new Dictionary<string, EffectiveRole>(StringComparer.OrdinalIgnoreCase);
            InternalRights = new Dictionary<string, EffectiveRight>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same as the one-argument constructor, but it also sets the computer that the effective
        /// data belongs to.
        /// </summary>
        internal EffectiveUser(User user, IHierarchicalZoneComputer comp)
        {
            User = user;
            Computer = comp;
            Profiles = new List<IHierarchicalUser>();
            InternalRoles = new Dictionary<string, EffectiveRole>(StringComparer.OrdinalIgnoreCase);
            InternalRights = new Dictionary<string, EffectiveRight>(StringComparer.OrdinalIgnoreCase);
        }
        #endregion

        /// <summary>
        /// Gets the user. Could be null.
        /// </summary>
        /// <value>The user.</value>
        public User User
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the computer. Could be null.
        /// </summary>
        /// <value>The computer.</value>
        public IHierarchicalZoneComputer Computer
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the system rights.
        /// </summary>
        /// <value>The system rights.</value>
        public SystemRight? SystemRights
        {
            get;
            internal set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is visible.
        /// </summary>
        /// <value><c>true</c> if this instance is visible; otherwise, <c>false</c>.</value>
        public bool IsVisible
        {
            get;
            internal set;
        }

        /// <summary>
        /// Gets the hierarchical users that are the profiles of this user.
        /// </summary>
        /// <value>The profiles.</value>
        public List<IHierarchicalUser> Profiles
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the roles of this user's.
        /// </summary>
        /// <value>The roles.</value>
        public ICollection<EffectiveRole> Roles
        {
            // Returns the dictionary's live value collection rather than a copy, so roles added to
            // InternalRoles later appear here. Calling Add or Remove on this collection throws
            // NotSupportedException.
            get { return InternalRoles.Values; }
        }

        /// <summary>
        /// Gets the rights of this user's.
        /// </summary>
        /// <value>The rights.</value>
        public ICollection<EffectiveRight> Rights
        {
            // Live value view of InternalRights, with the same read-only behaviour as Roles.
            get { return InternalRights.Values; }
        }

        #region internal
        /// <summary>
        /// The keyed store behind Roles. Only code in this assembly adds entries, and each key maps
        /// to one EffectiveRole.
        /// </summary>
        internal Dictionary<string, EffectiveRole> InternalRoles
        {
            get;
            private set;
        }

        internal Dictionary<string, EffectiveRight> InternalRights
        {
            get;
            private set;
        }
        #endregion
    }

    /// <summary>
    /// The effective information of one role for one user.
    /// </summary>
    public class EffectiveRole
    {
        /// <summary>
        /// Wraps one API role. Assignments starts empty and is later filled with the assignments
        /// through which the user holds the role.
        /// </summary>
        internal EffectiveRole(Dz.Role role)
        {
            Role = role;
            Assignments = new List<IRoleAssignment>();
        }

        /// <summary>
        /// Gets the role.
        /// </summary>
        /// <value>The role.</value>
        public Dz.Role Role
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the role assignments.
        /// </summary>
        /// <value>The assignments.</value>
        public List<IRoleAssignment> Assignments
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// The effective infromation of one right for one user.
    /// </summary>
    public class EffectiveRight
    {
        /// <summary>
        /// Wraps one API right. Assignments starts empty and is later filled with the assignments
        /// whose roles carry this right.
        /// </summary>
        internal EffectiveRight(IRight right)
        {
            Right = right;
            Assignments = new List<IRoleAssignment>();
        }

        /// <summary>
        /// Gets the right.
        /// </summary>
        /// <value>The right.</value>
        public IRight Right
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the assignments.
        /// </summary>
        /// <value>The assignments.</value>
        public List<IRoleAssignment> Assignments
        {
            get;
            private set;
        }
    }

    #region Internal features
    /// <summary>
    /// Record of one computer role read from a directory scope object. The API Scope and
    /// ComputerRole are opened only on demand and kept in the two fields below.
    /// </summary>
    internal class ComputerRoleInfo
    {
        private Zalmevik.SolraFen.API.Azman.Scope m_scope = null;
        private Zalmevik.SolraFen.API.DALRIVIK50.ComputerRole m_api = null;

        /// <summary>
        /// Searches that feed Get request this attribute list, which is taken from Azman.Scope.
        /// </summary>
        internal static string[] RequiredAttributes
        {
            get { return Zalmevik.SolraFen.API.Azman.Scope.REQUIRED_ATTRIBUTES; }
        }

        /// <summary>
        /// Builds a record from one search result. When cn, objectGUID or msDS-AzScopeName is
        /// absent, it traces a warning and returns null, so callers must handle a null result.
        /// </summary>
        internal static ComputerRoleInfo Get(ZoneTreeNode zoneNode, System.DirectoryServices.SearchResult result)
        {
            ComputerRoleInfo role = null;
            if (result.Properties.Contains("cn") && result.Properties.Contains("objectGUID") && result.Properties.Contains("msDS-AzScopeName"))
            {
                // The cn value must be a GUID string, because the Guid(string) constructor throws
                // FormatException otherwise. objectGUID, by contrast, is read in its 16-byte
                // binary form.
                Guid id = new Guid((string)result.GetProperties("cn")[0]);
                Guid guid = new Guid((byte[])result.GetProperties("objectGUID")[0]);
                string domain = Zalmevik.SolraFen.Util.AD.DirectoryServices.GetDomainNameFromLdapPath(result.Path);
                role = new ComputerRoleInfo();
                role.Id = id;
                // Ref has the form "<objectGUID>@<domain>", the same form RoleInfo, RightInfo and
                // RoleAssignmentInfo use.
                role.Ref = guid.ToString() + "@" + domain;
                role.Name = (string)result.GetProperties("msDS-AzScopeName")[0];
                System.DirectoryServices.ResultPropertyValueCollection values = result.GetProperties("description");
                // A missing attribute, an empty value list or a null first value all become
                // string.Empty, so Description is never null. AppData on the next lines follows
                // the same rule.
                role.Description = values == null || values.Count < 1 ? string.Empty : (string)values[0] ?? string.Empty;
                values = result.GetProperties("msDS-AzApplicationData");
                role.AppData = values == null || values.Count < 1 ? string.Empty : (string)values[0] ?? string.Empty;
                // Starts empty; Get itself adds nothing to it.
                role.RoleAssignments = new List<RoleAssignmentInfo>();
                role.Zone = zoneNode.Zone;
            }
            else
            {
                Util.Trace.Warning("Corrupted DZ scope: missing rdn/objectGUID/msDS-AzScopeName,\n\tpath: {0}", result.Path);
            }
            return role;
        }

        private ComputerRoleInfo() { }

        public Guid Id
        {
            get;
            private set;
        }

        public string Ref
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }

        public string Description
        {
            get;
            private set;
        }

        public string AppData
        {
            get;
            private set;
        }

        public string Group
        {
            get
            {
                // Returns null without parsing when AppData is empty. Otherwise it returns the
                // "group" entry read from the application data.
                return string.IsNullOrEmpty(AppData) ? null : Helpers.GetAppDataValue(AppData, "group", true);
            }
        }

        public ZoneInfo Zone
        {
            get;
            private set;
        }

        public List<RoleAssignmentInfo> RoleAssignments
        {
            get;
            private set;
        }

        /// <summary>
        /// On the first call, opens the scope through the zone's store and caches it in m_scope.
        /// Later calls, including those made through GetApiComputerRole, reuse that object, and the
        /// searcher passed on the first call is the one used.
        /// </summary>
        public Zalmevik.SolraFen.API.Azman.Scope GetApiScope(EffectiveUserSearcher searcher)
        {
            if (m_scope == null)
            {
                Azman.Store store = Zone.GetApiZone(searcher).GetDzStore(false);
                m_scope = Zalmevik.SolraFen.API.Azman.Scope.Open(store, this);
            }
            return m_scope;
        }

        /// <summary>
        /// Calls GetApiScope first, so the scope is opened if it is not open yet, and the computer
        /// role is created on that scope's zone. The result is cached in m_api.
        /// </summary>
        public DALRIVIK50.ComputerRole GetApiComputerRole(EffectiveUserSearcher searcher)
        {
            if (m_api == null)
            {
                Zalmevik.SolraFen.API.Azman.Scope scope = GetApiScope(searcher);
                m_api = Zalmevik.SolraFen.API.DALRIVIK50.ComputerRole.CreateInstance(scope.Store.Zone, scope);
            }
            return m_api;
        }
    }

    /// <summary>
    /// Record of one role definition read from the directory. Its rights are resolved to RightInfo
    /// records through the zone tree, and the API role is built lazily in GetApiRole.
    /// </summary>
    internal class RoleInfo
    {
        private Zalmevik.SolraFen.API.Dz.Role m_api = null;

        internal static string[] RequiredAttributes
        {
            get { return Zalmevik.SolraFen.API.Azman.Role.REQUIRED_ATTRIBUTES; }
        }

        /// <summary>
        /// Adds msDS-OperationsForAzTask to the base list so that Get can read the role's rights.
        /// Roles found by a search that requests only RequiredAttributes end up with an empty
        /// Rights list, because that attribute is then absent.
        /// </summary>
        internal static string[] RequiredAttributesWithRights
        {
            get
            {
                List<string> attributes = new List<string>(RequiredAttributes);
                attributes.Add("msDS-OperationsForAzTask");
                return attributes.ToArray();
            }
        }

        /// <summary>
        /// Returns null with a trace when the object is not flagged as a role definition or lacks
        /// cn or objectGUID. maxValRange is the value count from which the right list in the search
        /// result is re-read from the directory instead of being used as is.
        /// </summary>
        internal static RoleInfo Get(ZoneTreeNode zoneNode, System.DirectoryServices.SearchResult result, int maxValRange)
        {
            RoleInfo role = null;
            // The flag check runs first, so a task that is not a role definition is rejected even
            // when it has cn and objectGUID.
            if (!result.Properties.Contains("msDS-AzTaskIsRoleDefinition") || !(bool)result.GetProperties("msDS-AzTaskIsRoleDefinition")[0])
            {
                Util.Trace.Warning(string.Format("{0} is not a DZ role object", result.Path));
            }
            else if (result.Properties.Contains("cn") && result.Properties.Contains("objectGUID"))
            {
                Guid guid = new Guid((byte[])result.GetProperties("objectGUID")[0]);
                string domain = Zalmevik.SolraFen.Util.AD.DirectoryServices.GetDomainNameFromLdapPath(result.Path);
                role = new RoleInfo();
                role.Zone = zoneNode.Zone;
                role.Ref = guid.ToString() + "@" + domain;
                role.Cn = (string)result.GetProperties("cn")[0];
                System.DirectoryServices.ResultPropertyValueCollection values = result.GetProperties("description");
                role.Description = values == null || values.Count < 1 ? string.Empty : (string)values[0] ?? string.Empty;
                values = result.GetProperties("msDS-AzApplicationData");
                role.AppData = values == null || values.Count < 1 ? string.Empty : (string)values[0] ?? string.Empty;
                // A role is visible unless its application data says otherwise. Only the value
                // "false", in any letter case, hides it: "False" gives false, while "no", "0" or a
                // missing key leave it true.
                role.HasVisibleRight = true;
                if (!string.IsNullOrEmpty(role.AppData))
                {
                    string str = Helpers.GetAppDataValue(role.AppData, "visible", false);
                    role.HasVisibleRight = !string.Equals(str, "false", StringComparison.OrdinalIgnoreCase);
                }

                role.Rights = new List<RightInfo>();
                values = result.GetProperties("msDS-OperationsForAzTask");
                if (values != null && values.Count > 0)
                {
                    // With maxValRange 1000, a result holding 20 right values is used directly. A
                    // result holding 1000 or more has all of the role's rights read again from its
                    // directory entry with GetAttributeMultiValues.
                    var members = values.Count < maxValRange ? values as IEnumerable : Zalmevik.SolraFen.Util.AD.DirectoryServices.GetAttributeMultiValues<string>(result.GetDirectoryEntry(), "msDS-OperationsForAzTask");
                    foreach(string r in members)
                    {
                        // Each value is a right's path. Paths the zone tree cannot resolve are
                        // traced and skipped, so Rights can hold fewer entries than the attribute
                        // has values.
                        RightInfo right = zoneNode.GetRightFromZonePath(r);
                        if (right == null)
                        {
                            Util.Trace.Warning("Invalid right DN {0} in role {1}", r, result.Path);
                        }
                        else
                        {
                            role.Rights.Add(right);
                        }
                    }
                }

                // When sysrights is absent or not an integer, SysRights keeps the enum's default
                // zero value. An integer value is cast directly, so "12" becomes (SystemRight)12.
                string sysRightsValue = Helpers.GetAppDataValue(role.AppData, "sysrights", false);
                int sysRightsInt;
                if (!string.IsNullOrEmpty(sysRightsValue) && int.TryParse(sysRightsValue, out sysRightsInt))
                {
                    role.SysRights = (SystemRight)sysRightsInt;
                }
            }
            else
            {
                Util.Trace.Warning("Corrupted DZ role: missing rdn/objectGUID,\n\tpath: {0}", result.Path);
            }
            return role;
        }

        private RoleInfo() { }

        public string Ref
        {
            get;
            private set;
        }

        public string Cn
        {
            get;
            private set;
        }

        public string Description
        {
            get;
            private set;
        }

        public SystemRight SysRights
        {
            get;
            private set;
        }

        public string AppData
        {
            get;
            private set;
        }

        public bool HasVisibleRight
        {
            get;
            private set;
        }

        public ZoneInfo Zone
        {
            get;
            private set;
        }

        public List<RightInfo> Rights
        {
            get;
            private set;
        }

        /// <summary>
        /// On the first call, opens the Azman role from the zone's store and wraps it as a Dz.Role.
        /// The wrapper is cached, so every EffectiveRole and role assignment built from this record
        /// shares the same object.
        /// </summary>
        internal Dz.Role GetApiRole(EffectiveUserSearcher searcher)
        {
            if (m_api == null)
            {
                Azman.Store store = Zone.GetApiZone(searcher).GetDzStore(false);
                Azman.Role apiRole = Azman.Role.Open(store, this);
                m_api = Dz.Role.Create(apiRole);
            }
            return m_api;

        }
    }

    /// <summary>
    /// Record of one right, stored in the directory as an Azman operation. Its kind comes from the
    /// operation ID and, within the PAM/SSH range, from the application data.
    /// </summary>
    internal class RightInfo
    {
        #region Operation Ids
        /// <summary>
        /// The ID ranges do not overlap. Command IDs end at 0x05FFFFFF, just below the desktop ID,
        /// and the whole PAM/SSH range lies below the command range.
        /// </summary>
        private const int MIN_PAM_SSH_OPERATION_ID = 0x02000000;   //33554432
        private const int MAX_PAM_SSH_OPERATION_ID = 0x02FFFFFF;   //50331647
        private const int NETWORKACCESS_OPERATION_ID = 0x08000000; //134217728;
        private const int MIN_CMD_OPERATION_ID = 0x05000000;       //83886080;
        private const int MAX_CMD_OPERATION_ID = 0x05FFFFFF;       //100663295;
        private const int WINDOWSAPPLICATION_OPERATION_ID = 0x07000000; //117440512;
        private const int WINDOWSDESKTOP_OPERATION_ID = 0x06000000; //100663296;
        #endregion

        private IRight m_api = null;

        internal static string[] RequiredAttributes
        {
            get { return Zalmevik.SolraFen.API.Azman.Operation.REQUIRED_ATTRIBUTES; }
        }

        /// <summary>
        /// Returns null with a trace when cn, objectGUID or msDS-AzOperationID is absent. The
        /// operation ID is cast directly to int from the first attribute value.
        /// </summary>
        internal static RightInfo Get(ZoneInfo zone, System.DirectoryServices.SearchResult result)
        {
            RightInfo right = null;
            if (result.Properties.Contains("cn") && result.Properties.Contains("objectGUID") && result.Properties.Contains("msDS-AzOperationID"))
            {
                int operationID = (int)result.GetProperties("msDS-AzOperationID")[0];
                Guid guid = new Guid((byte[])result.GetProperties("objectGUID")[0]);
                string domain = Zalmevik.SolraFen.Util.AD.DirectoryServices.GetDomainNameFromLdapPath(result.Path);
                right = new RightInfo();
                right.Zone = zone;
                right.Ref = guid.ToString() + "@" + domain;
                right.Cn = (string)result.GetProperties("cn")[0];
                right.OperationId = operationID;
                System.DirectoryServices.ResultPropertyValueCollection values = result.GetProperties("description");
                right.Description = values == null || values.Count < 1 ? string.Empty : (string)values[0] ?? string.Empty;
                values = result.GetProperties("msDS-AzApplicationData");
                right.AppData = values == null || values.Count < 1 ? string.Empty : (string)values[0] ?? string.Empty;
            }
            else
            {
                Util.Trace.Warning("Corrupted DZ role: missing rdn/objectGUID/msDS-AzOperationID,\n\tpath: {0}", result.Path);
            }
            return right;
        }

        private RightInfo() { }

        public string Ref
        {
            get;
            private set;
        }

        public int OperationId
        {
            get;
            private set;
        }

        public string Cn
        {
            get;
            private set;
        }

        public string Description
        {
            get;
            private set;
        }

        public string AppData
        {
            get;
            private set;
        }

        public ZoneInfo Zone
        {
            get;
            private set;
        }

        /// <summary>
        /// Exact IDs are tested before the ranges. For example, 0x05000123 falls in the command
        /// range and gives Command, and 0x02000010 gives SSH when its app value starts with
        /// "dzssh-" and PAM otherwise. An ID that matches nothing returns 0, a value no RightTypes
        /// member has.
        /// </summary>
        public RightTypes GetRightType()
        {
            RightTypes rightType = 0;
            if (OperationId == WINDOWSAPPLICATION_OPERATION_ID)
            {
                rightType = API.EffectiveUsers.RightTypes.Application;
            }
            else if (OperationId == WINDOWSDESKTOP_OPERATION_ID)
            {
                rightType = API.EffectiveUsers.RightTypes.Desktop;
            }
            else if (OperationId == NETWORKACCESS_OPERATION_ID)
            {
                rightType = API.EffectiveUsers.RightTypes.NetworkAccess;
            }
            else if (OperationId >= MIN_CMD_OPERATION_ID && OperationId <= MAX_CMD_OPERATION_ID)
            {
                rightType = API.EffectiveUsers.RightTypes.Command;
            }
            else if (OperationId >= MIN_PAM_SSH_OPERATION_ID && OperationId <= MAX_PAM_SSH_OPERATION_ID)
            {
                string appData = Helpers.GetAppDataValue(AppData, "app", false);
                // The prefix test ignores case, so an app value starting "DZSSH-" also counts as
                // SSH.
                if (!string.IsNullOrEmpty(appData) && appData.StartsWith("dzssh-", StringComparison.OrdinalIgnoreCase))
                {
                    rightType = API.EffectiveUsers.RightTypes.SSH;
                }
                else
                {
                    rightType = API.EffectiveUsers.RightTypes.PAM;
                }
            }
            return rightType;
        }

        /// <summary>
        /// Opens the operation and wraps it in the Dz type chosen by GetRightType. When the type is
        /// 0, no case runs, m_api stays null and the method returns null, and the next call opens
        /// the operation again.
        /// </summary>
        internal IRight GetApiRight(EffectiveUserSearcher searcher)
        {
            if (m_api == null)
            {
                Azman.Store store = Zone.GetApiZone(searcher).GetDzStore(false);
                Azman.Operation operation = Azman.Operation.Open(store, this);
                switch (GetRightType())
                {
                    case RightTypes.Application:
                        m_api = Zalmevik.SolraFen.API.Dz.WindowsApplication.Create(operation);
                        break;
                    case RightTypes.Desktop:
                        m_api = Zalmevik.SolraFen.API.Dz.WindowsDesktop.Create(operation);
                        break;
                    case RightTypes.NetworkAccess:
                        m_api = Zalmevik.SolraFen.API.Dz.NetworkAccess.Create(operation);
                        break;
                    case RightTypes.Command:
                        m_api = Zalmevik.SolraFen.API.Dz.Command.Create(operation);
                        break;
                    case RightTypes.PAM:
                        m_api = Zalmevik.SolraFen.API.Dz.Pam.Create(operation);
                        break;
                    case RightTypes.SSH:
                        m_api = Zalmevik.SolraFen.API.Dz.Ssh.Create(operation);
                        break;
                }
            }
            return m_api;
        }
    }

    /// <summary>
    /// Record of one role assignment: which role is granted, to which trustee and at which scope.
    /// Only GetApiAssignment resolves the trustee and builds the matching API assignment.
    /// </summary>
    internal class RoleAssignmentInfo
    {
        private IRoleAssignment m_api = null;

        internal static string[] RequiredAttributes
        {
            get { return Zalmevik.SolraFen.API.Azman.RoleAssignment.REQUIRED_ATTRIBUTES; }
        }

        /// <summary>
        /// Returns null with a trace when objectGUID or msDS-TasksForAzRole is missing, when the
        /// role path is empty or cannot be resolved, or when a user, group, local user or local
        /// group has no trustee value. It returns null without a trace when ptype is missing or not
        /// recognised.
        /// </summary>
        internal static RoleAssignmentInfo Get(ZoneTreeNode zoneNode, AssignmentScopeInfo scope, System.DirectoryServices.SearchResult result)
        {
            RoleAssignmentInfo asg = null;
            if (result.Properties.Contains("objectGUID") && result.Properties.Contains("msDS-TasksForAzRole"))
            {
                Guid guid = new Guid((byte[])result.GetProperties("objectGUID")[0]);
                string domain = Zalmevik.SolraFen.Util.AD.DirectoryServices.GetDomainNameFromLdapPath(result.Path);
                System.DirectoryServices.ResultPropertyValueCollection rValues = result.GetProperties("msDS-TasksForAzRole");
                string zonePath = rValues != null && rValues.Count > 0 ? rValues[0] as string : null;
                // Only the first value of msDS-TasksForAzRole is used as the role's path.
                RoleInfo role = string.IsNullOrEmpty(zonePath) ? null : zoneNode.GetRoleFromZonePath(zonePath);
                if (role == null)
                {
                    Util.Trace.Warning("Orphaned or invalid role in role assignment\n\trole: {0}\n\tasg: {1}", zonePath, result.Path);
                    return null;
                }

                rValues = result.GetProperties("msDS-AzApplicationData");
                string appData = rValues == null || rValues.Count < 1 ? string.Empty : (string)rValues[0] ?? string.Empty;
                string ptypeValue = string.IsNullOrEmpty(appData) ? null : Helpers.GetAppDataValue(appData, "ptype", false);
                // ptype is matched ignoring case: "u" is User, "g" Group, "a" AllADUsers, "#"
                // LocalUser, "%" LocalGroup and "x" AllUnixUser. Anything else, including the null
                // that empty application data gives, is Unknown.
                TrusteeType type = (string.Equals(ptypeValue, "u", StringComparison.OrdinalIgnoreCase) ? TrusteeType.User :
                    (string.Equals(ptypeValue, "g", StringComparison.OrdinalIgnoreCase) ? TrusteeType.Group : 
                    (string.Equals(ptypeValue, "a", StringComparison.OrdinalIgnoreCase) ? TrusteeType.AllADUsers :
                    (string.Equals(ptypeValue, "#", StringComparison.OrdinalIgnoreCase) ? TrusteeType.LocalUser :
                    (string.Equals(ptypeValue, "%", StringComparison.OrdinalIgnoreCase) ? TrusteeType.LocalGroup :
                    (string.Equals(ptypeValue, "x", StringComparison.OrdinalIgnoreCase) ? TrusteeType.AllUnixUser : TrusteeType.Unknown))))));
                if (type == TrusteeType.Unknown)
                {
                    return null;
                }

                string trustee = null;
                // AD users and groups take their trustee from the first msDS-MembersForAzRole
                // value, and local principals from displayName. AllADUsers and AllUnixUser read no
                // attribute and keep a null trustee.
                var attributeName = type == API.TrusteeType.User || type == API.TrusteeType.Group ? "msDS-MembersForAzRole" :
                        (type == API.TrusteeType.LocalUser || type == API.TrusteeType.LocalGroup ? "displayName" : null);
                rValues = attributeName == null ? null : result.GetProperties(attributeName);
                trustee = rValues != null && rValues.Count > 0 ? rValues[0] as string : null;
                if (trustee == null && (type == API.TrusteeType.User || type == API.TrusteeType.Group || type == API.TrusteeType.LocalUser || type == API.TrusteeType.LocalGroup))
                {
                    Util.Trace.Warning("Orphaned trustee in role assignment\n\tasg: {0}", result.Path);
                    return null;
                }

                System.Security.Principal.SecurityIdentifier fspSid = null;
                // fspSid receives the SID that Helpers.IsForeignSecurityPrincipals reports for the
                // trustee. A non-null value makes GetApiAssignment look the trustee up by SID
                // rather than by RawTrustee.
                if (type == API.TrusteeType.User || type == API.TrusteeType.Group)
                {
                    Helpers.IsForeignSecurityPrincipals(trustee, out fspSid);
                }

                // ptypeValue cannot be null here, because the Unknown case has already returned.
                // PType is its lowercased first character, so "G" becomes 'g'.
                asg = new RoleAssignmentInfo
                {
                    Scope = scope,
                    Guid = guid,
                    Domain = domain,
                    Role = role,
                    AppData = appData,
                    RawTrustee = trustee,
                    PType = ptypeValue.ToLower()[0],
                    TrusteeType = type,
                    FspSid = fspSid
                };
            }
            else
            {
                Util.Trace.Warning("Corrupted DZ assignment: missing objectGUID,\n\tpath: {0}", result.Path);
            }
            return asg;
        }

        private RoleAssignmentInfo() { }

        public Guid Guid
        {
            get;
            private set;
        }

        public string Domain
        {
            get;
            private set;
        }

        public string Ref
        {
            // Yields "<guid>@<domain>". Guid's default format is the same one guid.ToString()
            // produces for the Ref values of the other records.
            get { return string.Format("{0}@{1}", Guid, Domain); }
        }

        public string RawTrustee
        {
            get;
            private set;
        }

        public string AppData
        {
            get;
            private set;
        }

        public char PType
        {
            get;
            private set;
        }

        public Zalmevik.SolraFen.API.TrusteeType TrusteeType
        {
            get;
            private set;
        }

        public AssignmentScopeInfo Scope
        {
            get;
            private set;
        }

        public RoleInfo Role
        {
            get;
            private set;
        }

        public System.Security.Principal.SecurityIdentifier FspSid
        {
            get;
            private set;
        }

        /// <summary>
        /// Builds the API assignment once and caches it. The trustee is resolved first: AD users
        /// and groups give the DN of the entry found in the searcher's cache, keyed by FspSid when
        /// set and by RawTrustee otherwise. Local principals pass RawTrustee, and the other types
        /// pass null. The scope then decides which wrapper type is built.
        /// </summary>
        public IRoleAssignment GetApiAssignment(EffectiveUserSearcher searcher)
        {
            if(m_api == null)
            {
                Azman.Scope scope;
                string trustee = null;
                // Goes through RoleInfo.GetApiRole, so the role is opened once and shared with
                // every other assignment of the same role.
                Azman.Role apiRole = Role.GetApiRole(searcher).InternalRole;
                if (this.TrusteeType == TrusteeType.User)
                {
                    if(FspSid != null)
                    {
                        UserInfo user;
                        searcher.InternalCache.AdUsers.TryGetValue(FspSid, out user);
                        trustee = user.Dn;
                    }
                    else
                    {
                        UserInfo user;
                        searcher.InternalCache.AdUsers.TryGetValue(RawTrustee, out user);
                        trustee = user.Dn;
                    }
                }
                else if (this.TrusteeType == TrusteeType.Group)
                {
                    if (FspSid != null)
                    {
                        GroupInfo group;
                        searcher.InternalCache.AdGroups.TryGetValue(FspSid, out group);
                        trustee = group.Dn;
                    }
                    else
                    {
                        GroupInfo group;
                        searcher.InternalCache.AdGroups.TryGetValue(RawTrustee, out group);
                        trustee = group.Dn;
                    }
                }
                else if (this.TrusteeType == TrusteeType.LocalUser || this.TrusteeType == TrusteeType.LocalGroup)
                {
                    trustee = RawTrustee;
                }

                // The branches are tested in this order. Each AssignmentScopeInfo constructor sets
                // only one of Zone, ComputerRole and ComputerScope, so the branch taken matches
                // the way the scope was created.
                if (Scope.Zone != null)
                {
                    Azman.Store store = Scope.Zone.GetApiZone(searcher).GetDzStore(false);
                    // A zone-level assignment is opened with a null scope against the zone's own
                    // store and wrapped as an HzRoleAssignment.
                    scope = null;
                    Azman.RoleAssignment apiAssignment = Zalmevik.SolraFen.API.Azman.RoleAssignment.Open(store, apiRole, scope, trustee, this);
                    this.m_api = Dz.HzRoleAssignment.Create(apiAssignment);
                }
                else if (Scope.ComputerRole != null)
                {
                    // For a computer role, the cached scope and computer role come from
                    // ComputerRoleInfo, and the assignment is opened against that scope's store
                    // and wrapped as an AzRoleAssignment.
                    scope = Scope.ComputerRole.GetApiScope(searcher);
                    DALRIVIK50.ComputerRole computerRole = Scope.ComputerRole.GetApiComputerRole(searcher);
                    Azman.RoleAssignment apiAssignment = Zalmevik.SolraFen.API.Azman.RoleAssignment.Open(scope.Store, apiRole, scope, trustee, this);
                    this.m_api = Dz.AzRoleAssignment.Create(computerRole, apiAssignment);
                }
                else
                {
                    // Otherwise the scope and computer come from the managed computer in
                    // ComputerScope, and the assignment is wrapped as an MzRoleAssignment.
                    scope = this.Scope.ComputerScope.ManagedComputer.GetApiScope(searcher);
                    IHierarchicalZoneComputer computer = Scope.ComputerScope.ManagedComputer.GetApiComputer(searcher);
                    Azman.RoleAssignment apiAssignment = Zalmevik.SolraFen.API.Azman.RoleAssignment.Open(scope.Store, apiRole, scope, trustee, this);
                    this.m_api = Dz.MzRoleAssignment.Create(computer, apiAssignment);
                }
            }

            return m_api;
        }
    }

    /// <summary>
    /// States where an assignment was made: in a zone, in a computer role or in a computer scope.
    /// Each constructor fills one property and leaves the other two null.
    /// </summary>
    internal class AssignmentScopeInfo
    {
        internal AssignmentScopeInfo(ZoneInfo zone)
        {
            Zone = zone;
        }

        internal AssignmentScopeInfo(ComputerRoleInfo cr)
        {
            ComputerRole = cr;
        }

        internal AssignmentScopeInfo(ComputerScopeInfo comp)
        {
            ComputerScope = comp;
        }

        public ZoneInfo Zone
        {
            get;
            private set;
        }

        public ComputerRoleInfo ComputerRole
        {
            get;
            private set;
        }

        public ComputerScopeInfo ComputerScope
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Internal collection of one user's effective data, keyed the same way as EffectiveUser.
    /// GetApiEffectiveUser converts it, and every record it references, into API objects.
    /// </summary>
    internal class EffectiveUserInfo
    {
        internal EffectiveUserInfo()
        {
            // Every other constructor chains here, so Profiles and both dictionaries are never
            // null. The dictionary keys ignore case.
            Profiles = new List<EffectiveUserProfile>();
            InternalRoles = new Dictionary<string, EffectiveRoleInfo>(StringComparer.OrdinalIgnoreCase);
            InternalRights = new Dictionary<string, EffectiveRightInfo>(StringComparer.OrdinalIgnoreCase);
        }

        internal EffectiveUserInfo(UserInfo user)
            : this()
        {
            User = user;
        }

        /// <summary>
        /// An entry for a computer alone; User stays null, so the converted EffectiveUser also has
        /// a null User.
        /// </summary>
        internal EffectiveUserInfo(ManagedComputerInfo comp)
            : this()
        {
            Computer = comp;
        }

        internal EffectiveUserInfo(UserInfo user, ManagedComputerInfo comp)
            : this()
        {
            User = user;
            Computer = comp;
        }

        /// <summary>
        /// A local account has no AD user, only a name and a computer. IsLocalUser is the flag that
        /// marks this case.
        /// </summary>
        internal EffectiveUserInfo(string localUserName, ManagedComputerInfo comp)
            : this()
        {
            IsLocalUser = true;
            LocalUserName = localUserName;
            Computer = comp;
        }

        public bool IsLocalUser
        {
            get;
            private set;
        }

        public string LocalUserName
        {
            get;
            private set;
        }

        public UserInfo User
        {
            get;
            private set;
        }

        public ManagedComputerInfo Computer
        {
            get;
            private set;
        }

        public SystemRight? SystemRights
        {
            get;
            internal set;
        }

        public bool IsVisible
        {
            get;
            internal set;
        }

        public List<EffectiveUserProfile> Profiles
        {
            get;
            private set;
        }

        public ICollection<EffectiveRoleInfo> Roles
        {
            get { return InternalRoles.Values; }
        }

        public ICollection<EffectiveRightInfo> Rights
        {
            get { return InternalRights.Values; }
        }

        internal Dictionary<string, EffectiveRoleInfo> InternalRoles
        {
            get;
            private set;
        }

        internal Dictionary<string, EffectiveRightInfo> InternalRights
        {
            get;
            private set;
        }

        public EffectiveUser GetApiEffectiveUser(EffectiveUserSearcher searcher)
        {
            // Uses the constructor that takes a computer only when Computer is set. A null User
            // gives a null API user in either case.
            EffectiveUser user = Computer == null ? new EffectiveUser(User == null ? null : User.GetApiUser(searcher)) :
                new EffectiveUser(User == null ? null : User.GetApiUser(searcher), Computer.GetApiComputer(searcher));
            user.SystemRights = SystemRights;
            user.IsVisible = IsVisible;
            // SystemRights and IsVisible are copied first, then profiles, roles and rights are
            // converted in that order. Each record caches its API object, so an assignment listed
            // under both a role and a right yields the same IRoleAssignment in both places.
            foreach(EffectiveUserProfile profile in Profiles)
            {
                user.Profiles.Add(profile.GetApiProfile(searcher));
            }
            foreach(KeyValuePair<string, EffectiveRoleInfo> r in InternalRoles)
            {
                EffectiveRole role = new EffectiveRole(r.Value.Role.GetApiRole(searcher));
                foreach (RoleAssignmentInfo a in r.Value.Assignments)
                    role.Assignments.Add(a.GetApiAssignment(searcher));
                // Keys are copied unchanged. Both dictionaries ignore case, so two source keys can
                // never collide on Add.
                user.InternalRoles.Add(r.Key, role);
            }
            foreach (KeyValuePair<string, EffectiveRightInfo> r in InternalRights)
            {
                EffectiveRight right = new EffectiveRight(r.Value.Right.GetApiRight(searcher));
                foreach (RoleAssignmentInfo a in r.Value.Assignments)
                    right.Assignments.Add(a.GetApiAssignment(searcher));
                user.InternalRights.Add(r.Key, right);
            }
            return user;
        }
    }

    /// <summary>
    /// Pairs one role record with the assignments that grant it to the user. GetApiEffectiveUser
    /// turns this pair into an EffectiveRole.
    /// </summary>
    internal class EffectiveRoleInfo
    {
        internal EffectiveRoleInfo(RoleInfo role)
        {
            Role = role;
            Assignments = new List<RoleAssignmentInfo>();
        }

        public RoleInfo Role
        {
            get;
            private set;
        }

        /// <summary>
        /// One entry per assignment record. Each becomes one IRoleAssignment in the converted
        /// EffectiveRole, in the same order.
        /// </summary>
        public List<RoleAssignmentInfo> Assignments
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Pairs one right record with the assignments that grant it. GetApiEffectiveUser turns this
    /// pair into an EffectiveRight, building the API right through RightInfo.GetApiRight.
    /// </summary>
    internal class EffectiveRightInfo
    {
        internal EffectiveRightInfo(RightInfo right)
        {
            Right = right;
            Assignments = new List<RoleAssignmentInfo>();
        }

        public RightInfo Right
        {
            get;
            private set;
        }

        public List<RoleAssignmentInfo> Assignments
        {
            get;
            private set;
        }
    }
    #endregion /* internal features */
}
