/*
 * Wraps an underlying authorization-store role and exposes its name, description and settings,
 * which are kept as string entries in the role's application data, plus the rights attached to it.
 * Rights of six kinds are read from the session cache when it holds them, and otherwise by a store
 * query. Additions and removals wait in two pending lists until Commit applies them to the
 * underlying role, commits it and updates the store's role timestamp. Assign overloads check a
 * user or group trustee against a target zone or computer and create an assignment there. A weekly
 * schedule lives as a 42-character hex string, and ExportToXml and ImportFromXmlNoRights move the
 * settings and right names to and from XML.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.DirectoryServices;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.Dz
{
    /// <summary>
    /// Class representing Role, which is a collection of rights assigned to 
    /// Users or Groups and can be assigned to Computers.
    /// 
    /// A Role is a collection of rights (PAM/SSH/Command/Windows desktop/
    /// Windows application/Network access) assigned to Users or Groups on 
    /// Zones or Computers. Pending right changes are stored by Commit().
    /// </summary>
    public class Role : IRole
    {
        /// <summary>
        /// Name prefix for all roles
        /// </summary>
        internal const string NAME_PREFIX = "role-";

        // Max allowed 'cn' length
        private const int MAX_CN_LENGTH = 64;

        // Application data keys
        private const string APPDATA_SYSRIGHTS = "sysrights";
        /// <summary>
        /// Keys into the role's application data; ExportToXml and ImportFromXmlNoRights also use
        /// the same strings as XML element names, so renaming a key changes the XML format too.
        /// </summary>
        private const string APPDATA_ALLOWLOCALUSER = "allowlocaluser";
        private const string APPDATA_TIMEBOX = "timebox";
        private const string APPDATA_VISIBLE = "visible";

        internal const string BUILTIN_ROLE_LOGIN_OLD = "login";
        internal const string BUILTIN_ROLE_LOGIN = "UNIX Login";

        internal const string BUILTIN_ROLE_LISTED = "listed";
        internal const string
            BUILTIN_ROLE_NO_AUDIT = "no audit";
        internal const string
            BUILTIN_ROLE_AUDIT_REQUIRED = "audit required";
        internal const string
            BUILTIN_ROLE_ALWAYS_PERMIT_LOGIN = "Rescue - always permit login";
        internal const string BUILTIN_ROLE_SCP = "scp";
        internal const string BUILTIN_ROLE_SFTP = "sftp";
        internal const string BUILTIN_ROLE_WINSCP = "winscp";
        public const string BUILTIN_ROLE_LOCAL_LISTED = "local listed";
        public const string BUILTIN_ROLE_LOGON_WINDOWS = "Windows Login";
        public const string BUILTIN_ROLE_REQUIRE_MFA_FOR_LOGIN = "require MFA for login";

        /// <summary>
        /// max name length of any objects under role
        /// </summary>
        public static readonly int MAX_NAME_LENGTH = MAX_CN_LENGTH - NAME_PREFIX.Length;

        // The underlying AzMan role
        private Azman.Role m_role;

        // Pending changes to committed
        private List<IRight> m_rightsToAdd = new List<IRight>();
        /// <summary>
        /// The Add* methods take a right out of the remove list and the Remove* methods take it out
        /// of the add list, so a right is never pending in both lists at once. Commit clears both
        /// lists only after a successful commit.
        /// </summary>
        private List<IRight> m_rightsToRemove = new List<IRight>();
        /// <summary>
        /// Create a "Role" object
        /// </summary>
        internal static Role Create(Zone zone, string name)
        {
            // Builds a new role in the zone's store under the prefixed object name, so a display
            // name "admin" becomes the object "role-admin".
            Role role = new Role();
            Azman.Store store = zone.GetDzStore(true);
            role.m_role = store.CreateRole(GetObjectName(name));
            return role;
        }

        /// <summary>
        /// Create a "Role" object
        /// </summary>
        internal static Role Create(Azman.Role azRole)
        {
            // Wraps an existing store role without touching the store, for roles that were already
            // loaded.
            return new Role { m_role = azRole };
        }

        /// <summary>
        /// Get the object name from display name;
        /// </summary>
        internal static string GetObjectName(string displayName)
        {
            // A null display name is treated as empty, so GetObjectName(null) returns just
            // "role-".
            return NAME_PREFIX + (displayName ?? string.Empty);
        }

        /// <summary>
        /// Get the display name from object name;
        /// </summary>
        internal static string GetDisplayName(string objectName)
        {
            // The prefix check ignores case, so "ROLE-web" gives "web" and "role-" alone gives an
            // empty string; a name without the prefix comes back unchanged.
            if (objectName.StartsWith(NAME_PREFIX, StringComparison.OrdinalIgnoreCase))
            {
                return objectName.Length > NAME_PREFIX.Length ? objectName.Substring(NAME_PREFIX.Length) : string.Empty;
            }
            else
            {
                return objectName;
            }
        }

        /// <summary>
        /// Accepts a non-empty name of at most MAX_NAME_LENGTH characters, which is 64 - 5 = 59,
        /// that matches the pattern below.
        /// </summary>
        public static bool IsValidName(string name)
        {
            bool isvalid = false;

            if (!string.IsNullOrEmpty(name))
            {
                // The first alternative allows a single word character, dot or hyphen; the second
                // allows spaces only inside the name. So "a b" passes, while " a" and "a " fail.
                isvalid = Regex.IsMatch(name, @"(^[\w\.-]$)|(^[\w\.-][\w \.-]*[\w\.-]$)") &&
                    name.Length <= MAX_NAME_LENGTH;
            }

            return isvalid;
        }

        /// <summary>
        /// Check whether the role can be assigned to the zone
        /// </summary>
        internal static bool CanAssignToZone(Role role, IZone zone)
        {
            bool canAssign = false;
            // DN of the zone that owns this role's store; the target zone or one of its ancestors
            // must have exactly this DN.
            string dnUnderRole = DirectoryServices.GetDNFromLdapPath(role.InternalRole.Store.Zone.ADsPath);
            // A hierarchical zone is walked upward from the target through its parents, so a role
            // defined in a parent zone can be assigned in any descendant zone. A zone that is not
            // hierarchical must be the role's own zone.
            if (zone.IsHierarchical)
            {
                while (zone != null && !canAssign)
                {
                    if (dnUnderRole.Equals(DirectoryServices.GetDNFromLdapPath(zone.ADsPath), StringComparison.OrdinalIgnoreCase))
                    {
                        canAssign = true;
                    }
                    else
                    {
                        // A parent that is missing or not a Zone makes this null, which ends the
                        // loop with canAssign still false.
                        zone = ((IHierarchicalZone)zone).Parent as Zone;
                    }
                }
            }
            else
            {
                // Managed zone
                canAssign = dnUnderRole.Equals(DirectoryServices.GetDNFromLdapPath(zone.ADsPath), StringComparison.OrdinalIgnoreCase);
            }
            return canAssign;
        }

        /// <summary>
        /// Allows a right only when it comes from the role's zone or from one of that zone's
        /// ancestors, checked with the same upward walk as CanAssignToZone.
        /// </summary>
        internal static bool CanAddRightToRole(IRight right, Role role)
        {
            bool canAdd = false;
            // Only the six concrete right classes give a DN. Any other IRight implementation gives
            // null, and the method then returns false.
            string dnUnderRight =
                right is Pam ? DirectoryServices.GetDNFromLdapPath(((Pam)right).InternalOperation.Store.Zone.ADsPath) :
                right is Command ? DirectoryServices.GetDNFromLdapPath(((Command)right).InternalOperation.Store.Zone.ADsPath) :
                right is Ssh ? DirectoryServices.GetDNFromLdapPath(((Ssh)right).InternalOperation.Store.Zone.ADsPath) :
                right is WindowsDesktop ? DirectoryServices.GetDNFromLdapPath(((WindowsDesktop)right).InternalOperation.Store.Zone.ADsPath) :
                right is WindowsApplication ? DirectoryServices.GetDNFromLdapPath(((WindowsApplication)right).InternalOperation.Store.Zone.ADsPath) :
                right is NetworkAccess ? DirectoryServices.GetDNFromLdapPath(((NetworkAccess)right).InternalOperation.Store.Zone.ADsPath) :
                null;
            // The walk starts at the role's own zone, not at the right's zone; each step moves one
            // parent up until a DN matches.
            IZone zone = role.Zone;
            if (!string.IsNullOrEmpty(dnUnderRight))
            {
                if (zone.IsHierarchical)
                {
                    while (zone != null && !canAdd)
                    {
                        if (dnUnderRight.Equals(DirectoryServices.GetDNFromLdapPath(zone.ADsPath), StringComparison.OrdinalIgnoreCase))
                        {
                            canAdd = true;
                        }
                        else
                        {
                            zone = ((IHierarchicalZone)zone).Parent as Zone;
                        }
                    }
                }
                else
                {
                    // Managed zone
                    canAdd = dnUnderRight.Equals(DirectoryServices.GetDNFromLdapPath(zone.ADsPath), StringComparison.OrdinalIgnoreCase);
                }
            }
            return canAdd;
        }

        /// <summary>
        /// Whether a pending SSH or PAM right is being added
        /// </summary>
        private bool IsAddingSshPamRight()
        {
            // Returns true when at least one pending addition is an SSH or PAM right. Commit uses
            // this to refuse such rights while local accounts are allowed.
            bool isAdding = false;
            foreach (IRight right in m_rightsToAdd)
            {
                if (!m_rightsToRemove.Contains(right))
                {
                    if (right is ISsh || right is IPam)
                    {
                        isAdding = true;
                    }
                }
            }
            return isAdding;
        }

        /// <summary>
        /// hidden constructor
        /// </summary>
        private Role()
        {
        }

        /// <summary>
        /// Return underlying role
        /// </summary>
        internal Azman.Role InternalRole
        {
            get { return m_role; }
        }

        /// <summary>
        /// Role setting
        /// </summary>
        public bool AllowLocalUser
        {
            get
            {
                // With no stored entry the value is false. An entry that does not parse, such as
                // "yes", also gives false, because TryParse resets the out value, and it logs a
                // warning.
                bool allowLocalUser = false;
                string data;

                if (m_role.ApplicationData.TryGetValue(APPDATA_ALLOWLOCALUSER, out data) &&
                    !bool.TryParse(data, out allowLocalUser))
                {
                    Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_ALLOWLOCALUSER, data);
                }
                return allowLocalUser;
            }
            set
            {
                m_role.ApplicationData[APPDATA_ALLOWLOCALUSER]
                    = value.ToString();
            }
        }

        /// <summary>
        /// GUID of the Role
        /// </summary>
        public Guid Guid { get { return m_role.Guid; } }

        /// <summary>
        /// Key of the Role.
        /// </summary>
        public string Key { get { return m_role.Key; } }

        /// <summary>
        /// Name of the Role.
        /// </summary>
        public string Name
        {
            // The stored object name carries the "role-" prefix; callers only ever see the display
            // name.
            get { return GetDisplayName(m_role.Name); }
            set
            {
                // Validation runs before anything is written, so a rejected name leaves the
                // underlying role's name unchanged.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Name cannot be null or empty");
                }

                if (!IsValidName(value))
                {
                    throw new ArgumentException("Invalid name, name can only contains A-Z, a-z, 0-9, hyphen(-), dot(.) and underscore(_).");
                }

                m_role.Name = GetObjectName(value);
            }
        }

        /// <summary>
        /// Description of the Role.
        /// </summary>
        public string Description { get { return m_role.Description; } set { m_role.Description = value; } }

        /// <summary>
        /// Server used by the store of the Role.
        /// </summary>
        public string PreferredServer { get { return m_role.Store.Cims.Server; } }

        /// <summary>
        /// Zone object contains the Role.
        /// </summary>
        public IZone Zone { get { return m_role.Store.Zone; } }

        /// <summary>
        /// System rights
        /// </summary>
        public SystemRight SystemRights
        {
            get
            {
                // A missing entry gives 0, the empty set of flags. An unparsable entry also gives
                // 0 after a warning, because int.TryParse resets the out value.
                int rights = 0;
                string data;

                if (m_role.ApplicationData.TryGetValue(APPDATA_SYSRIGHTS, out data) &&
                    !int.TryParse(data, out rights))
                {
                    Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_SYSRIGHTS, data);
                }
                return (SystemRight)rights;
            }
            set
            {
                // OR-ing every defined SystemRight value gives a mask of all known flags.
                int validSysRights = 0;
                foreach (int val in Enum.GetValues(typeof(SystemRight)))
                {
                    validSysRights |= val;
                }

                // Stored bits that no enum value defines are kept, and all known bits are replaced
                // by the new value. For example, if the stored value is 0x1003, known flags are
                // 0x0003 and value is 0x1, the result is (0x1003 & ~0x3) | 0x1 = 0x1001.
                int toSet = ((int)SystemRights & ~validSysRights) | (int)value;

                // When nothing is left, the key is removed instead of storing "0", so the getter
                // then reads the default 0 again.
                if (toSet == 0)
                {
                    m_role.ApplicationData.Remove(APPDATA_SYSRIGHTS);
                }
                else
                {
                    m_role.ApplicationData[APPDATA_SYSRIGHTS] = toSet.ToString();
                }
            }
        }

        /// <summary>
        /// Whether the role has visible rights; true when not set.
        /// </summary>
        public bool HasVisibleRight
        {
            get
            {
                // A missing entry means visible. An entry that exists but does not parse gives
                // false, because bool.TryParse overwrites the default.
                bool visible = true;
                string data;

                if (m_role.ApplicationData.TryGetValue(APPDATA_VISIBLE, out data) &&
                    !bool.TryParse(data, out visible))
                {
                    Trace.Warning("Invalid '{0}' in application data: {1}", APPDATA_VISIBLE, data);
                }
                return visible;
            }
            set
            {
                m_role.ApplicationData[APPDATA_VISIBLE] = value.ToString();
            }
        }

        /// <summary>
        /// GetPams
        /// </summary>
        public IPams GetPamAccesses()
        {
            // First try with cache, then with directory
            EffectiveCache cache = CacheSession.Cache;
            // The cached set is used only when the cache reports that it holds this role's PAM
            // rights. Otherwise the store is queried for PAM operations in this role. Pending
            // additions and removals are not reflected until Commit.
            if (cache != null && cache.ContainsPams(this))
            {
                return new CachedPams(cache.GetPams(this));
            }
            else
            {
                return Pams.Create(Pam.GetFilter(m_role.Store).InRole(m_role));
            }
        }

        /// <summary>
        /// AddPamAccess
        /// </summary>
        public void AddPamAccess(IPam pam)
        {
            // The zone rule is checked when the right is queued, so a bad right fails here and
            // never reaches Commit.
            if (!CanAddRightToRole(pam, this))
            {
                throw new ApplicationException("Can only add PAM access right from current or parent zone");
            }

            // Cancels any pending removal of the same right. Adding it twice queues it once.
            m_rightsToRemove.Remove(pam);
            if (!m_rightsToAdd.Contains(pam))
            {
                m_rightsToAdd.Add(pam);
            }
        }

        /// <summary>
        /// RemovePamAccess
        /// </summary>
        public void RemovePamAccess(IPam pam)
        {
            // No zone check is made for removals. Adding and then removing a right before Commit
            // leaves only the removal pending, so Commit will call RemoveOperation for it.
            m_rightsToAdd.Remove(pam);
            if (!m_rightsToRemove.Contains(pam))
            {
                m_rightsToRemove.Add(pam);
            }
        }

        /// <summary>
        /// GetSshRights
        /// </summary>
        public ISshs GetSshRights()
        {
            // First try with cache, then with directory
            EffectiveCache cache = CacheSession.Cache;
            if (cache != null && cache.ContainsSshRights(this))
            {
                return new CachedSshs(cache.GetSshRights(this));
            }
            else
            {
                return Sshs.Create(Ssh.GetFilter(m_role.Store).InRole(m_role));
            }
        }

        /// <summary>
        /// AddSsh
        /// </summary>
        public void AddSsh(ISsh ssh)
        {
            // Same queueing rules as AddPamAccess, applied to SSH rights.
            if (!CanAddRightToRole(ssh, this))
            {
                throw new ApplicationException("Can only add SSH right from current or parent zone");
            }

            m_rightsToRemove.Remove(ssh);
            if (!m_rightsToAdd.Contains(ssh))
            {
                m_rightsToAdd.Add(ssh);
            }
        }

        /// <summary>
        /// RemoveSsh
        /// </summary>
        public void RemoveSshRight(ISsh ssh)
        {
            // Same queueing rules as RemovePamAccess, applied to SSH rights.
            m_rightsToAdd.Remove(ssh);
            if (!m_rightsToRemove.Contains(ssh))
            {
                m_rightsToRemove.Add(ssh);
            }
        }
        /// <summary>
        /// GetCommands
        /// </summary>
        public ICommands GetCommands()
        {
            // First try with cache, then with directory
            EffectiveCache cache = CacheSession.Cache;
            // Same cache-first lookup as GetPamAccesses, applied to command rights.
            if (cache != null && cache.ContainsCmds(this))
            {
                return new CachedCmds(cache.GetCmds(this));
            }
            else
            {
                return Commands.Create(Command.GetFilter(m_role.Store).InRole(m_role));
            }
        }

        /// <summary>
        /// AddCommand
        /// </summary>
        public void AddCommand(ICommand command)
        {
            // Same queueing rules as AddPamAccess, applied to command rights.
            if (!CanAddRightToRole(command, this))
            {
                throw new ApplicationException("Can only add command right from current or parent zone");
            }

            m_rightsToRemove.Remove(command);
            if (!m_rightsToAdd.Contains(command))
            {
                m_rightsToAdd.Add(command);
            }
        }

        /// <summary>
        /// RemoveCommand
        /// </summary>
        public void RemoveCommand(ICommand command)
        {
            // Same queueing rules as RemovePamAccess, applied to command rights.
            m_rightsToAdd.Remove(command);
            if (!m_rightsToRemove.Contains(command))
            {
                m_rightsToRemove.Add(command);
            }
        }
        /// <summary>
        /// RemoveAllRights
        /// </summary>
        public void RemoveAllRights()
        {
            // Acts on the underlying role directly and does not go through the pending add and
            // remove lists.
            m_role.RemoveAllOperations();
        }

        /// <summary>
        /// Applicable time in hex string form
        /// </summary>
        public string ApplicableTimeHexString
        {
            get
            {
                // The schedule is 42 hex characters, that is 21 bytes of 8 bits for 7 days × 24
                // hours.
                string timebox;
                if (m_role.ApplicationData.TryGetValue(APPDATA_TIMEBOX, out timebox))
                {
                    if (!ValidateTimebox(timebox))
                    {
                        Trace.Warning("Invalid {0} in role application data: {1}", APPDATA_TIMEBOX, timebox);
                        // An invalid stored value falls back to all-F. Parsed through
                        // ParseTimebox, every bit is set, so every hour of every day counts as
                        // applicable.
                        timebox = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
                    }
                }
                else
                {
                    // A role without a schedule is reported as applicable at all times, the same
                    // as the all-F value.
                    timebox = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
                }
                return timebox;
            }
            set
            {
                // The value is written only after it matches 42 hex characters, so the getter's
                // fallback applies only to data written by other means.
                if (!ValidateTimebox(value))
                {
                    throw new ArgumentException("Invalid applicable time hex string");
                }

                m_role.ApplicationData[APPDATA_TIMEBOX] = value;
            }
        }

        /// <summary>
        /// Set applicable availability for whole day
        /// </summary>
        public void SetApplicableDay(int dayOfWeek, bool isApplicable)
        {
            // Reads the current schedule with the same fallback as the getter, changes one day in
            // the 7×24 grid and packs the grid back. dayOfWeek must be 0 to 6, or the array index
            // throws.
            string timebox;
            if (m_role.ApplicationData.TryGetValue(APPDATA_TIMEBOX, out timebox))
            {
                if (!ValidateTimebox(timebox))
                {
                    Trace.Warning("Invalid {0} in role application data: {1}", APPDATA_TIMEBOX, timebox);
                    timebox = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
                }
            }
            else
            {
                timebox = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
            }
            bool[,] availableTime = ParseTimebox(timebox);
            for (int i = 0; i < 24; i++)
            {
                // Sets all 24 hours of the chosen day to the same value.
                availableTime[dayOfWeek, i] = isApplicable;
            }
            timebox = ComposeTimebox(availableTime);
            m_role.ApplicationData[APPDATA_TIMEBOX] = timebox;
        }

        /// <summary>
        /// Set applicable availability for time hour in day
        /// </summary>
        public void SetApplicableHour(int dayOfWeek, int hourOfDay, bool isApplicable)
        {
            // Same read, modify and write steps as SetApplicableDay, changing a single cell.
            // hourOfDay must be 0 to 23.
            string timebox;
            if (m_role.ApplicationData.TryGetValue(APPDATA_TIMEBOX, out timebox))
            {
                if (!ValidateTimebox(timebox))
                {
                    Trace.Warning("Invalid {0} in role application data: {1}", APPDATA_TIMEBOX, timebox);
                    timebox = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
                }
            }
            else
            {
                timebox = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
            }
            bool[,] availableTime = ParseTimebox(timebox);
            availableTime[dayOfWeek, hourOfDay] = isApplicable;
            timebox = ComposeTimebox(availableTime);
            m_role.ApplicationData[APPDATA_TIMEBOX] = timebox;
        }

        /// <summary>
        /// Check availability for specific day/hour
        /// </summary>
        public bool IsApplicable(int dayOfWeek, int hourOfDay)
        {
            // Read-only check that applies the same fallback, so an absent or invalid schedule
            // reports true for every in-range day and hour.
            string timebox;
            if (m_role.ApplicationData.TryGetValue(APPDATA_TIMEBOX, out timebox))
            {
                if (!ValidateTimebox(timebox))
                {
                    Trace.Warning("Invalid {0} in role application data: {1}", APPDATA_TIMEBOX, timebox);
                    timebox = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
                }
            }
            else
            {
                timebox = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
            }

            bool[,] availableTime = ParseTimebox(timebox);
            return availableTime[dayOfWeek, hourOfDay];
        }

        /// <summary>
        /// Assign Role to user or group on a zone.
        /// </summary>
        /// <param name="trustee">
        /// A User or Group to be assigned into the Role
        /// </param>
        /// <param name="zone">
        /// Zone to assign the Role. It must be the zone of the Role or a child of it.
        /// </param>
        /// <returns>RoleAssignment object</returns>
        [ComVisible(false)]
        public IRoleAssignment Assign(DirectoryEntry trustee, IZone zone)
        {
            // Both argument checks throw ArgumentException, which is outside the try, so these
            // errors are not wrapped.
            if (trustee == null)
            {
                throw new ArgumentException("Trustee cannot be null or empty");
            }

            if (zone == null)
            {
                throw new ArgumentException("Zone cannot be null");
            }
            HzRoleAssignment ra = null;
            try
            {
                // validate
                PropertyValueCollection objectClasses = trustee.GetProperties("objectClass");

                // Only entries whose objectClass includes user or group are accepted, for example
                // a computer account is rejected.
                if (!objectClasses.Contains("user") &&
                    !objectClasses.Contains("group"))
                {
                    throw new ApplicationException("Trustee is not a user or a group");
                }

                // An entry listing both classes is treated as a user, because the user test comes
                // first.
                TrusteeType entryType = (TrusteeType)(objectClasses.Contains("user") ?
                    TrusteeType.User : TrusteeType.Group);

                string trusteeDn = (string)trustee.GetProperties("distinguishedName").Value;

                // Make sure that the DN of the Role is underneath the DN of the
                // zone that the RoleAssignment will be applied to
                if(!CanAssignToZone(this, zone))
                {
                    // The assignment target must be the role's own zone or one of its descendants,
                    // as worked out by CanAssignToZone.
                    throw new ApplicationException("Can only assign role to its containing or child zone");
                }

                // The cast to Zone assumes the concrete zone class. The assignment is always a
                // hierarchical-zone assignment for the trustee's DN.
                ra = HzRoleAssignment.Create((Zone)zone, this, trusteeDn, entryType);
            }
            catch (COMException ex)
            {
                // Directory errors are turned into ApplicationException with the original as the
                // inner exception.
                throw new ApplicationException(
                    string.Format("Failed to create role assignment. Reason: {0}", ex.Message), ex);

            }
            catch (ApplicationException ex)
            {
                // Validation errors thrown above are caught here and wrapped again, so the message
                // reads "Failed to create role assignment. Reason: Trustee is not a user or a
                // group".
                throw new ApplicationException(
                    string.Format("Failed to create role assignment. Reason: {0}", ex.Message), ex);
            }
            return ra;
        }

        /// <summary>
        /// assign role to a user on zone.
        /// </summary>
        [ComVisible(false)]
        public IRoleAssignment Assign(SearchResult trustee, IZone zone)
        {
            if (trustee == null)
            {
                throw new ArgumentException("Trustee cannot be null or empty");
            }

            if (zone == null)
            {
                throw new ArgumentException("Zone cannot be null");
            }

            HzRoleAssignment ra = null;
            try
            {
                //check object classes
                ResultPropertyValueCollection objectClasses = trustee.GetProperties("objectClass");

                // A SearchResult may not have loaded objectClass, so both a null collection and an
                // empty one are checked before reading it.
                if (objectClasses == null || objectClasses.Count <= 0)
                {
                    throw new ApplicationException("Cannot find 'objectClass' in trustee SearchResult");
                }

                if (!objectClasses.Contains("user") && !objectClasses.Contains("group"))
                {
                    throw new ApplicationException("Trustee is not a user or a group");
                }

                TrusteeType entryType = (TrusteeType)(objectClasses.Contains("user") ? TrusteeType.User : TrusteeType.Group);
                ResultPropertyValueCollection distinguishedNames = trustee.GetProperties("distinguishedName");
                // The search must have loaded distinguishedName; only its first value is used as
                // the trustee DN.
                if (distinguishedNames == null || distinguishedNames.Count <= 0)
                {
                    throw new ApplicationException("Cannot find 'distinguishedName' in trustee SearchResult");
                }
                string trusteeDn = (string)distinguishedNames[0];

                // Make sure that the DN of the Role is underneath the DN of the
                // zone that the RoleAssignment will be applied to
                if(!CanAssignToZone(this, zone))
                {
                    throw new ApplicationException("Can only assign role to its containing or child zone");
                }

                ra = HzRoleAssignment.Create((Zone)zone, this, trusteeDn, entryType);
            }
            catch (COMException ex)
            {
                throw new ApplicationException(string.Format("Failed to create role assignment. Reason: {0}", ex.Message), ex);
            }
            catch (ApplicationException ex)
            {
                throw new ApplicationException(string.Format("Failed to create role assignment. Reason: {0}", ex.Message), ex);
            }

            return ra;
        }

        /// <summary>
        /// Assign Role to user or group in the preferred server
        /// </summary>
        /// <param name="trusteeDn">
        /// A DN indicates a User or Group to be assigned into the Role
        /// </param>
        /// <param name="zone">
        /// Zone to assign the Role. It must be the zone of the Role or a child of it.
        /// </param>
        /// <returns>RoleAssignment object</returns>
        public IRoleAssignment Assign(string trusteeDn, IZone zone)
        {
            if (string.IsNullOrEmpty(trusteeDn))
            {
                throw new ArgumentException("trustee cannot be null or empty");
            }

            if (zone == null)
            {
                throw new ArgumentException("zone cannot be null");
            }

            try
            {
                // The DN alone picks the domain, and a domain controller of that domain is chosen
                // through the store's connection so the entry can be bound there.
                string domainName = DirectoryServices.GetDomainNameFromLdapPath(trusteeDn);
                string ldapPath =
                    DirectoryServices.GetLdapPathFromDN(
                        m_role.Store.Cims.GetDcOnDomain(domainName), trusteeDn);
                // Binds with the store's credentials and loads only objectClass and
                // distinguishedName, the two properties that the DirectoryEntry overload reads.
                // The entry is disposed after that overload returns.
                using (DirectoryEntry trustee = DirectoryServices.GetDirectoryEntry(
                    ldapPath,
                    m_role.Store.Cims.UserName,
                    m_role.Store.Cims.Password,
                    "objectClass", "distinguishedName"))
                {
                    if (trustee == null)
                    {
                        throw new ApplicationException("Cannot find the trustee: " + trusteeDn);
                    }
                    // ApplicationException from the overload passes through unchanged, because
                    // only COMException is caught below.
                    return Assign(trustee, zone);
                }
            }
            catch (COMException ex)
            {
                throw new ApplicationException(
                    string.Format("Failed to create role assignment. Reason: {0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// Assign role for a entry on machine zone.
        /// </summary>
        [ComVisible(false)]
        public IRoleAssignment Assign(DirectoryEntry trustee, IComputer computer)
        {
            // Computer-level counterpart of the zone overload: the role must belong to the
            // computer's zone or one of its ancestors, and a computer-level assignment is created.
            if (trustee == null)
            {
                throw new ArgumentException("Trustee cannot be null or empty");
            }

            if (computer == null)
            {
                throw new ArgumentException("Computer cannot be null");
            }

            MzRoleAssignment ra = null;
            try
            {
                //validate
                PropertyValueCollection objectClasses = trustee.GetProperties("objectClass");
                if (!objectClasses.Contains("user") &&
                    !objectClasses.Contains("group"))
                {
                    throw new ApplicationException("Trustee is not a user or a group");
                }

                TrusteeType entryType = (TrusteeType)(objectClasses.Contains("user") ? TrusteeType.User : TrusteeType.Group);
                string trusteeDn = (string)trustee.GetProperties("distinguishedName").Value;

                // Make sure that the DN of the Role is underneath the DN of the
                // zone that the RoleAssignment will be applied to
                if (!CanAssignToZone(this, computer.Zone))
                {
                    // Unlike the zone overload, only COMException is caught here, so this and the
                    // other validation errors reach the caller without the "Failed to create role
                    // assignment" prefix.
                    throw new ApplicationException("Can only assign role to its containing or child zone");
                }

                // The assignment is bound to the computer itself, not to a zone.
                ra = MzRoleAssignment.Create(computer, this, trusteeDn, entryType);
            }
            catch (COMException ex)
            {
                throw new ApplicationException(
                    string.Format("Failed to create role assignment. Reason: {0}", ex.Message), ex);
            }

            return ra;
        }

        /// <summary>
        /// Assign role for a entry on machine zone.
        /// </summary>
        [ComVisible(false)]
        public IRoleAssignment Assign(SearchResult trustee, IComputer computer)
        {
            if (trustee == null)
            {
                throw new ArgumentException("Trustee cannot be null or empty");
            }

            if (computer == null)
            {
                throw new ArgumentException("Zone cannot be null");
            }

            MzRoleAssignment ra = null;
            try
            {
                //check object classes
                ResultPropertyValueCollection objectClasses = trustee.GetProperties("objectClass");

                // Same null and empty checks as the zone SearchResult overload, because a search
                // result may lack requested properties.
                if (objectClasses == null || objectClasses.Count <= 0)
                {
                    throw new ApplicationException("Cannot find 'objectClass' in trustee SearchResult");
                }

                if (!objectClasses.Contains("user") && !objectClasses.Contains("group"))
                {
                    throw new ApplicationException("Trustee is not a user or a group");
                }

                TrusteeType entryType = (TrusteeType)(objectClasses.Contains("user") ? TrusteeType.User : TrusteeType.Group);
                ResultPropertyValueCollection distinguishedNames = trustee.GetProperties("distinguishedName");
                if (distinguishedNames == null || distinguishedNames.Count <= 0)
                {
                    throw new ApplicationException("Cannot find 'distinguishedName' in trustee SearchResult");
                }
                string trusteeDn = (string)distinguishedNames[0];

                // Make sure that the DN of the Role is underneath the DN of the
                // zone that the RoleAssignment will be applied to
                if (!CanAssignToZone(this, computer.Zone))
                {
                    throw new ApplicationException("Can only assign role to its containing or child zone");
                }

                // Only COMException is wrapped; the ApplicationExceptions above propagate
                // unchanged.
                ra = MzRoleAssignment.Create(computer, this, trusteeDn, entryType);
            }
            catch (COMException ex)
            {
                throw new ApplicationException(
                    string.Format("Failed to create role assignment. Reason: {0}", ex.Message), ex);
            }

            return ra;
        }

        /// <summary>
        /// Assign role for a entry on machine zone.
        /// </summary>
        public IRoleAssignment Assign(string trusteeDn, IComputer computer)
        {
            if (string.IsNullOrEmpty(trusteeDn))
            {
                throw new ArgumentException("Trustee cannot be null or empty");
            }

            if (computer == null)
            {
                throw new ArgumentException("Computer cannot be null");
            }

            try
            {
                // Same domain controller lookup and binding as the string zone overload, then
                // delegates to the DirectoryEntry computer overload.
                string domainName = DirectoryServices.GetDomainNameFromLdapPath(trusteeDn);
                string ldapPath =
                    DirectoryServices.GetLdapPathFromDN(
                    m_role.Store.Cims.GetDcOnDomain(domainName), trusteeDn);
                using (DirectoryEntry trusteeEntry = DirectoryServices.GetDirectoryEntry(
                    ldapPath,
                    m_role.Store.Cims.UserName,
                    m_role.Store.Cims.Password,
                    "objectClass", "distinguishedName"))
                {
                    if (trusteeEntry == null)
                    {
                        throw new ApplicationException("Cannot find the trustee: " + trusteeDn);
                    }
                    return Assign(trusteeEntry, computer);
                }
            }
            catch (COMException ex)
            {
                throw new ApplicationException(
                    string.Format("Failed to create role assignment. Reason: {0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// Whether the role is readable
        /// </summary>
        public bool IsReadable
        {
            get
            {
                // Always returns true; no permission lookup is done for the role.
                return true;
            }
        }

        /// <summary>
        /// Whether the role is writable
        /// </summary>
        public bool IsWritable
        {
            get
            {
                // Always returns true, just like IsReadable.
                return true;
            }
        }

        /// <summary>
        /// Delete Role
        /// </summary>
        public void Delete()
        {
            // Store-level "not found" errors are turned into ApplicationExceptions that name the
            // role or zone. The original exception is kept as the inner exception.
            try
            {
                m_role.Delete();
            }
            catch (ObjectNotFoundException<Zalmevik.SolraFen.API.Azman.Role> role)
            {
                throw new ApplicationException(
                    string.Format("Cannot find the role {0}/{1}. It may be deleted already.", 
                        GetDisplayName(role.Object.Name), role.Object.Store.Zone.Name), role);
            }
            catch (ObjectNotFoundException<Store> store)
            {
                throw new ApplicationException(
                    string.Format("Cannot find authorization data for zone {0}. It may be deleted already.",
                        DirectoryServices.GetCanonicalNameFromLdapPath(store.Object.Zone.ADsPath)), store);
            }
            catch (COMException ex)
            {
                throw new ApplicationException(string.Format("Failed to commit the role. Reason: {0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// Commit changes in Role to DC
        /// </summary>
        public void Commit()
        {
            // Name comes from the underlying role, so a name that was set without the Name setter
            // is still checked before saving.
            if (string.IsNullOrEmpty(Name)) 
            {
                throw new ApplicationException("Name cannot be null or empty");
            }

            if (!IsValidName(Name))
            {
                throw new ApplicationException("Invalid name, name can only contains A-Z, a-z, 0-9, hyphen(-), dot(.) and underscore(_).");
            }

            // Check some possibly conflicting configurations before saving
            if (AllowLocalUser)
            {
                // When local accounts are allowed, the password login, passwordless login,
                // ignore-disabled and non-restricted-shell rights are refused, and so are pending
                // SSH or PAM rights. Nothing is written when this throws.
                SystemRight right = SystemRights;
                if ((right & SystemRight.LoginWithPassword) == SystemRight.LoginWithPassword
                    || (right & SystemRight.LoginWithoutPassword) == SystemRight.LoginWithoutPassword
                    || (right & SystemRight.IgnoreDisabled) == SystemRight.IgnoreDisabled
                    || (right & SystemRight.AllowNonRestrictedShell) == SystemRight.AllowNonRestrictedShell
                    || IsAddingSshPamRight())
                {
                    throw new System.ApplicationException("Invalid operation on 'Allow local accounts'.");
                }
            }

            // Pending additions are applied to the underlying role before the removals. Since the
            // lists are disjoint, the order does not change the result.
            foreach (IRight right in m_rightsToAdd)
            {
                Azman.Operation o =
                    right is Command ? ((Command)right).InternalOperation :
                    right is Pam ? ((Pam)right).InternalOperation :
                    right is Ssh ? ((Ssh)right).InternalOperation :
                    right is WindowsApplication ? ((WindowsApplication)right).InternalOperation :
                    right is NetworkAccess ? ((NetworkAccess)right).InternalOperation :
                    right is WindowsDesktop ? ((WindowsDesktop)right).InternalOperation :
                    null;
                // A right of an unrecognised class maps to null and is skipped without an error.
                if (o != null)
                {
                    m_role.AddOperation(o);
                }
            }

            foreach (IRight right in m_rightsToRemove)
            {
                Azman.Operation o =
                    right is Command ? ((Command)right).InternalOperation :
                    right is Pam ? ((Pam)right).InternalOperation :
                    right is Ssh ? ((Ssh)right).InternalOperation :
                    right is WindowsApplication ? ((WindowsApplication)right).InternalOperation :
                    right is NetworkAccess ? ((NetworkAccess)right).InternalOperation :
                    right is WindowsDesktop ? ((WindowsDesktop)right).InternalOperation :
                    null;
                if (o != null)
                {
                    m_role.RemoveOperation(o);
                }
            }

            // Only the role commit and the timestamp update are inside the try; the operation
            // changes above are made on the in-memory role.
            try
            {
                // Commit the role
                m_role.Commit();
                // Marks the store's role data as changed after a successful commit.
                m_role.Store.UpdateTimeStamp(Store.TimeStampType.Role);

                // Clear pending changes
                m_rightsToAdd.Clear();
                // The pending lists are cleared only after a successful commit, so after a failure
                // they still hold the queued changes.
                m_rightsToRemove.Clear();
            }
            catch (ObjectNotFoundException<Zalmevik.SolraFen.API.Azman.Role> role)
            {
                throw new ApplicationException(
                    string.Format("Cannot find the role {0}/{1}. It may be deleted already.", 
                        GetDisplayName(role.Object.Name), role.Object.Store.Zone.Name), role);
            }
            catch (ObjectNotFoundException<Zalmevik.SolraFen.API.Azman.Operation> operation)
            {
                throw new ApplicationException(
                    string.Format("Cannot find the right {0} in zone {1}. It may be deleted already.", 
                        operation.Object.Name, operation.Object.Store.Zone.Name), operation);
            }
            catch (ObjectNotFoundException<Store> store)
            {
                throw new ApplicationException(
                    string.Format("Cannot find authorization data for zone {0}. It may be deleted already.",
                        DirectoryServices.GetCanonicalNameFromLdapPath(store.Object.Zone.ADsPath)), store);
            }
            catch (COMException ex)
            {
                throw new ApplicationException(string.Format("Failed to commit the role. Reason: {0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// Accepts exactly 42 hex digits in either case; null or empty gives false.
        /// </summary>
        private bool ValidateTimebox(string timebox)
        {
            bool isValid = false;
            if (!string.IsNullOrEmpty(timebox))
            {
                isValid = Regex.Match(timebox, "^[A-Fa-f0-9]{42}$").Success;
            }
            return isValid;
        }

        /// <summary>
        /// Parse a valid timebox into a boolean array of its applicable time periods.
        /// </summary>
        /// <param name="hex">Hex string of 42 characters</param>
        /// <returns>False if the role can NOT be accessed on day[0..6] @ hour[0..23]</returns>
        private bool[,] ParseTimebox(string hex)
        {
            // 21 bytes hold 168 bits, which is 7 days × 24 hours. Each day uses three consecutive
            // bytes, starting one byte past the day's multiple of three.
            const int diskBytes = 21;
            const int weekDays = 7;
            const int dayHours = 24;
            const int bitsPerByte = 8;
            const int rotationVal = 3;

            bool[,] availableTime = new bool[weekDays, dayHours];
            byte[] bins = new byte[diskBytes];

            // Assumes a validated 42-character string; each pair of characters becomes one byte.
            for (int i = 0; i < hex.Length; i += 2)
            {
                bins[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }

            for (int day = 0; day < weekDays; day++)
            {
                for (int hour = 0; hour < dayHours; hour++)
                {
                    // Byte = (3 × day + 1 + hour / 8) % 21 and bit = hour % 8. For example, day 0
                    // hour 9 reads byte 2 bit 1, and day 6 hour 20 reads byte (19 + 2) % 21 = 0
                    // bit 4, so the last day wraps onto the first byte.
                    int rotation = (rotationVal * day) + 1;
                    int increment = hour / bitsPerByte;
                    int diskPosition = (rotation + increment) % diskBytes;
                    int bitPosition = hour % bitsPerByte;
                    availableTime[day, hour] = ((bins[diskPosition] & (1 << bitPosition)) != 0);
                }
            }

            return availableTime;
        }

        /// <summary>
        /// Compose a boolean array of available week days into a valid hex string timebox
        /// </summary>
        /// <param name="availableTime">True if the role can be accessed on day[0..6] @ hour[0..23]</param>
        /// <returns>Hex string of 42 characters</returns>
        private string ComposeTimebox(bool[,] availableTime)
        {
            // Inverse of ParseTimebox, using the same constants and the same byte and bit mapping,
            // so parsing and composing a valid string gives the same hex digits back in upper
            // case.
            const int diskBytes = 21;
            const int weekDays = 7;
            const int dayHours = 24;
            const int bitsPerByte = 8;
            const int rotationVal = 3;
            byte[] bins = new byte[diskBytes];
            for (int day = 0; day < weekDays; day++)
            {
                for (int hour = 0; hour < dayHours; hour++)
                {
                    int rotation = (rotationVal * day) + 1;
                    int increment = hour / bitsPerByte;
                    int diskPosition = (rotation + increment) % diskBytes;
                    int bitPosition = hour % bitsPerByte;
                    // Because the 7×24 cells map one-to-one onto all 168 bits, every bit of the
                    // result is set from exactly one cell.
                    if (availableTime[day, hour])
                    {
                        bins[diskPosition] |= (byte)(1 << bitPosition);
                    }
                    else
                    {
                        bins[diskPosition] &= (byte)~(1 << bitPosition);
                    }
                }
            }

            // "X2" writes each byte as two upper-case hex digits, so 21 bytes give the 42
            // characters that ValidateTimebox requires.
            StringBuilder hex = new StringBuilder(diskBytes * 2);

            foreach (byte b in bins)
            {
                hex.Append(b.ToString("X2"));
            }

            return hex.ToString();
        }

        /// <summary>
        /// Override object.Equals()
        /// </summary>
        public override bool Equals(object obj)
        {
            // Two wrappers are equal when they wrap equal underlying roles, even if their pending
            // right lists differ.
            bool isEqual = false;
            if (obj is Role)
            {
                Role role = (Role)obj;
                isEqual = m_role.Equals(role.m_role);
            }
            return isEqual;
        }

        /// <summary>
        /// Override object.GetHashCode()
        /// </summary>
        public override int GetHashCode()
        {
            // Uses the underlying role's hash so that it stays consistent with Equals.
            return m_role.GetHashCode();
        }

        /// <summary>
        /// Export role to Xml
        /// </summary>
        public string ExportToXml(
            List<string> skippedLocalPams,
            List<string> skippedLocalCommands,
            List<string> skippedLocalWindowsDesktops,
            List<string> skippedLocalWindowsApplications,
            List<string> skippedLocalNetworkAccesses,
            List<IPam> externalPams,
            List<ICommand> externalCmds,
            List<ISsh> externalSshs,
            List<IWindowsDesktop> externalWindowsDesktops,
            List<IWindowsApplication> externalWindowsApplications,
            List<INetworkAccess> externalNetworkAccesses)
        {
            // Create a new XML document
            XmlDocument doc = new XmlDocument();
            // Writes a role element holding name, desc, allowlocaluser, sysrights and timebox,
            // then one group element per right kind that has entries. Rights from other zones get
            // a zone attribute with their zone DN and are also added to the caller's external
            // lists.
            XmlElement node;

            // Create role element
            XmlElement role = doc.CreateElement("role");
            // Settings are read through the properties, so an absent schedule is exported as the
            // all-F default and absent system rights as 0.
            role.SetAttribute("name", Name);
            doc.AppendChild(role);

            // Create description element
            XmlElement desc = doc.CreateElement("desc");
            desc.InnerText = Description;
            role.AppendChild(desc);

            // Create allowlocaluser element
            node = doc.CreateElement(APPDATA_ALLOWLOCALUSER);
            node.InnerText = AllowLocalUser.ToString();
            role.AppendChild(node);

            // Create sysrights element
            node = doc.CreateElement(APPDATA_SYSRIGHTS);
            node.InnerText = ((int)SystemRights).ToString();
            role.AppendChild(node);

            // Create timebox element
            node = doc.CreateElement(APPDATA_TIMEBOX);
            node.InnerText = ApplicableTimeHexString;
            role.AppendChild(node);

            // Create pam access elements
            string roleZoneDn = DirectoryServices.GetDNFromLdapPath(this.Zone.ADsPath);
            // Each group element is created lazily, so a role without rights of a kind gets no
            // empty element for it.
            XmlElement pamsEle = null;
            foreach (IPam pam in GetPamAccesses())
            {
                string pamZoneDn = DirectoryServices.GetDNFromLdapPath(pam.Zone.ADsPath);
                // A right is left out only when its name is in the skip list, compared without
                // regard to case, and it lives in the role's own zone. A skipped name from another
                // zone is still exported.
                if (skippedLocalPams.Any(name => string.Equals(name, pam.Name, StringComparison.OrdinalIgnoreCase)) &&
                    roleZoneDn.Equals(pamZoneDn, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (pamsEle == null)
                {
                    pamsEle = doc.CreateElement("pams");
                    role.AppendChild(pamsEle);
                }
                node = doc.CreateElement("pam");
                node.SetAttribute("name", pam.Name);
                // A right from another zone, such as a parent zone, keeps its zone DN so that an
                // importer can find it there.
                if (!roleZoneDn.Equals(pamZoneDn, StringComparison.OrdinalIgnoreCase))
                {
                    node.SetAttribute("zone", pamZoneDn);
                    externalPams.Add(pam);
                }
                pamsEle.AppendChild(node);
            }

            // Create command elements
            XmlElement commandsEle = null;
            foreach (ICommand cmd in GetCommands())
            {
                string cmdZoneDn = DirectoryServices.GetDNFromLdapPath(cmd.Zone.ADsPath);
                if (skippedLocalCommands.Any(name => string.Equals(name, cmd.Name, StringComparison.OrdinalIgnoreCase)) &&
                    roleZoneDn.Equals(cmdZoneDn, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (commandsEle == null)
                {
                    commandsEle = doc.CreateElement("commands");
                    role.AppendChild(commandsEle);
                }
                node = doc.CreateElement("command");
                node.SetAttribute("name", cmd.Name);

                if (!roleZoneDn.Equals(cmdZoneDn, StringComparison.OrdinalIgnoreCase))
                {
                    node.SetAttribute("zone", cmdZoneDn);
                    externalCmds.Add(cmd);
                }
                commandsEle.AppendChild(node);
            }

            // Create SSH right elements
            XmlElement sshsEle = null;
            // SSH rights have no skip list, so every SSH right is exported.
            foreach (ISsh ssh in GetSshRights())
            {
                if (sshsEle == null)
                {
                    sshsEle = doc.CreateElement("sshs");
                    role.AppendChild(sshsEle);
                }
                node = doc.CreateElement("ssh");
                node.SetAttribute("name", ssh.Name);
                // if a ssh is defined outside this role's zone, also export its zone dn
                string sshZoneDn = DirectoryServices.GetDNFromLdapPath(ssh.Zone.ADsPath);
                if (!roleZoneDn.Equals(sshZoneDn, StringComparison.OrdinalIgnoreCase))
                {
                    node.SetAttribute("zone", sshZoneDn);
                    externalSshs.Add(ssh);
                }
                sshsEle.AppendChild(node);
            }

            // Create WindowsDesktop right elements
            XmlElement desktopsEle = null;
            // Same skip and external rules as the PAM loop, applied to Windows desktop rights.
            foreach (IWindowsDesktop windowsDesktop in GetWindowsDesktops())
            {
                // Skip local windows desktops
                string windowsDesktopZoneDn = DirectoryServices.GetDNFromLdapPath(windowsDesktop.Zone.ADsPath);
                if (skippedLocalWindowsDesktops.Any(name => string.Equals(name, windowsDesktop.Name, StringComparison.OrdinalIgnoreCase)) &&
                    roleZoneDn.Equals(windowsDesktopZoneDn, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (desktopsEle == null)
                {
                    desktopsEle = doc.CreateElement("desktops");
                    role.AppendChild(desktopsEle);
                }
                node = doc.CreateElement("desktop");
                node.SetAttribute("name", windowsDesktop.Name);
                if (!roleZoneDn.Equals(windowsDesktopZoneDn, StringComparison.OrdinalIgnoreCase))
                {
                    node.SetAttribute("zone", windowsDesktopZoneDn);
                    externalWindowsDesktops.Add(windowsDesktop);
                }
                desktopsEle.AppendChild(node);
            }

            // Create WindowsApplication right elements
            XmlElement applicationsEle = null;
            // Same skip and external rules, applied to Windows application rights.
            foreach (IWindowsApplication windowsApplication in GetWindowsApplications())
            {
                // Skip local windows application
                string appZoneDn = DirectoryServices.GetDNFromLdapPath(windowsApplication.Zone.ADsPath);
                if (skippedLocalWindowsApplications.Any(name => string.Equals(name, windowsApplication.Name, StringComparison.OrdinalIgnoreCase)) &&
                    roleZoneDn.Equals(appZoneDn, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (applicationsEle == null)
                {
                    applicationsEle = doc.CreateElement("applications");
                    role.AppendChild(applicationsEle);
                }
                node = doc.CreateElement("application");
                node.SetAttribute("name", windowsApplication.Name);
                if (!roleZoneDn.Equals(appZoneDn, StringComparison.OrdinalIgnoreCase))
                {
                    node.SetAttribute("zone", appZoneDn);
                    externalWindowsApplications.Add(windowsApplication);
                }
                applicationsEle.AppendChild(node);
            }

            // Create NetworkAccess right elements
            XmlElement netAccessesEle = null;
            // Same skip and external rules, applied to network access rights.
            foreach (INetworkAccess networkAccess in GetNetworkAccesses())
            {
                // Skip local windows network acccess rights
                string networkAccessZoneDn = DirectoryServices.GetDNFromLdapPath(networkAccess.Zone.ADsPath);
                if (skippedLocalNetworkAccesses.Any(name => string.Equals(name, networkAccess.Name, StringComparison.OrdinalIgnoreCase)) &&
                    roleZoneDn.Equals(networkAccessZoneDn, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (netAccessesEle == null)
                {
                    netAccessesEle = doc.CreateElement("netaccesses");
                    role.AppendChild(netAccessesEle);
                }
                node = doc.CreateElement("netaccess");
                node.SetAttribute("name", networkAccess.Name);
                if (!roleZoneDn.Equals(networkAccessZoneDn, StringComparison.OrdinalIgnoreCase))
                {
                    node.SetAttribute("zone", networkAccessZoneDn);
                    externalNetworkAccesses.Add(networkAccess);
                }
                netAccessesEle.AppendChild(node);
            }

            // The XML has no declaration line, only the role element and its children.
            return doc.OuterXml;
        }

        /// <summary>
        /// import role from XML
        /// </summary>
        public void ImportFromXmlNoRights(XmlElement element)
        {
            // Sets only the name and settings; any right elements in the XML are ignored. An
            // element that is null or not named role is ignored silently.
            if (element != null && element.Name == "role")
            {
                string name = null;
                string desc = null;
                bool allowLocalUser = false;
                SystemRight? sysRights = null;
                string timebox = null;

                // Surrounding spaces are trimmed before validation, so " web " is imported as
                // "web".
                name = element.GetAttribute("name").Trim();
                if (string.IsNullOrEmpty(name))
                {
                    throw new ApplicationException(string.Format("{0}: Empty or missing {1} attribute in {2} element", name, "name", "role"));
                }

                XmlElement node = element.SelectSingleNode("./allowlocaluser") as XmlElement;
                if (node != null)
                {
                    // A missing or unparsable allowlocaluser element leaves false.
                    bool.TryParse(node.InnerText, out allowLocalUser);
                }

                node = element.SelectSingleNode("./desc") as XmlElement;
                if (node != null)
                {
                    desc = node.InnerText;
                }

                node = element.SelectSingleNode("./sysrights") as XmlElement;
                int sysright;
                // Negative or non-numeric sysrights values are ignored, which leaves the role's
                // current system rights unchanged.
                if (node != null && int.TryParse(node.InnerText, out sysright) && sysright >= 0)
                {
                    sysRights = (SystemRight)sysright;
                }

                node = element.SelectSingleNode("./timebox") as XmlElement;
                if (node != null)
                {
                    timebox = node.InnerText;
                }

                try
                {
                    // The Name setter's ArgumentException is rethrown as ApplicationException
                    // prefixed with the name; the original exception is not kept.
                    Name = name;
                }
                catch (ArgumentException ex)
                {
                    throw new ApplicationException(string.Format("{0} : {1}", name, ex.Message));
                }
                // Always assigned, so importing XML without allowlocaluser turns the setting off.
                AllowLocalUser = allowLocalUser;
                if (desc != null)
                {
                    Description = desc;
                }
                if (sysRights.HasValue)
                {
                    SystemRights = sysRights.Value;
                }
                // An invalid timebox in the XML makes the setter throw ArgumentException, which is
                // not wrapped. The name, description and system rights set above remain changed on
                // the role.
                if (timebox != null)
                {
                    ApplicableTimeHexString = timebox;
                }
            }
        }
        /// <summary>
        /// CachedPams
        /// </summary>
        private class CachedPams : IPams
        {
            /// <summary>
            /// Wraps a cached sequence; nothing is read until the caller enumerates, and each
            /// enumeration walks the sequence again.
            /// </summary>
            private IEnumerable<Pam> m_pams;

            public CachedPams(IEnumerable<Pam> pams)
            {
                m_pams = pams;
            }

            public IEnumerator GetEnumerator()
            {
                foreach (Pam p in m_pams)
                {
                    yield return p;
                }
            }
        }

        /// <summary>
        /// CachedCmds
        /// </summary>
        private class CachedCmds : ICommands
        {
            /// <summary>
            /// Same lazy wrapper as CachedPams, for cached command rights.
            /// </summary>
            private IEnumerable<Command> m_cmds;

            public CachedCmds(IEnumerable<Command> cmds)
            {
                m_cmds = cmds;
            }

            public IEnumerator GetEnumerator()
            {
                foreach (Command c in m_cmds)
                {
                    yield return c;
                }
            }
        }

        /// <summary>
        /// CachedSshs
        /// </summary>
        private class CachedSshs : ISshs
        {
            /// <summary>
            /// Same lazy wrapper as CachedPams, for cached SSH rights.
            /// </summary>
            private IEnumerable<Ssh> m_sshs;

            public CachedSshs(IEnumerable<Ssh> sshs)
            {
                m_sshs = sshs;
            }

            public IEnumerator GetEnumerator()
            {
                foreach (Ssh s in m_sshs)
                {
                    yield return s;
                }
            }
        }

        /// <summary>
        /// CachedWindowsDesktops
        /// </summary>
        private class CachedWindowsDesktops : IWindowsDesktops
        {
            /// <summary>
            /// Same lazy wrapper as CachedPams, for cached Windows desktop rights.
            /// </summary>
            private readonly IEnumerable<WindowsDesktop> m_windowsDesktops;

            public CachedWindowsDesktops(IEnumerable<WindowsDesktop> windowsDesktops)
            {
                m_windowsDesktops = windowsDesktops;
            }

            public IEnumerator GetEnumerator()
            {
                foreach (WindowsDesktop w in m_windowsDesktops)
                {
                    yield return w;
                }
            }
        }

        /// <summary>
        /// CachedWindowsApplications
        /// </summary>
        private class CachedWindowsApplications : IWindowsApplications
        {
            /// <summary>
            /// Same lazy wrapper as CachedPams, for cached Windows application rights.
            /// </summary>
            private readonly IEnumerable<WindowsApplication> m_windowsApplications;

            public CachedWindowsApplications(IEnumerable<WindowsApplication> windowsApplications)
            {
                m_windowsApplications = windowsApplications;
            }

            public IEnumerator GetEnumerator()
            {
                foreach (WindowsApplication a in m_windowsApplications)
                {
                    yield return a;
                }
            }
        }

        /// <summary>
        /// CachedNetworkAccesses
        /// </summary>
        private class CachedNetworkAccesses : INetworkAccesses
        {
            /// <summary>
            /// Same lazy wrapper as CachedPams, for cached network access rights.
            /// </summary>
            private readonly IEnumerable<NetworkAccess> m_networkAccesses;

            public CachedNetworkAccesses(IEnumerable<NetworkAccess> networkAccesses)
            {
                m_networkAccesses = networkAccesses;
            }

            public IEnumerator GetEnumerator()
            {
                foreach (NetworkAccess n in m_networkAccesses)
                {
                    yield return n;
                }
            }
        }

        /// <summary>
        /// GetWindowsDesktops
        /// </summary>
        /// <returns>all windows desktops in this role</returns>
        public IWindowsDesktops GetWindowsDesktops()
        {
            // First try with cache, then with directory
            EffectiveCache cache = CacheSession.Cache;
            // Same cache-first lookup as GetPamAccesses, applied to Windows desktop rights.
            if (cache != null && cache.ContainsWindowsDesktops(this))
            {
                return new CachedWindowsDesktops(cache.GetWindowsDesktops(this));
            }
            else
            {
                return WindowsDesktops.Create(WindowsDesktop.GetFilter(m_role.Store).InRole(m_role));
            }
        }

        /// <summary>
        /// AddWindowsDesktop
        /// </summary>
        /// <param name="windowsDesktop">windows desktop to add</param>
        public void AddWindowsDesktop(IWindowsDesktop windowsDesktop)
        {
            // Same zone check and queueing as AddPamAccess.
            if (!CanAddRightToRole(windowsDesktop, this))
            {
                throw new ApplicationException("Can only add Windows desktop right from current or parent zone");
            }

            m_rightsToRemove.Remove(windowsDesktop);
            if (!m_rightsToAdd.Contains(windowsDesktop))
            {
                m_rightsToAdd.Add(windowsDesktop);
            }
        }

        /// <summary>
        /// RemoveWindowsDesktop
        /// </summary>
        /// <param name="windowsDesktop">windows desktop to remove</param>
        public void RemoveWindowsDesktop(IWindowsDesktop windowsDesktop)
        {
            // Same queueing as RemovePamAccess, with no zone check.
            m_rightsToAdd.Remove(windowsDesktop);
            if (!m_rightsToRemove.Contains(windowsDesktop))
            {
                m_rightsToRemove.Add(windowsDesktop);
            }
        }

        /// <summary>
        /// GetWindowsApplications
        /// </summary>
        /// <returns>all windows applications in this role</returns>
        public IWindowsApplications GetWindowsApplications()
        {
            // First try with cache, then with directory
            EffectiveCache cache = CacheSession.Cache;
            // Same cache-first lookup, applied to Windows application rights.
            if (cache != null && cache.ContainsWindowsApplications(this))
            {
                return new CachedWindowsApplications(cache.GetWindowsApplications(this));
            }
            else
            {
                return WindowsApplications.Create(WindowsApplication.GetFilter(m_role.Store).InRole(m_role));
            }
        }

        /// <summary>
        /// AddWindowsApplication
        /// </summary>
        /// <param name="windowsApplication">windows application to add</param>
        public void AddWindowsApplication(IWindowsApplication windowsApplication)
        {
            // Same zone check and queueing as AddPamAccess.
            if (!CanAddRightToRole(windowsApplication, this))
            {
                throw new ApplicationException("Can only add Windows application right from current or parent zone");
            }

            m_rightsToRemove.Remove(windowsApplication);
            if (!m_rightsToAdd.Contains(windowsApplication))
            {
                m_rightsToAdd.Add(windowsApplication);
            }
        }

        /// <summary>
        /// RemoveWindowsApplication
        /// </summary>
        /// <param name="windowsApplication">windows application to remove</param>
        public void RemoveWindowsApplication(IWindowsApplication windowsApplication)
        {
            // Same queueing as RemovePamAccess, with no zone check.
            m_rightsToAdd.Remove(windowsApplication);
            if (!m_rightsToRemove.Contains(windowsApplication))
            {
                m_rightsToRemove.Add(windowsApplication);
            }
        }

        /// <summary>
        /// GetNetworkAccesses
        /// </summary>
        /// <returns>all network accesses in this role</returns>
        public INetworkAccesses GetNetworkAccesses()
        {
            // First try with cache, then with directory
            EffectiveCache cache = CacheSession.Cache;
            // Same cache-first lookup, applied to network access rights.
            if (cache != null && cache.ContainsNetworkAccesses(this))
            {
                return new CachedNetworkAccesses(cache.GetNetworkAccesses(this));
            }
            else
            {
                return NetworkAccesses.Create(NetworkAccess.GetFilter(m_role.Store).InRole(m_role));
            }
        }

        /// <summary>
        /// Add network access
        /// </summary>
        /// <param name="networkAccess">network access</param>
        public void AddNetworkAccess(INetworkAccess networkAccess)
        {
            // Same zone check and queueing as AddPamAccess.
            if (!CanAddRightToRole(networkAccess, this))
            {
                throw new ApplicationException("Can only add network access right from current or parent zone");
            }

            m_rightsToRemove.Remove(networkAccess);
            if (!m_rightsToAdd.Contains(networkAccess))
            {
                m_rightsToAdd.Add(networkAccess);
            }
        }

        /// <summary>
        /// Remove network access
        /// </summary>
        /// <param name="networkAccess">network access</param>
        public void RemoveNetworkAccess(INetworkAccess networkAccess)
        {
            // Same queueing as RemovePamAccess, with no zone check.
            m_rightsToAdd.Remove(networkAccess);
            if (!m_rightsToRemove.Contains(networkAccess))
            {
                m_rightsToRemove.Add(networkAccess);
            }
        }
    }
}
