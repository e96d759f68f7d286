/*
 * Answers whether a trustee may add, modify or remove NIS map entries and modify or remove
 * computer roles, by building Active Directory access rights and having AuthzManager evaluate
 * them. Most operations come in three forms: a static ByTokenGroup form that queries through a
 * Connection, an instance form that takes a SecurityIdentifier and returns only a bool, and an
 * Effective form that takes the trustee as a DirectoryEntry and also returns SIDs through an out
 * parameter. Instance forms share m_accessCheckCache, and those that take a resourceDomain also
 * use m_session to query a class by name when the object itself denies a right. Effective forms
 * run their steps in a fixed order, merging each step's object and class SIDs with UnionSource and
 * folding the result into the output with IntersectSource.
 */
using System;
using System.DirectoryServices;
using System.Security.Principal;
using Zalmevik.SolraFen.Util.ActiveDirectory;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    public partial class DelegationQuery
    {
        /// <summary>
        /// Returns true only when all six steps allow, in this order: CreateChild on the entry,
        /// then GenericRead, rdn read, rdn write, cn read and cn write. Each of the last five
        /// passes if nismapsEntry allows the Base-scope right or the Class-Store class in
        /// resourceDomain allows the OneLevel-scope one, and the first step has no class fallback.
        /// Once a step fails, addRight stays false, so later steps skip their queries but still
        /// call UnionSource and IntersectSource with false.
        /// </summary>
        public bool AddRemoveNisEntryEffectiveRight(DirectoryEntry nismapsEntry, DirectoryEntry trustee, Domain resourceDomain, out SecurityIdentifier[] sids)
        {
            // set default value
            sids = null;
            // entrySids receives the SIDs from each object query and classSids those from each
            // class query. Both must be initialized for the code to compile, because the class
            // query that assigns classSids may be skipped.
            SecurityIdentifier[] entrySids = null;
            SecurityIdentifier[] classSids = null;

            // The Base-scope rights are used only against nismapsEntry itself and the
            // OneLevel-scope rights only in the Class-Store queries. They pair up by attribute and
            // by read or write.
            AccessRight nismapContainerGenericReadRight1 = AccessRight.GenericRead(QueryScope.Base);
            // CreateChild is checked only against the entry and has no OneLevel counterpart.
            AccessRight createChildRight = AccessRight.CreateChild("classStore", "container", QueryScope.Base);
            AccessRight readNisMapRdnRight1 = AccessRight.ReadProperty("rdn", "classStore", QueryScope.Base);
            AccessRight writeNisMapRdnRight = AccessRight.WriteProperty("rdn", "classStore", QueryScope.Base);
            AccessRight readNisMapCnRight = AccessRight.ReadProperty("cn", "classStore", QueryScope.Base);
            AccessRight writeNisMapCnRight = AccessRight.WriteProperty("cn", "classStore", QueryScope.Base);
            AccessRight classStoreGenericReadRight = AccessRight.GenericRead(QueryScope.OneLevel);
            AccessRight readNisMapRdnRight2 = AccessRight.ReadProperty("rdn", "classStore", QueryScope.OneLevel);
            AccessRight writeNisMapRdnRight2 = AccessRight.WriteProperty("rdn", "classStore", QueryScope.OneLevel);
            AccessRight readNisMapCnRight2 = AccessRight.ReadProperty("cn", "classStore", QueryScope.OneLevel);
            AccessRight writeNisMapCnRight2 = AccessRight.WriteProperty("cn", "classStore", QueryScope.OneLevel);

            // check nismap CreateChild right
            bool addRight = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, nismapsEntry,
                new AccessRight[] { createChildRight }).IsAllowed(out entrySids);
            // sids is still null here, so this first IntersectSource call receives null as the
            // running value, together with the create-child SIDs.
            sids = IntersectSource(addRight, sids, entrySids);
            
            // check nismap GenericRead right
            // check NisMap Class-Store GenericRead right
            addRight = addRight &&
                (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, nismapsEntry,
                    new AccessRight[] { nismapContainerGenericReadRight1 }).IsAllowed(out entrySids)||
                 AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Class-Store", m_session, resourceDomain,
                    new AccessRight[] { classStoreGenericReadRight }).IsAllowed(out classSids)
                );
            // Because || stops early, the Class-Store query only runs when the object query is
            // denied. When the object grants the right, classSids is not reassigned and still holds
            // whatever it had before. When addRight was already false, neither query runs and
            // entrySids keeps the previous step's array.
            entrySids = UnionSource(addRight, entrySids, classSids);
            // Worked case: create-child is allowed with SIDs A, the object denies GenericRead, and
            // the class allows it with SIDs C. An out argument is always assigned by the callee,
            // so entrySids holds the denied query's output. UnionSource merges that output with C,
            // and IntersectSource folds the result into sids, which already reflects A.
            sids = IntersectSource(addRight, sids, entrySids);

            // Resetting classSids keeps this step's class SIDs out of the next UnionSource call
            // when the next object query grants its right and the class query is skipped.
            classSids = null;
            // check nismap rdn read right
            // check NisMap Class-Store Child rdn read right
            addRight = addRight &&
                (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, nismapsEntry,
                    new AccessRight[] { readNisMapRdnRight1 }).IsAllowed(out entrySids)||
                 AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Class-Store", m_session, resourceDomain,
                    new AccessRight[] { readNisMapRdnRight2 }).IsAllowed(out classSids)
                );
            entrySids = UnionSource(addRight, entrySids, classSids);
            // Each IntersectSource call takes the running sids, so the output after the rdn read
            // step depends on every earlier step's SIDs as well as this one.
            sids = IntersectSource(addRight, sids, entrySids);

            // This reset serves the rdn write step in the same way it served the rdn read step.
            classSids = null;
            // check nismap rdn write right
            // check NisMap Class-Store Child rdn write right
            addRight = addRight &&
                (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, nismapsEntry,
                    new AccessRight[] { writeNisMapRdnRight }).IsAllowed(out entrySids)||
                 AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Class-Store", m_session, resourceDomain,
                    new AccessRight[] { writeNisMapRdnRight2 }).IsAllowed(out classSids)
                );
            entrySids = UnionSource(addRight, entrySids, classSids);
            sids = IntersectSource(addRight, sids, entrySids);

            // This reset serves the cn read step.
            classSids = null;
            // check nismap cn read right
            // check NisMap Class-Store Child cn read right
            addRight = addRight &&
                (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, nismapsEntry,
                    new AccessRight[] { readNisMapCnRight }).IsAllowed(out entrySids)||
                 AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Class-Store", m_session, resourceDomain,
                    new AccessRight[] { readNisMapCnRight2 }).IsAllowed(out classSids)
                );
            entrySids = UnionSource(addRight, entrySids, classSids);
            sids = IntersectSource(addRight, sids, entrySids);

            // This reset serves the final cn write step.
            classSids = null;
            // check nismap cn write right
            // check NisMap Class-Store Child cn write right
            addRight = addRight &&
                (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, nismapsEntry,
                    new AccessRight[] { writeNisMapCnRight }).IsAllowed(out entrySids)||
                 AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Class-Store", m_session, resourceDomain,
                    new AccessRight[] { writeNisMapCnRight2 }).IsAllowed(out classSids)
                );
            entrySids = UnionSource(addRight, entrySids, classSids);
            // sids is assigned from this last call on every path, including when addRight is
            // false, so callers get a value even on a denial.
            sids = IntersectSource(addRight, sids, entrySids);


            // A single denied pair, or a denied CreateChild, makes the whole check false.
            return addRight;
        }

        /// <summary>
        /// This static form queries through the given Connection, checks only nismapsEntry with no
        /// Class-Store fallback, and returns no SIDs.
        /// </summary>
        public static bool ModifyNisEntryRightByTokenGroup(Connection conn, DirectoryEntry nismapsEntry, DirectoryEntry trustee)
        {
            // AccessQuery.Get bundles the Base-scope GenericRead and the three property writes
            // into one AccessRight, so a single query checks all four together instead of four
            // separate queries.
            AccessRight right = AccessQuery.Get(new AccessRight[]{
                   AccessRight.GenericRead(QueryScope.Base),
                   AccessRight.WriteProperty("description", "classStore", QueryScope.Base),
                   AccessRight.WriteProperty("adminDescription", "classStore", QueryScope.Base),
                   AccessRight.WriteProperty("wWWHomePage", "classStore", QueryScope.Base)
            }).Right;

            // IsAllowed() returns only a bool, so this form does not report which SIDs grant the
            // right.
            return AuthzManager.BuildQuery(conn, trustee,
                       nismapsEntry, new AccessRight[]{ right }).IsAllowed();

        }

        /// <summary>
        /// Checks four pairs joined by &amp;&amp;: GenericRead, then writes to description,
        /// adminDescription and wWWHomePage. A pair passes when nismapsEntry allows the Base-scope
        /// right or the Class-Store class in resourceDomain allows the OneLevel-scope one.
        /// Evaluation stops at the first pair that fails, and within a pair the class query runs
        /// only when the object denies.
        /// </summary>
        public bool ModifyNisEntryRight(DirectoryEntry nismapsEntry, SecurityIdentifier trustee, Domain resourceDomain)
        {
            // modify name by access rights
            AccessRight generalReadRight1 = AccessRight.GenericRead(QueryScope.Base);
            // The Base-scope writes are used against nismapsEntry, and their OneLevel twins below
            // are used in the Class-Store queries.
            AccessRight writeDescriptionRight1 = AccessRight.WriteProperty("description", "classStore", QueryScope.Base);
            AccessRight writeAdminDescriptionRight1 = AccessRight.WriteProperty("adminDescription", "classStore", QueryScope.Base);
            AccessRight writeWebsiteRight1 = AccessRight.WriteProperty("wWWHomePage", "classStore", QueryScope.Base);
            AccessRight generalReadRight2 = AccessRight.GenericRead(QueryScope.OneLevel);
            AccessRight writeDescriptionRight2 = AccessRight.WriteProperty("description", "classStore", QueryScope.OneLevel);
            AccessRight writeAdminDescriptionRight2 = AccessRight.WriteProperty("adminDescription", "classStore", QueryScope.OneLevel);
            AccessRight writeWebsiteRight2 = AccessRight.WriteProperty("wWWHomePage", "classStore", QueryScope.OneLevel);

            // check Container generic read right and class store generic read right
            return (AuthzManager.BuildQuery(m_accessCheckCache, trustee, nismapsEntry,
                        new AccessRight[] { generalReadRight1 }).IsAllowed() ||
                    AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Class-Store", m_session, resourceDomain,
                        new AccessRight[] { generalReadRight2 }).IsAllowed()
                   )
                &&
                // check Container description write right and class store description write right
                   (AuthzManager.BuildQuery(m_accessCheckCache, trustee, nismapsEntry,
                        new AccessRight[] { writeDescriptionRight1 }).IsAllowed() ||
                    AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Class-Store", m_session, resourceDomain,
                        new AccessRight[] { writeDescriptionRight2 }).IsAllowed()
                   )
                &&
                // check Container adminDescription write right and class store adminDescription write right
                   (AuthzManager.BuildQuery(m_accessCheckCache, trustee, nismapsEntry,
                        new AccessRight[] { writeAdminDescriptionRight1 }).IsAllowed() ||
                    AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Class-Store", m_session, resourceDomain,
                        new AccessRight[] { writeAdminDescriptionRight2 }).IsAllowed()
                   )
                &&
                // check Container wWWHomePage write right and class store wWWHomePage write right
                   (AuthzManager.BuildQuery(m_accessCheckCache, trustee, nismapsEntry,
                        new AccessRight[] { writeWebsiteRight1 }).IsAllowed() ||
                    AuthzManager.BuildQuery(m_accessCheckCache, trustee, "Class-Store", m_session, resourceDomain,
                        new AccessRight[] { writeWebsiteRight2 }).IsAllowed()
                   );
        }

        /// <summary>
        /// Checks the same four pairs as ModifyNisEntryRight, but the trustee is a DirectoryEntry
        /// and the queries are effective queries. Each step's object and class SIDs are merged and
        /// folded into sids. The method returns true only if all four pairs allow.
        /// </summary>
        public bool ModifyNisEntryEffectiveRight(DirectoryEntry nismapsEntry, DirectoryEntry trustee, Domain resourceDomain, out SecurityIdentifier[] sids)
        {
            // set default value
            sids = null;
            // Both must start null. This is needed to compile, since the class query may be
            // skipped, and classSids reaches the first UnionSource call as null when the object
            // query grants.
            SecurityIdentifier[] entrySids = null;
            SecurityIdentifier[] classSids = null;

            // modify name by access rights
            AccessRight generalReadRight1 = AccessRight.GenericRead(QueryScope.Base);
            AccessRight writeDescriptionRight1 = AccessRight.WriteProperty("description", "classStore", QueryScope.Base);
            AccessRight writeAdminDescriptionRight1 = AccessRight.WriteProperty("adminDescription", "classStore", QueryScope.Base);
            AccessRight writeWebsiteRight1 = AccessRight.WriteProperty("wWWHomePage", "classStore", QueryScope.Base);

            AccessRight generalReadRight2 = AccessRight.GenericRead(QueryScope.OneLevel);
            AccessRight writeDescriptionRight2 = AccessRight.WriteProperty("description", "classStore", QueryScope.OneLevel);
            AccessRight writeAdminDescriptionRight2 = AccessRight.WriteProperty("adminDescription", "classStore", QueryScope.OneLevel);
            AccessRight writeWebsiteRight2 = AccessRight.WriteProperty("wWWHomePage", "classStore", QueryScope.OneLevel);

            // check Container generic read right and class store generic read right
            bool modifyRight = AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, nismapsEntry,
                        new AccessRight[] { generalReadRight1 }).IsAllowed(out entrySids) ||
                    AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Class-Store", m_session, resourceDomain,
                        new AccessRight[] { generalReadRight2 }).IsAllowed(out classSids);
            // As with the add check, || can leave classSids unassigned when the object query
            // succeeds, so it is reset before each later step.
            entrySids = UnionSource(modifyRight, entrySids, classSids);
            // First step: sids is null here, so IntersectSource starts from null and the
            // GenericRead SIDs.
            sids = IntersectSource(modifyRight, sids, entrySids);

            classSids = null;
            // check Container description write right and class store description write right
            modifyRight = modifyRight && 
                (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, nismapsEntry,
                        new AccessRight[] { writeDescriptionRight1 }).IsAllowed(out entrySids) ||
                AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Class-Store", m_session, resourceDomain,
                    new AccessRight[] { writeDescriptionRight2 }).IsAllowed(out classSids));
            entrySids = UnionSource(modifyRight, entrySids, classSids);
            // Each fold takes the running sids, so sids after the description step combines the
            // read result with the description-write result.
            sids = IntersectSource(modifyRight, sids, entrySids);
            
            classSids = null;
            // check Container adminDescription write right and class store adminDescription write right
            modifyRight = modifyRight &&
                (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, nismapsEntry,
                        new AccessRight[] { writeAdminDescriptionRight1 }).IsAllowed(out entrySids) ||
                AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Class-Store", m_session, resourceDomain,
                    new AccessRight[] { writeAdminDescriptionRight2 }).IsAllowed(out classSids));
            entrySids = UnionSource(modifyRight, entrySids, classSids);
            // The adminDescription step adds its merged SIDs to the fold in the same way.
            sids = IntersectSource(modifyRight, sids, entrySids);
            
            classSids = null;
            // check Container wWWHomePage write right and class store wWWHomePage write right
            modifyRight = modifyRight &&
                (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, nismapsEntry,
                        new AccessRight[] { writeWebsiteRight1 }).IsAllowed(out entrySids) ||
                AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "Class-Store", m_session, resourceDomain,
                    new AccessRight[] { writeWebsiteRight2 }).IsAllowed(out classSids));
            entrySids = UnionSource(modifyRight, entrySids, classSids);
            // sids is reassigned here on every path, including when modifyRight is already false.
            sids = IntersectSource(modifyRight, sids, entrySids);

            // True only when read access and all three property writes were allowed, each by the
            // object or by the class.
            return modifyRight;        
        }

        /// <summary>
        /// Builds the right shared by the three NIS map remove checks: GenericRead at Base plus a
        /// Delete | DeleteTree custom action built with "container" at Base, bundled by
        /// AccessQuery.Get into one AccessRight. Because they all call this one helper, the
        /// token-group, SID and effective variants test exactly the same right.
        /// </summary>
        static AccessRight GetRemoveNisMapRightForNismapContainer()
        {
            return AccessQuery.Get(new AccessRight[]{
                   AccessRight.GenericRead(QueryScope.Base),
                   AccessRight.DoCustomActionOnClass(ActiveDirectoryRights.Delete | ActiveDirectoryRights.DeleteTree,
                       string.Empty, "container", QueryScope.Base)
            }).Right;
        }

        /// <summary>
        /// Static form: evaluates the shared remove right through conn against nismapEntry and
        /// returns only a bool.
        /// </summary>
        public static bool RemoveNisMapRightByTokenGroup(Connection conn, DirectoryEntry nismapEntry, DirectoryEntry trustee)
        {
            AccessRight right = GetRemoveNisMapRightForNismapContainer();

            return AuthzManager.BuildQuery(conn, trustee,
                       nismapEntry, new AccessRight[] { right }).IsAllowed();
        }

        /// <summary>
        /// Instance form: uses m_accessCheckCache with a SecurityIdentifier trustee. Unlike the
        /// modify checks, removal has no class-level fallback.
        /// </summary>
        public bool RemoveNisMapRight(DirectoryEntry nismapEntry, SecurityIdentifier trustee)
        {
            AccessRight right = GetRemoveNisMapRightForNismapContainer();
            
            return AuthzManager.BuildQuery(m_accessCheckCache, trustee, nismapEntry,
                       new AccessRight[] { right }).IsAllowed();
        }

        /// <summary>
        /// Makes a single query, so sids comes straight from IsAllowed with no UnionSource or
        /// IntersectSource step.
        /// </summary>
        public bool RemoveNisMapEffectiveRight(DirectoryEntry nismapEntry, DirectoryEntry trustee, out SecurityIdentifier[] sids)
        {
            AccessRight right = GetRemoveNisMapRightForNismapContainer();

            return AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, nismapEntry,
                       new AccessRight[] { right }).IsAllowed(out sids);
        }

        /// <summary>
        /// Bundles Base-scope GenericRead and writes to msDS-AzApplicationData, msDS-AzScopeName
        /// and description on msDS-AzScope into one right. Among the methods here only the static
        /// token-group check uses it. The instance and effective forms build OneLevel rights and
        /// check them one at a time.
        /// </summary>
        static AccessRight GetModifyComputerRoleRightForDzApplication()
        {
            return AccessQuery.Get(new AccessRight[]{
                   AccessRight.GenericRead(QueryScope.Base),
                   AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzScope", QueryScope.Base),   
                   AccessRight.WriteProperty("msDS-AzScopeName", "msDS-AzScope", QueryScope.Base),   
                   AccessRight.WriteProperty("description", "msDS-AzScope", QueryScope.Base)   
            }).Right;
        }

        /// <summary>
        /// Checks the bundled role-modify right against dzAppEntry through conn, with no
        /// class-level fallback.
        /// </summary>
        public static bool ModifyComputerRoleRightByTokenGroup(Connection conn, DirectoryEntry dzAppEntry, DirectoryEntry trustee)
        {
            AccessRight right = GetModifyComputerRoleRightForDzApplication();

            return AuthzManager.BuildQuery(conn, trustee,
                       dzAppEntry, new AccessRight[] { right }).IsAllowed();
        }

        /// <summary>
        /// Checks four pairs joined by &amp;&amp;: GenericRead, then writes to
        /// msDS-AzApplicationData, msDS-AzScopeName and description. A pair passes if dzAppEntry
        /// allows the right or the ms-DS-Az-Scope class in resourceDomain does, and evaluation
        /// stops at the first failing pair. Every right here uses OneLevel scope, for the object
        /// query as well as the class query.
        /// </summary>
        public bool ModifyComputerRoleRight(DirectoryEntry dzAppEntry, SecurityIdentifier trustee, Domain resourceDomain)
        {
            // modify role globally right
            AccessRight roleGeneralReadRightBase = AccessRight.GenericRead(QueryScope.OneLevel);
            // Each of these rights has a classStore twin below built with identical arguments, so
            // each pair puts the same right to dzAppEntry and to the ms-DS-Az-Scope class. The
            // GenericRead right is passed directly to both queries.
            AccessRight roleAppDataWriteRightBase = AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzScope", QueryScope.OneLevel);
            AccessRight roleNameWriteRightBase = AccessRight.WriteProperty("msDS-AzScopeName", "msDS-AzScope", QueryScope.OneLevel);
            AccessRight roleDescriptionWriteRightBase = AccessRight.WriteProperty("description", "msDS-AzScope", QueryScope.OneLevel);
            // modify role related class store rights
            AccessRight classStoreRoleAppDataWriteRight = AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzScope", QueryScope.OneLevel);
            AccessRight classStoreRoleNameWriteRight = AccessRight.WriteProperty("msDS-AzScopeName", "msDS-AzScope", QueryScope.OneLevel);
            AccessRight classStoreRoleDescriptionWriteRight = AccessRight.WriteProperty("description", "msDS-AzScope", QueryScope.OneLevel);

            // check Role general read right and role generic read right
            return (AuthzManager.BuildQuery(m_accessCheckCache, trustee, dzAppEntry, new AccessRight[] { roleGeneralReadRightBase }).IsAllowed()||
                AuthzManager.BuildQuery(m_accessCheckCache, trustee, "ms-DS-Az-Scope", m_session, resourceDomain,
                    new AccessRight[] { roleGeneralReadRightBase }).IsAllowed()) &&
            (// check Role application data write right
                AuthzManager.BuildQuery(m_accessCheckCache, trustee, dzAppEntry, new AccessRight[] { roleAppDataWriteRightBase }).IsAllowed()||
                AuthzManager.BuildQuery(m_accessCheckCache, trustee, "ms-DS-Az-Scope", m_session, resourceDomain, 
                    new AccessRight[] { classStoreRoleAppDataWriteRight }).IsAllowed()) &&
            (// check Role name write right and role name write right
                AuthzManager.BuildQuery(m_accessCheckCache, trustee, dzAppEntry, new AccessRight[] { roleNameWriteRightBase }).IsAllowed() ||
                AuthzManager.BuildQuery(m_accessCheckCache, trustee, "ms-DS-Az-Scope", m_session, resourceDomain, 
                    new AccessRight[] { classStoreRoleNameWriteRight }).IsAllowed()) &&
            (//check DZScope description write right
                AuthzManager.BuildQuery(m_accessCheckCache, trustee, dzAppEntry, new AccessRight[] { roleDescriptionWriteRightBase }).IsAllowed() ||
                AuthzManager.BuildQuery(m_accessCheckCache, trustee, "ms-DS-Az-Scope", m_session, resourceDomain, 
                    new AccessRight[] { classStoreRoleDescriptionWriteRight }).IsAllowed());
        }


        /// <summary>
        /// Checks the same four pairs as ModifyComputerRoleRight in the same order, with the
        /// trustee as a DirectoryEntry. SIDs from each step are merged by UnionSource and folded
        /// into sids with IntersectSource. The method returns true only if all four pairs allow.
        /// </summary>
        public bool ModifyComputerRoleEffectiveRight(DirectoryEntry dzAppEntry, DirectoryEntry trustee, Domain resourceDomain, out SecurityIdentifier[] sids)
        {
            // set default value
            sids = null;
            // Both are initialized because the compiler cannot prove classSids is assigned when
            // the class query is skipped.
            SecurityIdentifier[] entrySids = null;
            SecurityIdentifier[] classSids = null;

            // modify role globally right
            AccessRight roleGeneralReadRightBase = AccessRight.GenericRead(QueryScope.OneLevel);
            // These use OneLevel scope as in ModifyComputerRoleRight, so the two forms test the
            // same rights.
            AccessRight roleAppDataWriteRightBase = AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzScope", QueryScope.OneLevel);
            AccessRight roleNameWriteRightBase = AccessRight.WriteProperty("msDS-AzScopeName", "msDS-AzScope", QueryScope.OneLevel);
            AccessRight roleDescriptionWriteRightBase = AccessRight.WriteProperty("description", "msDS-AzScope", QueryScope.OneLevel);
            // modify role related class store rights
            AccessRight classStoreRoleAppDataWriteRight = AccessRight.WriteProperty("msDS-AzApplicationData", "msDS-AzScope", QueryScope.OneLevel);
            AccessRight classStoreRoleNameWriteRight = AccessRight.WriteProperty("msDS-AzScopeName", "msDS-AzScope", QueryScope.OneLevel);
            AccessRight classStoreRoleDescriptionWriteRight = AccessRight.WriteProperty("description", "msDS-AzScope", QueryScope.OneLevel);

            // check Role general read right and role generic read right
            bool modifyRight =
                (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, dzAppEntry, new AccessRight[] { roleGeneralReadRightBase }).IsAllowed(out entrySids)||
                AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "ms-DS-Az-Scope", m_session, resourceDomain,
                    new AccessRight[] { roleGeneralReadRightBase }).IsAllowed(out classSids));
            // When the object query succeeds, || skips the class query. classSids is then still null
            // at this first step, and it is reset before each later step.
            entrySids = UnionSource(modifyRight, entrySids, classSids);
            // sids starts null, so this first fold begins from null and the GenericRead SIDs.
            sids = IntersectSource(modifyRight, sids, entrySids);


            classSids = null;
            // check Role application data write right
            modifyRight = modifyRight &&
                (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, dzAppEntry, new AccessRight[] { roleAppDataWriteRightBase }).IsAllowed(out entrySids)||
                AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "ms-DS-Az-Scope", m_session, resourceDomain,
                    new AccessRight[] { classStoreRoleAppDataWriteRight }).IsAllowed(out classSids));
            entrySids = UnionSource(modifyRight, entrySids, classSids);
            // Worked case: dzAppEntry denies the msDS-AzApplicationData write and the class allows
            // it with SIDs C. entrySids then holds the denied query's output, UnionSource merges
            // it with C, and IntersectSource folds that into the SIDs from the read step.
            sids = IntersectSource(modifyRight, sids, entrySids);

            classSids = null;
            // check Role name write right and role name write right
            modifyRight = modifyRight &&
                (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, dzAppEntry, new AccessRight[] { roleNameWriteRightBase }).IsAllowed(out entrySids) ||
                AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "ms-DS-Az-Scope", m_session, resourceDomain,
                    new AccessRight[] { classStoreRoleNameWriteRight }).IsAllowed(out classSids));
            entrySids = UnionSource(modifyRight, entrySids, classSids);
            // The name-write step adds its merged SIDs to the running fold.
            sids = IntersectSource(modifyRight, sids, entrySids);

            classSids = null;
            //check DZScope description write right
            modifyRight = modifyRight &&
                (AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, dzAppEntry, new AccessRight[] { roleDescriptionWriteRightBase }).IsAllowed(out entrySids) ||
                AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, "ms-DS-Az-Scope", m_session, resourceDomain,
                    new AccessRight[] { classStoreRoleDescriptionWriteRight }).IsAllowed(out classSids));
            entrySids = UnionSource(modifyRight, entrySids, classSids);
            // This last fold runs on every path, so sids is assigned even when the method returns
            // false.
            sids = IntersectSource(modifyRight, sids, entrySids);

            // Any pair that is denied on both the object and the class makes this false.
            return modifyRight;
        }

        /// <summary>
        /// Builds the right shared by the three computer role remove checks: GenericRead plus a
        /// Delete | DeleteTree custom action, both at OneLevel scope with empty strings for both
        /// name arguments, bundled into one AccessRight. Unlike the NIS map remove right, neither
        /// part names "container" and neither uses Base scope.
        /// </summary>
        static AccessRight GetRemoveComputerRoleRight()
        {
            return AccessQuery.Get(new AccessRight[]{
                   AccessRight.GenericRead(QueryScope.OneLevel),
                   AccessRight.DoCustomActionOnClass(ActiveDirectoryRights.Delete|ActiveDirectoryRights.DeleteTree,
                       string.Empty, string.Empty, QueryScope.OneLevel) 
            }).Right;
        }

        /// <summary>
        /// Static form: evaluates the shared role-remove right through conn against dzScopeEntry.
        /// </summary>
        public static bool RemoveComputerRoleRightByTokenGroup(Connection conn, DirectoryEntry dzScopeEntry, DirectoryEntry trustee)
        {
            AccessRight right = GetRemoveComputerRoleRight();

            return AuthzManager.BuildQuery(conn, trustee,
                       dzScopeEntry, new AccessRight[] { right }).IsAllowed();
        }

        /// <summary>
        /// Instance form: uses m_accessCheckCache with a SecurityIdentifier trustee and no
        /// class-level fallback.
        /// </summary>
        public bool RemoveComputerRoleRight(DirectoryEntry dzScopeEntry, SecurityIdentifier trustee)
        {
            AccessRight right = GetRemoveComputerRoleRight();

            return AuthzManager.BuildQuery(m_accessCheckCache, trustee, dzScopeEntry,
                       new AccessRight[] { right }).IsAllowed();
        }

        /// <summary>
        /// Makes a single effective query, so sids is exactly what IsAllowed reports for the
        /// bundled right.
        /// </summary>
        public bool RemoveComputerRoleEffectiveRight(DirectoryEntry dzScopeEntry, DirectoryEntry trustee, out SecurityIdentifier[] sids)
        {
            AccessRight right = GetRemoveComputerRoleRight();

            return AuthzManager.BuildEffectiveQuery(m_accessCheckCache, trustee, dzScopeEntry,
                       new AccessRight[] { right }).IsAllowed(out sids);
        }

        /// <summary>
        /// Bundles five rights into one AccessRight with AccessQuery.Get. They are GenericRead at
        /// OneLevel, a CreateChild on "container" at OneLevel, a GenericRead custom action on
        /// "container" at Base, and a CreateChild and a WriteProperty custom action that each pass
        /// OneLevel | Subtree as one combined scope value.
        /// </summary>
        static AccessRight GetCreateCompZonesCompRolesForComputersContainer()
        {
            return AccessQuery.Get(new AccessRight[] {
                    // Common check
                   AccessRight.GenericRead(QueryScope.OneLevel),

                   // Create Roles Right
                   AccessRight.CreateChild("container", QueryScope.OneLevel),
                   AccessRight.DoCustomActionOnClass(ActiveDirectoryRights.GenericRead,
                       string.Empty, "container", QueryScope.Base),

                   // Create Computers Roles Right
                   AccessRight.CreateChild("container", "container", (QueryScope.OneLevel | QueryScope.Subtree)),
                   AccessRight.DoCustomActionOnProperty(ActiveDirectoryRights.WriteProperty,
                       string.Empty, "container", (QueryScope.OneLevel | QueryScope.Subtree))
                   }).Right;
        }

        /// <summary>
        /// Returns a single OneLevel WriteProperty right on msDS-AzApplicationData. It is built
        /// with the overload that names no class and is not bundled through AccessQuery.Get.
        /// </summary>
        static AccessRight GetCreateCompZonesCompRolesForDzStore()
        {
            return AccessRight.WriteProperty("msDS-AzApplicationData", QueryScope.OneLevel);
        }
    }
}
