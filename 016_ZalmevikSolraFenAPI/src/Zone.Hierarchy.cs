/*
 * Part of the Zone class. It lists unix profiles straight from the directory without loading the
 * zone, finds and sets a hierarchical zone's parent, and exposes zone default settings that are
 * kept as string values in the Data attribute map. Parent resolution turns the stored
 * "guid@domain" link into a filter, searches the global catalog first and a domain controller
 * second through SearchGcThenDc, and caches the result in m_parent. Most default settings are
 * pairs: an Is...Defined flag that can only be cleared, and a value property that writes the
 * attribute. Several of these share one attribute, so writing one changes what the others read.
 * InitNssVariables fills m_nssVars from m_data, and SaveNssVariables later writes that dictionary
 * back into a CimsData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Zone object
    /// </summary>
    public partial class Zone : IZoneImportXml, IHierarchicalZone, IZone
    {
        #region Quick Profiles

        /// <summary>
        /// Return user unix profiles without a zone load
        /// </summary>
        public IEnumerable<QuickUserUnixProfile> QuickUserUnixProfiles
        {
            // Runs lazily, as an iterator: nothing is searched until the caller starts
            // enumerating. Each result becomes one QuickUserUnixProfile, and results for which
            // Create returns null are skipped.
            get
            {
                DirectorySearcherEx searcher;

                // An SFU zone reads from a DC of SFUDomain using the connection's credentials. It
                // searches the whole subtree for user objects whose msSFU30NisDomain equals this
                // zone's NISDomain.
                if(IsSFU)
                {
                    searcher = new DirectorySearcherEx(m_cims.GetDcOnDomain(SFUDomain), m_cims.UserName, m_cims.Password);
                    searcher.Target = DirectorySearcherEx.TargetType.DC;
                    searcher.PropertiesToLoad.Add("msSFU30NisDomain");
                    searcher.PropertiesToLoad.Add(ADOBJECT_ATTRIBUTE_OBJECTGUID);
                    searcher.SearchScope = SearchScope.Subtree;
                    searcher.SearchFilter = SearchFilter.And(
                        SearchFilter.EqualityMatch("objectCategory", "user"),
                        SearchFilter.EqualityMatch("objectClass", "user"),
                        SearchFilter.EqualityMatch("msSFU30NisDomain", NISDomain)
                        );
                    searcher.CacheResults = false;
                }
                else  //Public -- local domain (does not match IsLocal)
                {

                    //fetch the objects, which can be both native users and unix user profiles
                    searcher = new DirectorySearcherEx(GetUsersContainer());
                    // Other zones look only at the direct children of the zone's users container,
                    // so profiles in nested containers are not returned.
                    searcher.SearchScope = SearchScope.OneLevel;
                    // The filter depends on the zone schema. Pairs of schema values share one
                    // filter builder. Any schema not listed falls back to a filter that matches
                    // only objects where Name is absent.
                    if (Schema == ZoneSchema.Dynamic_Schema_2_0 || Schema == ZoneSchema.Dynamic_Schema_3_0) // dalrivik 2.0
                        searcher.SearchFilter = DALRIVIK20.UserUnixProfile.GetSearchFilter();
                    else if (Schema == ZoneSchema.DALRIVIK_RFC_2307 || Schema == ZoneSchema.DALRIVIK_RFC_2307_2) // dalrivik-rfc2307
                        searcher.SearchFilter = DALRIVIK30.UserUnixProfile.GetSearchFilter();
                    else if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
                        searcher.SearchFilter = DALRIVIK50.UserUnixProfile.GetSearchFilter(Schema);
                    else
                        searcher.SearchFilter = SearchFilter.Not(SearchFilter.Present("Name"));

                    // Only the GUID, keywords and managedBy are requested, which keeps each result
                    // small. msSFU30NisDomain is not requested on this path.
                    searcher.PropertiesToLoad.Add(ADOBJECT_ATTRIBUTE_OBJECTGUID);
                    searcher.PropertiesToLoad.Add("keywords");
                    searcher.PropertiesToLoad.Add("managedBy");
                    searcher.CacheResults = false;
                }

                if (searcher != null)
                {
                    // The using block disposes the result collection when enumeration ends, and
                    // also when the caller stops early, because disposing the iterator runs this
                    // block's cleanup.
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult sr in results)
                        {
                            // The presence of any msSFU30NisDomain value decides the second Create
                            // argument. That value is true for SFU-style entries and false for all
                            // others.
                            if (DirectoryEntryEx.GetProperties(sr, "msSFU30NisDomain") != null && DirectoryEntryEx.GetProperties(sr, "msSFU30NisDomain").Count > 0)
                            {
                                QuickUserUnixProfile quickProfile = QuickUserUnixProfile.Create(sr, true);
                                if (quickProfile != null)
                                    yield return quickProfile;
                            }
                            else
                            {
                                QuickUserUnixProfile quickProfile = QuickUserUnixProfile.Create(sr, false);
                                if (quickProfile != null)
                                    yield return quickProfile;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Return group unix profiles without a zone load
        /// </summary>

        public IEnumerable<QuickGroupUnixProfile> QuickGroupUnixProfiles
        {
            // Mirrors QuickUserUnixProfiles, but searches for group objects and the groups
            // container and builds QuickGroupUnixProfile objects. Any change to one property's
            // filters probably belongs in the other as well.
            get
            {
                DirectorySearcherEx searcher;

                if(IsSFU)
                {
                    searcher = new DirectorySearcherEx(m_cims.GetDcOnDomain(SFUDomain), m_cims.UserName, m_cims.Password);
                    searcher.Target = DirectorySearcherEx.TargetType.DC;
                    searcher.PropertiesToLoad.Add("msSFU30NisDomain");
                    searcher.PropertiesToLoad.Add(ADOBJECT_ATTRIBUTE_OBJECTGUID);
                    searcher.SearchScope = SearchScope.Subtree;
                    searcher.SearchFilter = SearchFilter.And(
                        SearchFilter.EqualityMatch("objectCategory", "group"),
                        SearchFilter.EqualityMatch("objectClass", "group"),
                        SearchFilter.EqualityMatch("msSFU30NisDomain", NISDomain)
                        );
                    searcher.CacheResults = false;
                }
                else  //Public -- local domain (does not match IsLocal)
                {
                    //fetch the objects, which can be both native groups and unix group profiles
                    searcher = new DirectorySearcherEx(GetGroupsContainer());
                    searcher.SearchScope = SearchScope.OneLevel;
                    if (Schema == ZoneSchema.Dynamic_Schema_2_0 || Schema == ZoneSchema.Dynamic_Schema_3_0)
                        searcher.SearchFilter = DALRIVIK20.GroupUnixProfile.GetSearchFilter();
                    else if (Schema == ZoneSchema.DALRIVIK_RFC_2307 || Schema == ZoneSchema.DALRIVIK_RFC_2307_2)
                        searcher.SearchFilter = DALRIVIK30.GroupUnixProfile.GetSearchFilter();
                    else if (Schema == ZoneSchema.DALRIVIK_RFC_2307_3 || Schema == ZoneSchema.Dynamic_Schema_5_0)
                        searcher.SearchFilter = DALRIVIK50.GroupUnixProfile.GetSearchFilter(Schema);
                    else
                        searcher.SearchFilter = SearchFilter.Not(SearchFilter.Present("Name"));

                    searcher.PropertiesToLoad.Add(ADOBJECT_ATTRIBUTE_OBJECTGUID);
                    searcher.PropertiesToLoad.Add("keywords");
                    searcher.PropertiesToLoad.Add("managedBy");
                    searcher.CacheResults = false;
                }

                if (searcher != null)
                {
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult sr in results)
                        {
                            // The Create flag is chosen the same way as for users: it is true only
                            // when the result carries at least one msSFU30NisDomain value.
                            if (DirectoryEntryEx.GetProperties(sr, "msSFU30NisDomain") != null && DirectoryEntryEx.GetProperties(sr, "msSFU30NisDomain").Count > 0)
                            {
                                QuickGroupUnixProfile quickProfile = QuickGroupUnixProfile.Create(sr, true);
                                if (quickProfile != null)
                                    yield return quickProfile;
                            }
                            else
                            {
                                QuickGroupUnixProfile quickProfile = QuickGroupUnixProfile.Create(sr, false);
                                if (quickProfile != null)
                                    yield return quickProfile;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Return computer unix profiles without a zone load
        /// </summary>
        public IEnumerable<QuickComputerUnixProfile> QuickComputers
        {
            // Unlike users and groups, there is no SFU branch here, so every zone type searches
            // its computers container the same way.
            get
            {

                DirectorySearcherEx searcher = new DirectorySearcherEx(GetComputersContainer());
                searcher.SearchScope = SearchScope.OneLevel;
                // A computer profile is recognised only by this exact schema-version value on a
                // direct child of the computers container.
                searcher.SearchFilter = SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_SCHEMA_VERSION, "$CimsComputerVersion2");
                searcher.PropertiesToLoad.Add(ADOBJECT_ATTRIBUTE_OBJECTGUID);
                searcher.PropertiesToLoad.Add("keywords");
                searcher.PropertiesToLoad.Add("managedBy");
                searcher.CacheResults = false;

                // Results for which QuickComputerUnixProfile.Create returns null are skipped. The
                // collection is disposed when enumeration ends or stops early.
                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult sr in results)
                    {
                        QuickComputerUnixProfile quickProfile = QuickComputerUnixProfile.Create(sr);
                        if (quickProfile != null)
                            yield return quickProfile;
                    }
                }
            }
        }
        #endregion Quick Profiles


        /// <summary>
        /// Reads a binary SID attribute from a DirectoryEntry and returns null when the value is
        /// null. Only COM failures are wrapped in ApplicationException; any other failure, such as
        /// a bad cast, passes through unchanged.
        /// </summary>
        private static SecurityIdentifier GetSidProperty(DirectoryEntry de, String attr)
        {
            SecurityIdentifier sid = null;

            // we need to refresh the cache before accessing the properties
            // this is only done once per request
            try
            {
                // RefreshCache is called only for the one attribute, and only when it is missing
                // from the property cache, so an already cached value costs no extra server round
                // trip.
                if (!de.Properties.Contains(attr))
                    de.RefreshCache(new string[] { attr });

                // The value must be a byte array holding a binary SID, which is parsed starting at
                // offset 0.
                byte[] rawSid = (byte[])de.Properties[attr].Value;

                sid = rawSid != null ? new SecurityIdentifier(rawSid, 0) : null;

            }
            catch (COMException e)
            {
                throw new ApplicationException("Failed to laod security identifier", e);
            }

            return sid;
        }

        /// <summary>
        /// Overload for search results. It takes only the first value of the attribute and returns
        /// null when the result holds no value for it.
        /// </summary>
        private static SecurityIdentifier GetSidProperty(SearchResult result, String attr)
        {
            SecurityIdentifier sid = null;
            try
            {
                if (result.Properties[attr].Count > 0)
                {
                    byte[] rawSid = (byte[])result.Properties[attr][0];
                    sid = rawSid != null ? new SecurityIdentifier(rawSid, 0) : null;
                }
            }
            catch (COMException e)
            {
                throw new ApplicationException("Failed to load security identifier", e);
            }
            return sid;
        }

        /// <summary>
        /// Builds the parent-link text that is stored in ATTRIBUTE_PARENT_LINK. The Parent getter
        /// later splits this text on "@" to rebuild a search for the zone.
        /// </summary>
        internal static string GetParentLinkFromDirectoryEntry(DirectoryEntry de)
        {
            // Guid.ToString uses the default hyphenated lowercase form. For example, an entry in a
            // domain gives "<guid>@<domain>".
            string objectGuid = de.Guid.ToString();
            string domain = DirectoryServices.GetDomainNameFromLdapPath(de.Path);
            return String.Format("{0}@{1}", objectGuid, domain);
        }

        /// <summary>
        /// Raise an exception if property is not supported in non-hierarchical zone
        /// </summary>
        /// <param name="title">The title of the error message if it occurs</param>
        internal void AssertNonNGZone(string title)
        {
            // Used by members that make sense only on a zone that is not hierarchical. The title
            // becomes the start of the exception message.
            if (IsHierarchical)
                throw new InvalidOperationException(string.Format("{0} is not support on hierarchical zone", title));
        }

        /// <summary>
        /// Raise an exception if property is not supported in hierarchical zone
        /// </summary>
        /// <param name="title">The title of the error message if it occurs</param>
        internal void AssertNGZone(string title)
        {
            // Guard called by the hierarchical-only members below, so reading or writing them on
            // any other zone type throws InvalidOperationException.
            if (!IsHierarchical)
                throw new InvalidOperationException(string.Format("{0} is not support on this zone type", title));
        }


        /// <summary>
        /// Init custom nss variables dictionary
        /// </summary>
        private void InitNssVariables()
        {
            // Replaces any previous dictionary, so every call rebuilds it from the current m_data.
            // Variables are the keys that start with "%".
            m_nssVars = new Dictionary<string, string>();
            foreach (var key in m_data.Keys)
            {
                if (key.StartsWith("%"))
                {
                    // The "%" prefix is dropped, so a key "%X" becomes variable "X". Keys in
                    // m_data are unique, so Add cannot hit a duplicate name. A value that is not a
                    // string is stored as null.
                    string varName = key.Substring(1);
                    string value = m_data[key].Value as string;
                    m_nssVars.Add(varName, value);
                }
            }
        }

        /// <summary>
        /// Save custom nss variables dictionary back
        /// </summary>
        /// <param name="data"></param>
        private void SaveNssVariables(ref CimsData data)
        {
            // Zones that are not hierarchical leave data untouched, even if m_nssVars has entries.
            if (!IsHierarchical)
                return;

            // remove all nss variables first
            List<string> varsInData = new List<string>();
            // Matching keys are collected into a separate list first and removed afterwards. This
            // avoids changing data while its Keys are being enumerated. Removing every old
            // variable means a variable deleted from m_nssVars does not survive in data.
            foreach (var key in data.Keys)
            {
                if (key.StartsWith("%", StringComparison.InvariantCultureIgnoreCase))
                    varsInData.Add(key);
            }
            foreach (var key in varsInData)
            {
                data.Remove(key);
            }

            // save all custom nss variables back
            foreach (var key in m_nssVars.Keys)
            {
                // The "%" prefix is put back, so the keys round-trip with InitNssVariables. For
                // example, "X" is written as "%X".
                string keyWithPrefix = $"%{key}";
                data[keyWithPrefix].Value = m_nssVars[key];
            }
        }


        /// <summary>
        /// Searches the global catalog first and falls back to a subtree search on the given DC
        /// when the catalog returns nothing or fails. The failures caught are NoGcException,
        /// ApplicationException and COMException. The method can return null when both searches
        /// throw. When the catalog search returns an empty collection and the DC search throws, it
        /// returns that empty collection instead. Callers must therefore check both null and Count.
        /// </summary>
        private static SearchResultCollection SearchGcThenDc(Gc gc, string server, string username, string pwd, ISearchFilter filter, string[] properties)
        {
            Trace.Information("search gc with filter: {0}", filter.ToString());

            SearchResultCollection ret = null;
            DirectorySearcherEx searcher = null;
            bool foundInGc = false;

            try
            {
                // The catalog search uses the same server, credentials and properties as the
                // fallback; only Target and the Gc object differ.
                searcher = new DirectorySearcherEx(server, username, pwd);
                searcher.SearchFilter = filter;
                searcher.Target = DirectorySearcherEx.TargetType.GC;
                searcher.SearchScope = SearchScope.Subtree;
                searcher.Gc = gc;
                searcher.PropertiesToLoad.AddRange(properties);
                ret = searcher.FindAll();
                // The loop only tests whether at least one result exists, and stops at the first
                // one.
                foreach (SearchResult res in ret)
                {
                    foundInGc = true;
                    break;
                }
            }
            catch (NoGcException ex)
            {
                // A missing catalog is logged only on its first occurrence, which keeps repeated
                // lookups from filling the trace.
                if (ex.IsFirstException)
                    Trace.Information("Unable to find in gc: {0}", ex.Message);
            }
            catch (ApplicationException ex)
            {
                Trace.Information("Unable to find in gc: {0}", ex);
            }
            catch (COMException ex)
            {
                Trace.Information("Unable to find in gc: {0}", ex);
            }
            finally
            {
                // The catalog searcher is disposed before the fallback, because the same variable
                // is reused for the DC searcher.
                if(searcher != null)
                   searcher.Dispose();
            }

            // Taken both when the catalog search threw and when it found nothing. If the DC search
            // succeeds, ret is replaced by the DC results.
            if(!foundInGc)
            {
                Trace.Information("fallback to load from DC with filter {0}", filter.ToString());
                try
                {
                    searcher = new DirectorySearcherEx(server, username, pwd);
                    searcher.SearchFilter = filter;
                    searcher.Target = DirectorySearcherEx.TargetType.DC;
                    searcher.SearchScope = SearchScope.Subtree;
                    searcher.PropertiesToLoad.AddRange(properties);
                    ret = searcher.FindAll();
                }
                catch (ApplicationException ex)
                {
                    Trace.Information("Unable to find in DC: {0}", ex);
                }
                catch (COMException ex)
                {
                    Trace.Information("Unable to find in DC: {0}", ex);
                }
                finally
                {
                    if(searcher != null)
                    searcher.Dispose();
                }
            }
            return ret;
        }

        #region IHierarchicalSupport Members
        /// <summary>
        /// Hierarchical zones only. The getter caches the resolved parent in m_parent and resolves
        /// it again only when the cached parent's link no longer matches the stored attribute.
        /// </summary>
        public IHierarchicalZone Parent
        {
            get
            {
                AssertNGZone("Parent zone");
                // This stays null when nothing is cached. A stored non-null link then never equals
                // it, so a failed lookup is retried on every read.
                string parentFromDE = null;
                if (m_parent != null)
                {
                    parentFromDE = GetParentLinkFromDirectoryEntry(m_parent.GetDirectoryEntry());
                }
                // The comparison is exact and case-sensitive, unlike the setter's comparison. When
                // the attribute is null and nothing is cached, the values are equal and null is
                // returned without a search.
                if (!Object.Equals(parentFromDE, Data[ATTRIBUTE_PARENT_LINK].Value))
                {
                    string parentInfo = (string)Data[ATTRIBUTE_PARENT_LINK].Value;
                    parentFromDE = parentInfo;

                    // Empty parts are dropped. "<guid>@<domain>" gives two parts, text without "@"
                    // gives only a guid, and "" gives no parts at all, leaving both guid and
                    // domain null.
                    string[] parentInfos = parentInfo.Split(new string[] { "@" }, StringSplitOptions.RemoveEmptyEntries);
                    string guid = ((parentInfos.Length != 0) ? parentInfos[0] : null);
                    string domain = ((parentInfos.Length > 1) ? parentInfos[1] : null);

		            // The cache is cleared before the search, so a link that fails to parse or
		            // find anything leaves Parent null.
		            m_parent = null;
                    if (!String.IsNullOrEmpty(parentInfo))
                    {
                        SearchResultCollection results = null;
                        try
                        {
                            Trace.Information("loading parent zone of {0} with link {1} ", FullName, parentInfo);
                            // Construct search filter
                            string dcName = m_cims.GetDcOnDomain(domain);
                            // new Guid throws FormatException for text that is not a GUID. That
                            // exception is caught below and the parent stays null.
                            Guid zoneGuid = new Guid(guid);
                            ISearchFilter filter = SearchFilter.And(m_cims.GetHZoneSearchFilter(), SearchFilter.EqualityMatch("objectGuid", zoneGuid.ToByteArray()));
                            // The filter combines the hierarchical-zone filter with an exact match
                            // on the binary objectGuid. No extra properties are requested, because
                            // only the entry itself is needed.
                            results = SearchGcThenDc(m_cims.Gc, dcName, m_cims.UserName, m_cims.Password, filter, new string[] { });

                            if (results != null && results.Count > 0)
                            {
                                // Only the first match is used. It is converted from a catalog
                                // entry to an LDAP entry before the Zone is built.
                                DirectoryEntry de = m_cims.GcToLdap(results[0].GetDirectoryEntry());
                                m_parent = new Zone(de, m_cims);
                            }
                        }
                        catch (System.FormatException fe)
                        {
                            // Parse failures are logged as warnings rather than thrown. A bad link
                            // therefore reads as no parent, which is the case IsOrphanChildZone
                            // reports.
                            Trace.Warning("Failed to parse parent zone: " + parentFromDE, fe);
                        }
                        catch (System.OverflowException of)
                        {
                            Trace.Warning("Failed to parse parent zone: " + parentFromDE, of);
                        }
                        finally
                        {
                            if (results != null)
                                results.Dispose();
                        }
                    }
                }
                return m_parent;
            }
            // Setting null clears the link. A non-null parent is refused for SFU zones.
            set
            {
                AssertNGZone("Parent zone");
                if (value != null && IsSFU)
                    throw new ApplicationException("SFU zone cannot be a child zone.");

                // When a parent is already cached, the new value is first checked to be
                // hierarchical. The link is rewritten only if it differs, compared
                // case-insensitively, so setting the same parent again changes nothing.
                if (m_parent != null && value != null)
                {

                    ((Zone)value).AssertNGZone("Parent Zone Value");
                    string parentFromValue = GetParentLinkFromDirectoryEntry(value.GetDirectoryEntry());
                    if (String.Compare(GetParentLinkFromDirectoryEntry(m_parent.GetDirectoryEntry()), parentFromValue, true) != 0)
                    {
                        Data[ATTRIBUTE_PARENT_LINK].Value = parentFromValue;
                        m_parent = value;
                    }
                }
                else
                {
                    // With no cached parent, or when clearing, the link and the cache are always
                    // overwritten. A null value stores a null link.
                    string parentLink = (value == null ? null : GetParentLinkFromDirectoryEntry(value.GetDirectoryEntry()));
                    Data[ATTRIBUTE_PARENT_LINK].Value = parentLink;
                    m_parent = value;
                }
            }
        }

        /// <summary>
        /// Hierarchical zones only. It throws ApplicationException when the zone's directory entry
        /// can no longer be obtained; otherwise it wraps that entry and the connection in
        /// ChildZones.
        /// </summary>
        public IEnumerable GetChildZones()
        {
            AssertNGZone("get child zones");
            DirectoryEntry de = GetDirectoryEntry();
            // this may mean that the zone's been removed exceptionally.
            if (de == null)
            {
                throw new ApplicationException(String.Format(System.Globalization.CultureInfo.InvariantCulture, "Cannot find zone {0} in the server, it may have been removed or the server may not be available.", FullName));
            }
            return new ChildZones(m_cims, de);
        }

        #region IsChild status

        /// <summary>
        /// Determine whether the zone is a child zone, that is, whether it has a parent link.
        /// Zones whose description refers to this zone as parent are its children, so they do
        /// not make it a child.
        /// </summary>
        public bool IsChild
        {
            get
            {
                AssertNGZone("IsChild");
                // Only the link text is checked. A zone whose link points to a missing parent
                // still counts as a child; see IsOrphanChildZone.
                return !String.IsNullOrEmpty(Data[ATTRIBUTE_PARENT_LINK].Value as string);
            }
        }

        /// <summary>
        /// Determine if the zone is an orphan child zone
        ///
        /// It is an orphan zone, if its parentLink is not empty and the parent does not exist
        /// </summary>
        public bool IsOrphanChildZone
        {
            get
            {
                AssertNGZone("IsOrphanChildZone");

                string parentLink = Data[ATTRIBUTE_PARENT_LINK].Value as string;
                bool isOrphan = false;
                // Reading Parent may run the catalog and DC search. A link whose GUID cannot be
                // parsed also makes Parent null, so such a zone counts as an orphan.
                if (!String.IsNullOrEmpty(parentLink) && Parent == null)
                {
                    isOrphan = true;
                }

                return isOrphan;
            }
        }
        #endregion IsChild status
        #endregion IHierarchicalSupport Members

        #region ISupportUsePrivateGroup members
        /// <summary>
        /// An empty string counts as undefined. The setter accepts only false, which clears the
        /// attribute; a real value must be set through NextGid.
        /// </summary>
        public bool IsNextGidDefined
        {
            get
            {
                return !String.IsNullOrEmpty(Data[ATTRIBUTE_GID_NEXT].Value as string);
            }
            set
            {
                if (value)
                    throw new InvalidOperationException("Call NextGid to set the value directly.");

                Data[ATTRIBUTE_GID_NEXT].Value = null;
            }
        }

        public bool IsNextUidDefined
        {
            get
            {
                return !String.IsNullOrEmpty(Data[ATTRIBUTE_UID_NEXT].Value as string);
            }
            set
            {
                if (value)
                    throw new InvalidOperationException("Call NextUid to set the value directly.");

                Data[ATTRIBUTE_UID_NEXT].Value = null;
            }
        }

        /// <summary>
        /// UseNextUid, UseAutoUid, UseAppleUid and UidCustomAttribute all share
        /// ATTRIBUTE_DEFAULT_UID, so at most one of the flag properties reads true. The match
        /// ignores case.
        /// </summary>
        public bool UseNextUid
        {
            get
            {
                var uidDesc = Data[ATTRIBUTE_DEFAULT_UID].Value as string;
                return !String.IsNullOrEmpty(uidDesc) && uidDesc.Equals(UID_NEXT, StringComparison.InvariantCultureIgnoreCase);
            }
            set
            {
                // Setting any of these flags to false clears the shared attribute, whatever mode
                // it held. For example, UseAutoUid = false while UID_NEXT is stored also turns
                // UseNextUid off.
                Data[ATTRIBUTE_DEFAULT_UID].Value = (value ? UID_NEXT : null);
            }
        }

        public bool UseNextGid
        {
            get
            {
                var gidDesc = Data[ATTRIBUTE_DEFAULT_GROUP_GID].Value as string;
                return !String.IsNullOrEmpty(gidDesc) && gidDesc.Equals(GID_NEXT, StringComparison.InvariantCultureIgnoreCase);
            }
            set
            {
                Data[ATTRIBUTE_DEFAULT_GROUP_GID].Value = (value ? GID_NEXT : null);
            }
        }

        public bool UseAutoUid
        {
            get
            {
                var uidDesc = Data[ATTRIBUTE_DEFAULT_UID].Value as string;
                return !String.IsNullOrEmpty(uidDesc) && uidDesc.Equals(AUTO_SID, StringComparison.InvariantCultureIgnoreCase);
            }
            set
            {
                Data[ATTRIBUTE_DEFAULT_UID].Value = (value ? AUTO_SID : null);
            }
        }

        public bool UseAppleUid
        {
            get
            {
                var uidDesc = Data[ATTRIBUTE_DEFAULT_UID].Value as string;
                return !String.IsNullOrEmpty(uidDesc) && uidDesc.Equals(AUTO_GUID, StringComparison.InvariantCultureIgnoreCase);
            }
            set
            {
                Data[ATTRIBUTE_DEFAULT_UID].Value = (value ? AUTO_GUID : null);
            }
        }

        /// <summary>
        /// The value is stored as bool.ToString text ("True" or "False") and read back with
        /// CimsData.ParseBool. A missing or non-string value reads as false.
        /// </summary>
        public bool UseRfcAttributeUid
        {
            get
            {
                return (Data[ATTRIBUTE_DEFAULT_UID_USERFC].Value is string
                    && CimsData.ParseBool(Data[ATTRIBUTE_DEFAULT_UID_USERFC].Value as string, ATTRIBUTE_DEFAULT_UID_USERFC));
            }
            set
            {
                Data[ATTRIBUTE_DEFAULT_UID_USERFC].Value = value.ToString();
            }
        }

        /// <summary>
        /// Get or set zone settings for getting UID from a user custom attribute.
        ///
        /// Setting this value to null or empty string means not using a custom attribute.
        /// </summary>
        public string UidCustomAttribute
        {
            // Returns the raw shared attribute, so it can also return the UID_NEXT, AUTO_SID or
            // AUTO_GUID markers.
            get
            {
                return Data[ATTRIBUTE_DEFAULT_UID].Value as string;
            }
            set
            {
                // AUTO_SID is kept only on an exact, case-sensitive match. Any other value is kept
                // only when it is non-empty and matches CHECK_CUSTOM_ATTRIBUTE_PATTERN. A value
                // that fails the pattern clears the setting rather than throwing.
                Data[ATTRIBUTE_DEFAULT_UID].Value = value == AUTO_SID ? AUTO_SID
                                                 : !String.IsNullOrEmpty(value) && Regex.IsMatch(value, CHECK_CUSTOM_ATTRIBUTE_PATTERN) ? value
                                                 : null;
            }
        }

        public bool UseAutoGid
        {
            get
            {
                var gidDesc = Data[ATTRIBUTE_DEFAULT_GROUP_GID].Value as string;
                return !String.IsNullOrEmpty(gidDesc) && gidDesc.Equals(AUTO_SID, StringComparison.InvariantCultureIgnoreCase);
            }
            set
            {
                Data[ATTRIBUTE_DEFAULT_GROUP_GID].Value = (value ? AUTO_SID : null);
            }
        }

        public bool UseAppleGid
        {
            get
            {
                var gidDesc = Data[ATTRIBUTE_DEFAULT_GROUP_GID].Value as string;
                return !String.IsNullOrEmpty(gidDesc) && gidDesc.Equals(AUTO_GUID, StringComparison.InvariantCultureIgnoreCase);
            }
            set
            {
                Data[ATTRIBUTE_DEFAULT_GROUP_GID].Value = (value ? AUTO_GUID : null);
            }
        }

        /// <summary>
        /// The group flags work like the UID ones but on ATTRIBUTE_DEFAULT_GROUP_GID, so
        /// UseNextGid, UseAutoGid and UseAppleGid exclude one another, and setting any of them
        /// false clears that shared attribute.
        /// </summary>
        public bool UseRfcAttributeGid
        {
            get
            {
                return (Data[ATTRIBUTE_DEFAULT_GROUP_GID_USERFC].Value is string
                    && CimsData.ParseBool(Data[ATTRIBUTE_DEFAULT_GROUP_GID_USERFC].Value as string, ATTRIBUTE_DEFAULT_GID_USERFC));
            }
            set
            {
                Data[ATTRIBUTE_DEFAULT_GROUP_GID_USERFC].Value = value.ToString();
            }
        }

        /// <summary>
        /// Reports only whether ATTRIBUTE_DEFAULT_GID holds non-empty text. UseAutoPrivateGroup
        /// throws unless this is true.
        /// </summary>
        public bool IsUseAutoPrivateGroupDefined
        {
            get
            {
                AssertNGZone("Is Use Auto Private Group Defined");
                return !String.IsNullOrEmpty(Data[ATTRIBUTE_DEFAULT_GID].Value as string);
            }
            set
            {
                AssertNGZone("Is Use Auto Private Group Defined");
                if (value)
                    throw new InvalidOperationException("Set the value to UseAutoPrivateGroup directly.");

                Data[ATTRIBUTE_DEFAULT_GID].Value = null;
            }
        }

        public bool UseAutoPrivateGroup
        {
            get
            {
                AssertNGZone("Use Auto Private Group");
                string str = Data[ATTRIBUTE_DEFAULT_GID].Value as string;

                // The default of -1 is not used as a fallback, because empty and non-numeric
                // values throw before the comparison.
                long gid = -1; // default, specifies using private group automatically

                if (String.IsNullOrEmpty(str))
                    throw new InvalidOperationException("UseAutoPrivateGroup is undefined. Check IsUseAutoPrivateGroupDefined before reading this property");

                // A number other than -1, such as "500", returns false. The same text makes
                // IsUserDefaultPrimaryGroupDefined true.
                if (!long.TryParse(str, out gid))
                    throw new System.FormatException("invalid defaultgid format " + str);

                return gid == -1;
            }
            set
            {
                AssertNGZone("Use Auto Private Group");
                // True stores "-1". False clears the attribute, after which both
                // IsUseAutoPrivateGroupDefined and IsUserDefaultPrimaryGroupDefined read false.
                Data[ATTRIBUTE_DEFAULT_GID].Value = (value ? "-1" : null);
            }
        }

        public bool UseRfcAttributePrimaryGroup
        {
            get
            {
                return (Data[ATTRIBUTE_DEFAULT_GID_USERFC].Value is string
                    && CimsData.ParseBool(Data[ATTRIBUTE_DEFAULT_GID_USERFC].Value as string, ATTRIBUTE_DEFAULT_GID_USERFC));
            }
            set
            {
                Data[ATTRIBUTE_DEFAULT_GID_USERFC].Value = value.ToString();
            }
        }
        #endregion ISupportUsePrivateGroup members

        #region IChannelSupportCore members

        /// <summary>
        /// Check if trusted cloud URL is defined in the zone
        /// </summary>
        public bool IsTrustedCloudUrlDefined
        {
            get
            {
                AssertNGZone("IsTrustedCloudUrlDefined");
                // Only null counts as undefined, so an empty string stored here still reads as
                // defined. The setter accepts only false, which clears the value.
                return Data[ATTRIBUTE_CLOUD_URL].Value != null;
            }
            set
            {
                AssertNGZone("IsTrustedCloudUrlDefined");
                if (value)
                    throw new InvalidOperationException("Call TrustedCloudUrl to set a value");
                Data[ATTRIBUTE_CLOUD_URL].Value = null;
            }
        }
        #endregion IChannelSupportCore members

        #region NIS default

        public bool IsGroupDefaultNameDefined
        {
            get
            {
                AssertNGZone("IsGroupDefaultNameDefined");
                // These NIS default flags all follow one rule: defined means the attribute is not
                // null, and setting false clears it. Setting true throws, pointing to the matching
                // value property.
                return Data[ATTRIBUTE_DEFAULT_GROUP_NAME].Value != null;
            }
            set
            {
                AssertNGZone("IsGroupDefaultNameDefined");
                if (value)
                    throw new InvalidOperationException("Call GroupDefaultName to set a value");
                Data[ATTRIBUTE_DEFAULT_GROUP_NAME].Value = null;
            }
        }

        public bool IsUserDefaultNameDefined
        {
            get
            {
                AssertNGZone("IsUserDefaultNameDefined");
                return Data[ATTRIBUTE_DEFAULT_USER_NAME].Value != null;
            }
            set
            {
                AssertNGZone("IsUserDefaultNameDefined");
                if (value)
                    throw new InvalidOperationException("Call UserDefaultName to set a value");
                Data[ATTRIBUTE_DEFAULT_USER_NAME].Value = null;
            }
        }

        public bool IsUserDefaultShellDefined
        {
            get
            {
                AssertNGZone("IsUserDefaultShellDefined");
                return Data[ATTRIBUTE_DEFAULT_SHELL].Value != null;
            }
            set
            {
                AssertNGZone("IsUserDefaultShellDefined");
                if (value)
                    throw new InvalidOperationException("Call DefaultShell to set a value");
                Data[ATTRIBUTE_DEFAULT_SHELL].Value = null;
            }
        }

        public bool IsUserDefaultHomeDirectoryDefined
        {
            get
            {
                AssertNGZone("IsUserDefaultHomeDirectoryDefined");
                return Data[ATTRIBUTE_DEFAULT_HOME_DIRECTORY].Value != null;
            }
            set
            {
                AssertNGZone("IsUserDefaultHomeDirectoryDefined");
                if (value)
                    throw new InvalidOperationException("Call DefaultHomeDirectory to set a value");
                Data[ATTRIBUTE_DEFAULT_HOME_DIRECTORY].Value = null;
            }
        }

        public bool IsUserDefaultPrimaryGroupDefined
        {
            get
            {
                // Unlike the private-group members, this property has no hierarchical-zone check.
                // It reads the same ATTRIBUTE_DEFAULT_GID: "500" counts as defined, while "-1"
                // (auto private group), empty text or text that is not a number does not.
                string str = Data[ATTRIBUTE_DEFAULT_GID].Value as string;

                bool isDefined = false;
                long gid;

                // null means not find
                if (!String.IsNullOrEmpty(str) && Validation.IsValidNumber(str) && long.TryParse(str, out gid))
                {
                    // -1 means auto
                    if (gid != -1)
                        isDefined = true;
                }

                return isDefined;
            }
            set
            {
                // Clearing here also removes any auto-private-group setting, because both share
                // ATTRIBUTE_DEFAULT_GID.
                if (value)
                    throw new InvalidOperationException("Call DefaultPrimaryGroup to set a value");

                Data[ATTRIBUTE_DEFAULT_GID].Value = null;
            }
        }

        public bool IsUserDefaultGecosDefined
        {
            get
            {
                AssertNGZone("IsUserDefaultGecosDefine");
                return Data[ATTRIBUTE_DEFAULT_GECOS].Value != null;
            }
            set
            {
                AssertNGZone("IsUserDefaultGecosDefine");
                if (value)
                    throw new InvalidOperationException("Call UserDefaultGecos to set a value");
                Data[ATTRIBUTE_DEFAULT_GECOS].Value = null;
            }
        }

        public bool IsUserDefaultRoleDefined
        {
            get
            {
                AssertNGZone("IsUserDefaultRoleDefined");
                string roleDN = Data[ATTRIBUTE_DEFAULT_ROLE].Value as string;
                // A stored role DN counts only when LookupUserDefaultRole finds it, so a DN
                // pointing to a missing role reads as undefined while the attribute still holds
                // text.
                return !String.IsNullOrEmpty(roleDN) && LookupUserDefaultRole(roleDN) != null;
            }
            set
            {
                AssertNGZone("IsUserDefaultRoleDefined");
                if (value)
                    throw new InvalidOperationException("Call UserDefaultRole to set a value");
                Data[ATTRIBUTE_DEFAULT_ROLE].Value = null;
            }
        }
        #endregion NIS default
    }
}
