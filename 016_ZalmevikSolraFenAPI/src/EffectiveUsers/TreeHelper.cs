/*
 * Builds the zone hierarchy trees used to find effective users. It builds either a single upward
 * chain for one zone or computer, or a shared set of linked nodes kept in the searcher's
 * InternalCache. The BuildTree overloads climb parent ids from a starting zone through GetParent,
 * which finds each parent in Active Directory by GUID. BuildTreeUnix fills the cache from a user's
 * profiles, then grows it downward with GetChildren and upward with GetParent, and finally adds
 * the zones that hold the user's computers. BuildTreeWindows fills the cache from Windows computer
 * service connection points and then adds their ancestors. The cache collections Zones,
 * ManagedComputers, Profiles, AdUsers and AdComputers are the shared state, and each step reads
 * what earlier steps left there, so the steps must run in the order the entry methods call them.
 */
namespace Zalmevik.SolraFen.API.EffectiveUsers
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Linq;
    using System.Security.Principal;
    using Zalmevik.SolraFen.API.DALRIVIK50;
    using Zalmevik.SolraFen.Util;
    using Zalmevik.SolraFen.Util.AD;
    using Zalmevik.SolraFen.Util.ActiveDirectory;

    /// <summary>
    /// Static helpers only. Nodes are linked by setting Parent on the child and adding the child to
    /// the parent's ChildZones; the computer overloads are the exception and set only Parent.
    /// </summary>
    internal class TreeHelper
    {
        /// <summary>
        /// Returns the node for apiZone itself, not the top of the chain. Each ancestor found is
        /// created fresh and linked above it, and nothing is read from or written to InternalCache.
        /// Example: zone C has parent B, and B's parent A has no ParentId; the result is C with
        /// C.Parent = B and B.Parent = A.
        /// </summary>
        public static ZoneTreeNode BuildTree(EffectiveUserSearcher searcher, Zone apiZone)
        {
            DirectoryEntry de = apiZone.GetDirectoryEntry();
            // Without a readable directory entry the zone cannot become a ZoneInfo, so the whole
            // build fails rather than returning a partial tree.
            if (de == null)
            {
                throw new ApplicationException(string.Format("Failed to get AD object of zone: {0}", apiZone.ADsPath));
            }

            ZoneInfo zone = ZoneInfo.Create(de);
            // root and node start as the same object. node then moves upward while root keeps the
            // starting node, and root is what the method returns.
            ZoneTreeNode root, node = root = new ZoneTreeNode(searcher, zone);

            // check if the parent is in the tree.  stop when it is or we reached the root
            HashSet<string> seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keys take the form '<id>@<domain from DN>', the same shape as ParentId. A parent id
            // that points back to a zone already on the chain therefore ends the loop instead of
            // cycling.
            seenIds.Add(string.Format("{0}@{1}", zone.Id, DirectoryServices.GetDomainNameFromDN(zone.Dn)));
            // The walk climbs one parent at a time and ends at a zone with no ParentId, at a
            // ParentId that matches the key of a zone already visited, or when a parent cannot be found.
            while (node != null && !string.IsNullOrEmpty(node.Zone.ParentId) && !seenIds.Contains(node.Zone.ParentId))
            {
                string errorMessage;
                // GetParent returns null both when the parent is missing and when the lookup
                // fails; only a failure sets errorMessage.
                ZoneInfo parent = GetParent(searcher.Session, node.Zone.ParentId, out errorMessage);
                // A failed lookup or a malformed ParentId aborts the build with the zone's
                // canonical name in the message. A parent that simply does not exist ends the
                // chain quietly in the else branch below.
                if (parent == null && !string.IsNullOrEmpty(errorMessage))
                {
                    throw new ApplicationException(
                        string.Format(
                            "Failed to get parent zone of zone '{0}'. {1}",
                            DirectoryServices.GetCanonicalNameFromDN(node.Zone.Dn),
                            errorMessage));
                }

                if (parent != null)
                {
                    var newParent = new ZoneTreeNode(searcher, parent);

                    // Both directions are linked, so the chain can be walked up through Parent and
                    // down through ChildZones.
                    node.Parent = newParent;
                    newParent.ChildZones.Add(node);
                    node = newParent;
                    // The new parent's key is recorded after linking, so a later ParentId equal to
                    // it stops the loop.
                    seenIds.Add(string.Format("{0}@{1}", newParent.Zone.Id, DirectoryServices.GetDomainNameFromDN(newParent.Zone.Dn)));
                }
                else
                {
                    // No parent was found, so the current node becomes the top of the chain and
                    // the loop ends.
                    node = null;
                }
            }

            return root;
        }

        /// <summary>
        /// Builds a computer node whose Parent is the zone chain built for the computer's zone. The
        /// zone node does not list the computer among its ChildZones, so the link runs only upward.
        /// </summary>
        public static ComputerTreeNode BuildTree(EffectiveUserSearcher searcher, HierarchicalZoneComputer apiComp)
        {
            // ProfileADsPath locates the computer's SCP. Without it there is no zone membership to
            // build from.
            if (string.IsNullOrEmpty(apiComp.ProfileADsPath))
            {
                throw new ApplicationException(string.Format("The computer {0} is not joined to any zone", apiComp.Name));
            }

            ManagedComputerInfo comp;
            // The entry is loaded with only the Unix SCP attributes and is disposed as soon as
            // CreateFromUnixScp has read it.
            using (DirectoryEntry de = searcher.Session.GetDirectoryEntry(
                DirectoryServices.GetDNFromLdapPath(apiComp.ProfileADsPath),
                ManagedComputerInfo.UnixScpRequiredAttributes))
            {
                comp = ManagedComputerInfo.CreateFromUnixScp(de);
            }

            // A computer zone container is optional. When one is present, its attributes are
            // attached to the same ManagedComputerInfo.
            if (!string.IsNullOrEmpty(apiComp.ComputerZoneADsPath))
            {
                using (var de = searcher.Session.GetDirectoryEntry(
                    DirectoryServices.GetDNFromLdapPath(apiComp.ComputerZoneADsPath),
                    ManagedComputerInfo.ContainerRequiredAttributes))
                {
                    comp.AttachContainer(de);
                }
            }

            // The cast requires apiComp.Zone to be a Zone at runtime; any other type throws
            // InvalidCastException.
            ZoneTreeNode parent = BuildTree(searcher, (Zone)apiComp.Zone);
            ComputerTreeNode node =
                new ComputerTreeNode(searcher, comp)
                {
                    Parent = parent
                };

            return node;
        }

        /// <summary>
        /// Same shape as the hierarchical overload, but it reads the Windows SCP attributes and has
        /// no computer zone container to attach.
        /// </summary>
        public static ComputerTreeNode BuildTree(EffectiveUserSearcher searcher, WindowsComputer apiComp)
        {
            if (string.IsNullOrEmpty(apiComp.ProfileADsPath))
            {
                throw new ApplicationException(
                    string.Format("The computer {0} is not joined to any zone", apiComp.Name));
            }

            ManagedComputerInfo comp;
            using (var de = searcher.Session.GetDirectoryEntry(
                DirectoryServices.GetDNFromLdapPath(apiComp.ProfileADsPath),
                ManagedComputerInfo.WindowsScpRequiredAttributes))
            {
                comp = ManagedComputerInfo.CreateFromWindowsScp(de);
            }

            ZoneTreeNode parent = BuildTree(searcher, (Zone)apiComp.Zone);
            ComputerTreeNode node =
                new ComputerTreeNode(searcher, comp)
                {
                    Parent = parent
                };

            return node;
        }

        /// <summary>
        /// Fills InternalCache with every zone and computer zone tied to the user's profiles, plus
        /// the zones around them. The steps depend on each other: descendants are expanded from the
        /// cached profile zones, ancestors from the tops left after that, and dangling computers
        /// are checked against the tree both steps built.
        /// </summary>
        public static void BuildTreeUnix(EffectiveUserSearcher effUserSearcher, User user)
        {
            DirectoryEntry userEntry = user.GetDirectoryEntry();

            // Compute ZoneTreeNodes of a unix user.
            //    1. Get profiles from user object
            //    2. Get the zone, computer zone, and certificate authority from the profiles
            //    3. Get the parent zone from the zone and computer zone
            //    4. Get the sub zones
            //    5. Get the computers that does not belong to any zone / computer zone
            effUserSearcher.InternalCache.IsProfileCached = true;
            // IsProfileCached is set before any lookup, so it is already true even if a later step
            // throws.
            TreeHelper.CacheProfileContainingTreeNodesForUser(effUserSearcher, userEntry);
            // Must follow the caching step, because it expands only zones already in
            // InternalCache.Zones.
            TreeHelper.ExpandDescendantTreeNodes(effUserSearcher);
            // Runs after descendant expansion, so the ancestor walks start from the tops of the
            // expanded subtrees.
            TreeHelper.ExpandAncestorTreeNodes(effUserSearcher);
            // Runs last because it decides which zones are new by checking them against the tree
            // built by the earlier steps.
            TreeHelper.ExpandDanglingComputers(effUserSearcher);
        }

        /// <summary>
        /// Windows path: caches the zones that hold qualifying Windows computer SCPs, then links
        /// each cached zone to its ancestors. No descendant expansion is done here.
        /// </summary>
        public static void BuildTreeWindows(EffectiveUserSearcher effUserSearcher)
        {
            CacheWindowsComputerContainingTreeNodes(effUserSearcher);
            ExpandWindowsAncestorTreeNodes(effUserSearcher);
        }

        /// <summary>
        /// Follows Parent links until one is null. node must not be null, because its Parent is
        /// read at once. The final cast throws InvalidCastException if the topmost node is not a
        /// ZoneTreeNode.
        /// </summary>
        public static ZoneTreeNode GetRoot(TreeNode node)
        {
            TreeNode root = node;
            while (root.Parent != null)
            {
                root = root.Parent;
            }

            return (ZoneTreeNode)root;
        }

        /// <summary>
        /// Resolves a parent id of the form '&lt;guid&gt;@&lt;forest&gt;' to a ZoneInfo. A
        /// malformed id or a failed search gives null with errorMessage set. A search that finds
        /// nothing gives null with errorMessage still null, which lets callers tell the two cases
        /// apart.
        /// </summary>
        private static ZoneInfo GetParent(Session session, string id, out string errorMessage)
        {
            ZoneInfo zoneInfo = null;
            errorMessage = null;

            // The id is split at the first '@' only, so any later '@' stays in the forest part. An
            // id with no '@' gives a single part and is rejected.
            var parts = id.Split(new [] { '@' }, 2);
            if (parts.Length <= 1)
            {
                errorMessage = string.Format("Invalid parent zone ID '{0}'", id);
                return zoneInfo;
            }

            Guid guid;
            string forestName;
            try
            {
                // Text that new Guid cannot parse raises FormatException. OverflowException is
                // reported with the same message.
                guid = new Guid(parts[0]);
                forestName = parts[1];
            }
            catch (FormatException)
            {
                errorMessage = string.Format("Invalid parent zone ID '{0}'", id);
                return zoneInfo;
            }
            catch (OverflowException)
            {
                errorMessage = string.Format("Invalid parent zone ID '{0}'", id);
                return zoneInfo;
            }

            DirectorySearcherEx searcher = null;
            // The domain is looked up by the forest part of the id. The filter requires one of the
            // three zone displayName markers together with the exact objectGuid, which is compared
            // in the byte form Guid.ToByteArray produces.
            try
            {
                // First, try to find the parent zone efficiently. 
                searcher = new DirectorySearcherEx(session, session.GetDomain(forestName))
                {
                    SearchScope = SearchScope.Subtree,
                    SearchFilter =
                        SearchFilter.And(
                            SearchFilter.Or(
                                SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion6"),
                                SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion9"),
                                SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion7")),
                            SearchFilter.EqualityMatch("objectGuid", guid.ToByteArray()))
                };

                // Only ZoneInfo.RequiredAttributes are loaded, the same list the other zone reads
                // in this class request.
                searcher.PropertiesToLoad.AddRange(ZoneInfo.RequiredAttributes);
                // FindOne takes at most one match. No match leaves zoneInfo null and errorMessage
                // null.
                var sr = searcher.FindOne();
                if (sr != null)
                {
                    zoneInfo = ZoneInfo.Create(sr);
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Directory errors and ApplicationException become errorMessage instead of
                // propagating; any other exception type still escapes the method.
                Trace.Warning(
                    string.Format("TreeHelper.GetParent: Failed to resolve parent zone '{0}'. {1}", id, ex.Message),
                    ex);
                errorMessage = ex.Message;
            }
            catch (ApplicationException ex)
            {
                Trace.Warning(
                    string.Format("TreeHelper.GetParent: Failed to resolve parent zone '{0}'. {1}", id, ex.Message),
                    ex);
                errorMessage = ex.Message;
            }
            finally
            {
                // The searcher is disposed on every path, including after a caught failure.
                if (searcher != null)
                    searcher.Dispose();
            }

            return zoneInfo;
        }

        /// <summary>
        /// Lazily yields the search results for the zones whose description holds
        /// 'parentLink:&lt;id&gt;@&lt;domain&gt;' for this zone, which are its direct child zones.
        /// As an iterator it searches nothing until enumeration starts. Its finally block disposes
        /// the searcher and results when enumeration ends or the enumerator is disposed.
        /// </summary>
        private static IEnumerable<SearchResult> GetChildren(EffectiveUserSearcher effUserSearcher, ZoneInfo zone)
        {
            DirectorySearcherEx searcher = null;
            SearchResultCollection results = null;

            try
            {
                // The first attempt searches the whole forest of the default domain controller.
                searcher = new DirectorySearcherEx(
                    effUserSearcher.Session,
                    effUserSearcher.Session.DefaultDomainController.Forest);

                searcher.SearchScope = SearchScope.Subtree;

                // The value has the same '<id>@<domain>' shape that child zones carry as their
                // ParentId, so it matches children written with that key.
                string parentLink = string.Format("{0}:{1}@{2}", "parentLink", zone.Id, DirectoryServices.GetDomainNameFromDN(zone.Dn));
                searcher.SearchFilter =
                    SearchFilter.And(
                        SearchFilter.EqualityMatch("description", parentLink),
                        SearchFilter.Or(
                                SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion6"),
                                SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion9"),
                                SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion7")));

                searcher.PropertiesToLoad.AddRange(ZoneInfo.RequiredAttributes);
                try
                {
                    results = searcher.FindAll();
                }
                catch (NoGcException)
                {
                    // A forest-wide search needs a global catalog. When none is available, the
                    // same query runs in the zone's own domain, so only children stored in that
                    // domain are found.
                    Domain domain = effUserSearcher.Session.GetDomain(DirectoryServices.GetDomainNameFromDN(zone.Dn));
                    searcher = new DirectorySearcherEx(effUserSearcher.Session, domain);
                    searcher.SearchScope = SearchScope.Subtree;
                    parentLink = string.Format("{0}:{1}@{2}", "parentLink", zone.Id, DirectoryServices.GetDomainNameFromDN(zone.Dn));
                    searcher.SearchFilter =
                        SearchFilter.And(
                            SearchFilter.EqualityMatch("description", parentLink),
                            SearchFilter.Or(
                                    SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion6"),
                                    SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion9"),
                                    SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion7")));
                    searcher.PropertiesToLoad.AddRange(ZoneInfo.RequiredAttributes);
                    results = searcher.FindAll();
                }

                // Because the yield sits inside try, the finally block runs only after the caller
                // finishes or abandons the enumeration.
                foreach (SearchResult sr in results)
                {
                    yield return sr;
                }
            }
            finally
            {
                if (searcher != null)
                {
                    searcher.Dispose();
                }

                if (results != null)
                {
                    results.Dispose();
                }
            }
        }

        /// <summary>
        /// Finds the zone that serves a user's SFU attributes. That zone carries the version 9 zone
        /// displayName, and its description values include both
        /// 'nisdomain:&lt;msSFU30NisDomain&gt;' and 'sfudomain:&lt;user's domain&gt;'. Example: NIS
        /// value 'nis1' for a user in domain 'dom1' needs the descriptions 'nisdomain:nis1' and
        /// 'sfudomain:dom1'. Returns null when the user has no NIS domain, when nothing matches, or
        /// when a COM error occurs.
        /// </summary>
        private static ZoneInfo GetSfuZone(EffectiveUserSearcher effUserSearcher, DirectoryEntry userEntry)
        {
            // GetProfilesForUser refreshes the SFU attributes on this entry before calling here.
            var nisValue =
                DirectoryEntryEx.GetProperties(userEntry, "msSFU30NisDomain").Value as string;
            var sfuKey = DirectoryServices.GetDomainNameFromLdapPath(userEntry.Path);
            // An empty or missing NIS domain means there is no SFU data, so no search is made.
            if (string.IsNullOrEmpty(nisValue))
            {
                return null;
            }

            ZoneInfo info = null;
            try
            {
                SearchResult sr = null;
                // With a zone domain set, the search stays inside that one domain.
                if (!string.IsNullOrEmpty(effUserSearcher.ZoneDomain))
                {
                    // Limit sided mode
                    Domain domain = effUserSearcher.Session.GetDomain(effUserSearcher.ZoneDomain);
                    using (var searcher = new DirectorySearcherEx(effUserSearcher.Session, domain))
                    {
                        searcher.PropertiesToLoad.AddRange(ZoneInfo.RequiredAttributes);
                        searcher.SearchFilter =
                            SearchFilter.And(
                                SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion9"),
                                SearchFilter.EqualityMatch("description", string.Format("{0}:{1}", "nisdomain", nisValue)),
                                SearchFilter.EqualityMatch("description", string.Format("{0}:{1}", "sfudomain", sfuKey)));

                        sr = searcher.FindOne();
                    }
                }
                else
                {
                    // Wildcard mode
                    try
                    {
                        // Otherwise the whole forest of the default domain controller is searched.
                        using (var searcher = new DirectorySearcherEx(effUserSearcher.Session, effUserSearcher.Session.DefaultDomainController.Forest))
                        {
                            searcher.PropertiesToLoad.AddRange(ZoneInfo.RequiredAttributes);
                            searcher.SearchFilter =
                                SearchFilter.And(
                                    SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion9"),
                                    SearchFilter.EqualityMatch("description", string.Format("{0}:{1}", "nisdomain", nisValue)),
                                    SearchFilter.EqualityMatch("description", string.Format("{0}:{1}", "sfudomain", sfuKey)));

                            sr = searcher.FindOne();
                        }
                    }
                    catch (NoGcException)
                    {
                        // Without a global catalog, the search falls back to the user's own
                        // domain, taken from the entry path.
                        Domain domain = effUserSearcher.Session.GetDomain(sfuKey);
                        using (var searcher = new DirectorySearcherEx(effUserSearcher.Session, domain))
                        {
                            searcher.PropertiesToLoad.AddRange(ZoneInfo.RequiredAttributes);
                            searcher.SearchFilter =
                                SearchFilter.And(
                                    SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion9"),
                                    SearchFilter.EqualityMatch("description", string.Format("{0}:{1}", "nisdomain", nisValue)),
                                    SearchFilter.EqualityMatch("description", string.Format("{0}:{1}", "sfudomain", sfuKey)));

                            sr = searcher.FindOne();
                        }
                    }
                }

                // FindOne returns only the first match. If several zones carry the same pair of
                // descriptions, which one is returned is up to the directory.
                if (sr != null)
                {
                    info = ZoneInfo.Create(sr);
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Only COM errors are swallowed here; the user is then treated as having no SFU
                // zone.
                Trace.Warning(
                    string.Format(
                        "TreeHelper.GetSfuZone: Failed to find SFU zone for user {0}",
                        DirectoryServices.GetDNFromLdapPath(userEntry.Path)),
                    ex);
            }

            return info;
        }

        /// <summary>
        /// Finds the SCP of a computer that was reached through its computer zone container. The
        /// container's first RDN value names the computer once a trailing ':zone' is removed, and
        /// the SCP is looked for as a sibling of the container under the same parent. Returns true
        /// only when that entry exists and carries the version 3 computer displayName.
        /// </summary>
        private static bool TryGetScpFromComputerZone(EffectiveUserSearcher effUserSearcher, ManagedComputerInfo mcomp)
        {
            var succeeded = false;
            // Example: container 'CN=host1:zone,OU=Z' gives the value 'host1:zone', then 'host1'.
            // The SCP DN becomes the CN built from 'host1' followed by ',OU=Z'.
            var compName = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(mcomp.ContainerDn));
            if (!string.IsNullOrEmpty(compName) && compName.EndsWith(":zone", StringComparison.InvariantCultureIgnoreCase))
            {
                // The first non-empty piece before a colon is kept, so 'a:b:zone' gives 'a'.
                var parts = compName.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                compName = parts.Length > 0 ? parts[0] : null;
            }

            // A container without a usable name cannot point to an SCP.
            if (string.IsNullOrEmpty(compName))
            {
                return false;
            }

            var dnParent = DirectoryServices.GetParentDN(mcomp.ContainerDn);
            var scpDn = string.Format("{0},{1}", DirectoryServices.GetCNFromName(compName), dnParent);
            try
            {
                // A missing or unreadable entry surfaces as a COMException, is logged at verbose
                // level and yields false.
                using (DirectoryEntry scpEntry = effUserSearcher.Session.GetDirectoryEntry(scpDn, ManagedComputerInfo.UnixScpRequiredAttributes))
                {
                    var dispName = DirectoryEntryEx.GetProperties(scpEntry, "displayName").Value as string;
                    // An object at that DN without the computer SCP marker is not attached.
                    if (string.IsNullOrEmpty(dispName)
                        || !dispName.Equals("$CimsComputerVersion3", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    // AttachScp updates mcomp in place. ExpandDanglingComputers reads ComputerSid
                    // from it right after this returns.
                    mcomp.AttachScp(scpEntry);
                    succeeded = true;
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Trace.Verbose(
                    string.Format(
                        "TreeHelper.TryGetScpFromComputerZone: Find no scp for {0}",
                        mcomp.ContainerDn),
                    ex);
            }

            return succeeded;
        }

        /// <summary>
        /// Lazily yields each of the user's profiles paired with the DN of the zone or computer
        /// zone that holds it. It first makes sure the user is in the AdUsers cache. It then yields
        /// an SFU profile if the user's NIS domain maps to an SFU zone. Finally it searches for
        /// standard and RFC 2307 profile SCPs in one domain, in every domain of the chosen forest,
        /// or in every domain returned for the default domain controller.
        /// </summary>
        private static IEnumerable<KeyValuePair<UserProfile, string>> GetProfilesForUser(EffectiveUserSearcher effUserSearcher, DirectoryEntry userEntry)
        {
            // Reloads the SFU attributes on the entry so that the later reads of it in this method
            // and in GetSfuZone see them.
            DirectoryEntryEx.RefreshCache(userEntry, UserProfile.SfuRequiredAttributes);
            var userKey = DirectoryServices.GetDNFromLdapPath(userEntry.Path);
            UserInfo user;
            // The user is cached by DN, so repeated calls reuse one UserInfo; its Sid is the
            // search key in GetUserProfiles.
            if (!effUserSearcher.InternalCache.AdUsers.TryGetValue(userKey, out user))
            {
                user = UserInfo.Create(userEntry);
                effUserSearcher.InternalCache.AdUsers.Add(user);
            }

            // First check whether the user has SFU attributes
            ZoneInfo sfuZone = GetSfuZone(effUserSearcher, userEntry);
            if (sfuZone != null)
            {
                var nisSfuProfile = UserProfile.CreateSfu(userEntry);
                // The SFU profile is keyed by the SFU zone's DN, so it is grouped under that zone
                // like any other profile.
                yield return new KeyValuePair<UserProfile, string>(nisSfuProfile, sfuZone.Dn);
            }

            // A case-insensitive set merges the two profile attribute lists without duplicate
            // names.
            var attributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var attr in UserProfile.StandardRequiredAttributes)
            {
                attributes.Add(attr);
            }
            foreach (var attr in UserProfile.Rfc2307RequiredAttributes)
            {
                attributes.Add(attr);
            }
            attributes.Add("displayName");

            if (!string.IsNullOrEmpty(effUserSearcher.ZoneDomain))
            {
                // limit to a domain
                foreach (var profile in GetUserProfiles(effUserSearcher, effUserSearcher.ZoneDomain, attributes, user))
                {
                    yield return profile;
                }
            }
            else if (!string.IsNullOrEmpty(effUserSearcher.ZoneForest))
            {
                // Falls back to the default credential when the session has none for the zone
                // forest.
                var cred = effUserSearcher.Session.GetCredential(effUserSearcher.ZoneForest);
                if (cred == null)
                {
                    cred = effUserSearcher.Session.DefaultCredential;
                }

                Connection conn = cred.ToConnection(effUserSearcher.ZoneForest);
                // limit to the forest
                var domains = DirectoryServices.GetDomains(effUserSearcher.ZoneForest, conn.UserName, conn.Password);
                foreach (var domain in domains)
                {
                    List<KeyValuePair<UserProfile, string>> profiles = null;
                    // GetUserProfiles returns a finished list, so a COMException from one domain
                    // is caught here, outside any yield, and the loop moves on to the next domain.
                    try
                    {
                        profiles = GetUserProfiles(effUserSearcher, domain, attributes, user);
                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                    {
                        Trace.Error(string.Format("Domain {0} is not available.", domain), ex);
                        continue;
                    }

                    foreach (KeyValuePair<UserProfile, string> profile in profiles)
                    {
                        yield return profile;
                    }
                }
            }
            else
            {
                // With no zone domain or forest set, every domain returned for the default domain
                // controller is searched.
                var conn = effUserSearcher.Session.DefaultCredential.ToConnection(effUserSearcher.Session.DefaultDomainController.Name);
                var domains = DirectoryServices.GetDomains(effUserSearcher.Session.DefaultDomainController.Name, conn.UserName, conn.Password);
                foreach (var domain in domains)
                {
                    List<KeyValuePair<UserProfile, string>> profiles = null;
                    // Same per-domain error handling as the forest branch: an unavailable domain
                    // is logged and skipped.
                    try
                    {
                        profiles = GetUserProfiles(effUserSearcher, domain, attributes, user);
                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                    {
                        Trace.Error(string.Format("Domain {0} is not available.", domain), ex);
                        continue;
                    }

                    foreach (KeyValuePair<UserProfile, string> profile in profiles)
                    {
                        yield return profile;
                    }
                }
            }
        }

        /// <summary>
        /// Turns each of the user's profiles into cache entries keyed by the DN of its container. A
        /// DN that none of the Zones, ManagedComputers and Profiles caches reports is read once. A
        /// zone becomes a UserEffective ZoneTreeNode, a computer zone becomes a
        /// ManagedComputerInfo, and anything else is dropped together with its profile. Every
        /// profile that survives is appended to the Profiles list for its DN.
        /// </summary>
        private static void CacheProfileContainingTreeNodesForUser(
            EffectiveUserSearcher effUserSearcher,
            DirectoryEntry userEntry)
        {
            // One read must serve both a zone and a computer zone, so the attribute lists of both
            // are merged, plus displayName to tell them apart.
            var combinedAttrs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var attr in ZoneInfo.RequiredAttributes)
            {
                combinedAttrs.Add(attr);
            }

            foreach (var attr in ManagedComputerInfo.ContainerRequiredAttributes)
            {
                combinedAttrs.Add(attr);
            }

            combinedAttrs.Add("displayName");
            var attrs = combinedAttrs.ToArray();

            foreach (var p in GetProfilesForUser(effUserSearcher, userEntry))
            {
                ZoneTreeNode zone;
                effUserSearcher.InternalCache.Zones.TryGetValue(p.Value, out zone);
                ManagedComputerInfo comp;
                effUserSearcher.InternalCache.ManagedComputers.TryGetValue(p.Value, out comp);
                List<UserProfile> profs;
                effUserSearcher.InternalCache.Profiles.TryGetValue(p.Value, out profs);
                // An entry for the DN in any of the three caches means it was already classified,
                // so no second read is made.
                if (zone == null && comp == null && profs == null)
                {
                    DirectoryEntry de = null;
                    try
                    {
                        de = effUserSearcher.Session.GetDirectoryEntry(p.Value, attrs);
                        var value = DirectoryEntryEx.GetProperties(de, "displayName").Value as string;
                        // An empty or unknown displayName means the object is neither a zone nor a
                        // computer zone, so this profile is skipped. The continue still runs the
                        // finally block that disposes the entry.
                        if (string.IsNullOrEmpty(value)
                                || (!value.Equals("$CimsZoneVersion6", StringComparison.OrdinalIgnoreCase)
                                    && !value.Equals("$CimsZoneVersion7", StringComparison.OrdinalIgnoreCase)
                                    && !value.Equals("$CimsZoneVersion9", StringComparison.OrdinalIgnoreCase)
                                    && !value.Equals("$CimsComputerZoneVersion1", StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }

                        if (value.Equals("$CimsZoneVersion6", StringComparison.OrdinalIgnoreCase)
                                || value.Equals("$CimsZoneVersion7", StringComparison.OrdinalIgnoreCase)
                                || value.Equals("$CimsZoneVersion9", StringComparison.OrdinalIgnoreCase))
                        {
                            var info = ZoneInfo.Create(de);
                            zone = new ZoneTreeNode(effUserSearcher, info, ZoneTreeNodeType.UserEffective);
                            effUserSearcher.InternalCache.Zones.Add(zone);
                        }
                        else
                        {
                            comp = ManagedComputerInfo.CreateFromContainer(de);
                            effUserSearcher.InternalCache.ManagedComputers.Add(comp);
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                    {
                        // The failure is recorded in Zones under the DN, and the profile itself is
                        // dropped.
                        effUserSearcher.InternalCache.Zones.AddEmpty(p.Value);
                        Trace.Warning(
                            string.Format(
                                "TreeHelper.CacheProfileContainingTreeNodesForUser: Failed to get zone or computer zone {0}",
                                p.Value),
                            ex);
                        continue;
                    }
                    finally
                    {
                        if (de != null)
                        {
                            de.Dispose();
                        }
                    }
                }

                // The first profile for a DN creates its list and later ones append to it, so one
                // DN can hold several profiles.
                if (profs == null)
                {
                    profs = new List<UserProfile>();
                    effUserSearcher.InternalCache.Profiles.Add(p.Value, profs);
                }

                profs.Add(p.Key);
            }
        }

        /// <summary>
        /// Depth-first expansion of one zone's child zones. expandedZones holds every zone already
        /// expanded in this run and prevents repeat searches. zonesInPath holds the zones on the
        /// current recursion path and keeps a zone from being attached under its own descendant.
        /// </summary>
        private static void ExpandDescendantTreeNodesRecursive(
            EffectiveUserSearcher effUserSearcher,
            ZoneTreeNode zoneNode,
            HashSet<Guid> expandedZones,
            HashSet<Guid> zonesInPath)
        {
            try
            {
                // Both sets are updated before the search, so a child that points back to this
                // zone is already recognised.
                expandedZones.Add(zoneNode.Zone.Id);
                zonesInPath.Add(zoneNode.Zone.Id);

                // Children are collected first and recursed into after the loop. GetChildren's
                // enumeration has then finished and its searcher is disposed before deeper
                // searches start.
                var childsToSearch = new List<ZoneTreeNode>();
                try
                {
                    foreach (var child in GetChildren(effUserSearcher, zoneNode.Zone))
                    {
                        var key = DirectoryServices.GetDNFromLdapPath(child.Path);
                        ZoneTreeNode childZone;
                        // A child already cached by DN reuses its node, so a zone reached from two
                        // parents stays one shared node. A missing or null entry gets a new node,
                        // which is added to the cache.
                        if (!effUserSearcher.InternalCache.Zones.TryGetValue(key, out childZone)
                                || childZone == null)
                        {
                            var info = ZoneInfo.Create(child);
                            childZone = new ZoneTreeNode(effUserSearcher, info, ZoneTreeNodeType.UserEffective);
                            effUserSearcher.InternalCache.Zones.Add(childZone);
                        }

                        // A child that is already on the current path is not linked, which breaks
                        // a parent loop such as A under B under A.
                        if (!zonesInPath.Contains(childZone.Zone.Id))
                        {
                            childZone.Parent = zoneNode;
                            zoneNode.ChildZones.Add(childZone);
                            // A child that was already expanded is linked but not searched again.
                            if (!expandedZones.Contains(childZone.Zone.Id))
                            {
                                childsToSearch.Add(childZone);
                            }
                        }
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    // A failed child search is logged. The children linked before the failure are
                    // still recursed into below.
                    Trace.Warning(
                        string.Format(
                            "TreeHelper.ExpandTreeNodesRecursive: Failed to get child zones for zone {0}",
                            zoneNode.Zone.Dn),
                        ex);
                }

                foreach (var childZone in childsToSearch)
                {
                    ExpandDescendantTreeNodesRecursive(effUserSearcher, childZone, expandedZones, zonesInPath);
                }
            }
            finally
            {
                // Removing the id in finally keeps zonesInPath correct even when a recursive call
                // throws.
                zonesInPath.Remove(zoneNode.Zone.Id);
            }
        }

        /// <summary>
        /// Expands every zone cached so far. zonesToExpand is a snapshot of the cached ids. Zones
        /// found during recursion go into the cache but not into this set, and the recursion
        /// expands them itself.
        /// </summary>
        private static void ExpandDescendantTreeNodes(EffectiveUserSearcher effUserSearcher)
        {
            var expandedZones = new HashSet<Guid>();
            var zonesToExpand = new HashSet<Guid>();

            foreach (var zone in effUserSearcher.InternalCache.Zones)
            {
                zonesToExpand.Add(zone.Zone.Id);
            }

            while (zonesToExpand.Count > 0)
            {
                // Takes any one remaining id; HashSet has no defined order.
                var current = zonesToExpand.GetEnumerator();
                current.MoveNext();
                var id = current.Current;
                zonesToExpand.Remove(id);
                // A zone already reached as a descendant of an earlier one was expanded then and
                // is skipped.
                if (!expandedZones.Contains(id))
                {
                    var zonesInPath = new HashSet<Guid>();
                    ZoneTreeNode zone;
                    // Zones are looked up here by Guid rather than by DN.
                    effUserSearcher.InternalCache.Zones.TryGetValue(id, out zone);
                    ExpandDescendantTreeNodesRecursive(effUserSearcher, zone, expandedZones, zonesInPath);
                }
            }

            expandedZones.Clear();
        }

        /// <summary>
        /// Links the top of each cached subtree to its ancestors, iterating over a copy of GetRoots
        /// because the loop adds ancestor nodes to the same cache. Each walk stops at a zone
        /// without ParentId, at a parent that is already cached, at a parent id already seen on
        /// this walk, or when the parent cannot be found. New ancestors are cached as UserAncestor
        /// nodes.
        /// </summary>
        private static void ExpandAncestorTreeNodes(EffectiveUserSearcher effUserSearcher)
        {
            // walk up and get the parents
            foreach (var zoneNode in new List<ZoneTreeNode>(effUserSearcher.InternalCache.Zones.GetRoots()))
            {
                var node = zoneNode;

                // check if the parent is in the tree.  stop when it is or we reached the root
                var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                seenIds.Add(string.Format("{0}@{1}", node.Zone.Id, DirectoryServices.GetDomainNameFromDN(node.Zone.Dn)));
                while (node != null && !string.IsNullOrEmpty(node.Zone.ParentId) && !seenIds.Contains(node.Zone.ParentId))
                {
                    string errorMessage;
                    // errorMessage is not used: a malformed or unresolvable parent simply ends
                    // this walk.
                    ZoneInfo parent = GetParent(effUserSearcher.Session, node.Zone.ParentId, out errorMessage);
                    if (parent != null)
                    {
                        ZoneTreeNode cachedParent;
                        // A cached parent is joined as it stands and the walk stops, because that
                        // node already sits in the cached tree.
                        if (effUserSearcher.InternalCache.Zones.TryGetValue(parent.Id, out cachedParent)
                                && cachedParent != null)
                        {
                            node.Parent = cachedParent;
                            cachedParent.ChildZones.Add(node);
                            break;
                        }

                        var newParent = new ZoneTreeNode(effUserSearcher, parent, ZoneTreeNodeType.UserAncestor);

                        node.Parent = newParent;
                        newParent.ChildZones.Add(node);

                        // New ancestors join the cache, so another walk that reaches the same
                        // parent stops at it instead of creating a second node.
                        effUserSearcher.InternalCache.Zones.Add(newParent);
                        node = newParent;
                        seenIds.Add(string.Format("{0}@{1}", newParent.Zone.Id, DirectoryServices.GetDomainNameFromDN(newParent.Zone.Dn)));
                    }
                    else
                    {
                        node = null;
                    }
                }
            }
        }

        /// <summary>
        /// Decides which of the user's computers stay in the cache and makes sure the zones holding
        /// them are in the tree. The first pass marks computers for removal when their zone failed
        /// to load or is already a UserEffective zone, or when their SCP or SID cannot be found; it
        /// also queues unknown SIDs. After the resolve, computers whose SID did not map to an AD
        /// computer are marked too. The last pass loads each remaining computer's zone that is not
        /// yet cached and links it to its ancestors.
        /// </summary>
        private static void ExpandDanglingComputers(EffectiveUserSearcher effUserSearcher)
        {
            var zonesToDelete = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var compsToDelete = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Maps each queued SID to every computer waiting on it, so one resolve result can mark
            // all of them.
            var pendingComps = new Dictionary<System.Security.Principal.SecurityIdentifier, List<ManagedComputerInfo>>();
            // Unknown SIDs are queued on this resolver with AddSid, and their outcomes are read
            // after Flush through CollectResults.
            var sidResolve = new SidsResolve(effUserSearcher.Session, ComputerInfo.RequiredAttributes);
            foreach (var item in effUserSearcher.InternalCache.ManagedComputers.GetComputersGroupByZone())
            {
                var zoneKey = item.Key;
                ZoneTreeNode zone;
                // A zone key found in Zones is either a failed zone recorded as null or a zone
                // already in the tree.
                if (effUserSearcher.InternalCache.Zones.TryGetValue(zoneKey, out zone))
                {
                    // The computers of such zones are removed later as a group through RemoveZone,
                    // not one by one.
                    if (zone == null || zone.Type == ZoneTreeNodeType.UserEffective)
                    {
                        // bad zone or SolraFen zone. skip it
                        zonesToDelete.Add(zoneKey);
                        continue;
                    }
                }

                // TryGetScpFromComputerZone runs first because it is what fills in ComputerSid. A
                // computer with no SCP or no SID is marked for removal by its container DN.
                foreach (var comp in item.Value)
                {
                    // try to find the SCP of the computer in its zone/compZone
                    if (!TryGetScpFromComputerZone(effUserSearcher, comp) || comp.ComputerSid == null)
                    {
                        compsToDelete.Add(comp.ContainerDn);
                    }
                    else
                    {
                        // try to find the AD object of each computer
                        ComputerInfo compObj;
                        // A SID already in AdComputers is not queued; only unknown SIDs go to the
                        // resolver.
                        if (!effUserSearcher.InternalCache.AdComputers.TryGetValue(comp.ComputerSid, out compObj))
                        {
                            // Computers that share a SID are grouped, so the SID is queued once.
                            List<ManagedComputerInfo> pendingList;
                            if (!pendingComps.TryGetValue(comp.ComputerSid, out pendingList))
                            {
                                sidResolve.AddSid(comp.ComputerSid);
                                pendingList = new List<ManagedComputerInfo>();
                                pendingComps.Add(comp.ComputerSid, pendingList);
                            }

                            pendingList.Add(comp);
                        }
                    }
                }
            }

            // Flush makes the resolver finish the queued SIDs before the results are collected.
            sidResolve.Flush();
            if (sidResolve.HasResults)
            {
                foreach (var res in sidResolve.CollectResults())
                {
                    // A failed resolve marks the SID as empty in AdComputers and marks every
                    // computer waiting on it for removal.
                    if (res.ResultType != Zalmevik.SolraFen.Util.ActiveDirectory.ResultType.Success)
                    {
                        effUserSearcher.InternalCache.AdComputers.AddEmpty(res.Sid);
                        // Every SID passed to AddSid has an entry in pendingComps, holding all the
                        // computers that share it.
                        foreach (var pendingComp in pendingComps[res.Sid])
                        {
                            compsToDelete.Add(pendingComp.ContainerDn);
                        }
                        continue;
                    }

                    // A successful lookup can still produce no ComputerInfo; that case is handled
                    // like a failure.
                    var compObj = ComputerInfo.Create(res.Result);
                    if (compObj == null)
                    {
                        effUserSearcher.InternalCache.AdComputers.AddEmpty(res.Sid);
                        foreach (var pendingComp in pendingComps[res.Sid])
                        {
                            compsToDelete.Add(pendingComp.ContainerDn);
                        }
                        continue;
                    }

                    // The computers for a resolved SID stay in ManagedComputers, and only their AD
                    // object is cached here.
                    effUserSearcher.InternalCache.AdComputers.Add(compObj);
                }
            }

            // Removals are applied only after the first loop over GetComputersGroupByZone, so the
            // groups are not changed while they are being enumerated.
            foreach (var zone in zonesToDelete)
            {
                effUserSearcher.InternalCache.ManagedComputers.RemoveZone(zone);
            }

            foreach (var ccontainer in compsToDelete)
            {
                effUserSearcher.InternalCache.ManagedComputers.Remove(ccontainer);
            }

            // This second grouping reflects the removals, so it covers only computers that passed
            // every check.
            foreach (var item in effUserSearcher.InternalCache.ManagedComputers.GetComputersGroupByZone())
            {
                var zoneKey = item.Key;
                var isVerifiedZone = false;
                ZoneTreeNode zone;
                // A cached non-null zone was placed in the tree by an earlier step and counts as
                // verified. A cached null marks a zone that failed to load, and its computers are
                // skipped.
                if (effUserSearcher.InternalCache.Zones.TryGetValue(zoneKey, out zone))
                {
                    if (zone == null)
                    {
                        continue;
                    }

                    isVerifiedZone = true;
                }
                else
                {
                    // Add the zone to the tree if it's not verified
                    try
                    {
                        // An unknown zone is read and cached as UserEffectiveComputer. A failure
                        // records it as empty and skips its computers.
                        using (var de = effUserSearcher.Session.GetDirectoryEntry(zoneKey, ZoneInfo.RequiredAttributes))
                        {
                            var info = ZoneInfo.Create(de);
                            zone = new ZoneTreeNode(effUserSearcher, info, ZoneTreeNodeType.UserEffectiveComputer);
                            effUserSearcher.InternalCache.Zones.Add(zone);
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                    {
                        effUserSearcher.InternalCache.Zones.AddEmpty(zoneKey);
                        Trace.Warning(
                            string.Format(
                                "TreeHelper.ExpandDanglingComputers: Failed to get zone or computer zone {0}",
                                zoneKey),
                            ex);
                        continue;
                    }
                }

                // An ancestor zone that also holds one of the user's computers is re-typed as
                // UserEffectiveComputer.
                if (zone.Type == ZoneTreeNodeType.UserAncestor)
                {
                    zone.Type = ZoneTreeNodeType.UserEffectiveComputer; // Now, ancestors are confirmed
                }

                // Only newly loaded zones need linking upward; verified zones already have their
                // place in the tree.
                if (!isVerifiedZone)
                {
                    // Only the starting zone's key goes into seenIds, so the loop condition stops
                    // just a parent id that points back to this zone.
                    var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    seenIds.Add(string.Format("{0}@{1}", zone.Zone.Id, DirectoryServices.GetDomainNameFromDN(zone.Zone.Dn)));
                    ZoneTreeNode parentTn;
                    for (var itemTn = zone;
                        itemTn != null && !string.IsNullOrEmpty(itemTn.Zone.ParentId) && !seenIds.Contains(itemTn.Zone.ParentId);
                        itemTn = parentTn)
                    {
                        // try to find parent zone in tree
                        try
                        {
                            // The GUID part of ParentId is used to look for the parent among the
                            // cached zones. A malformed GUID skips this lookup and leaves parentTn
                            // null.
                            var parts = itemTn.Zone.ParentId.Split(new [] { '@' }, 2);
                            var guid = new Guid(parts[0]);
                            // A cached parent is linked and ends the walk.
                            if (effUserSearcher.InternalCache.Zones.TryGetValue(guid, out parentTn)
                                    && parentTn != null)
                            {
                                itemTn.Parent = parentTn;
                                parentTn.ChildZones.Add(itemTn);
                                break;
                            }
                        }
                        catch (FormatException)
                        {
                            parentTn = null;
                        }
                        catch (OverflowException)
                        {
                            parentTn = null;
                        }

                        // otherwise, find parent in AD and add it to the tree
                        string parentError;
                        // Otherwise the parent is read from AD. When found, it is cached as
                        // UserAncestor and becomes the next node to walk from. When not found,
                        // parentTn keeps the null from the failed cache lookup, and the loop ends.
                        var parent = GetParent(effUserSearcher.Session, itemTn.Zone.ParentId, out parentError);
                        if (parent != null)
                        {
                            parentTn = new ZoneTreeNode(effUserSearcher, parent, ZoneTreeNodeType.UserAncestor);
                            itemTn.Parent = parentTn;
                            parentTn.ChildZones.Add(itemTn);
                            effUserSearcher.InternalCache.Zones.Add(parentTn);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds a user's profile SCPs in one domain. A match is a service connection point whose
        /// keywords include 'parentLink:&lt;user SID&gt;' and whose displayName is one of the two
        /// user profile markers. Each profile is paired with the DN two levels above it. Example: a
        /// profile at 'CN=p,CN=c,CN=Z,DC=d' is paired with 'CN=Z,DC=d'. The list is built in full
        /// before returning.
        /// </summary>
        private static List<KeyValuePair<UserProfile, string>> GetUserProfiles(EffectiveUserSearcher effUserSearcher, string domainName, HashSet<string> attributes, UserInfo user)
        {
            var profiles = new List<KeyValuePair<UserProfile, string>>();
            var searcher = new DirectorySearcherEx(effUserSearcher.Session, effUserSearcher.Session.GetDomain(domainName));
            string parentLink = string.Format("{0}:{1}", "parentLink", user.Sid);
            searcher.SearchFilter =
                SearchFilter.And(
                    SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"),
                    SearchFilter.EqualityMatch("keywords", parentLink),
                    SearchFilter.Or(
                        SearchFilter.EqualityMatch("displayName", "$CimsUserVersion4"),
                        SearchFilter.EqualityMatch("displayName", "$CimsUserVersion5")));
            // The caller's merged attribute set includes displayName, which selects the profile
            // kind below.
            searcher.PropertiesToLoad.AddRange(attributes.ToArray());

            var profileResult = searcher.FindAll();
            foreach (SearchResult profileSr in profileResult)
            {
                var dvr = DirectoryEntryEx.GetProperties(profileSr, "displayName");
                // A result without displayName is skipped.
                var version = dvr != null && dvr.Count > 0 ? dvr[0] as string : null;
                if (string.IsNullOrEmpty(version))
                {
                    continue;
                }

                UserProfile profile = null;
                // Version 4 results become standard profiles and version 5 results become RFC 2307
                // profiles. The filter admits only these two, so the final else is a guard.
                if (version.Equals("$CimsUserVersion4", StringComparison.OrdinalIgnoreCase))
                {
                    profile = UserProfile.CreateStandard(profileSr);
                }
                else if (version.Equals("$CimsUserVersion5", StringComparison.OrdinalIgnoreCase))
                {
                    profile = UserProfile.CreateRfc2307(profileSr);
                }
                else
                {
                    continue;
                }

                // A profile too close to the directory root to have two ancestors yields an empty
                // DN and is left out.
                var computerDn = DirectoryServices.GetParentDN(DirectoryServices.GetDNFromLdapPath(profileSr.Path));
                if (!string.IsNullOrEmpty(computerDn))
                {
                    var zoneDn = DirectoryServices.GetParentDN(computerDn);
                    if (!string.IsNullOrEmpty(zoneDn))
                    {
                        profiles.Add(new KeyValuePair<UserProfile, string>(profile, zoneDn));
                    }
                }
            }

            return profiles;
        }

        /// <summary>
        /// Lazily yields a ManagedComputerInfo for each Windows computer SCP in scope. The scope is
        /// the zone domain if set, otherwise the zone forest, otherwise the default domain
        /// controller's forest. Both forest searches fall back to a narrower search when no global
        /// catalog is available. The searcher and result collection are disposed when enumeration
        /// ends or the enumerator is disposed.
        /// </summary>
        private static IEnumerable<ManagedComputerInfo> GetWindowsComputerScps(EffectiveUserSearcher effUserSearcher)
        {
            DirectorySearcherEx searcher = null;
            SearchResultCollection results = null;

            try
            {
                // Search the services container on 
                // [The limited domain]          if the zone domain is specified in zone graph by the command option -zone "domain"
                // [The limited forest]          if the zone forest is specified in zone graph by the command option -zone "forest"
                // [The default forest]          otherwise
                if (!string.IsNullOrEmpty(effUserSearcher.ZoneDomain))
                {
                    searcher = new DirectorySearcherEx(
                        effUserSearcher.Session,
                        effUserSearcher.Session.GetDomain(effUserSearcher.ZoneDomain));
                    results = GetWindowsScpResults(effUserSearcher.Session, searcher);
                }
                else if (!string.IsNullOrEmpty(effUserSearcher.ZoneForest))
                {
                    try
                    {
                        searcher = new DirectorySearcherEx(
                            effUserSearcher.Session,
                            effUserSearcher.Session.GetForest(effUserSearcher.ZoneForest));
                        results = GetWindowsScpResults(effUserSearcher.Session, searcher);
                    }
                    catch (NoGcException)
                    {
                        // The forest name is passed to GetDomain, so this fallback searches the
                        // domain with that name.
                        searcher = new DirectorySearcherEx(
                            effUserSearcher.Session,
                            effUserSearcher.Session.GetDomain(effUserSearcher.ZoneForest));
                        results = GetWindowsScpResults(effUserSearcher.Session, searcher);
                    }
                }
                else
                {
                    try
                    {
                        searcher = new DirectorySearcherEx(
                            effUserSearcher.Session,
                            effUserSearcher.Session.DefaultDomainController.Forest);
                        results = GetWindowsScpResults(effUserSearcher.Session, searcher);
                    }
                    catch (NoGcException)
                    {
                        // The fallback searches through the default domain controller instead of
                        // its forest.
                        searcher = new DirectorySearcherEx(
                            effUserSearcher.Session,
                            effUserSearcher.Session.DefaultDomainController);
                        results = GetWindowsScpResults(effUserSearcher.Session, searcher);
                    }
                }

                foreach (SearchResult sr in results)
                {
                    yield return ManagedComputerInfo.CreateFromWindowsScp(sr);
                }
            }
            finally
            {
                if (searcher != null)
                {
                    searcher.Dispose();
                }

                if (results != null)
                {
                    results.Dispose();
                }
            }
        }

        /// <summary>
        /// Streams the Windows computer SCPs whose SID belongs to an existing AD computer. SIDs
        /// already in AdComputers are answered from the cache, and the rest are queued on a
        /// SidsResolve. Results are drained whenever the resolver reports some, and once more after
        /// Flush. Each drained SID is recorded in AdComputers, as a ComputerInfo or as empty, so
        /// later lookups find it in the cache.
        /// </summary>
        private static IEnumerable<ManagedComputerInfo> GetQualifyingWindowsComputers(
            EffectiveUserSearcher effUserSearcher)
        {
            Dictionary<System.Security.Principal.SecurityIdentifier, ManagedComputerInfo> pendingComps = new Dictionary<SecurityIdentifier, ManagedComputerInfo>();
            SidsResolve sidResolve = new SidsResolve(effUserSearcher.Session, ComputerInfo.RequiredAttributes);
            foreach (var comp in GetWindowsComputerScps(effUserSearcher))
            {
                // An SCP without a SID cannot be matched to an AD computer, so it is skipped.
                if (comp.ComputerSid == null)
                {
                    continue;
                }

                ComputerInfo compInfo;
                if (effUserSearcher.InternalCache.AdComputers.TryGetValue(comp.ComputerSid, out compInfo))
                {
                    // A cached empty entry means an earlier lookup failed, so the computer is
                    // skipped without a new query.
                    if (compInfo != null)
                    {
                        yield return comp;
                    }

                    continue;
                }

                // Keyed by SID, so a second SCP whose SID is still pending replaces the first, and
                // only the later one can be yielded.
                pendingComps[comp.ComputerSid] = comp;
                sidResolve.AddSid(comp.ComputerSid);
                // Results can be ready before Flush. Draining them here lets computers be yielded
                // while the SCP search is still running.
                if (sidResolve.HasResults)
                {
                    foreach (var result in sidResolve.CollectResults())
                    {
                        if (result.ResultType == Zalmevik.SolraFen.Util.ActiveDirectory.ResultType.Success)
                        {
                            compInfo = ComputerInfo.Create(result.Result);
                            if (compInfo == null)
                            {
                                effUserSearcher.InternalCache.AdComputers.AddEmpty(result.Sid);
                            }
                            else
                            {
                                effUserSearcher.InternalCache.AdComputers.Add(compInfo);

                                ManagedComputerInfo pendingComp;
                                if (pendingComps.TryGetValue(result.Sid, out pendingComp))
                                {
                                    yield return pendingComp;
                                }
                            }
                        }
                        else
                        {
                            effUserSearcher.InternalCache.AdComputers.AddEmpty(result.Sid);
                        }

                        // Each drained SID leaves pendingComps, whatever its outcome.
                        pendingComps.Remove(result.Sid);
                    }
                }
            }

            // Flush resolves whatever is still queued, and the same handling then runs for the
            // remaining results.
            sidResolve.Flush();
            if (sidResolve.HasResults)
            {
                foreach (var result in sidResolve.CollectResults())
                {
                    if (result.ResultType == Zalmevik.SolraFen.Util.ActiveDirectory.ResultType.Success)
                    {
                        var compInfo = ComputerInfo.Create(result.Result);
                        if (compInfo == null)
                        {
                            effUserSearcher.InternalCache.AdComputers.AddEmpty(result.Sid);
                        }
                        else
                        {
                            effUserSearcher.InternalCache.AdComputers.Add(compInfo);

                            ManagedComputerInfo pendingComp;
                            if (pendingComps.TryGetValue(result.Sid, out pendingComp))
                            {
                                yield return pendingComp;
                            }
                        }
                    }
                    else
                    {
                        effUserSearcher.InternalCache.AdComputers.AddEmpty(result.Sid);
                    }

                    pendingComps.Remove(result.Sid);
                }
            }
        }

        /// <summary>
        /// Adds each qualifying Windows computer to ManagedComputers. It also caches, as a
        /// UserEffective node, the zone two levels above the computer's SCP. A zone whose
        /// displayName is not a zone marker is skipped without a cache entry, and a read failure is
        /// recorded with AddEmpty.
        /// </summary>
        private static void CacheWindowsComputerContainingTreeNodes(EffectiveUserSearcher effUserSearcher)
        {
            var combinedAttrs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var attr in ZoneInfo.RequiredAttributes)
            {
                combinedAttrs.Add(attr);
            }

            combinedAttrs.Add("displayName");
            var attrs = combinedAttrs.ToArray();

            foreach (var comp in GetQualifyingWindowsComputers(effUserSearcher))
            {
                effUserSearcher.InternalCache.ManagedComputers.Add(comp);

                // Example: SCP 'CN=w,CN=c,CN=Z,DC=d' gives 'CN=c,CN=Z,DC=d' and then the zone
                // 'CN=Z,DC=d'.
                var compZoneDn = DirectoryServices.GetParentDN(comp.ScpDn);
                if (string.IsNullOrEmpty(compZoneDn))
                {
                    continue;
                }

                var zoneDn = DirectoryServices.GetParentDN(compZoneDn);
                ZoneTreeNode zone;
                // A zone already in the cache is not read again, and an empty zoneDn skips the
                // lookup.
                if (!string.IsNullOrEmpty(zoneDn)
                        && !effUserSearcher.InternalCache.Zones.TryGetValue(zoneDn, out zone))
                {
                    DirectoryEntry de = null;
                    try
                    {
                        de = effUserSearcher.Session.GetDirectoryEntry(zoneDn, attrs);
                        var displayName = DirectoryEntryEx.GetProperties(de, "displayName").Value as string;
                        if (string.IsNullOrEmpty(displayName)
                                || (!displayName.Equals("$CimsZoneVersion6", StringComparison.OrdinalIgnoreCase)
                                    && !displayName.Equals("$CimsZoneVersion7", StringComparison.OrdinalIgnoreCase)
                                    && !displayName.Equals("$CimsZoneVersion9", StringComparison.OrdinalIgnoreCase)))
                        {
                            // This continue still runs the finally block that disposes the entry.
                            continue;
                        }

                        var info = ZoneInfo.Create(de);
                        zone = new ZoneTreeNode(effUserSearcher, info, ZoneTreeNodeType.UserEffective);
                        effUserSearcher.InternalCache.Zones.Add(zone);
                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                    {
                        // The failure is recorded in Zones under the DN, and the computer stays in
                        // ManagedComputers.
                        effUserSearcher.InternalCache.Zones.AddEmpty(zoneDn);
                        Trace.Warning(
                           string.Format(
                            "TreeHelper.CacheWindowsComputerContainingTreeNodes: Failed to get zone {0}",
                            zoneDn),
                           ex);
                    }
                    finally
                    {
                        if (de != null)
                        {
                            de.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Links every cached zone upward. For each node it looks up the parent's GUID in the
        /// cache; a cached parent is linked and ends the walk. Otherwise the parent is read with
        /// GetParent, cached as UserAncestor, and the walk continues from it. A parent that cannot
        /// be read ends the walk, because parentZoneNode is then null.
        /// </summary>
        private static void ExpandWindowsAncestorTreeNodes(EffectiveUserSearcher effUserSearcher)
        { 
            // ToList takes a snapshot because new ancestor nodes are added to the cache during the
            // loop. Those nodes are walked from as part of the chain that created them.
            foreach (ZoneTreeNode zoneNode in effUserSearcher.InternalCache.Zones.ToList())
            {
                // check if the parent is in the tree.  stop when it is or we reached the root
                var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Only the starting zone's key is in seenIds, so the loop condition stops just a
                // parent id that points back to the starting zone.
                seenIds.Add(string.Format("{0}@{1}", zoneNode.Zone.Id, DirectoryServices.GetDomainNameFromDN(zoneNode.Zone.Dn)));
                ZoneTreeNode parentZoneNode;
                for (var itemTn = zoneNode; 
                    itemTn != null && !string.IsNullOrEmpty(itemTn.Zone.ParentId) && !seenIds.Contains(itemTn.Zone.ParentId); 
                    itemTn = parentZoneNode)
                {
                    try
                    {
                        // A ParentId without '@' still yields one part, so the GUID parse runs on
                        // the whole id.
                        var parts = itemTn.Zone.ParentId.Split(new[] { '@' }, 2);
                        Guid parentGuid = new Guid(parts[0]);
                        if (effUserSearcher.InternalCache.Zones.TryGetValue(parentGuid, out parentZoneNode)
                                && parentZoneNode != null)
                        {
                            itemTn.Parent = parentZoneNode;
                            parentZoneNode.ChildZones.Add(itemTn);
                            break;
                            // parent was already in our cache, we are done, otherwise we'll add this parent to the tree and then start over for it.
                        }
                    }
                    catch (FormatException)
                    {
                        parentZoneNode = null;          // Bad parentId string.  Ignore it.
                    }
                    catch (OverflowException)
                    {
                        parentZoneNode = null;          // Bad parentId string.  Ignore it.
                    }

                    string errorMessage;
                    // Reached when the parent is not cached or its GUID is malformed. errorMessage
                    // is not used.
                    ZoneInfo parentZoneInfo = GetParent(effUserSearcher.Session, itemTn.Zone.ParentId, out errorMessage);
                    if (parentZoneInfo != null)
                    {
                        parentZoneNode = new ZoneTreeNode(effUserSearcher, parentZoneInfo, ZoneTreeNodeType.UserAncestor);
                        itemTn.Parent = parentZoneNode;
                        parentZoneNode.ChildZones.Add(itemTn);

                        effUserSearcher.InternalCache.Zones.Add(parentZoneNode);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the Windows computer SCP filter, attributes and subtree scope to a searcher
        /// whose base the caller chose, and returns the full result collection. The caller disposes
        /// the collection together with the searcher.
        /// </summary>
        private static SearchResultCollection GetWindowsScpResults(Session session, DirectorySearcherEx searcher)
        {
            searcher.PropertiesToLoad.AddRange(ManagedComputerInfo.WindowsScpRequiredAttributes);
            searcher.SearchScope = SearchScope.Subtree;
            searcher.SearchFilter = SearchFilter.And(
                SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"),
                SearchFilter.EqualityMatch("displayName", "$CimsWindowsComputerVersion1"));

            return searcher.FindAll();
        }
    }
}
