/*
 * Represents the Unix side of an Active Directory user whose settings live in SFU attributes, and
 * exposes it through IHierarchicalUser. SFU profiles have no parent zone to inherit from, so every
 * "effective" value is the profile's own value, and its zone is reported only when that value is
 * defined. Gecos is read from one of two attributes at construction, chosen by the SFU version,
 * and InternalCommit writes it back after the base class saves its own attributes.
 * ResolveEffectiveRoles only records a zone or computer, and GetEffectiveUserRoleAssignments needs
 * one of them to have been called first. The static Get overloads find a profile by UID or by name
 * with a directory search.
 */
using System;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.ActiveDirectory;
using Zalmevik.SolraFen.API.Dz;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    /// <summary>
    /// With ClassInterfaceType.None, COM clients reach this object only through the interfaces it
    /// implements, not through a generated class interface.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class SfuUserUnixProfile : UserSfuProfile, IHierarchicalUser, IUserUnixProfile 
    {
        /// <summary>
        /// Gecos attribute read and written when Version is SFU_40.
        /// </summary>
        internal const string ADOBJECT_ATTRIBUTE_USER_GECOS = "gecos";
        /// <summary>
        /// Gecos attribute read and written when Version is SFU_30.
        /// </summary>
        internal const string ADOBJECT_ATTRIBUTE_SFU30_GECOS = "msSFU30Gecos";

        ///////////////////////////////////////////////////////////////////////
        //
        // variables and constants
        //

        private string m_gecos;
        /// <summary>
        /// Set by ResolveEffectiveRoles(zone); GetEffectiveUserRoleAssignments uses it only when no
        /// computer has been recorded.
        /// </summary>
        private IHierarchicalZone m_effectiveRightZone;
        /// <summary>
        /// Set by ResolveEffectiveRoles(computer); when non-null it takes precedence over the zone
        /// in GetEffectiveUserRoleAssignments.
        /// </summary>
        private IHierarchicalZoneComputer m_effectiveRightComputer;
        /// <summary>
        /// Filled lazily by UserDn and reused on later reads.
        /// </summary>
        private string m_userDn;
        /// <summary>
        /// Filled lazily by GetUserSid and reused on later reads.
        /// </summary>
        private string m_sid;

        ///////////////////////////////////////////////////////////////////////
        //
        // constructor
        //

        internal SfuUserUnixProfile(Cims cims, DirectoryEntry de)
            : base(cims, de)
        {
            // Version is supplied by the base constructor, so it is already known here and picks
            // which attribute holds gecos.
            if (Version == SfuVersion.SFU_40)
            {
                m_gecos =
                    (String)DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_GECOS).Value;
            }
            else if (Version == SfuVersion.SFU_30)
            {
                m_gecos =
                    (String)DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_SFU30_GECOS).Value;
            }
            else
            {
                // Debug.Assert is compiled out of release builds, so there an unknown version
                // leaves m_gecos null without any error.
                System.Diagnostics.Debug.Assert(false);
            }
        }

        /// <summary>
        /// The base class builds the profile from the search result, but gecos is still read from
        /// the full directory entry.
        /// </summary>
        internal SfuUserUnixProfile(Cims cims, SearchResult result)
            : base(cims, result)
        {
            // Gets the entry for this result from the base class, so gecos can be read the same
            // way as in the DirectoryEntry constructor.
            DirectoryEntry de = GetDirectoryEntry();

            if (Version == SfuVersion.SFU_40)
            {
                m_gecos =
                    (String)DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_GECOS).Value;
            }
            else if (Version == SfuVersion.SFU_30)
            {
                m_gecos =
                    (String)DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_SFU30_GECOS).Value;
            }
            else
            {
                System.Diagnostics.Debug.Assert(false);
            }
        }

        /// <summary>
        /// Builds the profile from cached data, so gecos comes from the cache and the directory is
        /// not touched.
        /// </summary>
        internal SfuUserUnixProfile(Cims cims, EffectiveCache.User userCache)
            : base(cims, userCache)
        {
            m_gecos = userCache.Gecos;
        }

       
        ///////////////////////////////////////////////////////////////////////
        //
        // APIs for SFU users
        //

        internal SfuUserUnixProfile(Cims cims, DirectoryEntry de, string nisDomain, IZone zone)
            : base(cims, de, nisDomain, zone)
        {
            // Clears all Unix attributes so the new profile starts with nothing defined; the
            // IsXDefined properties then report false and InternalValidate skips those checks.
            // m_gecos is never assigned here, so it also stays null.
            Name = null;
            InternalUid = null;
            InternalGid = null;
            HomeDirectory = null;
            Shell = null;
        }

        /// <summary>
        /// Without a GID there is no group to look up, so null is returned without asking the base
        /// class.
        /// </summary>
        public override IGroupUnixProfile GetPrimaryGroup()
        {
            if (InternalGid == null)
            {
                return null;
            }

            return base.GetPrimaryGroup();
        }

        /// <summary>
        /// The base class commits its attributes first, then gecos is written to the attribute that
        /// matches the version. A null or empty gecos clears the attribute. A value equal to the
        /// stored one is skipped, so nothing changes. Any other version leaves gecos untouched.
        /// </summary>
        protected override void InternalCommit(DirectoryEntry de)
        {
            base.InternalCommit(de);

            if (Version == SfuVersion.SFU_30)
            {
                if (String.IsNullOrEmpty(m_gecos))
                {
                    DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_SFU30_GECOS).Clear();
                }
                else if (!String.Equals(m_gecos,
                        DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_SFU30_GECOS).Value as String))
                {
                    DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_SFU30_GECOS).Value = m_gecos;
                }
            }
            else if (Version == SfuVersion.SFU_40)
            {
                if (String.IsNullOrEmpty(m_gecos))
                {
                    DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_GECOS).Clear();
                }
                else if (!String.Equals(m_gecos,
                        DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_GECOS).Value as String))
                {
                    DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_USER_GECOS).Value = m_gecos;
                }
            }
        }

        /// <summary>
        /// The name, UID, GID, shell and home directory checks run only when NisDomain is
        /// non-empty, and each runs only for an attribute that is defined. The AD group membership
        /// check and the duplicate-name check run whatever NisDomain is.
        /// </summary>
        protected override void InternalValidate()
        {
            // A local of the interface type is needed to reach the explicit IHierarchicalUser
            // implementations such as IsNameDefined.
            IHierarchicalUser ih = this;

            if (!String.IsNullOrEmpty(NisDomain))
            {
                if (ih.IsNameDefined && !Validation.IsValidUnixUserName(Name))
                {
                    throw new ApplicationException(
                            String.Format(
                                "Illegal Unix name '{0}' in zone '{1}'. Only letters, numbers, hyphens, underscores and periods are allowed. Length of name cannot exceed 64 characters.",
                                Name, Zone));
                }

                if (ih.IsUidDefined)
                {
                    // A negative UserId is treated as no UID even though InternalUid is non-null.
                    if (UserId < 0)
                    {
                        throw new ApplicationException(String.Format("UID is not defined in zone '{0}'", Zone));
                    }
                }


                if (ih.IsPrimaryGroupDefined)
                {
                    // Negative values are rejected except the special auto-private-group marker.
                    // For example, PrimaryGroup equal to SpecialDGIdEnum.AutoPrivateGroup passes,
                    // and any other negative value throws.
                    if (PrimaryGroup < 0 && PrimaryGroup != (long)SpecialDGIdEnum.AutoPrivateGroup)
                    {
                        throw new ApplicationException(
                            String.Format("Primary group is not specified in zone '{0}'", Zone));
                    }
                }

                // These branches run only after IsValidUnixPath rejects the shell, and they pick
                // the message. "bin/sh" gets "must start with /" and "/bin/a b" gets "cannot
                // contain space". A value starting with "/" and free of spaces gets the generic
                // message. A value starting with "%" and free of spaces falls through every branch
                // and is accepted.
                if (ih.IsShellDefined && !Validation.IsValidUnixPath(Shell))
                {
                    if (Shell == null || Shell.Length <= 0)
                    {
                        throw new ApplicationException(String.Format("Shell is empty in zone '{0}'", Zone));
                    }
                    else if (!Shell.StartsWith("/") && !Shell.StartsWith("%"))
                    {
                        throw new ApplicationException(String.Format("Invalid shell in zone '{0}'.  Shell must start with /", Zone));
                    }
                    else if (Shell.Contains(" "))
                    {
                        throw new ApplicationException(String.Format("Invalid shell in zone '{0}'.  Shell cannot contain space", Zone));
                    }
                    else if (!Shell.StartsWith("%"))
                    {
                        throw new ApplicationException(
                            String.Format("Invalid shell in zone '{0}': {1}", Zone, Shell));
                    }
                }

                // Same branch order as for the shell: empty, then wrong first character, then
                // space, then the generic message. A "%"-prefixed value with no space is accepted
                // even though the path validator rejected it.
                if (ih.IsHomeDirectoryDefined && !Validation.IsValidUnixPath(HomeDirectory))
                {
                    if (HomeDirectory == null || HomeDirectory.Length <= 0)
                    {
                        throw new ApplicationException(String.Format("Home directory is empty in zone '{0}'", Zone));
                    }
                    else if (!HomeDirectory.StartsWith("/") && !HomeDirectory.StartsWith("%"))
                    {
                        throw new ApplicationException(
                            String.Format("Invalid home directory in zone '{0}'.  Home directory must start with a /", Zone));
                    }
                    else if (HomeDirectory.Contains(" "))
                    {
                        throw new ApplicationException(String.Format("Invalid home directory in zone '{0}'.  Home directory cannot contain space", Zone));
                    }
                    else if (!HomeDirectory.StartsWith("%"))
                    {
                        throw new ApplicationException(
                            String.Format("Invalid home directory in zone '{0}': {1}", Zone, HomeDirectory));
                    }
                }
            }

            // Validate admember group membership for the primary group
            if (Zone.MustMaintainADGroupMembership && ih.IsPrimaryGroupDefined)
            {
                // GetPrimaryGroup returns null when no GID is set, and the check is also skipped
                // when the group or the AD user is missing.
                IGroupUnixProfile primaryGroup = GetPrimaryGroup();
                if (primaryGroup != null
                    && primaryGroup.Group != null
                    && User != null)
                {
                    DirectoryEntry de = primaryGroup.Group.GetDirectoryEntry();
                    DirectoryEntry user = User.GetDirectoryEntry();
                    Validation.ValidateGroupMembership(de, user);
                }

            }

            if (ih.IsNameDefined)
            {
                // A match is only a duplicate when it is a different directory object, compared by
                // Guid, so finding this same profile under its own name is not an error.
                IUserUnixProfile profile = Zone.GetUserUnixProfileByName(Name);
                if (profile != null && profile.GetDirectoryEntry().Guid != InternalDirectoryEntry.Guid)
                {
                    throw new ApplicationException(String.Format("Duplicated unix name '{0}' in zone '{1}'",
                                                                 Name, Zone.Name));
                }
            }
        }

        /// <summary>
        /// SFU profiles are not tied to a computer, so there is never a computer to return.
        /// </summary>
        IHierarchicalZoneComputer IHierarchicalUser.GetComputer()
        {
            return null;
        }
        
        IHierarchicalZone IHierarchicalUser.Zone
        {
            // The cast succeeds only when Zone is the concrete Zone type; any other IZone
            // implementation throws InvalidCastException.
            get { return (Zone)Zone; }
        }

        /// <summary>
        /// SFU profiles are always primary profiles.
        /// </summary>
        bool IHierarchicalUser.IsSecondary
        {
            get { return false; }
        }

        string IHierarchicalUser.Gecos
        {
            // Gecos lives only in this field until InternalCommit writes it to the attribute that
            // matches the version.
            get { return m_gecos; }
            set { m_gecos = value; }
        }

        /// <summary>
        /// True only when the GID holds the special auto-private-group value; a missing GID counts
        /// as false.
        /// </summary>
        bool IHierarchicalUser.IsUseAutoPrivateGroup
        {
            get
            {
                if (InternalGid != null)
                {
                    return InternalGid == (long)SpecialDGIdEnum.AutoPrivateGroup;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                // Setting true stores the special GID. Setting false clears the GID only if it was
                // auto-private, and otherwise keeps the explicit GID. For example, GID 500 set to
                // false stays 500, while the auto-private marker set to false becomes null.
                InternalGid = value
                    ? (long)SpecialDGIdEnum.AutoPrivateGroup
                    : (((IHierarchicalUser)this).IsUseAutoPrivateGroup ? (long?)null : InternalGid);
            }
        }

        /// <summary>
        /// "Defined" here just means any GID is set, auto-private or not.
        /// </summary>
        bool IHierarchicalUser.IsUseAutoPrivateGroupDefined
        {
            get { return InternalGid != null; }
            set
            {
                if (value)
                {
                    // Only clearing is supported; a GID has to be given through PrimaryGroup.
                    throw new InvalidOperationException("Call PrimaryGroup to set the GID value.");
                }
                else
                {
                    // We don't have a clean operation now so just remove the value
                    // until we remove IsPrimaryGroupDefined.
                    InternalGid = null;
                }
            }
        }

        /// <summary>
        /// With no inheritance, the effective value equals the local value.
        /// </summary>
        bool IHierarchicalUser.EffectiveIsUseAutoPrivateGroup
        {
            get { return ((IHierarchicalUser)this).IsUseAutoPrivateGroup; }
        }

        bool IHierarchicalUser.IsEffectiveUseAutoPrivateGroupDefined
        {
            get { return ((IHierarchicalUser)this).IsUseAutoPrivateGroupDefined; }
        }

        /// <summary>
        /// A null or empty name both count as undefined.
        /// </summary>
        bool IHierarchicalUser.IsNameDefined
        {
            get { return !String.IsNullOrEmpty(Name); }
            set
            {
                // Like the other IsXDefined setters, this can only clear the value, never mark it
                // defined.
                if (value)
                {
                    throw new InvalidOperationException();
                }
                else
                {
                    Name = null;
                }
            }
        }

        /// <summary>
        /// Whether a UID is defined depends on InternalUid being non-null, not on its value; a
        /// negative UID still counts as defined here.
        /// </summary>
        bool IHierarchicalUser.IsUidDefined
        {
            get { return InternalUid != null; }
            set
            {
                if (value)
                {
                    throw new InvalidOperationException();
                }
                else
                {
                    // We don't have a clean operation now so just remove the value
                    // until we remove IsUidDefined.
                    InternalUid = null;
                }
            }
        }

        bool IHierarchicalUser.IsPrimaryGroupDefined
        {
            get
            {
                // The auto-private case also has a non-null InternalGid, so both return paths give
                // the same result as InternalGid != null.
                IHierarchicalUser ihUser = this;

                if (ihUser.IsUseAutoPrivateGroupDefined && ihUser.IsUseAutoPrivateGroup)
                {
                    return true;
                }

                return InternalGid != null;
            }
            set
            {
                if (value)
                {
                    throw new InvalidOperationException();
                }
                else
                {
                    // We don't have a clean operation now so just remove the value
                    // until we remove IsPrimaryGroupDefined.
                    InternalGid = null;
                }
            }
        }

        bool IHierarchicalUser.IsHomeDirectoryDefined
        {
            get { return !String.IsNullOrEmpty(HomeDirectory); }
            set
            {
                if (value)
                {
                    throw new InvalidOperationException();
                }
                else
                {
                    HomeDirectory = null;
                }
            }
        }

        /// <summary>
        /// Gecos counts as defined only when non-empty, which matches InternalCommit clearing the
        /// attribute for an empty value.
        /// </summary>
        bool IHierarchicalUser.IsGecosDefined
        {
            get { return !String.IsNullOrEmpty(m_gecos); }
            set
            {
                if (value)
                {
                    throw new InvalidOperationException();
                }
                else
                {
                    m_gecos = null;
                }
            }
        }

        bool IHierarchicalUser.IsShellDefined
        {
            get { return !String.IsNullOrEmpty(Shell); }
            set
            {
                if (value)
                {
                    throw new InvalidOperationException();
                }
                else
                {
                    Shell = null;
                }
            }
        }

        /// <summary>
        /// Profile state has no meaning for SFU users, so both reading and writing throw.
        /// </summary>
        bool IHierarchicalUser.IsProfileStateDefined
        {
            get
            {
                throw new InvalidOperationException(
                    String.Format("This property is not applicable to {0} user", Type));
            }
            set
            {
                throw new InvalidOperationException(
                    String.Format("This property is not applicable to {0} user", Type));
            }
        }

        /// <summary>
        /// There is no parent to inherit from and nothing to resolve, so both calls do nothing.
        /// </summary>
        void IHierarchicalUser.InheritFromParent() { }
        void IHierarchicalUser.ResolveEffectiveProfile() { }

        /// <summary>
        /// Only records the zone; the role lookup happens later in GetEffectiveUserRoleAssignments.
        /// </summary>
        void IHierarchicalUser.ResolveEffectiveRoles(IHierarchicalZone zone)
        {
            m_effectiveRightZone = zone;
        }

        /// <summary>
        /// Only records the computer, which later takes precedence over any recorded zone.
        /// </summary>
        void IHierarchicalUser.ResolveEffectiveRoles(IHierarchicalZoneComputer computer)
        {
            m_effectiveRightComputer = computer;
        }

        #region Effective attributes

        /// <summary>
        /// The effective name is the profile's own name, because nothing is inherited.
        /// </summary>
        string IHierarchicalUser.EffectiveName
        {
            get { return Name; }
        }

        /// <summary>
        /// Throws instead of returning UserId when no UID is set, so callers should check
        /// IsEffectiveUidDefined first.
        /// </summary>
        long IHierarchicalUser.EffectiveUid
        {
            get
            {
                if (InternalUid == null)
                {
                    throw new InvalidOperationException();
                }

                return UserId;
            }
        }

        string IHierarchicalUser.EffectiveShell
        {
            get { return Shell; }
        }

        string IHierarchicalUser.EffectiveHomeDirectory
        {
            get { return HomeDirectory; }
        }

        /// <summary>
        /// Throws when no GID is set. The auto-private marker is a set GID, so it is returned as a
        /// number.
        /// </summary>
        long IHierarchicalUser.EffectivePrimaryGroup
        {
            get
            {
                if (InternalGid == null)
                {
                    throw new InvalidOperationException();
                }

                return PrimaryGroup;
            }
        }

        string IHierarchicalUser.EffectiveGecos
        {
            get { return ((IHierarchicalUser)this).Gecos; }
        }

        /// <summary>
        /// Profile state is not applicable, so this getter always throws.
        /// </summary>
        UserProfileState IHierarchicalUser.EffectiveProfileState
        {
            get
            {
                throw new InvalidOperationException(
                    String.Format("This property is not applicable to {0} user", Type));
            }
        }

        bool IHierarchicalUser.IsEffectiveNameDefined
        {
            get { return ((IHierarchicalUser)this).IsNameDefined; }
        }

        bool IHierarchicalUser.IsEffectiveUidDefined
        {
            get { return ((IHierarchicalUser)this).IsUidDefined; }
        }

        bool IHierarchicalUser.IsEffectivePrimaryGroupDefined
        {
            get { return ((IHierarchicalUser)this).IsPrimaryGroupDefined; }
        }

        bool IHierarchicalUser.IsEffectiveHomeDirectoryDefined
        {
            get { return ((IHierarchicalUser)this).IsHomeDirectoryDefined; }
        }

        bool IHierarchicalUser.IsEffectiveShellDefined
        {
            get { return ((IHierarchicalUser)this).IsShellDefined; }
        }

        bool IHierarchicalUser.IsEffectiveGecosDefined
        {
            get { return ((IHierarchicalUser)this).IsGecosDefined; }
        }

        bool IHierarchicalUser.IsEffectiveProfileStateDefined
        {
            get
            {
                throw new InvalidOperationException(
                    String.Format("This property is not applicable to {0} user", Type));
            }
        }

        /// <summary>
        /// Each Effective*Zone returns this profile's own zone when the attribute is defined
        /// locally, and null otherwise.
        /// </summary>
        IHierarchicalZone IHierarchicalUser.EffectiveNameZone
        {
            get { return ((IHierarchicalUser)this).IsNameDefined ? (IHierarchicalZone)Zone : null; }
        }

        IHierarchicalZone IHierarchicalUser.EffectiveUidZone
        {
            get { return ((IHierarchicalUser)this).IsUidDefined ? (IHierarchicalZone)Zone : null; }
        }

        IHierarchicalZone IHierarchicalUser.EffectivePrimaryGroupZone
        {
            get { return ((IHierarchicalUser)this).IsPrimaryGroupDefined ? (IHierarchicalZone)Zone : null; }
        }

        IHierarchicalZone IHierarchicalUser.EffectiveGecosZone
        {
            get { return ((IHierarchicalUser)this).IsGecosDefined ? (IHierarchicalZone)Zone : null; }
        }

        IHierarchicalZone IHierarchicalUser.EffectiveHomeDirectoryZone
        {
            get { return ((IHierarchicalUser)this).IsHomeDirectoryDefined ? (IHierarchicalZone)Zone : null; }
        }

        IHierarchicalZone IHierarchicalUser.EffectiveShellZone
        {
            get { return ((IHierarchicalUser)this).IsShellDefined ? (IHierarchicalZone)Zone : null; }
        }

        /// <summary>
        /// Profile state is not applicable, so there is no zone to report.
        /// </summary>
        IHierarchicalZone IHierarchicalUser.EffectiveProfileStateZone
        {
            get
            {
                throw new InvalidOperationException(
                    String.Format("This property is not applicable to {0} user", Type));
            }
        }

        #endregion

        /// <summary>
        /// Creates an assignment in this profile's zone with the user's DN as the trustee. If
        /// UserDn is null because User is missing, null is passed.
        /// </summary>
        IRoleAssignment IHierarchicalUser.AddUserRoleAssignment()
        {
            return HzRoleAssignment.Create((Zone)Zone, null, UserDn, TrusteeType.User);
        }

        
        IRoleAssignments IHierarchicalUser.GetUserRoleAssignments()
        {
            return RoleAssignments.CreateHzUserAsgs((Zone)Zone, UserDn);
        }
        
        /// <summary>
        /// Returns the first assignment found for the role. It returns null when there is none or
        /// when Zone is null.
        /// </summary>
        IRoleAssignment IHierarchicalUser.GetUserRoleAssignment(IRole role)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }

            RoleAssignments asgs =
                Zone != null ? RoleAssignments.CreateHzUserAsgs((Zone)Zone, role, UserDn) : null;
            IRoleAssignment asg = null;

            if (asgs != null)
            {
                foreach (IRoleAssignment found in asgs)
                {
                    asg = found;
                    break;
                }
            }

            return asg;
        }


        /// <summary>
        /// A recorded computer wins and gives machine-level assignments from both its zone and the
        /// computer. Otherwise a recorded zone gives zone-level assignments, and with neither
        /// recorded null is returned. EffCache is passed as it stands, possibly unset.
        /// </summary>
        IRoleAssignments IHierarchicalUser.GetEffectiveUserRoleAssignments()
        {
            if (m_effectiveRightComputer == null)
            {
                if (m_effectiveRightZone == null)
                {
                    return null;
                }
                
                //
                // Get effective role assignment for the user at resource zone level.
                // 

                EffectiveHzUserRolesCollection asgs =
                    new EffectiveHzUserRolesCollection(m_effectiveRightZone, UserDn, EffCache);
                return asgs;
            }
            else
            {
                //
                // Get all effective role assignments for the user from resource zone and computer.
                // 

                EffectiveMzUserRolesCollection asgs =
                    new EffectiveMzUserRolesCollection(m_effectiveRightComputer, UserDn, EffCache);

                return asgs;
            }
        }

        /// <summary>
        /// The DN is cached once found. While User is null the result stays null and the lookup is
        /// tried again on the next read.
        /// </summary>
        internal string UserDn
        {
            get
            {
                if (String.IsNullOrEmpty(m_userDn))
                {
                    if (User != null)
                    {
                        m_userDn = DirectoryServices.GetDNFromLdapPath(User.ADsPath);
                    }
                }

                return m_userDn;
            }
        }

        /// <summary>
        /// Same lazy caching as UserDn: the SID string is read from the user's directory entry once
        /// and reused.
        /// </summary>
        internal string GetUserSid()
        {
            if (String.IsNullOrEmpty(m_sid))
            {
                if (User != null)
                {
                    DirectoryEntry de = User.GetDirectoryEntry();
                    m_sid = DirectoryServices.GetStringSid(de);
                }
            }

            return m_sid;
        }

        /// <summary>
        /// Find the SfuUserUnixProfile object with a given UID in the given zone.
        /// </summary>
        /// <param name="zone">the zone in which to find the UNIX profile</param>
        /// <param name="uid">uid value for the UNIX profile we want to find</param>
        /// <returns>SfuUserUnixProfile object with the given UID</returns>
        internal static SfuUserUnixProfile Get(IZone zone, long uid)
        {
            // Stays null when no matching user is found.
            SfuUserUnixProfile result = null;

            // The search is aimed at a domain controller of the zone's SFU domain, using the Cims
            // credentials.
            string dc = zone.Cims.GetDcOnDomain(zone.SFUDomain);

            // Requiring the name attribute to be present excludes users that carry the UID but
            // have no Unix name in the same schema version.
            ISearchFilter filter_30 = SearchFilter.And(
                    SearchFilter.EqualityMatch(ATTRIBUTE_30_UID, uid.ToString()),
                    SearchFilter.Present(ATTRIBUTE_30_NAME));

            ISearchFilter filter_40 = SearchFilter.And(
                    SearchFilter.EqualityMatch(ATTRIBUTE_40_UID, uid.ToString()),
                    SearchFilter.Present(ATTRIBUTE_40_NAME));

            using (DirectorySearcherEx deSearch =
                new DirectorySearcherEx(dc, zone.Cims.UserName, zone.Cims.Password))
            {
                // The global catalog is searched, so users anywhere in the forest that match the
                // NIS domain can be found.
                deSearch.Target = DirectorySearcherEx.TargetType.GC;
                // Only property names are returned, so the profile is built from the full
                // directory entry through the DirectoryEntry constructor rather than from the
                // result's values.
                deSearch.PropertyNamesOnly = true;
                deSearch.SearchScope = SearchScope.Subtree;
                // Matches user objects in the zone's NIS domain whose UID matches in either the
                // SFU 3.0 or the SFU 4.0 attributes.
                deSearch.SearchFilter =
                    SearchFilter.And(
                        SearchFilter.EqualityMatch("objectCategory", "user"),
                        SearchFilter.EqualityMatch("objectClass", "user"),
                        SearchFilter.EqualityMatch(ATTRIBUTE_DOMAIN, zone.NISDomain),
                        SearchFilter.Or(
                            filter_30,
                            filter_40));
                // FindOne returns a single hit, so if several users share the UID only one of them
                // is returned.
                SearchResult sr = deSearch.FindOne();

                if (sr != null)
                {
                    result = new SfuUserUnixProfile(zone.Cims, sr.GetDirectoryEntry());
                }
            }

            return result;
        }

        /// <summary>
        /// Find the SfuUserUnixProfile object with a given name in the given zone.
        /// </summary>
        /// <param name="zone">the zone in which to find the UNIX profile</param>
        /// <param name="name">name value for the UNIX profile we want to find</param>
        /// <returns>SfuUserUnixProfile object with the given name</returns>
        internal static SfuUserUnixProfile Get(IZone zone, string name)
        {
            SfuUserUnixProfile result = null;

            // Unlike the UID search, this one goes through the session's domain object and not a
            // global catalog target.
            Domain domain = zone.Cims.Session.GetDomain(zone.SFUDomain);

            // Unlike the UID search, there is no presence requirement on the UID, so a name match
            // alone is enough.
            ISearchFilter filter_30 = SearchFilter.EqualityMatch(ATTRIBUTE_30_NAME, name);
            ISearchFilter filter_40 = SearchFilter.EqualityMatch(ATTRIBUTE_40_NAME, name);
            using (DirectorySearcherEx deSearch = new DirectorySearcherEx(zone.Cims.Session, domain))
            {
                // RequiredAttributes are loaded so the SearchResult constructor has the values it
                // reads from the result.
                deSearch.PropertiesToLoad.AddRange(RequiredAttributes);
                deSearch.SearchScope = SearchScope.Subtree;
                deSearch.SearchFilter =
                    SearchFilter.And(
                        SearchFilter.EqualityMatch("objectCategory", "user"),
                        SearchFilter.EqualityMatch("objectClass", "user"),
                        SearchFilter.EqualityMatch(ATTRIBUTE_DOMAIN, zone.NISDomain),
                        SearchFilter.Or(
                            filter_30,
                            filter_40));
                SearchResult sr = deSearch.FindOne();

                if (sr != null)
                {
                    // The SearchResult constructor still opens the directory entry to read gecos.
                    result = new SfuUserUnixProfile(zone.Cims, sr);
                }
            }

            return result;
        }

        /// <summary>
        /// Assigned from outside and passed on to the effective role collections; it is null until
        /// something sets it.
        /// </summary>
        internal EffectiveCache EffCache
        {
            get;
            set;
        }
    }
}
