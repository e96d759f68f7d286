/*
 * Builds a role-assignment query step by step, then runs it against the store of one zone,
 * computer or computer role. A caller gets an instance from Create with a session and chains the
 * setter methods. Each setter checks its input, stores it in a field and returns the same
 * instance. FindAll picks one source, first match wins: zone, inclusive zone, computer, then
 * computer role. It resolves that source's store through Cims, applies the shared criteria in
 * SetSearcherFilter and wraps each match in an Hz, Mz or Az assignment type. Results are produced
 * lazily, so no query runs until the sequence is enumerated.
 */
namespace Zalmevik.SolraFen.API.Searcher
{
    using Zalmevik.SolraFen.API.Azman;
    using Zalmevik.SolraFen.API.DALRIVIK50;
    using Zalmevik.SolraFen.API.Dz;
    using Zalmevik.SolraFen.Util.ActiveDirectory;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Not thread-safe: every setter changes shared fields, and FindAll reads them only when
    /// enumeration starts. A setter called between FindAll and enumeration therefore still affects
    /// the results.
    /// </summary>
    public class RoleAssignmentSearcher
    {
        /// <summary>
        /// Appended to LocalUser and LocalGroup trustee names to build the local account key.
        /// </summary>
        private const string SUFFIX_LOCAL_HOST = "@localhost";
        private string m_adTrusteeDn;
        private IComputerRole m_computerRole;
        private Zalmevik.SolraFen.API.Dz.Role m_role;
        private string m_localTrustee;
        /// <summary>
        /// Guid.Empty means no assignment ID was given, so SetSearcherFilter adds no ID criterion.
        /// </summary>
        private Guid m_idGuid = Guid.Empty;
        private string m_idDomain;
        private Session m_session;
        private IHierarchicalZoneComputer m_computer;
        private ICollection<TrusteeType> m_trusteeType;
        private Zone m_zone;
        /// <summary>
        /// Used only when m_zone is null, because FindAll checks m_zone first.
        /// </summary>
        private Zone m_zoneInclusive;

        /// <summary>
        /// Private so that instances come only from Create, which sets the session.
        /// </summary>
        private RoleAssignmentSearcher()
        {
        }

        /// <summary>
        /// In SetSearcherFilter this trustee outranks both the local trustee and the trustee types,
        /// so those two are ignored when it is set.
        /// </summary>
        public RoleAssignmentSearcher AdTrusteeEquals(string adTrusteeDn)
        {
            if (string.IsNullOrEmpty(adTrusteeDn))
            {
                throw new ArgumentException("Role assignment trustee cannot be null or empty");
            }
            this.m_adTrusteeDn = adTrusteeDn;
            return this;
        }

        /// <summary>
        /// The session is stored without a check and first used when FindAll builds its Cims
        /// object.
        /// </summary>
        public static RoleAssignmentSearcher Create(Session session) => 
            new RoleAssignmentSearcher { m_session = session };

        /// <summary>
        /// Yields nothing when no source has been set or the chosen source has no store, because
        /// GetDzStore(false) returns null in that case. Sources other than the first one set are
        /// ignored.
        /// </summary>
        public IEnumerable<IRoleAssignment> FindAll()
        {
            Cims cims = new Cims(this.m_session);
            if (this.m_zone != null)
            {
                Store dzStore = cims.GetZone(this.m_zone.GetDirectoryEntry()).GetDzStore(false);
                if (dzStore != null)
                {
                    Store.AssignmentFilter roleFilter = new Store.AssignmentFilter(dzStore);
                    // Passing true restricts the filter to global assignments, so scoped
                    // assignments in this zone are left out.
                    this.SetSearcherFilter(roleFilter, true);
                    foreach (RoleAssignment roleAssignment in roleFilter.FindAll())
                    {
                        yield return HzRoleAssignment.Create(roleAssignment);
                    }
                }
            }
            else if (this.m_zoneInclusive != null)
            {
                Store store2 = cims.GetZone(this.m_zoneInclusive.GetDirectoryEntry()).GetDzStore(false);
                if (store2 != null)
                {
                    Store.AssignmentFilter roleFilter = new Store.AssignmentFilter(store2);
                    // Passing false keeps scoped assignments too. Each one is then classified by
                    // its scope below.
                    this.SetSearcherFilter(roleFilter, false);
                    foreach (RoleAssignment roleAssignment in roleFilter.FindAll())
                    {
                        string displayName;
                        // An assignment with no scope belongs to the zone itself, so it gets the
                        // same wrapper as in the non-inclusive branch.
                        if (roleAssignment.Scope == null)
                        {
                            yield return HzRoleAssignment.Create(roleAssignment);
                            continue;
                        }
                        displayName = roleAssignment.Scope.DisplayName;
                        // Assignments whose scope display name starts with neither prefix are
                        // skipped without being yielded.
                        if (displayName.StartsWith("$CimsComputerZone"))
                        {
                            yield return MzRoleAssignment.Create(roleAssignment);
                        }
                        else if (displayName.StartsWith("$CimsAccessZone"))
                        {
                            yield return AzRoleAssignment.Create(roleAssignment);
                        }
                    }
                }
            }
            else
            {
                string str;
                Store.ScopeFilter scopeFilter;
                if (this.m_computer != null)
                {
                    Store.AssignmentFilter roleFilter;
                    Store dzStore = cims.GetZone(this.m_computer.Zone.GetDirectoryEntry()).GetDzStore(false);
                    // Only these two concrete computer types supply a DnsHostName. A computer of
                    // any other type yields nothing, even when a store exists.
                    if ((dzStore != null) && (this.m_computer is DALRIVIK50.HierarchicalZoneComputer))
                    {
                        // Finds the computer's scope: its display name has the computer-zone
                        // prefix and its name equals the host's DNS name.
                        scopeFilter = dzStore.GetScopeFilter();
                        string[] values = new string[] { "$CimsComputerZone" };
                        scopeFilter = scopeFilter.DisplayNameStartsWith(values);
                        str = ((DALRIVIK50.HierarchicalZoneComputer) this.m_computer).DnsHostName;
                        scopeFilter = scopeFilter.NameEquals(str);
                        roleFilter = new Store.AssignmentFilter(dzStore);
                        // If the computer has no such scope, nothing is yielded rather than every
                        // assignment in the zone.
                        Scope scope1 = scopeFilter.FindOne();
                        if (scope1 != null)
                        {
                            roleFilter.InScope(scope1);
                            this.SetSearcherFilter(roleFilter, false);
                            foreach (RoleAssignment roleAssignment in roleFilter.FindAll())
                            {
                                yield return MzRoleAssignment.Create(roleAssignment);
                            }
                        }
                    }
                    else if ((dzStore != null) && (this.m_computer is DALRIVIK50.WindowsComputer))
                    {
                        // Same lookup as the branch above, reading the DNS host name through the
                        // WindowsComputer cast.
                        scopeFilter = dzStore.GetScopeFilter();
                        string[] values = new string[] { "$CimsComputerZone" };
                        scopeFilter = scopeFilter.DisplayNameStartsWith(values);
                        str = ((DALRIVIK50.WindowsComputer) this.m_computer).DnsHostName;
                        scopeFilter = scopeFilter.NameEquals(str);
                        roleFilter = new Store.AssignmentFilter(dzStore);
                        Scope scope = scopeFilter.FindOne();
                        if (scope != null)
                        {
                            roleFilter.InScope(scope);
                            this.SetSearcherFilter(roleFilter, false);
                            foreach (RoleAssignment roleAssignment in roleFilter.FindAll())
                            {
                                yield return MzRoleAssignment.Create(roleAssignment);
                            }
                        }
                    }
                }
                else if (this.m_computerRole != null)
                {
                    Store.AssignmentFilter roleFilter;
                    Store dzStore = cims.GetZone(this.m_computerRole.Zone.GetDirectoryEntry()).GetDzStore(false);
                    if (dzStore != null)
                    {
                        // An access-zone scope is matched by the computer role's Name, not by a
                        // host name.
                        scopeFilter = dzStore.GetScopeFilter();
                        string[] values = new string[] { "$CimsAccessZone" };
                        scopeFilter = scopeFilter.DisplayNameStartsWith(values);
                        scopeFilter = scopeFilter.NameEquals(this.m_computerRole.Name);
                        if (scopeFilter != null)
                        {
                            Scope scope2 = scopeFilter.FindOne();
                            if (scope2 != null)
                            {
                                roleFilter = new Store.AssignmentFilter(dzStore);
                                roleFilter.InScope(scope2);
                                this.SetSearcherFilter(roleFilter, false);
                                foreach (RoleAssignment roleAssignment in roleFilter.FindAll())
                                {
                                    yield return AzRoleAssignment.Create(roleAssignment);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// FindAll is lazy, so this stops after the first match. It returns null when nothing
        /// matches.
        /// </summary>
        public IRoleAssignment FindOne() => 
            this.FindAll().FirstOrDefault<IRoleAssignment>();

        /// <summary>
        /// If a zone or inclusive zone is also set, FindAll never reaches the computer.
        /// </summary>
        public RoleAssignmentSearcher InComputer(IHierarchicalZoneComputer computer)
        {
            if (computer == null)
            {
                throw new ArgumentException("Computer object cannot be null");
            }
            this.m_computer = computer;
            return this;
        }

        public RoleAssignmentSearcher InComputerRole(IComputerRole computerRole)
        {
            if (computerRole == null)
            {
                throw new ArgumentException("Computer role object cannot be null");
            }
            this.m_computerRole = computerRole;
            return this;
        }

        /// <summary>
        /// Unlike InZoneInclusive, this rejects zones that are not hierarchical.
        /// </summary>
        public RoleAssignmentSearcher InZone(Zone zone)
        {
            if (zone == null)
            {
                throw new ArgumentException("Zon object cannot be null");
            }
            if (!zone.IsHierarchical)
            {
                throw new ArgumentException("PowerShell module does not support classic zone DirectAuthorize.");
            }
            this.m_zone = zone;
            return this;
        }

        public RoleAssignmentSearcher InZoneInclusive(Zone zone)
        {
            if (zone == null)
            {
                throw new ArgumentException("Zone object cannot be null");
            }
            this.m_zoneInclusive = zone;
            return this;
        }

        /// <summary>
        /// The key has the form id@domain. With a split limit of 2, "a@b@c" gives the ID "a" and
        /// the domain "b@c". A key without '@' is rejected before the GUID is parsed.
        /// </summary>
        public RoleAssignmentSearcher KeyEquals(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Role assignment ID cannot be null or empty");
            }
            string[] strArray = key.Split(new char[] { '@' }, 2);
            if (strArray.Length != 2)
            {
                throw new ArgumentException("Invalid role assignment ID");
            }
            // Both parsing failures are rethrown as ArgumentException, so callers handle a single
            // exception type for a bad key.
            try
            {
                this.m_idGuid = new Guid(strArray[0]);
            }
            catch (FormatException)
            {
                throw new ArgumentException("Invalid role assignment ID");
            }
            catch (OverflowException)
            {
                throw new ArgumentException("Invalid role assignment ID");
            }
            this.m_idDomain = strArray[1];
            return this;
        }

        /// <summary>
        /// Encodes the name by trustee type. For LocalUser, "bob" becomes "bob@localhost". For
        /// LocalGroup, "staff" becomes "%staff@localhost". For LocalWindowsUser, "bob" becomes
        /// "$bob". For LocalWindowsGroup, "staff" becomes ":staff".
        /// </summary>
        public RoleAssignmentSearcher LocalTrusteeEquals(TrusteeType type, string localTrustee)
        {
            switch (type)
            {
                case TrusteeType.LocalUser:
                case TrusteeType.LocalGroup:
                case TrusteeType.LocalWindowsUser:
                case TrusteeType.LocalWindowsGroup:
                    // The empty-name check runs only after the type has been accepted, so a wrong
                    // type is reported ahead of an empty name.
                    if (string.IsNullOrEmpty(localTrustee))
                    {
                        throw new ArgumentException("Role assignment trustee cannot be null or empty");
                    }
                    switch (type)
                    {
                        case TrusteeType.LocalUser:
                            this.m_localTrustee = $"{localTrustee}{SUFFIX_LOCAL_HOST}";
                            break;

                        case TrusteeType.LocalGroup:
                            this.m_localTrustee = $"{"%"}{localTrustee}{SUFFIX_LOCAL_HOST}";
                            break;

                        case TrusteeType.LocalWindowsUser:
                            this.m_localTrustee = $"{"$"}{localTrustee}";
                            break;

                        case TrusteeType.LocalWindowsGroup:
                            this.m_localTrustee = $"{":"}{localTrustee}";
                            break;
                    }
                    return this;
            }
            // Reached for any trustee type outside the four local kinds, whatever the name.
            throw new ArgumentException("Role assignment type only can be localUser, localGroup, localWindowsUser, localWindowsGroup");
        }

        public RoleAssignmentSearcher Role(Zalmevik.SolraFen.API.Dz.Role role)
        {
            if (role == null)
            {
                throw new ArgumentException("Role object cannot be null");
            }
            this.m_role = role;
            return this;
        }

        /// <summary>
        /// The ID, global-only and role criteria are added together. Only one trustee criterion is
        /// applied: the AD DN first, then the local trustee, then the trustee types.
        /// </summary>
        private void SetSearcherFilter(Store.AssignmentFilter roleFilter, bool isGlobalOnly)
        {
            if (this.m_idGuid != Guid.Empty)
            {
                roleFilter.ExplicitlyToRoleAssignmentId(this.m_idGuid);
            }
            if (isGlobalOnly)
            {
                roleFilter.GlobalOnly();
            }
            if (this.m_role != null)
            {
                roleFilter.AssignedToRole(this.m_role.InternalRole);
            }
            if (!string.IsNullOrEmpty(this.m_adTrusteeDn))
            {
                roleFilter.ExplicitlyAssignedToPrincipal(this.m_adTrusteeDn);
            }
            else if (!string.IsNullOrEmpty(this.m_localTrustee))
            {
                roleFilter.ExplicitlyAssignedToLocalAccount(this.m_localTrustee);
            }
            else if ((this.m_trusteeType != null) && this.m_trusteeType.Any<TrusteeType>())
            {
                roleFilter.AssignedToPrincipals(this.m_trusteeType);
            }
        }

        /// <summary>
        /// The array is copied into a new list, so later changes to the caller's array do not
        /// affect the search. Duplicate types are kept.
        /// </summary>
        public RoleAssignmentSearcher TrusteeTypeEquals(TrusteeType[] trusteeType)
        {
            if ((trusteeType == null) || (trusteeType.Length == 0))
            {
                throw new ArgumentException("Role assignment trusteeType cannot be null or empty");
            }
            ICollection<TrusteeType> collections = new List<TrusteeType>();
            foreach (TrusteeType type in trusteeType)
            {
                collections.Add(type);
            }
            this.m_trusteeType = collections;
            return this;
        }
    }
}
