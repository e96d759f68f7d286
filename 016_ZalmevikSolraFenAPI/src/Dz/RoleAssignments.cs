/*
 * Builds lazy, filter-backed collections of role assignments and classifies each assignment found
 * as it is enumerated. The static factories pick an assignment store and scope from a computer
 * role, a zone or a hierarchical zone computer. They then narrow a store filter by principal, role
 * or assignment id and wrap it in a RoleAssignments. A separate group of factories builds filters
 * straight from a Cims object and a user or group name. Nothing is queried when a collection is
 * created: GetEnumerator runs each stored filter's FindAll and turns every result into an Hz, Az
 * or Mz assignment wrapper according to its scope.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zalmevik.SolraFen.API.DALRIVIK50;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API.Azman;
using AssignmentFilter = Zalmevik.SolraFen.API.Azman.Store.AssignmentFilter;

namespace Zalmevik.SolraFen.API.Dz
{
    /// <summary>
    /// Holds only filters, not results, so each enumeration queries the store again and reflects
    /// its current contents. Instances come only from the static factories because the constructor
    /// is private.
    /// </summary>
    internal class RoleAssignments : IRoleAssignments, IEnumerable
    {
        /// <summary>
        /// Filters are queried in list order during enumeration, and their results are
        /// concatenated. When the list is empty, the collection enumerates to nothing.
        /// </summary>
        List<AssignmentFilter> m_assignments = new List<AssignmentFilter>();

        /// <summary>
        /// Chooses which principal filter the private factory helpers apply; Unknown is not passed
        /// by any factory in this class.
        /// </summary>
        enum Trustee { Unknown, User, Group, LocalUser };

        #region Constructor

        private RoleAssignments()
        {
        }

        /// <summary>
        /// Used as the fallback whenever no store (or, for computers, no scope) can be obtained, so
        /// callers get an empty sequence instead of null.
        /// </summary>
        internal static RoleAssignments CreateEmpty()
        {
            return new RoleAssignments();
        }

        internal static RoleAssignments Create(AssignmentFilter filter)
        {
            return Create(new AssignmentFilter[] { filter });
        }

        /// <summary>
        /// Copies the filters in array order; a null array makes the foreach throw, while a null
        /// element is stored and only fails when enumerated.
        /// </summary>
        internal static RoleAssignments Create(AssignmentFilter[] filters)
        {
            RoleAssignments assignments = new RoleAssignments();
            foreach (AssignmentFilter filter in filters)
            {
                assignments.m_assignments.Add(filter);
            }
            return assignments;
        }

        #endregion Constructor

        #region Access Role Assignment Creation

        /// <summary>
        /// The Az user and group overloads below differ only in the trustee kind and optional name
        /// or role they forward; a null name means every principal of that kind in the role's
        /// scope.
        /// </summary>
        static internal RoleAssignments CreateAzUserAsgs(ComputerRole az)
        {
            return CreateAzAsgs(az, null, Trustee.User, null);
        }

        static internal RoleAssignments CreateAzUserAsgs(ComputerRole az, string dn)
        {
            return CreateAzAsgs(az, null, Trustee.User, dn);
        }

        static internal RoleAssignments CreateAzUserAsgs(ComputerRole az, IRole role, string dn)
        {
            return CreateAzAsgs(az, role, Trustee.User, dn);
        }

        static internal RoleAssignments CreateAzGroupAsgs(ComputerRole az)
        {
            return CreateAzAsgs(az, null, Trustee.Group, null);
        }

        static internal RoleAssignments CreateAzGroupAsgs(ComputerRole az, string dn)
        {
            return CreateAzAsgs(az, null, Trustee.Group, dn);
        }

        static internal RoleAssignments CreateAzGroupAsgs(ComputerRole az, IRole role, string dn)
        {
            return CreateAzAsgs(az, role, Trustee.Group, dn);
        }

        /// <summary>
        /// Combines scope, principal and role criteria into one filter. For example, trustee Group
        /// with dn empty and role null gives InScope(scope) plus AssignedToPrincipals(Group,
        /// LocalGroup).
        /// </summary>
        static private RoleAssignments CreateAzAsgs(ComputerRole az, IRole role, Trustee trustee, string dn)
        {
            Zone zone = (Zone)az.Zone;
            Store store = null;
            try
            {
                // Only ApplicationException is caught and logged here; any other exception from
                // the store lookup propagates to the caller.
                store = zone.GetDzStore(false);
            }
            catch (ApplicationException ex)
            {
                Trace.Warning("Failed to get DZ store", ex);
            }
            // A missing store, whether returned as null or caused by the caught exception, yields
            // an empty collection rather than an error.
            if (store == null)
            {
                return CreateEmpty();
            }

            Scope scope = az.GetScope();
            // Each filter method returns a filter that is reassigned, so the criteria accumulate
            // in the order applied.
            AssignmentFilter filter = store.GetAssignmentFilter().InScope(scope);
            // A non-empty dn takes precedence and selects an explicit user or group match. Without
            // one, the filter falls back to all principals of the trustee's type, including the
            // local variant.
            if (!string.IsNullOrEmpty(dn) && trustee == Trustee.User)
            {
                filter = filter.ExplicitlyAssignedToUser(dn);
            }
            else if (!string.IsNullOrEmpty(dn) && trustee == Trustee.Group)
            {
                filter = filter.ExplicitlyAssignedToGroup(dn);
            }
            else if (trustee == Trustee.User)
            {
                filter = filter.AssignedToPrincipals(new List<TrusteeType>() { TrusteeType.User, TrusteeType.LocalUser });
            }
            else if (trustee == Trustee.Group)
            {
                filter = filter.AssignedToPrincipals(new List<TrusteeType>() { TrusteeType.Group, TrusteeType.LocalGroup });
            }

            // The IRole must actually be a Role, or the cast throws InvalidCastException; its
            // InternalRole is what the store filter understands.
            if (role != null) filter = filter.AssignedToRole(((Role)role).InternalRole);

            return Create(filter);
        }

        /// <summary>
        /// Same store and scope handling as the private helper, but it matches a named principal of
        /// any type rather than a chosen trustee kind.
        /// </summary>
        static internal RoleAssignments CreateAzAsgs(ComputerRole az, IRole role, string dn)
        {
            Zone zone = (Zone)az.Zone;
            Store store = null;
            try
            {
                store = zone.GetDzStore(false);
            }
            catch (ApplicationException ex)
            {
                Trace.Warning("Failed to get DZ store", ex);
            }
            if (store == null)
            {
                return CreateEmpty();
            }

            Scope scope = az.GetScope();
            AssignmentFilter filter = store.GetAssignmentFilter().InScope(scope);
            if (!string.IsNullOrEmpty(dn))
            {
                filter = filter.ExplicitlyAssignedToPrincipal(dn);
            }
            if (role != null)
            {
                filter = filter.AssignedToRole(((Role)role).InternalRole);
            }

            return Create(filter);
        }

        /// <summary>
        /// A Guid.Empty id adds no id criterion, so the result is every assignment in the role's
        /// scope.
        /// </summary>
        static internal RoleAssignments CreateAzAsgs(ComputerRole az, Guid id)
        {
            RoleAssignments asgns = null;
            Zone zone = (Zone)az.Zone;
            Store store = null;
            try
            {
                store = zone.GetDzStore(false);
            }
            catch (ApplicationException ex)
            {
                Trace.Warning("Failed to get DZ store", ex);
            }
            if (store == null)
            {
                asgns = CreateEmpty();
            }
            else
            {
                Scope scope = az.GetScope();
                AssignmentFilter filter = store.GetAssignmentFilter().InScope(scope);
                if (id != Guid.Empty)
                    filter = filter.ExplicitlyToRoleAssignmentId(id);
                asgns = Create(filter);
            }

            return asgns;
        }


        #endregion Access Role Assignment Creation

        #region Hz Role Assignment Creation

        /// <summary>
        /// Hz factories mirror the Az ones but use the zone's global assignments (GlobalOnly)
        /// instead of a computer role scope.
        /// </summary>
        static internal RoleAssignments CreateHzUserAsgs(Zone zone)
        {
            return CreateHzAsgs(zone, null, Trustee.User, null);
        }

        static internal RoleAssignments CreateHzUserAsgs(Zone zone, string dn)
        {
            return CreateHzAsgs(zone, null, Trustee.User, dn);
        }

        static internal RoleAssignments CreateHzUserAsgs(Zone zone, IRole role, string dn)
        {
            return CreateHzAsgs(zone, role, Trustee.User, dn);
        }

        static internal RoleAssignments CreateHzGroupAsgs(Zone zone)
        {
            return CreateHzAsgs(zone, null, Trustee.Group, null);
        }

        static internal RoleAssignments CreateHzGroupAsgs(Zone zone, string dn)
        {
            return CreateHzAsgs(zone, null, Trustee.Group, dn);
        }

        static internal RoleAssignments CreateHzGroupAsgs(Zone zone, IRole role, string dn)
        {
            return CreateHzAsgs(zone, role, Trustee.Group, dn);
        }

        static internal RoleAssignments CreateHzLocalUserAsgs(Zone zone, string account)
        {
            return CreateHzAsgs(zone, null, Trustee.LocalUser, account);
        }

        static internal RoleAssignments CreateHzLocalUserAsgs(Zone zone, IRole role, string account)
        {
            return CreateHzAsgs(zone, role, Trustee.LocalUser, account);
        }

        /// <summary>
        /// Adds a local-account case to the Az logic. For LocalUser with an empty account none of
        /// the principal branches match, so only the global filter and optional role apply.
        /// </summary>
        static private RoleAssignments CreateHzAsgs(Zone zone, IRole role, Trustee trustee, string dnOrAccount)
        {
            Store store = null;
            try
            {
                store = zone.GetDzStore(false);
            }
            catch (ApplicationException ex)
            {
                Trace.Warning("Failed to get DZ store", ex);
            }
            if (store == null)
            {
                return CreateEmpty();
            }

            AssignmentFilter filter = store.GetAssignmentFilter().GlobalOnly();
            if (!string.IsNullOrEmpty(dnOrAccount) && trustee == Trustee.User)
            {
                filter = filter.ExplicitlyAssignedToUser(dnOrAccount);
            }
            else if (!string.IsNullOrEmpty(dnOrAccount) && trustee == Trustee.Group)
            {
                filter = filter.ExplicitlyAssignedToGroup(dnOrAccount);
            }
            else if (!string.IsNullOrEmpty(dnOrAccount) && trustee == Trustee.LocalUser)
            {
                // Local accounts are matched by name together with a set of trustee types, here
                // only LocalUser.
                filter = filter.ExplicitlyAssignedToLocalAccount(new TrusteeType[] { TrusteeType.LocalUser }, dnOrAccount);
            }
            else if (trustee == Trustee.User)
            {
                filter = filter.AssignedToPrincipals(new List<TrusteeType>() { TrusteeType.User, TrusteeType.LocalUser });
            }
            else if (trustee == Trustee.Group)
            {
                filter = filter.AssignedToPrincipals(new List<TrusteeType>() { TrusteeType.Group, TrusteeType.LocalGroup });
            }

            if (role != null) filter = filter.AssignedToRole(((Role)role).InternalRole);

            return Create(filter);
        }

        static internal RoleAssignments CreateHzAsgs(Zone zone, IRole role, string dn)
        {
            Store store = null;
            try
            {
                store = zone.GetDzStore(false);
            }
            catch (ApplicationException ex)
            {
                Trace.Warning("Failed to get DZ store", ex);
            }
            if (store == null)
            {
                return CreateEmpty();
            }

            AssignmentFilter filter = store.GetAssignmentFilter().GlobalOnly();
            if (!string.IsNullOrEmpty(dn))
            {
                filter = filter.ExplicitlyAssignedToPrincipal(dn);
            }
            if (role != null)
            {
                filter = filter.AssignedToRole(((Role)role).InternalRole);
            }

            return Create(filter);
        }

        /// <summary>
        /// As with the Az id overload, Guid.Empty means every global assignment in the zone.
        /// </summary>
        static internal RoleAssignments CreateHzAsgs(Zone zone, Guid id)
        {
            RoleAssignments asgns = null;
            Store store = null;
            try
            {
                store = zone.GetDzStore(false);
            }
            catch (ApplicationException ex)
            {
                Trace.Warning("Failed to get DZ store", ex);
            }
            if (store == null)
            {
                asgns = CreateEmpty();
            }
            else
            {
                AssignmentFilter filter = store.GetAssignmentFilter().GlobalOnly();
                if (id != Guid.Empty)
                    filter = filter.ExplicitlyToRoleAssignmentId(id);
                asgns = Create(filter);
            }

            return asgns;
        }

        #endregion Hz Role Assignment Creation

        #region Ma Role Assignment Creation

        /// <summary>
        /// Mz factories use the scope derived from the hierarchical zone computer through
        /// GetComputerRoleScope instead of a computer role scope.
        /// </summary>
        static internal RoleAssignments CreateMzUserAsgs(IHierarchicalZoneComputer mz)
        {
            return CreateMzAsgs(mz, null, Trustee.User, null);
        }

        static internal RoleAssignments CreateMzUserAsgs(IHierarchicalZoneComputer mz, string dn)
        {
            return CreateMzAsgs(mz, null, Trustee.User, dn);
        }

        static internal RoleAssignments CreateMzUserAsgs(IHierarchicalZoneComputer mz, IRole role, string dn)
        {
            return CreateMzAsgs(mz, role, Trustee.User, dn);
        }

        static internal RoleAssignments CreateMzGroupAsgs(IHierarchicalZoneComputer mz)
        {
            return CreateMzAsgs(mz, null, Trustee.Group, null);
        }

        static internal RoleAssignments CreateMzGroupAsgs(IHierarchicalZoneComputer mz, string dn)
        {
            return CreateMzAsgs(mz, null, Trustee.Group, dn);
        }

        static internal RoleAssignments CreateMzGroupAsgs(IHierarchicalZoneComputer mz, IRole role, string dn)
        {
            return CreateMzAsgs(mz, role, Trustee.Group, dn);
        }

        static internal RoleAssignments CreateMzLocalUserAsgs(IHierarchicalZoneComputer mz, string account)
        {
            return CreateMzAsgs(mz, null, Trustee.LocalUser, account);
        }

        static internal RoleAssignments CreateMzLocalUserAsgs(IHierarchicalZoneComputer mz, IRole role, string account)
        {
            return CreateMzAsgs(mz, role, Trustee.LocalUser, account);
        }

        static private RoleAssignments CreateMzAsgs(IHierarchicalZoneComputer mz, IRole role, Trustee trustee, string dnOrAccount)
        {
            Zone zone = (Zone)mz.Zone;
            Store store = null;
            try
            {
                store = zone.GetDzStore(false);
            }
            catch (ApplicationException ex)
            {
                Trace.Warning("Failed to get DZ store", ex);
            }
            if (store == null)
            {
                return CreateEmpty();
            }

            // GetComputerRoleScope throws for unsupported computer types. A null here comes only
            // from the computer's own GetScope and results in an empty collection.
            Scope scope = RoleAssignments.GetComputerRoleScope(mz);
            if (scope != null)
            {
                AssignmentFilter filter = store.GetAssignmentFilter().InScope(scope);
                if (!string.IsNullOrEmpty(dnOrAccount) && trustee == Trustee.User)
                {
                    filter = filter.ExplicitlyAssignedToUser(dnOrAccount);
                }
                else if (!string.IsNullOrEmpty(dnOrAccount) && trustee == Trustee.Group)
                {
                    filter = filter.ExplicitlyAssignedToGroup(dnOrAccount);
                }
                // This test starts a new if chain. So for User or Group with a non-empty name, the
                // explicit filter above is followed by the principal-type filter below as well.
                if (!string.IsNullOrEmpty(dnOrAccount) && trustee == Trustee.LocalUser)
                {
                    filter = filter.ExplicitlyAssignedToLocalAccount(new TrusteeType[] { TrusteeType.LocalUser }, dnOrAccount);
                }
                else if (trustee == Trustee.User)
                {
                    filter = filter.AssignedToPrincipals(new List<TrusteeType>() { TrusteeType.User, TrusteeType.LocalUser });
                }
                else if (trustee == Trustee.Group)
                {
                    filter = filter.AssignedToPrincipals(new List<TrusteeType>() { TrusteeType.Group, TrusteeType.LocalGroup });
                }

                if (role != null) filter = filter.AssignedToRole(((Role)role).InternalRole);

                return Create(filter);
            }

            return CreateEmpty();
        }

        /// <summary>
        /// Nests the scope check inside the store check, falling back to an empty collection when
        /// either the store or the scope is missing.
        /// </summary>
        static internal RoleAssignments CreateMzAsgs(IHierarchicalZoneComputer mz, IRole role, string dn)
        {
            RoleAssignments asgns = null;
            Zone zone = (Zone)mz.Zone;
            Store store = null;
            try
            {
                store = zone.GetDzStore(false);
            }
            catch (ApplicationException ex)
            {
                Trace.Warning("Failed to get DZ store", ex);
            }
            if (store == null)
            {
                asgns = CreateEmpty();
            }
            else
            {
                Scope scope = RoleAssignments.GetComputerRoleScope(mz);
                if (scope != null)
                {
                    AssignmentFilter filter = store.GetAssignmentFilter().InScope(scope);
                    if (!string.IsNullOrEmpty(dn))
                    {
                        filter = filter.ExplicitlyAssignedToPrincipal(dn);
                    }
                    if (role != null)
                    {
                        filter = filter.AssignedToRole(((Role)role).InternalRole);
                    }

                    asgns = Create(filter);
                }
                else
                {
                    asgns = CreateEmpty();
                }
            }

            return asgns;
        }

        /// <summary>
        /// With a scope available, Guid.Empty returns every assignment in the computer's scope, and
        /// a non-empty id narrows the result to that assignment id.
        /// </summary>
        static internal RoleAssignments CreateMzAsgs(IHierarchicalZoneComputer mz, Guid id)
        {
            RoleAssignments asgns = null;
            Zone zone = (Zone)mz.Zone;
            Store store = null;
            try
            {
                store = zone.GetDzStore(false);
            }
            catch (ApplicationException ex)
            {
                Trace.Warning("Failed to get DZ store", ex);
            }
            if (store == null)
            {
                asgns = CreateEmpty();
            }
            else
            {
                Scope scope = RoleAssignments.GetComputerRoleScope(mz);
                if (scope != null)
                {
                    AssignmentFilter filter = store.GetAssignmentFilter().InScope(scope);
                    if (id != Guid.Empty)
                        filter = filter.ExplicitlyToRoleAssignmentId(id);
                    asgns = Create(filter);
                }
                else
                {
                    asgns = CreateEmpty();
                }
            }

            return asgns;
        }

        /// <summary>
        /// Builds a filter over the computer's whole scope without any principal or role criteria.
        /// </summary>
        static internal RoleAssignments CreateUserAsgs(IHierarchicalZoneComputer mz, Guid guid)
        {
            RoleAssignments asgns = null;
            Zone zone = (Zone)mz.Zone;
            Store store = null;
            try
            {
                store = zone.GetDzStore(false);
            }
            catch (ApplicationException ex)
            {
                Trace.Warning("Failed to get DZ store", ex);
            }
            if (store == null)
            {
                asgns = CreateEmpty();
            }
            else
            {
                Scope scope = RoleAssignments.GetComputerRoleScope(mz);
                // Unlike the other Mz factories, the scope is passed to InScope without a null
                // check.
                AssignmentFilter filter = store.GetAssignmentFilter().InScope(scope);
                asgns = Create(filter);
            }

            return asgns;
        }

        #endregion Ma Role Assignment Creation

        #region Ad Role Assignment Creation
        /// <summary>
        /// These Ad factories build the filter from the Cims object instead of a zone store.
        /// Nothing catches exceptions here, and there is no empty fallback.
        /// </summary>
        internal static RoleAssignments CreateUserAsgs(Cims cims, string dn)
        {
            AssignmentFilter filter = AssignmentFilter.CreateInstance(cims);
            return Create(filter.ExplicitlyAssignedToUser(dn));
        }

        /// <summary>
        /// Same as CreateUserAsgs but passes a domain to the filter factory as well.
        /// </summary>
        internal static RoleAssignments CreateUserAsgsFromDomain(Cims cims, string domain, string dn)
        {
            AssignmentFilter filter = AssignmentFilter.CreateInstance(cims, domain);
            return Create(filter.ExplicitlyAssignedToUser(dn));
        }

        internal static RoleAssignments CreateGroupAsgs(Cims cims, string dn)
        {
            AssignmentFilter filter = AssignmentFilter.CreateInstance(cims);
            return Create(filter.ExplicitlyAssignedToGroup(dn));
        }

        internal static RoleAssignments CreateGroupAsgsFromDomain(Cims cims, string domain, string dn)
        {
            AssignmentFilter filter = AssignmentFilter.CreateInstance(cims, domain);
            return Create(filter.ExplicitlyAssignedToGroup(dn));
        }
        #endregion Ad Role Assignment Creation


        #region IEnumerable Members

        /// <summary>
        /// Dispatches on the computer's Type and casts to the matching concrete class. A Type value
        /// other than UnixZone or Windows throws InvalidOperationException, and a mismatched
        /// concrete class would fail the cast.
        /// </summary>
        static internal Scope GetComputerRoleScope(IHierarchicalZoneComputer computer)
        {
            if (computer.Type == ComputerType.UnixZone)
            {
                return ((HierarchicalZoneComputer)computer).GetScope();
            }
            else if (computer.Type == ComputerType.Windows)
            {
                return ((WindowsComputer)computer).GetScope();
            }
            else
            {
                throw new InvalidOperationException("unknown computer type");
            }
        }

        /// <summary>
        /// An iterator method: no query runs until MoveNext is called, and each filter's FindAll is
        /// run only when enumeration reaches that filter.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            foreach (AssignmentFilter assignmentFilter in m_assignments)
            {
                IEnumerator<RoleAssignment> iterator = assignmentFilter.FindAll().GetEnumerator();
                // Advancing goes through MoveNextAssignment so that store lookup failures surface
                // as ApplicationException with a readable message.
                while (MoveNextAssignment(iterator))
                {
                    RoleAssignment asgn = iterator.Current;
                    var zone = asgn.Store.Zone;

                    // Results are classified by scope. No scope means a zone-wide assignment. A
                    // scope with the access-zone display name also needs a "group" entry in
                    // ApplicationData. A scope with the computer-zone display name becomes a
                    // machine assignment, and any other scope is skipped without output.
                    if (asgn.Scope == null)
                    {
                        /* Hierarchy assignment*/
                        yield return HzRoleAssignment.Create(asgn);
                    }
                    else if (asgn.Scope != null && asgn.Scope.DisplayName == "$CimsAccessZone1"
                        && asgn.Scope.ApplicationData.ContainsKey("group"))
                    {
                        // An access-zone scope that lacks the "group" key falls through to the
                        // next test. Because its display name differs from the computer-zone name,
                        // that assignment is not returned.
                        yield return AzRoleAssignment.Create(asgn);
                    }
                    else if (asgn.Scope != null && asgn.Scope.DisplayName == "$CimsComputerZone1")
                    {
                        /* Machine role assignement */
                        yield return MzRoleAssignment.Create(asgn);
                    }
                }
            }
        }

        /// <summary>
        /// Translates lookups of missing scope, role or store objects and COM failures into
        /// ApplicationException, keeping the original as the inner exception. Other exception types
        /// propagate unchanged.
        /// </summary>
        static bool MoveNextAssignment(IEnumerator<RoleAssignment> iterator)
        {
            try
            {
                return iterator.MoveNext();
            }
            catch (ObjectNotFoundException<Scope> ex)
            {
                // The message names the missing scope and its zone, both read from the exception's
                // Object.
                throw new ApplicationException(
                    string.Format("Cannot find scope {0} in zone {1}. It may be deleted already.", ex.Object.Name, ex.Object.Store.Zone.Name),
                    ex);
            }
            catch (ObjectNotFoundException<Azman.Role> ex)
            {
                // The role name is formatted through Role.GetDisplayName before being shown with
                // its zone name.
                throw new ApplicationException(
                    string.Format("Cannot find role {0}/{1}. It may be deleted already.", Role.GetDisplayName(ex.Object.Name), ex.Object.Store.Zone.Name),
                    ex);
            }
            catch (ObjectNotFoundException<Store> ex)
            {
                // The zone is identified by the canonical name derived from its ADsPath rather
                // than by its display name.
                throw new ApplicationException(
                    string.Format("Cannot find authorization data for zone {0}. It may be deleted already.", DirectoryServices.GetCanonicalNameFromLdapPath(ex.Object.Zone.ADsPath)),
                    ex);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // COM failures keep their own message text as the reason.
                throw new ApplicationException(
                    string.Format("Failed to load role assignments. Reason: {0}", ex.Message),
                    ex);
            }
        }

        #endregion
    }
}
