/*
 * Finds the directory operation objects that stand for rights and wraps each one as a typed right.
 * Fluent calls (KeyEquals, NameEquals, InZone, InRole, TypeEquals) only set private fields.
 * FindAll then takes one of three paths: a GUID lookup in the key's domain, a walk over a role's
 * operation DN list, or a one-level LDAP query of the zone store's operation container using the
 * filter from GetFilter. Cache resolves each operation DN to the owning store by suffix-matching
 * it against the DNs of a starting store and its parents. GetRight picks the right kind from the
 * operation ID, and MatchesPamSshType drops PAM or SSH results that the type selection excludes.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.Dz;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Resolves a DN to the store whose DN it ends with, using a lookup table built lazily from one
    /// store and its Parent chain.
    /// </summary>
    internal class Cache
    {
        /// <summary>
        /// Start of the Parent chain that PopulateStoreDn walks.
        /// </summary>
        private readonly Store m_store;
        /// <summary>
        /// Keyed by store DN and compared case-insensitively, so two stores whose DNs differ only
        /// in case count as a repeat and end the walk with the cycle warning.
        /// </summary>
        private readonly Dictionary<string, Store> m_stores = new Dictionary<string, Store>(StringComparer.OrdinalIgnoreCase);

        public Cache(Store store)
        {
            this.m_store = store;
        }

        /// <summary>
        /// Returns the store for the first entry whose DN is a suffix of dn, or null if none
        /// matches. An operation under a child zone also ends with every parent zone's DN, so which
        /// of several matching entries wins depends on enumeration order.
        /// </summary>
        public Store GetStore(string dn)
        {
            Store store = null;
            // Filled on first use. If the starting store is null nothing is added, so this check
            // repeats on every call and the result stays null.
            if (this.m_stores.Count == 0)
            {
                this.PopulateStoreDn();
            }

            foreach (var entry in this.m_stores)
            {
                // A null dn throws here. A DN whose tail equals a store DN, such as
                // "CN=op,CN=ops,<store DN>", matches that store.
                if (dn.EndsWith(entry.Key, StringComparison.OrdinalIgnoreCase))
                {
                    store = entry.Value;
                    break;
                }
            }
            return store;
        }

        #region Private Methods
        /// <summary>
        /// Records the DNs of this store and all of its parents,
        /// reusing the store tree instead of binding to each parent.
        /// </summary>
        private void PopulateStoreDn()
        {
            Store store = this.m_store;
            while (store != null)
            {
                var dn = store.GetDistinguishedName();
                // A DN seen a second time means the Parent chain loops back. Clearing store ends
                // the loop instead of spinning forever, and keeps the entries already gathered.
                if (this.m_stores.ContainsKey(dn))
                {
                    Trace.Warning("cyclic zone hierarchy found, store: {0}", dn);
                    store = null;
                }
                else
                {
                    this.m_stores.Add(dn, store);
                    store = store.Parent;
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Used to search for an operation that represents a Right object.
    /// </summary>
    /// <remarks>
    /// Right object is not exposed directly in this DLL,
    /// but is implemented as any of the sub classes of Operation.
    /// </remarks>
    public class RightSearcher
    {
        /// <summary>
        /// Inclusive ID bounds shared by PAM and SSH operations. The two kinds are told apart only
        /// by their application data.
        /// </summary>
        private const int MIN_PAM_SSH_OPERATION_ID = 33554432;
        private const int MAX_PAM_SSH_OPERATION_ID = 50331647;
        /// <summary>
        /// Single IDs and ranges do not overlap: command runs 83886080..100663295, desktop is
        /// 100663296 (one above the command maximum), application is 117440512 and network access
        /// is 134217728.
        /// </summary>
        private const int NETWORKACCESS_OPERATION_ID = 134217728;
        /// <summary>
        /// Inclusive command ID range, tested by both GetFilter and GetRight.
        /// </summary>
        private const int MIN_CMD_OPERATION_ID = 83886080;
        private const int MAX_CMD_OPERATION_ID = 100663295;
        private const int WINDOWSAPPLICATION_OPERATION_ID = 117440512;
        private const int WINDOWSDESKTOP_OPERATION_ID = 100663296;

        // In azMan, operation application name is in "app"
        private const string APPDATA_NAME = "app";

        /// <summary>
        /// Set together with m_idGuid by KeyEquals. The GUID path in FindAll runs only when both
        /// are set.
        /// </summary>
        private string m_idDomain;
        private Guid m_idGuid;

        /// <summary>
        /// Bare right name without a kind prefix. GetFilter and FilterOperationDnsByName add
        /// "pam-", "winapp-", "desktop-", "net-" or "pc-" themselves.
        /// </summary>
        private string m_name;

        /// <summary>
        /// When set and no full key is given, FindAll reads this role's operation DN list instead
        /// of querying the zone.
        /// </summary>
        private Azman.Role m_role;

        /// <summary>
        /// Supplies the domain lookup and the connection for the GUID path and the Cims objects.
        /// </summary>
        private Session m_session;

        /// <summary>
        /// Only hierarchical zones reach this field, because InZone rejects classic zones.
        /// </summary>
        private Zone m_zone;

        // Search all right type by default
        private RightTypes m_type = RightTypes.All;

        /// <summary>
        /// Private so instances come only from Create.
        /// </summary>
        private RightSearcher()
        {
        }

        /// <summary>
        /// All criteria start unset, and the type selection starts as all types.
        /// </summary>
        public static RightSearcher Create(Session session)
        {
            return new RightSearcher() { m_session = session };
        }

        /// <summary>
        /// Gets the ADSearch filter formed by various attributes to search on.
        /// </summary>
        /// <returns>ADSearch Filter</returns>
        private ISearchFilter GetFilter()
        {
            // Builds (&(objectCategory=msDS-AzOperation) X), where X is a single per-type
            // sub-filter or an OR of several. For Desktop|Command with name "x", X is
            // (|(&(ID=100663296)(cn=desktop-x))(&(ID>=83886080)(ID<=100663295)(cn=pc-x))).
            List<ISearchFilter> filters = new List<ISearchFilter>();

            filters.Add(SearchFilter.EqualityMatch("objectCategory", "msDS-AzOperation"));
            List<ISearchFilter> typeFilter = new List<ISearchFilter>();

            // PAM and SSH share an ID range and the "pam-" prefix, so selecting either adds the
            // same sub-filter. MatchesPamSshType separates them after the search.
            if (((m_type & RightTypes.PAM) == RightTypes.PAM) || ((m_type & RightTypes.SSH) == RightTypes.SSH))
            {
                List<ISearchFilter> filtersForPAM = new List<ISearchFilter>();

                filtersForPAM.Add(SearchFilter.GreaterOrEqual("msDS-AzOperationID", MIN_PAM_SSH_OPERATION_ID.ToString()));
                filtersForPAM.Add(SearchFilter.LessOrEqual("msDS-AzOperationID", MAX_PAM_SSH_OPERATION_ID.ToString()));

                if (!String.IsNullOrEmpty(m_name))
                {
                    filtersForPAM.Add(SearchFilter.EqualityMatch("cn", "pam-" + m_name));
                }

                typeFilter.Add(SearchFilter.And(filtersForPAM.ToArray()));
            }

            if ((m_type & RightTypes.Application) == RightTypes.Application)
            {
                List<ISearchFilter> filtersForApplication = new List<ISearchFilter>();
                filtersForApplication.Add(SearchFilter.EqualityMatch("msDS-AzOperationID", WINDOWSAPPLICATION_OPERATION_ID.ToString()));

                if (!String.IsNullOrEmpty(m_name))
                {
                    filtersForApplication.Add(SearchFilter.EqualityMatch("cn", "winapp-" + m_name));
                }

                typeFilter.Add(SearchFilter.And(filtersForApplication.ToArray()));
            }

            if ((m_type & RightTypes.Desktop) == RightTypes.Desktop)
            {
                List<ISearchFilter> filtersForDesktop = new List<ISearchFilter>();
                filtersForDesktop.Add(SearchFilter.EqualityMatch("msDS-AzOperationID", WINDOWSDESKTOP_OPERATION_ID.ToString()));

                if (!String.IsNullOrEmpty(m_name))
                {
                    filtersForDesktop.Add(SearchFilter.EqualityMatch("cn", "desktop-" + m_name));
                }

                typeFilter.Add(SearchFilter.And(filtersForDesktop.ToArray()));
            }

            if ((m_type & RightTypes.NetworkAccess) == RightTypes.NetworkAccess)
            {
                List<ISearchFilter> filtersForNetworkAccess = new List<ISearchFilter>();
                filtersForNetworkAccess.Add(SearchFilter.EqualityMatch("msDS-AzOperationID", NETWORKACCESS_OPERATION_ID.ToString()));

                if (!String.IsNullOrEmpty(m_name))
                {
                    filtersForNetworkAccess.Add(SearchFilter.EqualityMatch("cn", "net-" + m_name));
                }

                typeFilter.Add(SearchFilter.And(filtersForNetworkAccess.ToArray()));
            }

            if ((m_type & RightTypes.Command) == RightTypes.Command)
            {
                List<ISearchFilter> filtersForCommand = new List<ISearchFilter>();

                filtersForCommand.Add(SearchFilter.GreaterOrEqual("msDS-AzOperationID", MIN_CMD_OPERATION_ID.ToString()));
                filtersForCommand.Add(SearchFilter.LessOrEqual("msDS-AzOperationID", MAX_CMD_OPERATION_ID.ToString()));

                if (!String.IsNullOrEmpty(m_name))
                {
                    filtersForCommand.Add(SearchFilter.EqualityMatch("cn", "pc-" + m_name));
                }

                typeFilter.Add(SearchFilter.And(filtersForCommand.ToArray()));
            }

            // A single selected type is added without an OR wrapper. If no type branch matched,
            // only the category filter remains.
            if (typeFilter.Count == 1)
            {
                filters.Add(typeFilter.Single());
            }
            else if (typeFilter.Count > 1)
            {
                filters.Add(SearchFilter.Or(typeFilter.ToArray()));
            }

            if (filters.Count > 0)
            {
                // The category filter is always present, so a lone filter is returned bare and
                // anything more is ANDed.
                return filters.Count == 1 ? filters.Single() : SearchFilter.And(filters.ToArray());
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Filters all right objects which are children of a role and
        /// that match the name of the Right object to be searched
        /// </summary>
        /// <param name="operationDns">Filtered right objects by name</param>
        /// <returns>Returns a list of right objects passing the name filter</returns>
        private List<string> FilterOperationDnsByName(IEnumerable<string> operationDns)
        {
            // Keeps DNs whose first-component name equals one of the five prefixed forms of
            // m_name. The comparison is case-sensitive, and m_type is not consulted. The prefixes
            // differ, so a DN can match at most one form and is added once.
            List<string> filteredOperationDns = new List<string>();

            foreach (string operationDn in operationDns)
            {
                // The name comes from the DN's first component, such as "pam-sudo" for a DN
                // starting "CN=pam-sudo,".
                string rightObjectName = DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(operationDn));

                if (rightObjectName.Equals("pam-" + this.m_name))
                {
                    filteredOperationDns.Add(operationDn);
                }
                if (rightObjectName.Equals("winapp-" + this.m_name))
                {
                    filteredOperationDns.Add(operationDn);
                }
                if (rightObjectName.Equals("desktop-" + this.m_name))
                {
                    filteredOperationDns.Add(operationDn);
                }
                if (rightObjectName.Equals("net-" + this.m_name))
                {
                    filteredOperationDns.Add(operationDn);
                }
                if (rightObjectName.Equals("pc-" + this.m_name))
                {
                    filteredOperationDns.Add(operationDn);
                }
            }

            return filteredOperationDns;
        }

        /// <summary>
        /// Search for the right object based on the ID provided
        /// </summary>
        /// <returns>IRight interface which represents a right object in DZ</returns>
        public IEnumerable<IRight> FindAll()
        {
            // Right search using GUID overrides any other attribute
            if ((m_idGuid != Guid.Empty) && (!String.IsNullOrEmpty(m_idDomain)))
            {
                // The search runs in the domain named after '@' in the key, not in any zone.
                Domain domain = m_session.GetDomain(m_idDomain);

                using (DirectorySearcherEx searcher = new DirectorySearcherEx(m_session, domain))
                {
                    searcher.SearchScope = SearchScope.Subtree;
                    // objectGUID is matched on the GUID's byte form as produced by
                    // Guid.ToByteArray.
                    searcher.SearchFilter = SearchFilter.EqualityMatch("objectGUID", m_idGuid.ToByteArray());
                    searcher.PropertiesToLoad.AddRange(Azman.Operation.REQUIRED_ATTRIBUTES);

                    // One result is expected for a GUID. No result means the sequence is empty.
                    SearchResult result = searcher.FindOne();

                    if (result != null)
                    {
                        // Opened against a fresh Cims rather than through a Cache store. Name,
                        // zone, role and type criteria play no part on this path.
                        Azman.Operation op = Azman.Operation.Open(new Cims(m_session), result);

                        if (op != null)
                        {
                            yield return GetRight(op);
                        }
                    }
                }
            }
            else if (m_role != null)
            {
                // FindAll is an iterator, so this lookup and the exception below happen on first
                // enumeration, not when FindAll is called.
                SearchResult roleSearchResult = m_role.GetRoleEntry();
                if (roleSearchResult == null)
                {
                    throw new ObjectNotFoundException<Azman.Role>(this.m_role);
                }

                // Rooted at the role's store so operations defined in that zone or any parent zone
                // resolve.
                var cache = new Cache(this.m_role.Store);
                IEnumerable<string> operationDns;

                // Without a name, every operation linked to the role is returned. The type
                // selection is not applied on the role path.
                if (string.IsNullOrEmpty(this.m_name))
                {
                    operationDns = roleSearchResult.GetDirectoryEntry().GetAttributeMultiValues<string>("msDS-OperationsForAzTask");
                }
                else
                {
                    var validRoleMembers = FilterOperationDnsByName(roleSearchResult.GetDirectoryEntry().GetAttributeMultiValues<string>("msDS-OperationsForAzTask"));

                    operationDns = validRoleMembers;
                }

                foreach (string operationDn in operationDns)
                {
                    // DNs outside the role store's hierarchy are logged below and skipped.
                    Azman.Store roleMemberStore = cache.GetStore(operationDn);

                    if (roleMemberStore != null)
                    {
                        // Binds to a domain controller of the operation's own domain with the
                        // store's Cims credentials, because linked operations can sit in another
                        // domain.
                        string ldapPath = DirectoryServices.GetLdapPathFromDN(roleMemberStore.Cims.GetDcOnDomain(DirectoryServices.GetDomainNameFromDN(operationDn)), operationDn);
                        using (DirectoryEntry operationEntry = DirectoryServices.GetDirectoryEntry(ldapPath, roleMemberStore.Cims.UserName, roleMemberStore.Cims.Password))
                        {
                            if (operationEntry == null)
                            {
                                Trace.Warning("Cannot find operation object: {0}", ldapPath);
                            }
                            else
                            {
                                Azman.Operation op = Azman.Operation.Open(roleMemberStore, operationEntry);
                                if (op != null)
                                {
                                    yield return this.GetRight(op);
                                }
                            }
                        }
                    }
                    else
                    {
                        Trace.Warning("Orphan operation (not in zone hierarchy): {0}", operationDn);
                    }
                }
            }
            else if ((m_idGuid != Guid.Empty) || (m_zone != null))
            {
                // A zone without a store yields nothing rather than throwing.
                Azman.Store store = m_zone.GetDzStore(false);
                if (store != null)
                {
                    // Operations are direct children of this container, which is why the search
                    // below uses OneLevel scope.
                    DirectoryEntry operationContainer = store.GetContainer("AzOpObjectContainer-", false);
                    if (operationContainer != null)
                    {
                        DirectorySearcherEx searcher = new DirectorySearcherEx(operationContainer);
                        searcher.SearchScope = SearchScope.OneLevel;
                        // Name and type selection are applied in the LDAP query here, unlike the
                        // role path.
                        searcher.SearchFilter = GetFilter();
                        searcher.PropertiesToLoad.AddRange(Azman.Operation.REQUIRED_ATTRIBUTES);

                        using (SearchResultCollection results = searcher.FindAll())
                        {
                            // Each result's DN is resolved to a store in the zone's chain before
                            // the operation is opened.
                            Cache cache = new Cache(store);

                            foreach (SearchResult result in results)
                            {
                                string operationDn = DirectoryServices.GetDNFromLdapPath(result.Path);
                                Azman.Store operationStore = cache.GetStore(operationDn);
                                if (operationStore != null)
                                {
                                    Azman.Operation op = Azman.Operation.Open(operationStore, result);
                                    // The LDAP filter cannot tell PAM from SSH, so this check
                                    // enforces the type selection for that shared range.
                                    if (op != null && MatchesPamSshType(op))
                                    {
                                        yield return GetRight(op);
                                    }
                                }
                                else
                                {
                                    Trace.Warning("Orphan operation (not in zone hierarchy): {0}", operationDn);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Reached on enumeration when neither a key with domain, a role, nor a zone was
                // set.
                throw new InvalidOperationException("Zone object cannot be null");
            }
        }

        /// <summary>
        /// Convenience method of FindAll to get the first entry matching a user
        /// </summary>
        /// <returns>The first object found matching the search criteria</returns>
        public IRight FindOne()
        {
            // Stops after the first yielded right and returns null when the search finds nothing.
            return this.FindAll().FirstOrDefault();
        }

        /// <summary>
        /// Limits the search to rights with the specified key.
        /// </summary>
        /// <param name="id">Right's GUID</param>
        /// <returns>RightSearcher object</returns>
        /// <remarks>
        /// When Right's object is found, its Guid and domain are internally recorded by that object.
        /// Calling ToString method on the right object will return a string representation
        /// of Right's Guid and domain combined. For ex: GUID@domain.
        /// </remarks>
        public RightSearcher KeyEquals(string id)
        {
            // Splits at the first '@' only. "abc@d" gives "abc" and "d", then the Guid parse fails
            // and raises ArgumentException. "x@" passes the split with an empty domain, which
            // FindAll's GUID path then ignores.
            if (String.IsNullOrEmpty(id))
            {
                throw new ArgumentException("Right id cannot be null or empty");
            }
            string[] keyParts = id.Split(new char[] { '@' }, 2);
            if (keyParts.Length != 2)
            {
                throw new ArgumentException("Right ID");
            }
            try
            {
                // FormatException and OverflowException from parsing are both turned into
                // ArgumentException.
                m_idGuid = new Guid(keyParts[0]);
            }
            catch (FormatException)
            {
                throw new ArgumentException("Invalid Right ID");
            }
            catch (OverflowException)
            {
                throw new ArgumentException("Invalid Right ID");
            }
            m_idDomain = keyParts[1];
            return this;
        }

        /// <summary>
        /// Limits the search to rights with the specified name.
        /// </summary>
        /// <param name="rightName">Name of the right object to be searched</param>
        /// <returns>RightSearcher object</returns>
        public RightSearcher NameEquals(string rightName)
        {
            // Stores the bare name. Kind prefixes are added only at search time.
            if (String.IsNullOrEmpty(rightName))
            {
                throw new ArgumentException("Right name cannot be null or empty");
            }
            m_name = rightName;
            return this;
        }

        /// <summary>
        /// Limits the search to rights on the specified zone.
        /// </summary>
        /// <param name="zone">Zone object to be searched</param>
        /// <returns>RightSearcher object</returns>
        public RightSearcher InZone(Zone zone)
        {
            if (zone == null)
            {
                throw new ArgumentException("Zone object cannot be null");
            }
            // Classic zones are rejected here rather than at search time.
            if (zone.IsHierarchical == false)
            {
                throw new ArgumentException("PowerShell module does not support classic zone DirectAuthorize.");
            }
            m_zone = zone;
            return this;
        }

        /// <summary>
        /// Limits the search to rights in the specified role.
        /// </summary>
        /// <param name="role">Role object to be searched</param>
        /// <returns>RightSearcher object</returns>
        public RightSearcher InRole(Zalmevik.SolraFen.API.Dz.Role role)
        {
            if (role == null)
            {
                throw new ArgumentException("Role object cannot be null");
            }
            // Only the internal role is kept. If it is null, FindAll falls through to the zone
            // path.
            m_role = role.InternalRole;
            return this;
        }

        /// <summary>
        /// Limits the search to right type on the specified zone, supported right type enumeration.
        /// </summary>
        /// <param name="type">Right type enumeration to search</param>
        /// <returns>RightSearcher object</returns>
        public RightSearcher TypeEquals(RightTypes type)
        {
            // Accepts any value with at least one known kind flag and stores it unchanged. A value
            // with none of these flags throws, leaving the previous selection in place.
            bool containsPAM = (type & RightTypes.PAM) == RightTypes.PAM;
            bool containsSSH = (type & RightTypes.SSH) == RightTypes.SSH;
            bool containsCommand = (type & RightTypes.Command) == RightTypes.Command;
            bool containsApplication = (type & RightTypes.Application) == RightTypes.Application;
            bool containsDesktop = (type & RightTypes.Desktop) == RightTypes.Desktop;
            bool containsNetworkAccess = (type & RightTypes.NetworkAccess) == RightTypes.NetworkAccess;
            if (containsPAM || containsSSH || containsCommand || containsApplication || containsDesktop || containsNetworkAccess)
            {
                m_type = type;
            }
            else
            {
                throw new ArgumentException("Right type cannot be null");
            }

            return this;
        }

        /// <summary>
        /// Returns false when a PAM/SSH-range operation is of a kind not selected by the type filter.
        /// </summary>
        private bool MatchesPamSshType(Azman.Operation operation)
        {
            // Operations outside the PAM/SSH range always pass. For example, with only PAM
            // selected, an operation in range whose "app" data starts with "dzssh-" is rejected.
            int operationId = operation.OperationId;
            if ((operationId < MIN_PAM_SSH_OPERATION_ID) || (operationId > MAX_PAM_SSH_OPERATION_ID))
            {
                return true;
            }
            string value = string.Empty;
            // A missing or empty value counts as PAM.
            operation.ApplicationData.TryGetValue(APPDATA_NAME, out value);
            bool isSsh = !string.IsNullOrEmpty(value) && value.StartsWith("dzssh-", StringComparison.OrdinalIgnoreCase);
            return isSsh ? (m_type & RightTypes.SSH) == RightTypes.SSH : (m_type & RightTypes.PAM) == RightTypes.PAM;
        }

        /// <summary>
        /// Maps an operation ID to its right kind. Single IDs are tested before the ranges, so
        /// 100663296 becomes a desktop right, not a command. An ID outside every range gives null,
        /// which FindAll yields as is.
        /// </summary>
        private IRight GetRight(Azman.Operation operation)
        {
            int operationId = operation.OperationId;
            IRight right = null;
            if (operationId == WINDOWSAPPLICATION_OPERATION_ID)
            {
                right = WindowsApplication.Create(operation);
            }
            else if (operationId == WINDOWSDESKTOP_OPERATION_ID)
            {
                right = WindowsDesktop.Create(operation);
            }
            else if (operationId == NETWORKACCESS_OPERATION_ID)
            {
                right = NetworkAccess.Create(operation);
            }
            else if ((operationId >= MIN_CMD_OPERATION_ID) && (operationId <= MAX_CMD_OPERATION_ID))
            {
                right = Command.Create(operation);
            }
            else if ((operationId >= MIN_PAM_SSH_OPERATION_ID) && (operationId <= MAX_PAM_SSH_OPERATION_ID))
            {
                // Check if the operation is PAM or SSH
                string value = string.Empty;
                // Uses the same "dzssh-" test as MatchesPamSshType. Both must change together, or
                // filtering and typing will disagree.
                operation.ApplicationData.TryGetValue(APPDATA_NAME, out value);
                if (!string.IsNullOrEmpty(value) && value.StartsWith("dzssh-", StringComparison.OrdinalIgnoreCase))
                {
                    right = Ssh.Create(operation);
                }
                else
                {
                    right = Pam.Create(operation);
                }
            }
            return right;
        }
    }
}
