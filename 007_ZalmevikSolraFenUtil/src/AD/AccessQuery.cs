/*
 * Decides whether given principals hold requested Active Directory rights on an object or on a
 * security descriptor. IsAllowed keeps the rules that name a queried principal, or SELF when the
 * object is one of them, and that apply in a requested scope. It sorts them explicit deny,
 * explicit allow, inherited deny, inherited allow, then clears requested bits rule by rule until a
 * deny or full coverage decides. Callers build a query with Get, And or Or, then call
 * ForPrincipals and OnObject or OnSecurity before IsAllowed. Static helpers with lock-guarded
 * caches decide whether an object's classes make it a security principal.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.Util.AD
{
    /// <summary>
    /// A query to determine whether a set of trustees have a set of specified access rights on an object.
    /// </summary>
    public class AccessQuery
    {
        #region Members and constructor
        /// <summary>
        /// Trustees to evaluate; GetEffectiveAces compares them by string form, and IsAllowed needs
        /// them set once ACEs are loaded, because a null array makes Array.ConvertAll throw.
        /// </summary>
        private SecurityIdentifier[] m_sids;
        /// <summary>
        /// Null until OnObject, OnSecurity or SetAce runs; null makes IsAllowed return true, while
        /// an empty array makes it return false.
        /// </summary>
        private Ace[] m_aces;
        /// <summary>
        /// The combined right; its Rights, ObjectTypes, InheritedObjectTypes and Scopes arrays are
        /// read in parallel by index.
        /// </summary>
        private AccessRight m_right;
        /// <summary>
        /// SID of the target object, taken from objectSid in OnObject; it lets ACEs granted to SELF
        /// count when that SID is among the queried principals.
        /// </summary>
        private SecurityIdentifier m_selfSid;
        /// <summary>
        /// Mapping handed to MapGenericMask so that generic bits in an ACE mask are replaced by
        /// specific bits before they are compared with the requested right.
        /// </summary>
        private static readonly Native.GENERIC_MAPPING g_GENERIC_MAPPING;

        /// <summary>
        /// Fills the mapping once, when the type is first used; the values are used as given.
        /// </summary>
        static AccessQuery()
        {
            g_GENERIC_MAPPING.GenericRead = 0x20094u;
            g_GENERIC_MAPPING.GenericWrite = 0x20028u;
            g_GENERIC_MAPPING.GenericExecute = 0x20004u;
            g_GENERIC_MAPPING.GenericAll = 0xF01FFu;
        }

        /// <summary>
        /// Leaves the query with no right, trustees or ACEs; Get and SetAccessRight fill in the
        /// right afterwards.
        /// </summary>
        internal AccessQuery() 
        {
            m_sids = null;
            m_right = null;
            m_aces = null;
        }
        #endregion

        #region Static creation routines and Access granting checking logic
        /// <summary>
        /// Construct a query against one or more access rights.
        /// If the query get the list of rights, it means these rights are required and the get the intersection of AccessRights.
        /// </summary>
        /// <returns>The query</returns>
        public static AccessQuery Get(params AccessRight[] rights)
        {
            AccessQuery aq = new AccessQuery();
            // The return value is kept because SetAccessRight may wrap this query in an Or
            // compound when a property set is involved; keeping aq alone would drop the
            // alternatives.
            aq = aq.SetAccessRight(rights);
            return aq;
        }
        /// <summary>
        /// Construct a query by combining a number of queries requiring that at least ALL of the sub-queries be granted.
        /// </summary>
        /// <param name="queries">the detailed queries</param>
        public static AccessQuery And(params AccessQuery[] queries)
        {
            // Null members are rejected up front, so CompoundQuery can call IsAllowed, SetAce and
            // ForPrincipals on each sub-query without null checks; a null array makes Array.Exists
            // throw ArgumentNullException.
            if (Array.Exists(queries, delegate(AccessQuery aq)
                                       {
                                           return aq == null;
                                       }
                            ))
            {
                throw new ArgumentException("AccessQuery cannot be null.");
            }
            CompoundQuery cq = new CompoundQuery();
            cq.m_subQueries.AddRange(queries);
            // The delegate is bound to this instance, so IsAllowed on the compound runs
            // AndDelegate over exactly these sub-queries and stops at the first refusal.
            cq.m_relationDlg = cq.AndDelegate;
            return cq;
        }
        /// <summary>
        /// Construct a query by combining a number of queries requiring that at least ONE of the sub-queries be granted
        /// </summary>
        /// <param name="queries">the detailed queries</param>
        public static AccessQuery Or(params AccessQuery[] queries)
        {
            if (Array.Exists(queries, delegate(AccessQuery aq)
                                       {
                                           return aq == null;
                                       }
                            ))
            {
                throw new ArgumentException("AccessQuery cannot be null.");
            }
            CompoundQuery cq = new CompoundQuery();
            cq.m_subQueries.AddRange(queries);
            // OrDelegate returns true at the first sub-query that is allowed, so the order of
            // sub-queries affects only how much work is done.
            cq.m_relationDlg = cq.OrDelegate;
            return cq;
        }
        /// <summary>
        /// Set the access rights this query checks. Rights on property sets are expanded into alternative queries.
        /// </summary>
        public virtual AccessQuery SetAccessRight(params AccessRight[] rights)
        {
            // Null entries throw before anything is stored, which leaves m_right as it was.
            if (Array.Exists(rights, delegate(AccessRight ar)
                                     {
                                         return ar == null;
                                     }
                            ))
            {
                throw new ArgumentException("AccessRight cannot be null.");
            }
            AccessRight combinedRight;
            // Several rights are merged with AccessRight.And into one right whose arrays hold
            // every entry, so IsAllowed requires all of them.
            if (rights.Length > 1)
            {
                combinedRight = AccessRight.And(rights);
            }
            else
            {
                combinedRight = rights[0];
            }
            m_right = combinedRight;
            List<AccessQuery> expandedQueries = new List<AccessQuery>();
            // Example: the rights are ReadProperty on property set S and WriteProperty on
            // attribute X. Entry 0 is a set, so the alternative is ReadProperty on each member of
            // S And WriteProperty on X, and the result is Or(this, alternative).
            for (int i = 0; i < combinedRight.Rights.Length; i++)
            {
                // A right on a property set can also be satisfied by ACEs that grant the same
                // right on each member property, so an alternative query is built from the
                // expanded rights together with the other entries, which it still requires. A set
                // with no members leaves the alternative empty, which grants nothing once ACEs are
                // loaded.
                if (IsGuidAPropertySet(combinedRight.ObjectTypes[i]))
                {
                    ActiveDirectoryRights right = combinedRight.Rights[i];
                    Guid objectType = combinedRight.ObjectTypes[i];
                    Guid inheritedObjectType = combinedRight.InheritedObjectTypes[i];
                    QueryScope scope = combinedRight.Scopes[i];
                    AccessRight alternative = AccessRight.ExpandPropertySet(right, objectType, inheritedObjectType, scope);
                    for (int j = 0; j < combinedRight.Rights.Length && alternative.Rights.Length > 0; j++)
                    {
                        if (j != i)
                        {
                            // Each other entry is ANDed in one at a time, so the alternative still
                            // requires every right of the original except the set entry it
                            // replaces.
                            alternative = AccessRight.And(alternative, AccessRight.Get(combinedRight.Rights[j], combinedRight.ObjectTypes[j], combinedRight.InheritedObjectTypes[j], combinedRight.Scopes[j]));
                        }
                    }
                    // The alternative shares this query's ACE array and self SID as they stand
                    // now; trustees reach it later through the compound's ForPrincipals.
                    expandedQueries.Add(new AccessQuery() { m_right = alternative, m_aces = this.m_aces, m_selfSid = this.m_selfSid });
                }
            }
            if (expandedQueries.Count > 0)
            {
                List<AccessQuery> queries = new List<AccessQuery>();
                queries.Add(this);
                queries.AddRange(expandedQueries.ToArray());
                // The original query stays first in the Or, so a direct grant on the set itself is
                // tried before the expanded alternatives.
                AccessQuery compoundQuery = Or(queries.ToArray());
                // Pushes the current trustees into every sub-query through
                // CompoundQuery.ForPrincipals.
                compoundQuery.ForPrincipals(m_sids);
                // This overload takes Ace[] and CompoundQuery does not override it, so only the
                // compound's own array is set; the sub-queries already hold the same ACEs from
                // construction.
                compoundQuery.SetAce(m_aces);
                return compoundQuery;
            }
            // Without property sets the query itself is returned, so callers can always use the
            // return value.
            return this;
        }
        /// <summary>
        /// Returns a copy of the static mapping; AccessCheck needs a local it can pass by ref to
        /// MapGenericMask, which a readonly static field cannot be.
        /// </summary>
        private static Native.GENERIC_MAPPING GenericRights
        {
            get
            {
                return g_GENERIC_MAPPING;
            }
        }
        /// <summary>
        /// Declare the trustees whose access rights are to be evaluated
        /// </summary>
        /// <param name="sids">the SIDs of the principals, whose effective rights are to be evaluated</param>
        /// <returns>The query with trustees identified</returns>
        public virtual AccessQuery ForPrincipals(SecurityIdentifier[] sids)
        {
            // The array is stored, not copied, so later changes by the caller show up in the
            // check.
            m_sids = sids;
            return this;
        }
        /// <summary>
        /// Declare the trustees whose access rights are to be evaluated
        /// </summary>
        /// <param name="strSids">the SIDS of the principals, whose effective rights are to be evaluated</param>
        /// <returns>The query with trustees identified</returns>
        public virtual AccessQuery ForPrincipals(string[] strSids)
        {
            // Each string is parsed by the SecurityIdentifier constructor, which throws on a
            // malformed SID before any trustee is stored.
            return ForPrincipals(Array.ConvertAll<string, SecurityIdentifier>(strSids, delegate(string strSid) { return new SecurityIdentifier(strSid); }));
        }
        /// <summary>
        /// Specify the objects to be queried
        /// </summary>
        /// <param name="entry">The target object to be queried</param>
        /// <returns>The query with target object specified</returns>
        public virtual AccessQuery OnObject(DirectoryEntry entry)
        {
            // Only objects that carry objectSid set m_selfSid; without it the field keeps its
            // earlier value, and SELF ACEs count only if that value is one of the trustees.
            if (DirectoryEntryEx.GetProperties(entry, "objectSid") != null
                && DirectoryEntryEx.GetProperties(entry, "objectSid").Value != null)
            {
                byte[] sid = (byte[])DirectoryEntryEx.GetProperties(entry, "objectSid").Value;
                m_selfSid = new SecurityIdentifier(sid, 0);
            }

            // Goes through the virtual overload, so a compound query also hands the ACEs to its
            // sub-queries.
            SetAce(LoadAcesFromDirectoryEntry(entry));
            return this;
        }

        protected void SetAce(Ace[] aces)
        {
            m_aces = aces;
        }

        internal virtual void SetAce(ActiveDirectoryAccessRule[] aces)
        {
            // Wraps each rule in an Ace, so its SID and scope are computed once and then cached.
            m_aces = Array.ConvertAll<ActiveDirectoryAccessRule, Ace>(aces, 
                        (ActiveDirectoryAccessRule ace) => { return new Ace(ace);});
        
        }

        internal static ActiveDirectoryAccessRule[] LoadAcesFromDirectoryEntry(DirectoryEntry entry)
        {
            List<ActiveDirectoryAccessRule> aces = new List<ActiveDirectoryAccessRule>();
            // Asks for explicit and inherited rules with trustees given as SIDs, which
            // GetEffectiveAces compares by string form; rules of other types are dropped.
            AuthorizationRuleCollection rules = entry.ObjectSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier));
            foreach (AuthorizationRule rule in rules)
            {
                if(rule is ActiveDirectoryAccessRule)
                {
                    aces.Add((ActiveDirectoryAccessRule)rule);
                }
            }
            return aces.ToArray();
        }

        /// <summary>
        /// Filters in two passes, first by trustee and then by scope. Example: with sids {A} and
        /// selfSid A, an ACE for A is kept and so is one for SELF; with scopes {Base, Subtree} the
        /// union is Base|Subtree, so an ACE that applies only at OneLevel is dropped.
        /// </summary>
        protected static Ace[] GetEffectiveAces(Ace[] aces, SecurityIdentifier selfSid, SecurityIdentifier[] sids, QueryScope[] scopes)
        {
            List<Ace> effective_aces = new List<Ace>();

            string[] str_sids = Array.ConvertAll<SecurityIdentifier, string>(sids, delegate(SecurityIdentifier sid) { return sid.ToString(); });
            foreach (Ace ace in aces)
            {
                // SIDs are matched by their string form, so equal SIDs held in different objects
                // still match.
                if (Array.Exists<String>(str_sids, new Predicate<string>(ace.Sid.ToString().Equals)))
                {
                    effective_aces.Add(ace);
                }
                else if (selfSid != null && ace.Sid.IsWellKnown(WellKnownSidType.SelfSid) && Array.Exists<string>(str_sids, new Predicate<string>(selfSid.ToString().Equals)))
                {
                    // Reached for a SELF ACE only when the object's own SID is one of the queried
                    // trustees, that is, when a principal is checked against itself.
                    effective_aces.Add(ace);
                }
            }

            aces = effective_aces.ToArray();
            // The list is reused for the scope pass; the ACEs that passed the trustee filter now
            // sit in aces.
            effective_aces.Clear();

            QueryScope scope = QueryScope.None;
            foreach (QueryScope scp in scopes)
         {
                scope |= scp;
            }

            foreach (Ace ace in aces)
            {
                // An ACE is kept when it applies in at least one requested scope; Contains uses
                // Ace.Equals, so two wrappers of an equal rule are kept once.
                if ((ace.Scope & scope) != 0 && !effective_aces.Contains(ace))
                {
                    effective_aces.Add(ace);
                }
            }

            return effective_aces.ToArray();
        }

        /// <summary>
        /// Sorts a copy, so the caller's array keeps its order. The comparer ranks explicit deny
        /// first, then explicit allow, inherited deny and inherited allow; for example, ace1
        /// inherited deny against ace2 explicit allow returns 1, so ace1 goes later. An ace2 whose
        /// type is neither Allow nor Deny throws NotImplementedException.
        /// </summary>
        protected static Ace[] MakeCanonical(Ace[] acesToSort)
        {
            Ace[] aces = new Ace[acesToSort.Length];
            acesToSort.CopyTo(aces, 0);

            Array.Sort(aces, (Ace ace1,Ace ace2) =>
            {
                int cnt = 0;
                if (ace2.IsInherited && ace2.AccessControlType == AccessControlType.Allow)
                {
                    cnt = ace1.IsInherited && ace1.AccessControlType == AccessControlType.Allow ? 0 : -1;
                }
                else if (ace2.IsInherited && ace2.AccessControlType == AccessControlType.Deny)
                {
                    cnt = ace1.IsInherited && ace1.AccessControlType == AccessControlType.Allow ? 1 :
                          ace1.IsInherited && ace1.AccessControlType == AccessControlType.Deny ? 0 : -1;
                }
                else if (!ace2.IsInherited && ace2.AccessControlType == AccessControlType.Allow)
                {
                    cnt = ace1.IsInherited ? 1 :
                          !ace1.IsInherited && ace1.AccessControlType == AccessControlType.Allow ? 0 : -1;
                }
                else if(!ace2.IsInherited && ace2.AccessControlType == AccessControlType.Deny) 
                {
                    cnt = !ace1.IsInherited && ace1.AccessControlType == AccessControlType.Deny ? 0 : 1;
                }
                else
                {
                    throw new NotImplementedException("Fail to sort ace into canonical order.");
                }
                return cnt;
            });
            return aces;
        }

        /// <summary>
        /// An ACE with an empty GUID applies to every type; otherwise it must name the same GUID,
        /// or a property set that contains the requested attribute. The same test is used for the
        /// object type and for the inherited object type.
        /// </summary>
        internal static bool IsObjectTypeMatch(Guid objectTypeFromAce, Guid objectTypeNeeded)
        {
            bool b = false;
            if (objectTypeFromAce == Guid.Empty)
            {
                b = true;
            }
            else if (objectTypeFromAce == objectTypeNeeded)
            {
                b = true;
            }
            else if(IsGuidAPropertySet(objectTypeFromAce)
                && IsGuidContainedInPropertySet(objectTypeFromAce, objectTypeNeeded))
            {
                b = true;
            }
            return b;
        }

        internal static bool IsGuidAPropertySet(Guid guid)
        {
            // The empty GUID is never treated as a set, so it returns false without a lookup.
            return guid != Guid.Empty && PropertySet.Get(guid) != null;
        }

        internal static bool IsGuidContainedInPropertySet(Guid setGuid, Guid attrGuid)
        {
            // Callers check IsGuidAPropertySet first, so pset is not null here; the attribute is
            // matched by its schema name.
            PropertySet pset = PropertySet.Get(setGuid);
            string attrName = AdSchemaHelper.GetPropertyName(attrGuid);
            return pset.Contains(attrName);
        }
        /// <summary>
        /// Get the AccessRight this query is checking
        /// </summary>
        public virtual AccessRight Right
        {
            get
            {
                // CompoundQuery overrides this property so that it throws.
                return m_right;
            }
        }
        /// <summary>
        /// Get trustees this query is check againg to
        /// </summary>
        public SecurityIdentifier[] Sids
        {
            get
            {
                return m_sids;
            }
        }

        /// <summary>
        /// Specify the security descriptor to be queried, for an object that does not exist yet.
        /// </summary>
        internal AccessQuery OnSecurity(ActiveDirectorySecurity security)
        {
            // Filters rules the same way as LoadAcesFromDirectoryEntry, but on a descriptor held
            // in memory; m_selfSid is not touched, so SELF ACEs count only if OnObject set it
            // earlier.
            List<ActiveDirectoryAccessRule> aces = new List<ActiveDirectoryAccessRule>();
            foreach (AuthorizationRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (rule is ActiveDirectoryAccessRule)
                    aces.Add((ActiveDirectoryAccessRule)rule);
            }
            SetAce(aces.ToArray());
            return this;
        }

        /// <summary>
        /// Like IsAllowed; sids names the queried principals whose allow entries take part in the
        /// check, and is empty when the right is denied.
        /// </summary>
        public virtual bool IsAllowed(out SecurityIdentifier[] sids)
        {
            // The per-trustee list is built only after the full check passes, so a refused query
            // always returns an empty array.
            bool allowed = IsAllowed();
            List<SecurityIdentifier> sources = new List<SecurityIdentifier>();
            if (allowed && m_aces != null && m_sids != null)
            {
                foreach (SecurityIdentifier sid in m_sids)
                {
                    // Runs the filter for one trustee at a time and keeps that trustee if any
                    // surviving ACE is an allow, whether or not that ACE carries the requested
                    // bits.
                    if (Array.Exists(GetEffectiveAces(m_aces, m_selfSid, new SecurityIdentifier[] { sid }, m_right.Scopes),
                        ace => ace.AccessControlType == AccessControlType.Allow))
                    {
                        sources.Add(sid);
                    }
                }
            }
            sids = sources.ToArray();
            return allowed;
        }

        /// <summary>
        /// If no object be set, it means that we can have everything.
        /// </summary>
        /// <returns>true if all rights are granted to all sids;fase otherwise</returns>
        public virtual  bool IsAllowed()
        {
            // No ACEs loaded means no target was given, so everything is granted.
            if (m_aces == null)
            {
                return true;
            }

            // A loaded but empty ACL grants nothing.
            if (m_aces.Length == 0)
            {
                return false;
            }

            ActiveDirectoryRights[] rights = m_right.Rights;
            Guid[] objectTypes = m_right.ObjectTypes;
            Guid[] inheritedObjectTypes = m_right.InheritedObjectTypes;
            QueryScope[] scopes = m_right.Scopes;


            // Trustee and scope filtering happen before the sort, so only entries that apply are
            // ordered.
            Ace[] effectedAces = GetEffectiveAces(m_aces, m_selfSid, m_sids, scopes);

            //If looking this context, there is no ACEs that can apply on the context, the query will failed.
            if (effectedAces.Length == 0)
            {
                return false; 
            }

            Ace[] canonicalAces = MakeCanonical(effectedAces);

            bool bResult = true;
            // Each entry of the combined right must pass AccessCheck on its own; the first failure
            // ends the loop and the result is false.
            for (int i = 0; i < rights.Length; i++)
            {
                ActiveDirectoryRights right = rights[i];
                Guid objectType = objectTypes[i];
                Guid inheritedObjectType = inheritedObjectTypes[i];
                QueryScope scope = scopes[i];

                bResult = bResult && AccessCheck(right, objectType, inheritedObjectType, scope, canonicalAces);
                if (!bResult)
                {
                    break;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Tracks, for each requested bit, the scopes still to be covered, then walks the ACEs in
        /// canonical order. Example: requesting ReadProperty at Base marks that bit's slot Base; an
        /// allow ACE with ReadProperty at Base|OneLevel and matching types clears Base, the bit
        /// leaves desiredAccess, desiredAccess reaches 0 and the result is true.
        /// </summary>
        private static bool AccessCheck(ActiveDirectoryRights right, 
                                        Guid objectType, 
                                        Guid inheritedObjectType, 
                                        QueryScope scope, 
                                        Ace[] aces)
        {
            ActiveDirectoryRights desiredAccess = right;
            // One slot for each bit of the 32-bit access mask; slots for bits that were not
            // requested stay None.
            QueryScope[] scopeResult = new QueryScope[32];
            
            for (int i = 0; i < 32; i++)
            {
                if (((1 << i) & (int)desiredAccess) > 0)
                {
                    // Every requested bit starts out needing the full requested scope.
                    scopeResult[i] = scope;
                }
            }

            Native.GENERIC_MAPPING genericRight = GenericRights;
            bool bRtn = false;
            foreach (Ace ace in aces)
            {
                //now we can map generic access to spcific access.
                uint aceAccess = (uint)ace.ActiveDirectoryRights;
                // Rewrites the generic bits in the ACE's mask as specific ones through the
                // mapping, so an ACE that grants a generic right can meet a specific request.
                Native.MapGenericMask(ref aceAccess, ref genericRight);

                //check whether one ACE can fulfill the access right we need.
                ActiveDirectoryRights aceAccessRight = (ActiveDirectoryRights)aceAccess;
                // Only bits still wanted are compared, so once an allow has covered a bit, a later
                // deny on that bit is ignored.
                ActiveDirectoryRights commonRight = aceAccessRight & desiredAccess;
                if (commonRight != 0)
                {
                    bool isBreak = false;
                    //one ace may include multiple rights, so we need check one bit one bit
                    for (int i = 0; i < 32; i++)
                    {
                        ActiveDirectoryRights right_i = (ActiveDirectoryRights)(1 << i);
                        // Only scopes still uncovered for this bit count, so a deny whose scope
                        // overlaps only covered scopes has no effect.
                        QueryScope scopeNeeded_i = ace.Scope & scopeResult[i];
                        if (((int)right_i & (int)commonRight) > 0
                            && scopeNeeded_i > 0
                            && IsObjectTypeMatch(ace.ObjectType, objectType)
                            && IsObjectTypeMatch(ace.InheritedObjectType, inheritedObjectType))
                        {
                            // A matching deny ends the whole check with false, even if other bits
                            // or scopes were already covered.
                            if (ace.AccessControlType == AccessControlType.Deny)
                            {
                                bRtn = false;
                                isBreak = true;
                                break;
                            }

                            // Removes the scopes this allow covers; a bit that needs Base|Subtree
                            // stays wanted until ACEs covering both have been seen.
                            scopeResult[i] &= ~scopeNeeded_i;

                            //one ace may include multiple scope, so we need clear all the scope needed for one right 
                            if (scopeResult[i] == QueryScope.None)
                            {
                                desiredAccess &= ~right_i;
                            }

                            //if all of the needed rights cleard, it means we can fulfill the check.
                            if (desiredAccess == 0)
                            {
                                isBreak = true;
                                bRtn = true;
                                break;
                            }
                        }
                    }
                    if (isBreak)
                    {
                        // A deny or full coverage found in the bit loop also ends the ACE loop.
                        break;
                    }
                }
            }

            //If there are right left, or the scope is not fullfilled, the query will fail.
            if (desiredAccess != 0 || Array.Exists(scopeResult, delegate(QueryScope sc) { return sc != QueryScope.None; }))
            {
                bRtn = false;
            }
            return bRtn;
        }
        #endregion

        #region inner class and struct
        /// <summary>
        /// Wraps one rule and caches its trustee SID and computed scope, both needed repeatedly
        /// while filtering and checking.
        /// </summary>
        protected class Ace
        {
            public Ace(ActiveDirectoryAccessRule ace)
            {
                m_ace = ace;
                m_calculatedScope = false;
                m_scope = QueryScope.None;
            }

            #region Property getter

            public bool IsInherited
            {
                get { return m_ace.IsInherited; }
            }

            public AccessControlType AccessControlType
            {
                get { return m_ace.AccessControlType; }
            }

            public ActiveDirectoryRights ActiveDirectoryRights
            {
                get { return m_ace.ActiveDirectoryRights; }
            }

            public IdentityReference IdentityReference
            {
                get { return m_ace.IdentityReference; }
            }

            public InheritanceFlags InheritanceFlags
            {
                get { return m_ace.InheritanceFlags; }
            }

            public ActiveDirectorySecurityInheritance InheritanceType
            {
                get { return m_ace.InheritanceType; }
            }

            public Guid InheritedObjectType
            {
                get { return m_ace.InheritedObjectType; }
            }

            public ObjectAceFlags ObjectFlags
            {
                get { return m_ace.ObjectFlags; }
            }

            public Guid ObjectType
            {
                get { return m_ace.ObjectType; }
            }

            public PropagationFlags PropagationFlags
            {
                get { return m_ace.PropagationFlags; }
            }

            #endregion

            /// <summary>
            /// Equality and hash follow the wrapped rule, which GetEffectiveAces relies on when it
            /// tests Contains.
            /// </summary>
            public override bool Equals(Object obj)
            {
                if (obj is Ace)
                {
                    return m_ace.Equals((((Ace)obj).m_ace));
                }
                return base.Equals(obj);
            }

            public override int GetHashCode()
            {
                return m_ace.GetHashCode();
            }

            public static explicit operator ActiveDirectoryAccessRule(Ace ace)
            {
                return ace.ToActiveDirectoryAccessRule();
            }

            #region Useful method

            /// <summary>
            /// Get native ActiveDirectoryRight.
            /// </summary>
            public ActiveDirectoryAccessRule ToActiveDirectoryAccessRule()
            {
                return m_ace;
            }

            #region Calculated Property

            private SecurityIdentifier m_sid;
            /// <summary>
            /// Find out the Trustee's SecurityIdentifier.
            /// </summary>
            public SecurityIdentifier Sid
            {
                get
                {
                    if (m_sid == null)
                    {
                        // Computed on first use and cached; a translation that yields no
                        // SecurityIdentifier leaves the field null, so it is tried again on the
                        // next read.
                        m_sid = IdentityReference.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
                    }
                    return m_sid;
                }
            }
            /// <summary>
            /// Find out the scope of the applications of this ace.
            /// </summary>
            public QueryScope Scope
            {
                get
                {
                    // Computed lazily once; CalculateScope sets m_calculatedScope, so later reads
                    // return the stored value.
                    if (!m_calculatedScope)
                    {
                        CalculateScope();
                    }
                    return m_scope;
                }
            }

            #endregion
            #endregion

            #region Inner Logic
            /// <summary>
            /// Calculate the Scope of this ACE.
            /// </summary>
            private void CalculateScope()
            {
                if (m_calculatedScope) return;

                bool bScopeBase = false;
                bool bScopeOne = false;
                bool bScopeSubTree = false;
                // Maps the inheritance type onto the three scope flags; any value not listed
                // leaves all three false, so such an ACE applies in no scope and is dropped by
                // GetEffectiveAces.
                switch (InheritanceType)
                {
                    case ActiveDirectorySecurityInheritance.All:
                        {
                            bScopeBase = true;
                            bScopeOne = true;
                            bScopeSubTree = true;
                            break;
                        }
                    case ActiveDirectorySecurityInheritance.SelfAndChildren:
                        {
                            bScopeBase = true;
                            bScopeOne = true;
                            break;
                        }
                    case ActiveDirectorySecurityInheritance.None:
                        {
                            bScopeBase = true;
                            break;
                        }
                    case ActiveDirectorySecurityInheritance.Children:
                        {
                            bScopeOne = true;
                            break;
                        }
                    case ActiveDirectorySecurityInheritance.Descendents:
                        {
                            bScopeOne = true;
                            bScopeSubTree = true;
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }

                // The flags then trim the result: without inheritance flags only Base can remain,
                // NoPropagateInherit drops Subtree and InheritOnly drops Base. Example:
                // Descendents with InheritOnly gives OneLevel|Subtree; All with NoPropagateInherit
                // gives Base|OneLevel.
                if (InheritanceFlags == InheritanceFlags.None)
                {
                    bScopeOne = false;
                    bScopeSubTree = false;
                }
                else
                {
                    if ((PropagationFlags & PropagationFlags.NoPropagateInherit) > 0)
                    {
                        bScopeSubTree = false;
                    }
                    if ((PropagationFlags & PropagationFlags.InheritOnly) > 0)
                    {
                        bScopeBase = false;
                    }
                }

                // m_scope starts as None in the constructor, so OR-ing the three flags builds the
                // final set.
                m_scope |= (bScopeBase ? QueryScope.Base : QueryScope.None);
                m_scope |= (bScopeOne ? QueryScope.OneLevel : QueryScope.None);
                m_scope |= (bScopeSubTree ? QueryScope.Subtree : QueryScope.None);

                m_calculatedScope = true;
            }

            #endregion

            #region Members
            private ActiveDirectoryAccessRule m_ace;
            private bool m_calculatedScope;
            private QueryScope m_scope;
            #endregion
        }

        /// <summary>
        /// MapGenericMask is the advapi32 function that rewrites the generic access bits in a mask
        /// according to the given mapping.
        /// </summary>
        private static class Native
        {
            [DllImport("advapi32", CallingConvention = CallingConvention.StdCall)]
            internal static extern void MapGenericMask(
                ref uint AccessMask,
                ref GENERIC_MAPPING GenericMapping
            );
            /// <summary>
            /// The field order matches the native structure that MapGenericMask reads.
            /// </summary>
            internal struct GENERIC_MAPPING
            {
                internal uint GenericRead;
                internal uint GenericWrite;
                internal uint GenericExecute;
                internal uint GenericAll;
            }
        }
        #endregion

        #region Inner delegates
        /// <summary>
        /// Signature shared by AndDelegate and OrDelegate, which And and Or store in a
        /// CompoundQuery.
        /// </summary>
        internal delegate bool Relation();
        #endregion

        #region Class utilities

        /// <summary>
        /// Matched case-insensitively against an object's classes; any hit makes
        /// IsSecurityPrincipal return true without schema lookups.
        /// </summary>
        internal static readonly string[] KNOWN_PRINCIPAL_CLASS = new string[] { "user", 
                                                                                  "computer", 
                                                                                  "group", 
                                                                                  "securityPrincipal", 
                                                                                  "foreignSecurityPrincipal", 
                                                                                  "mSMQMigratedUser",
                                                                                  "samDomainBase" };
        /// <summary>
        /// Holds classes that the schema showed to be principals; it is read and written only under
        /// g_CACHE_PRINCIPAL_LOCK.
        /// </summary>
        private static List<String> NON_PRINCIPAL_CLASS = new List<string>();

        private static object g_CACHE_PRINCIPAL_LOCK = new object();
        /// <summary>
        /// Stores the schema answer for each class, true or false, so a cached class is not looked
        /// up again.
        /// </summary>
        private static Dictionary<string, bool> SCHEMA_WITH_SID_CACHE = new Dictionary<string, bool>();
        private static object g_CACHE_SCHEMA_WITH_SID_LOCK = new object();

        /// <summary>
        /// Maps a class name to the auxiliary and parent class names read from its schema object.
        /// </summary>
        private static Dictionary<string, string[]> FLATTEN_CLASSES = new Dictionary<string,string[]>();
        private static object g_CACHE_FLATTEN_LOCK = new object();

        /// <summary>
        /// Schema attributes whose values FlattenClasses adds: auxiliary classes and the direct
        /// parent class.
        /// </summary>
        internal static readonly string[] FLATTEN_ATTRIBUTE = new string[]{"systemAuxiliaryClass","auxiliaryClass", "subClassOf"};

        /// <summary>
        /// Check whether the passed object is a subclass of security principal 
        /// To speed it up, put some common principal classes into hardcoded constant.
        /// And there are more classes like "samDomain", "group2", etc. For those ones, allow
        /// check the schema to confirm if it based on principal.
        /// 
        /// Caching logic:
        /// 1) Cache "isSecurityprincipal true" result into "SCHEMA_WITH_SID_CACHE"
        /// 2) Cache "checked schema be principal" into "NON_PRINCIPAL_CLASS"
        /// </summary>
        internal static bool IsSecurityPrincipal(DirectoryEntry entry)
        {
            string serverDnsName = DirectoryServices.GetServer(entry);
            object[] objectClass = (object[])DirectoryEntryEx.GetProperties(entry, "objectClass").Value;
            string[] strObjectClass = Array.ConvertAll(objectClass, (object obj) => { return (string)obj; });

            return IsSecurityPrincipal(serverDnsName, strObjectClass);
        }

        /// <summary>
        /// Check whether the passed object is a subclass of security principal 
        /// To speed it up, put some common principal classes into hardcoded constant.
        /// And there are more classes like "samDomain", "group2", etc. For those ones, allow
        /// check the schema to confirm if it based on principal.
        /// 
        /// Caching logic:
        /// 1) Cache "isSecurityprincipal true" result into "SCHEMA_WITH_SID_CACHE"
        /// 2) Cache "checked schema be principal" into "NON_PRINCIPAL_CLASS"
        /// 3) flatten the class to avoid cross forest call to get same schema.
        /// </summary>
        internal static bool IsSecurityPrincipal(string serverDnsName, params string[] objectClass)
        {
            // Requires a dotted DNS name; a short host name throws ArgumentException before any
            // cache or server is touched.
            if (!serverDnsName.Contains("."))
            {
                throw new ArgumentException(string.Format("serverDnsName {0} is not a valid DNS name.", serverDnsName));
            }
            Trace.Information("AccessQuery.IsSecurityPrincipa begin...");
            bool bIsPrincipal = false;

            // The cheapest check runs first: the object's own classes against the built-in list.
            bIsPrincipal = IsHardCodedSecurityPrincipalClass(objectClass);
            string[] subClassArray = objectClass;
            if (!bIsPrincipal)
            {
                //If the object has auxilary class, bIsPrincipal need to be set again.
                subClassArray = FlattenClasses(serverDnsName, objectClass);
                // Repeats the list check after the auxiliary and parent classes are added, taken
                // from the schema or from the flatten cache.
                bIsPrincipal = IsHardCodedSecurityPrincipalClass(subClassArray);
            }

            if (!bIsPrincipal)
            {
                // Each class is tried in order: the confirmed principal cache, then the schema
                // cache, then a schema query on whether the class must contain objectSid. The
                // first class found to be a principal ends the loop.
                Connection conn = new Connection(serverDnsName, null, null);
                // If the class name isn't in the known class name list, going to check the schema
                //of the class whether it is a subclass of security principal.
                foreach (string str in subClassArray)
                {
                    if (IsCachedNonHardcodedPrinipalClass(str))
                    {
                        bIsPrincipal = true;
                        break;
                    }
                    else
                    {
                        if (IsCachedSchemaSidRelation(str))
                        {
                            // A cached false keeps the loop going to the next class.
                            bIsPrincipal = SCHEMA_WITH_SID_CACHE[str];
                        }
                        else
                        {
                            Trace.Information("objectClass {0} is not a known principal class. Going to check it on schema configuration", str);
                            bIsPrincipal = DirectoryServices.IsSupportSchema(str, "systemMustContain", "objectSid", conn);
                            // Both answers are cached, so a class that lacks objectSid is not
                            // queried again.
                            CacheSchemaSidRelation(str, bIsPrincipal);
                        }

                        if (bIsPrincipal)
                        {
                            CacheNonHardcodedPrincipalClass(str);
                            break;
                        }
                    }
                }
            }

            Trace.Information("AccessQuery.IsSecurityPrincipa Completed!");

            return bIsPrincipal;
        }

        private static bool IsCachedNonHardcodedPrinipalClass(string className)
        {
            bool bHave = false;
            lock (g_CACHE_PRINCIPAL_LOCK)
            {
                bHave = NON_PRINCIPAL_CLASS.Contains(className);
            }
            return bHave;
        }

        private static void CacheNonHardcodedPrincipalClass(string className)
        {
            lock (g_CACHE_PRINCIPAL_LOCK)
            {
                // Checked inside the lock, so two threads adding the same class store it once.
                if (!NON_PRINCIPAL_CLASS.Contains(className))
                {
                    Trace.Information("CacheNonHardcodedPrincipalClass: Add '{0}' as hardcoded principal class", className);
                    NON_PRINCIPAL_CLASS.Add(className);
                }
            }
        }

        private static bool IsCachedSchemaSidRelation(string className)
        {
            bool bHave = false;
            lock (g_CACHE_SCHEMA_WITH_SID_LOCK)
            {
                bHave = SCHEMA_WITH_SID_CACHE.ContainsKey(className);
            }
            return bHave;
        }

        private static void CacheSchemaSidRelation(string className, bool withSid)
        {
            lock (g_CACHE_SCHEMA_WITH_SID_LOCK)
            {
                // The first answer stored for a class wins; a later call for the same class
                // changes nothing.
                if (!SCHEMA_WITH_SID_CACHE.ContainsKey(className))
                {
                    if(withSid)
                    {
                        Trace.Information("CacheSchemaSidRelation: Add '{0}' as hardcoded principal class", className);
                    }
                    SCHEMA_WITH_SID_CACHE.Add(className, withSid);
                }
            }
                
        }
        private static bool IsHardCodedSecurityPrincipalClass(string[] objectClass)
        {
            bool bMayPrincipal = false;
            for (int i = 0; i < objectClass.Length; i++)
            {
                // Compared ignoring case; the first hit ends the scan.
                if (Array.Exists(KNOWN_PRINCIPAL_CLASS, delegate(string str) { return string.Compare(str, objectClass[i], true) == 0; }))
                {
                    bMayPrincipal = true;
                    break;
                }
            }
            return bMayPrincipal;
        }

        /// <summary>
        /// Adds, one level deep, the auxiliary and parent classes of each given class; the added
        /// names are not expanded in turn. Example: for {A}, if A's schema lists auxiliary class B
        /// and parent class C, the result is {A, B, C}.
        /// </summary>
        internal static string[] FlattenClasses(string serverDnsName, params string[] objectClass)
        {
            List<string> subClasses = new List<string>(objectClass);
            Connection conn = new Connection(serverDnsName, null, null);
            foreach (string className in objectClass)
            {
                if (IsCacheFlattenClass(className))
                {
                    // Cached names are appended as stored, without the duplicate check that fresh
                    // schema reads go through.
                    subClasses.AddRange(FLATTEN_CLASSES[className]);
                    continue;
                }

                List<string> subClass = new List<string>();
                DirectoryEntry schema = DirectoryServices.GetSchemaObject(className, conn);
                try
                {
                    PropertyCollection prop = schema.Properties;
                    foreach (string attrName in FLATTEN_ATTRIBUTE)
                    {
                        foreach (string attrVal in prop[attrName])
                        {
                            // Skips names already collected from the input or from earlier
                            // classes; this class's own names join subClasses only after this
                            // loop.
                            if (!subClasses.Contains(attrVal))
                            {
                                subClass.Add(attrVal);
                            }
                        }
                    }                
                }
                finally
                {
                    // The schema object is disposed even when reading its properties throws, and
                    // in that case nothing is cached for the class.
                    if (schema != null)
                    {
                        schema.Dispose();
                    }
                }

                string[] tmp = subClass.ToArray();
                // The cached list holds only the names that were new during this call, since names
                // already present were left out.
                CacheFlattenClass(className, tmp);

                subClasses.AddRange(tmp);
            }
            return subClasses.ToArray();
        }

        private static bool IsCacheFlattenClass(string className)
        {
            bool bHave = false;
            lock (g_CACHE_FLATTEN_LOCK)
            {
                bHave = FLATTEN_CLASSES.ContainsKey(className);
            }
            return bHave;
        }

        private static void CacheFlattenClass(string className, string[] subClasses)
        {
            lock (g_CACHE_FLATTEN_LOCK)
            {
                // The first writer wins, as in the other caches.
                if (!FLATTEN_CLASSES.ContainsKey(className))
                {
                    FLATTEN_CLASSES.Add(className, subClasses);
                }
            }
        }
        #endregion
    }
}
