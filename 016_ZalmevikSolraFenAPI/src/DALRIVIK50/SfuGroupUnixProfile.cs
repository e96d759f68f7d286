using System.DirectoryServices;
using System.Runtime.InteropServices;
using System;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.DirectoryServices;
using SearchFilter = Zalmevik.SolraFen.Util.AD.SearchFilter;
using Zalmevik.SolraFen.API.Properties;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    /// <summary>
    /// Interface implementation of Group that inherit from UNIX SFU profile API
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class SfuGroupUnixProfile : GroupSfuProfile, IHierarchicalGroup, IGroupUnixProfile
    {
        /// <summary>
        /// Construct UNIX SFU profile on a DirectoryEntry
        /// </summary>
        /// <param name="cims">Back reference to Cims object</param>
        internal SfuGroupUnixProfile(Cims cims, DirectoryEntry de)
            : base(cims, de)
        {
        }

        /// <summary>
        /// Construct a SFU group on a searchResult
        /// </summary>
        /// <param name="result">Specify the DirectoryEntry</param>
        /// <param name="cims">SFU zone context</param>
        public SfuGroupUnixProfile(Cims cims, SearchResult result)
            : base(cims, result)
        {
        }

        /// <summary>
        /// Construct a SFU group by given directory entry.
        /// </summary>
        /// <param name="de">Specify the DirectoryEntry</param>
        /// <param name="cims">SFU zone context</param>
        public SfuGroupUnixProfile(Cims cims, DirectoryEntry de, string nisDomain)
            : base(cims, de, nisDomain)
        {
            // Under SFU 3.0 the name starts out cleared, so it counts as undefined until a caller
            // assigns one. Under SFU 4.0 the name is kept.
            if (Version == SfuVersion.SFU_30)
            {
                // clear the name to trigger Name validation 
                this.Name = null;
            }

            // A profile made for a NIS domain always starts with no GID, so IsGidDefined is false
            // until one is set.
            this.InternalGid = null;
        }

        #region IHierarchicalGroup
        IHierarchicalZoneComputer IHierarchicalGroup.GetComputer()
        {
            // SFU groups are never bound to a computer.
            return null;
        }

        IHierarchicalZone IHierarchicalGroup.Zone
        {
            get
            {
                // This cast assumes the zone of an SFU profile also implements IHierarchicalZone.
                // Otherwise it throws InvalidCastException.
                return (IHierarchicalZone)this.Zone;
            }
        }

        /// <summary>
        /// Flag to indicate whether name is defined or not
        /// </summary>
        bool IHierarchicalGroup.IsNameDefined
        {
            get
            {
                // check it is SFU 4.0 or name is defined
                return (this.Version == SfuVersion.SFU_40 || false == String.IsNullOrEmpty(Name));
            }
            set
            {
                // SFU 4.0 always has a name, so setting this flag there does nothing. Other
                // versions can only clear the name, not mark it defined.
                if (this.Version != SfuVersion.SFU_40)
                {
                    if (value)
                    {
                        // Setting the flag to true cannot create a name, so it is rejected. Assign
                        // Name instead.
                        throw new InvalidOperationException();
                    }
                    else
                    {
                        this.Name = null;
                    }
                }
            }
        }

        /// <summary>
        /// The flag to indicate whether Gid is defined or not
        /// </summary>
        bool IHierarchicalGroup.IsGidDefined
        {
            get
            {
                return this.InternalGid != null;
            }

            set
            {
                // Only clearing is supported. Marking the GID as defined must be done by assigning
                // a GID value.
                if (value)
                {
                    throw new InvalidOperationException();
                }
                else
                {
                    // clear GID if No is specified
                    this.InternalGid = null;
                }
            }
        }

        /// <summary>
        /// The membership required is always defined for SFU
        /// </summary>
        bool IHierarchicalGroup.IsMembershipRequiredDefined
        {
            get
            {
                return true;
            }
            // Membership-required is always reported as defined, so writes are ignored rather than
            // rejected.
            set
            {
                // do nothing
            }
        }

        /// <summary>
        /// The flag to indicate whether profilestate is defined or not
        /// </summary>
        bool IHierarchicalGroup.IsProfileStateDefined
        {
            get
            {
                // SFU group does not have ProfileState
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
            set
            {
                // SFU group does not have ProfileState
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
        }

        /// <summary>
        /// The flag to indicate whether Members are defined or not
        /// </summary>
        bool IHierarchicalGroup.IsMembersDefined
        {
            get
            {
                // SFU does not have members
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
            set
            {
                // SFU does not have members
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
        }

        /// <summary>
        /// Inherit from parent
        /// </summary>
        void IHierarchicalGroup.InheritFromParent()
        {
            // Do nothing
        }

        /// <summary>
        /// Resolve effective profile
        /// </summary>
        void IHierarchicalGroup.ResolveEffectiveProfile()
        {
            // Do nothing
        }

        /// <summary>
        /// Get effective Name
        /// </summary>
        string IHierarchicalGroup.EffectiveName
        {
            get
            {
                return this.Name;
            }
        }

        /// <summary>
        /// Get effective Gid
        /// </summary>
        long IHierarchicalGroup.EffectiveGid
        {
            get
            {
                // check Gid has been set
                if (this.InternalGid == null)
                {
                    // Reading the effective GID requires a GID to be set. Callers should check
                    // IsEffectiveGidDefined first.
                    throw new InvalidOperationException();
                }
                return this.GroupId;
            }
        }

        /// <summary>
        /// Get effective IsMembershipRequired
        /// </summary>
        bool IHierarchicalGroup.EffectiveIsMembershipRequired
        {
            get
            {
                // SFU groups never require membership, so the effective value is always false.
                return false;
            }
        }

        /// <summary>
        /// Get effective profile state
        /// </summary>
        GroupProfileState IHierarchicalGroup.EffectiveProfileState
        {
            get
            {
                // SFU group does not have ProfileState
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
        }

        /// <summary>
        /// Get effective members
        /// </summary>
        string[] IHierarchicalGroup.EffectiveMembers
        {
            get
            {
                // SFU does not have members
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
        }

        /// <summary>
        /// The flag to indicate whether effective Name is defined or not
        /// </summary>
        bool IHierarchicalGroup.IsEffectiveNameDefined
        {
            get
            {
                // SFU groups have no parent to inherit from, so the effective flags match the
                // group's own flags.
                return ((IHierarchicalGroup)this).IsNameDefined;
            }
        }

        /// <summary>
        /// The flag to indicate whether effective Gid is defined or not
        /// </summary>
        bool IHierarchicalGroup.IsEffectiveGidDefined
        {
            get
            {
                return ((IHierarchicalGroup)this).IsGidDefined;
            }
        }

        /// <summary>
        /// The effective membership required is always defined for SFU
        /// </summary>
        bool IHierarchicalGroup.IsEffectiveIsMembershipRequiredDefined
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The flag to indicate whether effective profile state is defined or not
        /// </summary>
        bool IHierarchicalGroup.IsEffectiveProfileStateDefined
        {
            get
            {
                // SFU group does not have ProfileState
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
        }

        /// <summary>
        /// The flag to indicate whether effective Members are defined or not
        /// </summary>
        bool IHierarchicalGroup.IsEffectiveMembersDefined
        {
            get
            {
                // SFU does not have members
                throw new InvalidOperationException(string.Format("This property is not applicable to {0} group", this.Type));
            }
        }

        /// <summary>
        /// Get the Unix UNIX profile of a group with given gid
        /// </summary>
        /// <param name="zone">Search in the zone</param>
        /// <param name="gid">GID of the profile</param>
        internal static IGroupUnixProfile Get(IZone zone, long gid)
        {
            SfuGroupUnixProfile sfu = null;
            // The GID and name attributes differ between SFU 3.0 and 4.0, so a group matches if
            // either set of attributes is present. A GID without a name does not match.
            ISearchFilter legacyFilter = SearchFilter.And(new ISearchFilter[]{
                                SearchFilter.EqualityMatch(ATTRIBUTE_30_GID, gid.ToString()),
                                SearchFilter.Present(ATTRIBUTE_30_NAME)});

            ISearchFilter modernFilter = SearchFilter.And(new ISearchFilter[]{
                                SearchFilter.EqualityMatch(ATTRIBUTE_40_GID, gid.ToString()),
                                SearchFilter.Present(ATTRIBUTE_40_NAME)});

            // The DC is chosen from the zone's SFU domain, and the search runs against the global
            // catalog so that groups across the forest are found.
            using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.Cims.GetDcOnDomain(zone.SFUDomain), zone.Cims.UserName, zone.Cims.Password))
            {
                searcher.Target = DirectorySearcherEx.TargetType.GC;
                // Only the entry itself is needed here, because the profile is built from
                // GetDirectoryEntry, not from loaded attribute values.
                searcher.PropertyNamesOnly = true;
                searcher.SearchScope = SearchScope.Subtree;
                // Results are limited to group objects in this zone's NIS domain.
                searcher.SearchFilter = SearchFilter.And(new ISearchFilter[]{
                                SearchFilter.EqualityMatch("objectCategory", "group"),
                                SearchFilter.EqualityMatch("objectClass", "group"),
                                SearchFilter.EqualityMatch(ATTRIBUTE_DOMAIN, zone.NISDomain),
                                SearchFilter.Or(new ISearchFilter[]{legacyFilter, modernFilter})});

                // If several groups match, only the first is returned. If none match, the result
                // is null.
                SearchResult result = searcher.FindOne();
                if (result != null)
                {
                    sfu = new SfuGroupUnixProfile(zone.Cims, result.GetDirectoryEntry());
                }
            }

            return sfu;
        }

        /// <summary>
        /// Get the Unix UNIX profile of a Group with given name
        /// </summary>
        /// <param name="zone">Search in the zone</param>
        /// <param name="name">Unix name of the profile</param>
        internal static IGroupUnixProfile Get(IZone zone, string name)
        {
            SfuGroupUnixProfile sfu = null;
            ISearchFilter legacyFilter = SearchFilter.EqualityMatch(ATTRIBUTE_30_NAME, name);
            ISearchFilter modernFilter = SearchFilter.EqualityMatch(ATTRIBUTE_40_NAME, name);

            using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.Cims.GetDcOnDomain(zone.SFUDomain), zone.Cims.UserName, zone.Cims.Password))
            {
                searcher.Target = DirectorySearcherEx.TargetType.GC;
                // Unlike the lookup by GID, this profile is built from the SearchResult itself, so
                // the required attributes must be loaded with the search.
                searcher.PropertiesToLoad.AddRange(GroupSfuProfile.RequiredAttributes);
                searcher.SearchScope = SearchScope.Subtree;
                searcher.SearchFilter = SearchFilter.And(new ISearchFilter[]{
                                SearchFilter.EqualityMatch("objectCategory", "group"),
                                SearchFilter.EqualityMatch("objectClass", "group"),
                                SearchFilter.EqualityMatch(ATTRIBUTE_DOMAIN, zone.NISDomain),
                                SearchFilter.Or(new ISearchFilter[]{legacyFilter, modernFilter})});

                SearchResult result = searcher.FindOne();
                if (result != null)
                {
                    sfu = new SfuGroupUnixProfile(zone.Cims, result);
                }
            }

            return sfu;
        }

        /// <summary>
        /// Validate all properties in UNIX SFU profile
        /// </summary>
        /// <remarks>
        /// The properties has to be validated in Name, GID. The zone cache is ignored because it may not up to date.
        /// </remarks>
        protected override void InternalValidate()
        {
            SfuGroupUnixProfile sfu = this;

            // Check UNIX name
            if (((IHierarchicalGroup)this).IsNameDefined)
            {
                // An SFU 4.0 profile always reports its name as defined, so its Name is
                // format-checked here even when it is null or empty.
                if (false == Validation.IsValidUnixUserName(this.Name))
                {
                    throw new ApplicationException(
                        String.Format("Illegal Unix name '{0}' in zone '{1}'. " +
                        "Only letters, numbers, hyphens, underscores and periods are allowed. " +
                        "Length of name cannot exceed 64 characters.", this.Name, this.Zone));
                }
            }

            // check GID
            if (((IHierarchicalGroup)sfu).IsGidDefined)
            {
                // The GID is checked only when one is defined, so a cleared GID (null) skips this
                // range check.
                if (this.GroupId < 0)
                {
                    throw new ApplicationException(string.Format("GID is not defined in zone '{0}'", Zone));
                }
            }

            // The uniqueness checks run only once the format checks have passed. They query the
            // zone directly rather than a cached list, which may be out of date.
            if (((IHierarchicalGroup)sfu).IsNameDefined)
            {
                IGroupUnixProfile idx = null;

                // check UNIX name
                idx = this.Zone.GetGroupUnixProfileByName(this.Name);
                // A match only counts as a duplicate when it is a different directory object,
                // compared by Guid. Finding this profile itself under its own name is allowed.
                if (idx != null && idx.GetDirectoryEntry().Guid != this.InternalDirectoryEntry.Guid)
                {
                    throw new ApplicationException(
                        string.Format("Duplicated unix name '{0}' in zone '{1}'", this.Name, this.Zone.Name));
                }

                // Check the SFU name
                if (this.Version == SfuVersion.SFU_40)
                {
                    PropertyValueCollection sfuName = this.InternalDirectoryEntry.GetProperties(ATTRIBUTE_40_NAME);
                    // The comparison ignores case, so changing only the capitalisation of the name
                    // never reaches the built-in or CN checks below.
                    if (String.Compare(sfuName.Value as string, this.Name, true) != 0)
                    {
                        // A built-in group whose Unix name differs from its SFU name is refused
                        // outright, and the error reports its Windows name.
                        if (this.InternalDirectoryEntry.IsBuiltInGroup())
                        {
                            PropertyValueCollection winName = this.InternalDirectoryEntry.GetProperties(ATTRIBUTE_NAME);
                            throw new ApplicationException(String.Format("Unable to add the system built-in group '{0}' to this SFU zone because the name is not allowed.", winName.Value));
                        }

                        // Check duplicated name
                        string cn = DirectoryServices.GetCNFromName(this.Name);
                        // Under SFU 4.0, a name that differs from the stored SFU name, ignoring
                        // case, must not clash with an existing object's CN in the same container.
                        // Otherwise the save would collide with that sibling.
                        if (DirectoryServices.GetDirectoryEntry(this.InternalDirectoryEntry.Parent, cn) != null)
                        {
                            throw new AlreadyExistsException(
                                string.Format(Resources.SfuZoneDuplicatedProfileName, this.Name));
                        }
                    }
                }
            }
        }
        #endregion
    }
}
