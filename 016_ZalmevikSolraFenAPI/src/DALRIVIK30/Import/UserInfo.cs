/*
 * Holds one pending imported Unix user, kept as a serviceConnectionPoint object with the
 * posixAccount class in a zone's users container, and turns it into a real user profile linked to
 * an Active Directory account. An instance comes from Create for a new record, or from one of the
 * two Retrieve overloads, which read it from a directory search result or from an XML node. Login
 * name, UID, GID, shell and home directory live in the standard posix attributes. Gecos, import
 * source, timestamp, status and candidate reference are packed into the "keywords" attribute
 * through CimsData. The candidate is recorded either as a GUID plus domain or as a DN, never both,
 * and the protected overrides read and write that pair consistently while finding a candidate,
 * grading the record as Ready, Warning or Conflict, creating or updating the pending object, and
 * importing it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.Threading;

namespace Zalmevik.SolraFen.API.DALRIVIK30.Import
{
    /// <summary>
    /// Exposed to COM with no generated class interface, so COM clients reach it only through the
    /// interfaces it implements.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class UserInfo : Zalmevik.SolraFen.API.Import.UserInfoBase
    {
        /// <summary>
        /// Private, so instances come only from Create or the Retrieve overloads.
        /// </summary>
        private UserInfo(Cims cims, Zone zone) : base(cims, zone) { }

        // used when creating a user object in Imports container
        internal static UserInfo Create(Cims cims, Zone zone, string source, DateTime timestamp)
        {
            // Create a UserInfo object only
            UserInfo userInfo = new UserInfo(cims, zone)
            {
                m_importSource = source,
                m_importTime = timestamp
            };

            // No directory object is read or written here.
            return userInfo;
        }

        // used when retrieving a user object from Imports container
        internal static UserInfo Retrieve(Cims cims, Zone zone, SearchResult result)
        {
            // Rebuilds a pending user from a search hit, reading posix attributes directly and
            // everything else from the keywords bag.
            UserInfo userInfo = new UserInfo(cims, zone);
            // The stored DN is later compared with search hits in GetStatus, so that this object
            // does not count as its own duplicate.
            userInfo.m_dn = DirectoryServices.GetDNFromLdapPath(result.Path);
            // GetID throws ApplicationException when no objectGuid bytes are present, which aborts
            // the whole retrieval.
            userInfo.m_id = userInfo.GetID(DirectoryEntryEx.GetProperties(result, "objectGuid"));
            userInfo.m_name = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, "uid"), null);
            // A missing uidNumber becomes -1, which GetStatus then reports as a negative-UID
            // conflict.
            userInfo.m_uid = GetUnsignedIntFromProperty(DirectoryEntryEx.GetProperties(result, "uidNumber"), -1);
            userInfo.m_shell = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, "loginShell"), null);
            userInfo.m_homeDirectory = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, "unixHomeDirectory"), null);
            userInfo.m_gid = GetUnsignedIntFromProperty(DirectoryEntryEx.GetProperties(result, "gidNumber"), -1);
            // The keywords attribute holds the extra fields as keyed entries; UpdateObject writes
            // them under these same keys.
            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(result, "keywords"));
            // A missing or non-string gecos entry yields null through the "as" cast instead of
            // throwing.
            userInfo.m_gecos = cimsData["gecos"].Value as string;
            userInfo.m_importSource = GetStringFromProperty(cimsData["src"], null);
            try {
                // A timestamp that cannot be read is only traced; m_importTime then keeps its
                // prior value and the retrieval goes on.
                userInfo.m_importTime = GetDateTimeFromProperty(cimsData["ts"], DateTime.MinValue);
            }
            catch (ApplicationException e) {
                Util.Trace.Warning(string.Format("Time stamp is not defined for pending user '{0}' in zone '{1}' [Data='{2}']",
                                             userInfo.m_name, zone, (cimsData["ts"].Value as string)), e);
            }

            bool succeeded = false;
            // candidateId is written by UpdateObject as "<guid>@<domain>".
            string data = GetStringFromProperty(cimsData["candidateId"], null);
            if (!string.IsNullOrEmpty(data))
            {
                // The split is capped at two parts, so any later '@' stays in the domain: "g@a@b"
                // gives "g" and "a@b". Text without '@' gives one part and falls back to the DN
                // form.
                string[] parts = data.Split(new char[] { '@' }, 2);
                if (parts.Length == 2)
                {
                    try
                    {
                        // The Guid string constructor throws FormatException or OverflowException
                        // on malformed text; both are traced and leave succeeded false.
                        userInfo.m_candidateGuid = new Guid(parts[0]);
                        userInfo.m_candidateDomain = parts[1];
                        userInfo.m_candidateDN = null;
                        succeeded = true;
                    }
                    catch (FormatException)
                    {
                        Util.Trace.Warning("Invalid candidate GUID for pending user '{0}' in zone '{1}' [Data='{2}']",
                                           userInfo.m_name, zone, parts[0]);
                    }
                    catch (OverflowException)
                    {
                        Util.Trace.Warning("Invalid candidate GUID for pending user '{0}' in zone '{1}' [Data='{2}']",
                                           userInfo.m_name, zone, parts[0]);
                    }
                }
            }

            // Fallback: the candidate is then identified by the older "candidate" DN entry, which
            // may also be absent and leave m_candidateDN null.
            if (!succeeded) {
                userInfo.m_candidateGuid = Guid.Empty;
                userInfo.m_candidateDomain = null;
                userInfo.m_candidateDN = GetStringFromProperty(cimsData["candidate"], null);
            }

            // A missing statusId entry reads as 0.
            userInfo.m_statusId = GetIntFromProperty(cimsData["statusId"], 0);
            userInfo.m_statusDesc = GetStringFromProperty(cimsData["status"], null);
            return userInfo;
        }

        /// <summary>
        /// Builds a pending user from an XML element instead of the directory, so no DN is known.
        /// Each required child element must exist, because the indexer returns null and InnerText
        /// then throws NullReferenceException.
        /// </summary>
        internal static UserInfo Retrieve(Cims cims, Zone zone, XmlNode xmlNode, bool isStorePendingXml, string storePendingXmlPath)
        {
            UserInfo userInfo = new UserInfo(cims, zone);
            userInfo.m_dn = null;
            // The ID is taken from the node's first attribute, whatever its name.
            userInfo.m_id = xmlNode.Attributes.Item(0).Value.ToString();
            userInfo.m_name = xmlNode["Name"].InnerText;
            // long.Parse throws FormatException on empty or non-numeric text; there is no default
            // here, unlike the directory overload.
            userInfo.m_uid = long.Parse(xmlNode["uid"].InnerText);
            userInfo.m_gecos = xmlNode["Gecos"].InnerText;
            userInfo.m_shell = xmlNode["Shell"].InnerText;
            userInfo.m_homeDirectory = xmlNode["HomeDirectory"].InnerText;
            userInfo.m_gid = long.Parse(xmlNode["PrimaryGroupID"].InnerText);
            // The timestamp is parsed with the current culture, matching the culture-dependent
            // DateTime.ToString used in UpdateObject.
            userInfo.m_importTime = DateTime.Parse(xmlNode["ts"].InnerText);
            userInfo.m_importSource = xmlNode["src"].InnerText;

            bool succeeded = false;
            XmlElement xmlELementCandID = xmlNode["candidateId"];
            // Unlike the required elements above, candidateId and candidate may be absent and are
            // handled with null checks.
            if (xmlELementCandID != null && !string.IsNullOrEmpty(xmlELementCandID.InnerText)) {
                string[] data = xmlELementCandID.InnerText.Split(new char[] { '@' }, 2);
                if (data.Length == 2) {
                    try {
                        userInfo.m_candidateGuid = new Guid(data[0]);
                        userInfo.m_candidateDomain = data[1];
                        userInfo.m_candidateDN = null;
                        succeeded = true;
                    }
                    catch (FormatException) {
                        Util.Trace.Warning("Invalid candidate GUID for pending user '{0}' in zone '{1}' [Data='{2}']",
                                           userInfo.m_name, zone, data[0]);
                    }
                    catch (OverflowException) {
                        Util.Trace.Warning("Invalid candidate GUID for pending user '{0}' in zone '{1}' [Data='{2}']",
                                           userInfo.m_name, zone, data[0]);
                    }
                }
            }

            if (!succeeded) {
                userInfo.m_candidateGuid = Guid.Empty;
                userInfo.m_candidateDomain = null;
                XmlElement xmlElementCand = xmlNode["candidate"];
                userInfo.m_candidateDN = xmlElementCand == null ? null : xmlElementCand.InnerText;
            }

            // statusId is required here, while the directory overload falls back to 0.
            userInfo.m_statusId = int.Parse(xmlNode["statusId"].InnerText);
            userInfo.m_statusDesc = xmlNode["status"].InnerText;
            // The path is kept only when pending XML is being stored. UpdateObject uses its
            // presence to skip writing the candidate DN.
            userInfo.m_pendingXmlFilePath = isStorePendingXml ? storePendingXmlPath : null;
            return userInfo;
        }

        /// <summary>
        /// Returns the first byte-array value as a GUID string in the default hyphenated format.
        /// Non-binary values are skipped. The Guid(byte[]) constructor needs exactly 16 bytes.
        /// </summary>
        private string GetID(ICollection propertyValues)
        {
            Guid id = Guid.Empty;
            foreach (object v in propertyValues)
            {
                byte[] bytes = v as byte[];
                if (bytes != null)
                {
                    id = new Guid(bytes);
                    break;
                }
            }

            // An empty property collection, one with no byte array, or an all-zero GUID all end
            // here with an ApplicationException.
            if (id == Guid.Empty) {
                Util.Trace.Error("Failed to access the objectGuid to retrieve pending user info.");
                throw new ApplicationException("Failed to access the object ID.");
            }

            return id.ToString();
        }

        /// <summary>
        /// Only a DN-form candidate is checked. When the candidate is stored as GUID plus domain,
        /// m_candidateDN is null and this returns false.
        /// </summary>
        private bool IsCandidateOnZone(IZone zone)
        {
            string dn = m_candidateDN;
            if ((dn == null) || (dn.Length <= 0))
                return false;
            // only check candidate on the same forest
            Connection cn = zone.Cims.GetConnection();
            // Binds to the candidate with the zone connection's own credentials, and asks the zone
            // whether that user already has a Unix profile there.
            DirectoryEntry de = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(cn, dn),
cn.UserName, cn.Password);
            var user = zone.Cims.GetUser(de);
            return zone.UserUnixProfileExists(user);
        }

        /// <summary>
        /// Builds an ordered list of LDAP filters and returns the first hit. Gecos-based filters
        /// come first, then the login-name filter. In exact mode, a UPN match needs the name
        /// followed by '@', so only the whole user part matches.
        /// </summary>
        private SearchResult FindCandidate(bool exactMatch, DirectoryEntry searchRoot)
        {

            // Handle specail characters
            List<string> names = new List<string>();
            // Gecos "Foo Bar" yields the names "Foo Bar", "Foo.Bar", "Foo_Bar" and "Foo-Bar". A
            // single-word Gecos yields only itself, because the joined forms need more than one
            // \w+ match.
            if (!string.IsNullOrEmpty(Gecos))
            {
                names.Add(Gecos);
                MatchCollection matches = Regex.Matches(Gecos, @"\w+");
                if (matches.Count > 1)
                {
                    List<string> splitNames = new List<string>();
                    foreach (Match match in matches)
                        splitNames.Add(match.Value);
                    names.Add(string.Join(".", splitNames.ToArray()));
                    names.Add(string.Join("_", splitNames.ToArray()));
                    names.Add(string.Join("-", splitNames.ToArray()));
                }
            }

            List<ISearchFilter> filters = new List<ISearchFilter>();
            if (names.Count > 0)
            {
                List<ISearchFilter> fs = new List<ISearchFilter>();
                foreach (string name in names)
                {
                    // For each name variant, CN, displayName, userPrincipalName and sAMAccountName
                    // are ORed. The whole disjunction is ANDed with the AD user class filter, so
                    // only user objects match.
                    fs.Add(exactMatch ? SearchFilter.EqualityMatch("CN", name) : SearchFilter.Contains("CN", name));
                    fs.Add(exactMatch ? SearchFilter.EqualityMatch("displayName", name) : SearchFilter.Contains("displayName", name));
                    fs.Add(exactMatch ? SearchFilter.StartsWith("userPrincipalName", name + "@") : SearchFilter.StartsWith("userPrincipalName", name));
                    fs.Add(exactMatch ? SearchFilter.EqualityMatch("sAMAccountName", name) : SearchFilter.Contains("sAMAccountName", name));
                }
                // All Gecos variants share one filter, and that filter is tried before the one
                // built from Name.
                filters.Add(SearchFilter.And(ADUserSchema.GetSearchFilter(), SearchFilter.Or(fs.ToArray())));
            }

            // With neither Gecos nor Name, the filter list stays empty and no search returns a
            // hit.
            if (!string.IsNullOrEmpty(Name))
            {
                List<ISearchFilter> fs = new List<ISearchFilter>();
                fs.Add(exactMatch ? SearchFilter.EqualityMatch("CN", Name) : SearchFilter.Contains("CN", Name));
                fs.Add(exactMatch ? SearchFilter.EqualityMatch("displayName", Name) : SearchFilter.Contains("displayName", Name));
                fs.Add(exactMatch ? SearchFilter.StartsWith("userPrincipalName", Name + "@") : SearchFilter.StartsWith("userPrincipalName", Name));
                fs.Add(exactMatch ? SearchFilter.EqualityMatch("sAMAccountName", Name) : SearchFilter.EqualityMatch("sAMAccountName", Name));
                filters.Add(SearchFilter.And(ADUserSchema.GetSearchFilter(), SearchFilter.Or(fs.ToArray())));
            }

            SearchResult result = null;
            if (searchRoot == null)
            {
                // A null search root means: first the configured server, with its credentials.
                using (DirectorySearcherEx s = new DirectorySearcherEx(m_cims.Server, m_cims.UserName, m_cims.Password))
                {
                    // search current forest first.
                    s.PropertiesToLoad.Add("distinguishedName");
                    // Only the DN and GUID are loaded, as these are all a caller needs to identify
                    // the candidate.
                    s.PropertiesToLoad.Add("objectGUID");
                    foreach (ISearchFilter filter in filters)
                    {
                        s.SearchFilter = filter;
                        result = s.FindOne();
                        if (result != null)
                            break;
                    }
                }
                // Only when the current server finds nothing is the global catalog searched, so
                // hits in other domains or forests can be found.
                if (result == null)
                {
                    DirectoryEntry searchRootEntry = null; // Always create a new search root on GC
                    try
                    {
                        // Uses the configured GC when there is one, and otherwise looks one up
                        // through the server and credentials.
                        if (m_cims.Gc != null) 
                            searchRootEntry = DirectoryServices.GetGCDirectoryEntry(m_cims.Gc);
                        else
                            searchRootEntry = DirectoryServices.GetGCDirectoryEntry(m_cims.Server, m_cims.UserName, m_cims.Password);
                        using (DirectorySearcherEx s = new DirectorySearcherEx(searchRootEntry))
                        {
                            s.PropertiesToLoad.Add("distinguishedName");
                            s.PropertiesToLoad.Add("objectGUID");
                            foreach (ISearchFilter filter in filters)
                            {
                                s.SearchFilter = filter;
                                result = s.FindOne();
                                if (result != null)
                                    break;
                            }
                        }
                    }
                    catch (NoGcException e)
                    {
                        // A missing GC is traced only on its first report, to avoid repeated
                        // warnings across many pending users.
                        if (e.IsFirstException)
                        {
                            Util.Trace.Warning("GC is not available when searching for import candidate: {0}", e.Message);
                        }
                    }
                    catch (COMException e)
                    {
                        // GC bind or search failures are logged and swallowed, and the method
                        // returns null as if nothing were found.
                        Util.Trace.Warning("GC is not available when searching for import candidate", e);
                    }
                    catch (ApplicationException e)
                    {
                        Util.Trace.Warning("GC is not available when searching for import candidate", e);
                    }
                    finally
                    {
                        // The GC entry is created here, so it is disposed here, even on failure.
                        if (searchRootEntry != null)
                            searchRootEntry.Dispose();
                    }
                }
            }
            else
            {
                // A caller-supplied root is searched alone, with no GC fallback; the caller keeps
                // ownership of it.
                using (DirectorySearcherEx s = new DirectorySearcherEx(searchRoot))
                {
                    s.PropertiesToLoad.Add("distinguishedName");
                    s.PropertiesToLoad.Add("objectGUID");
                    foreach (ISearchFilter filter in filters)
                    {
                        s.SearchFilter = filter;
                        result = s.FindOne();
                        if (result != null)
                            break;
                    }
                }
            }
            return result;
        }

        protected override string GetID(DirectoryEntry de)
        {
            return GetID(DirectoryEntryEx.GetProperties(de, "objectGuid"));
        }

        /// <summary>
        /// Exact matches are always tried first. The fuzzier Contains and StartsWith filters run
        /// only when the registry setting allows them and the exact pass found nothing.
        /// </summary>
        protected override SearchResult FindCandidate(DirectoryEntry searchRoot)
        {
            // Try to find an exact match first
            // if not found, and not exact match only,
            // try to find a similar object
            SearchResult result = null;
            bool exactMatchOnly = Util.Registry.IsExactMatchOnly;
            if (exactMatchOnly)
            {
                result = FindCandidate(true, searchRoot);
            }
            else
            {
                // Try to find an exact match first
                result = FindCandidate(true, searchRoot);
                if (result == null)
                    result = FindCandidate(false, searchRoot);
            }

            return result;
        }

        /// <summary>
        /// Runs a chain of checks, each gated by comparing the accumulated statusId with Conflict
        /// or Warning, so the enum's order decides which checks still run after an earlier finding.
        /// Messages from every check that fires accumulate, and the finally block turns them into
        /// the out values.
        /// </summary>
        protected override void GetStatus(Zone zone, DirectoryEntry searchRoot,
            out Zalmevik.SolraFen.API.Import.StatusType status, out string statusDesc)
        {
            // Unknown means no check has fired yet; the finally block maps it to Ready.
            Zalmevik.SolraFen.API.Import.StatusType statusId = Zalmevik.SolraFen.API.Import.StatusType.Unknown;
            List<string> statusDescList = new List<string>();
            try
            {
                // check name
                if ((statusId < Zalmevik.SolraFen.API.Import.StatusType.Conflict) && (Name.Length > 64))
                {
                    statusId = Zalmevik.SolraFen.API.Import.StatusType.Conflict;
                    statusDescList.Add("The length of name cannot exceed 64 characters.");
                }

                // check uid
                if ((statusId < Zalmevik.SolraFen.API.Import.StatusType.Conflict) && (UserId < 0))
                {
                    statusId = Zalmevik.SolraFen.API.Import.StatusType.Conflict;
                    statusDescList.Add(string.Format("Invalid UID:{0}. UID cannot be negative", UserId));
                }

                // check gid
                if ((statusId < Zalmevik.SolraFen.API.Import.StatusType.Conflict) && (GroupId < 0))
                {
                    statusId = Zalmevik.SolraFen.API.Import.StatusType.Conflict;
                    statusDescList.Add(string.Format("Invalid GID:{0}. Primary group GID cannot be negative.", GroupId));
                }

                // check name
                if (statusId < Zalmevik.SolraFen.API.Import.StatusType.Conflict)
                {
                    bool exists = false;
                    try {
                        // Checks whether another user in the zone already has this Unix login
                        // name.
                        exists = zone.GetUserUnixProfileByName(Name) != null;
                    }
                    catch (ApplicationException e) {
                        // An application error will be thrown if there are more than one unix profile found for this candidate
                        // We should take it as one exists.
                        Util.Trace.Warning("Duplicated user name found", e);
                        // Several matching profiles make the lookup throw; that is treated as the
                        // name being taken.
                        exists = true;
                    }

                    if (exists)
                    {
                        statusId = Zalmevik.SolraFen.API.Import.StatusType.Conflict;
                        statusDescList.Add(string.Format("There is another AD User with the Unix Login Name:'{0}' in this Zone.", Name));
                    }
                }

                // Check name conflict in users container
                if (statusId <= Zalmevik.SolraFen.API.Import.StatusType.Warning)
                {
                    // Looks one level under the users container for any object with the same RDN
                    // name, since the import renames this object to Name.
                    using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetUsersContainer()))
                    {
                        searcher.SearchScope = SearchScope.OneLevel;
                        searcher.SearchFilter = SearchFilter.EqualityMatch("name", Name);
                        bool exists = false;
                        using (SearchResultCollection results = searcher.FindAll())
                        {
                            foreach (SearchResult result in results)
                            {
                                string dn = DirectoryServices.GetDNFromLdapPath(result.Path);
                                // Any hit whose DN differs from this object's own counts. When
                                // m_dn is null, as for an object read from XML, every hit counts.
                                exists = exists || dn != m_dn;
                                if (exists)
                                    break;
                            }
                        }

                        if (exists)
                        {
                            statusId = Zalmevik.SolraFen.API.Import.StatusType.Conflict;
                            statusDescList.Add("There is another object using the same common name.");
                        }
                    }
                }

                // check uid
                if (statusId <= Zalmevik.SolraFen.API.Import.StatusType.Warning)
                {
                    bool exists = false;
                    IUserUnixProfile userUnixProfile = null;
                    try
                    {
                        // A UID already in use is only a Warning, not a Conflict. Whether the
                        // owner is an orphan only changes the message.
                        userUnixProfile = zone.GetUserUnixProfileByUid(UserId);
                        exists = userUnixProfile != null;
                    }
                    catch (ApplicationException e)
                    {
                        // An application error will be thrown if there are more than one unix profile found for this candidate
                        // We should take it as one exists.
                        Util.Trace.Warning("Duplicated uid found", e);
                        exists = true;
                    }

                    if (exists)
                    {
                        statusId = Zalmevik.SolraFen.API.Import.StatusType.Warning;
                        bool isOrphan = false;
                        if (userUnixProfile != null)
                        {
                            isOrphan = userUnixProfile.IsOrphan;
                        }

                        if (isOrphan)
                        {
                            statusDescList.Add(string.Format("User with UID:{0} already exists in Active Directory as an Orphan.", UserId));
                        }
                        else
                        {
                            statusDescList.Add(string.Format("User with UID:{0} already exists in Active Directory.", UserId));
                        }
                    }
                }

                // check gid
                IGroupUnixProfile groupUnixProfile = null;
                // Strictly below Warning, so the missing-GID check is skipped once any warning has
                // been recorded.
                if (statusId < Zalmevik.SolraFen.API.Import.StatusType.Warning)
                {
                    try
                    {
                        groupUnixProfile = zone.GetGroupUnixProfileByGid(GroupId);
                    }
                    catch (ApplicationException e)
                    {
                        // An application error will be thrown if there are more than one unix profile found for this candidate
                        // We should take it as none exists.
                        Util.Trace.Warning("Error getting group profile", e);
                    }
                    if (groupUnixProfile == null)
                    {
                        statusId = Zalmevik.SolraFen.API.Import.StatusType.Warning;
                        statusDescList.Add("No group with the corresponding GID found in Active Directory.");
                    }
                }

                // Check Unix profile state of candidate
                if (statusId <= Zalmevik.SolraFen.API.Import.StatusType.Warning)
                {
                    // Binds to the candidate by DN; any failure here falls to the outer catch and
                    // becomes a Conflict.
                    if (IsCandidateOnZone(zone))
                    {
                        statusId = Zalmevik.SolraFen.API.Import.StatusType.Warning;
                        statusDescList.Add("The candidate already has a Unix profile on this zone.");
                    }
                }

                // Check import candidate
                if (statusId <= Zalmevik.SolraFen.API.Import.StatusType.Warning)
                {
                    // A candidate counts as present when it has either a GUID with a domain or a
                    // DN.
                    if (m_candidateGuid == Guid.Empty || string.IsNullOrEmpty(m_candidateDomain))
                    {
                        if (string.IsNullOrEmpty(m_candidateDN))
                        {
                            statusId = Zalmevik.SolraFen.API.Import.StatusType.Warning;
                            statusDescList.Add("No import candidate found.");
                        }
                    }
                }

                // Check duplicated uid in Imports container
                if (statusId <= Zalmevik.SolraFen.API.Import.StatusType.Warning)
                {
                    // Searches the whole zone subtree for other pending-user objects with the same
                    // uidNumber, skipping this object by DN.
                    using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetDirectoryEntry()))
                    {
                        searcher.SearchScope = SearchScope.Subtree;
                        searcher.SearchFilter = SearchFilter.And(
                            UserInfoSchema.GetSearchFilter(),
                            SearchFilter.EqualityMatch("uidNumber", UserId.ToString())
                            );

                        bool exists = false;
                        using (SearchResultCollection result = searcher.FindAll())
                        {
                            foreach (SearchResult r in result)
                            {
                                string dn = DirectoryServices.GetDNFromLdapPath(r.Path);
                                exists = exists || dn != m_dn;
                                if (exists)
                                    break;
                            }
                        }
                        if (exists)
                        {
                            statusId = Zalmevik.SolraFen.API.Import.StatusType.Warning;
                            statusDescList.Add("There is another pending imported user using the same UID.");
                        };
                    }
                }

                // Check duplicated user name in Imports container
                if (statusId <= Zalmevik.SolraFen.API.Import.StatusType.Warning)
                {
                    // Same as the UID search, but matches the uid attribute, which holds the
                    // pending login name.
                    using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetDirectoryEntry()))
                    {
                        searcher.SearchScope = SearchScope.Subtree;
                        searcher.SearchFilter = SearchFilter.And(
                            UserInfoSchema.GetSearchFilter(),
                            SearchFilter.EqualityMatch("uid", Name)
                            );

                        bool exists = false;
                        using (SearchResultCollection result = searcher.FindAll())
                        {
                            foreach (SearchResult r in result)
                            {
                                string dn = DirectoryServices.GetDNFromLdapPath(r.Path);
                                exists = exists || dn != m_dn;
                                if (exists)
                                    break;
                            }
                        }
                        if (exists)
                        {
                            statusId = Zalmevik.SolraFen.API.Import.StatusType.Warning;
                            statusDescList.Add("There is another pending imported user using the same user name.");
                        };
                    }
                }

                // The out parameters are still assigned by the finally block after this return.
                return;
            }
            catch (Exception e) // defensive code for unexpected exception
            {
                // Termination exceptions are rethrown so a stopping worker thread is not
                // swallowed. Any other failure is traced and reported as a conflict by the
                // finally block.
                WorkerThread.RethrowTerminationException(e);
                Util.Trace.Error("Failed checking status of a pending imported user", e);
                // Any other failure forces Conflict, whatever the checks had found so far, and
                // appends the exception message.
                statusId = Zalmevik.SolraFen.API.Import.StatusType.Conflict;
                statusDescList.Add(string.Format("Failed checking status: {0}", e.Message));
                return;
            }
            finally
            {
                // Example: no findings gives Ready and "Ready to import."; one UID warning gives
                // Warning with that single message; several findings are joined with newlines.
                status = statusId == Zalmevik.SolraFen.API.Import.StatusType.Unknown ? Zalmevik.SolraFen.API.Import.StatusType.Ready : statusId;
                statusDesc = statusDescList.Count == 0 ? "Ready to import." : string.Join("\n", statusDescList.ToArray());
            }
        }

        protected override DirectoryEntry CreateNewDirectoryEntry()
        {
            // The object gets a new generated name; ImportObject later renames it to the login
            // name.
            string dirName = DirectoryServices.GetCNFromName(UserInfoSchema.GetNewName());
            DirectoryEntry de = m_zone.GetUsersContainer().Children.Add(dirName, "serviceConnectionPoint");
            // This displayName marks the object as a pending user; ImportObject replaces it with
            // the regular user marker.
            DirectoryEntryEx.GetProperties(de, "displayName").Value = "$CimsPendingUserVersion3";
            DirectoryEntryEx.CommitChanges(de);

            // Add posixAccount to objectClass
            DirectoryEntryEx.GetProperties(de, "objectClass").Add("posixAccount");
            // The posixAccount class is added and committed only after the new object exists.
            DirectoryEntryEx.CommitChanges(de);

            return de;
        }

        /// <summary>
        /// Writes the in-memory fields back to a pending object. The caller's isDirty is threaded
        /// through each SetProperty, and a single commit happens at the end only if it ends up
        /// true.
        /// </summary>
        protected override void UpdateObject(DirectoryEntry de, bool isDirty)
        {
            // Set properties first
            SetProperty(DirectoryEntryEx.GetProperties(de, "uid"), m_name, ref isDirty);
            // The long UID and GID are stored through int casts.
            SetProperty(DirectoryEntryEx.GetProperties(de, "uidNumber"), (int)m_uid, ref isDirty);
            SetProperty(DirectoryEntryEx.GetProperties(de, "loginShell"), m_shell, ref isDirty);
            SetProperty(DirectoryEntryEx.GetProperties(de, "unixHomeDirectory"), m_homeDirectory, ref isDirty);
            SetProperty(DirectoryEntryEx.GetProperties(de, "gidNumber"), (int)m_gid, ref isDirty);

            // Set DALRIVIK properties
            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
            cimsData["gecos"].Value = m_gecos;
            cimsData["src"].Value = m_importSource;
            // The timestamp is stored as culture-formatted text, which Retrieve later parses back.
            cimsData["ts"].Value = m_importTime.ToString();
            cimsData["statusId"].Value = m_statusId.ToString();
            cimsData["status"].Value = m_statusDesc;
            // Only one candidate form is kept: a valid GUID with a domain writes candidateId and
            // removes any stored DN entry.
            if (m_candidateGuid != Guid.Empty && !string.IsNullOrEmpty(m_candidateDomain))
            {
                cimsData["candidateId"].Value = string.Format("{0}@{1}", m_candidateGuid.ToString(), m_candidateDomain);
                if (cimsData.Contains("candidate"))
                    cimsData.Remove("candidate");
            }
            else
            {
                // Otherwise candidateId is removed, and the DN is written only when the record is
                // not backed by a pending XML file.
                if (cimsData.Contains("candidateId"))
                    cimsData.Remove("candidateId");

                if (m_pendingXmlFilePath == null || m_pendingXmlFilePath.Length == 0)
                    cimsData["candidate"].Value = m_candidateDN;
            }

            // The whole keyword bag is serialised back into the multi-valued keywords attribute.
            SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), cimsData.GetData(), ref isDirty);

            // Commit changes
            if (isDirty)
                DirectoryEntryEx.CommitChanges(de);
        }

        /// <summary>
        /// Turns the pending object into a real Unix user profile: renames it to the login name,
        /// swaps the displayName marker, strips the pending keys, and links it to the AD user. It
        /// may commit twice, since managedBy is written in a separate step.
        /// </summary>
        protected override void ImportObject(DirectoryEntry de, IUser user, bool isDirty)
        {
            // Renames only when the current Name differs from m_name, compared with object.Equals
            // and so case-sensitively.
            if (!object.Equals(DirectoryEntryEx.GetProperties(de, "Name").Value, m_name))
            {
                // Same 64-character limit that GetStatus reports as a Conflict.
                if (m_name.Length > 64)
                    throw new ArgumentException(string.Format("The length of name {0} exceed 64 characters already.",
                                                              Name));
                string cnName = DirectoryServices.GetCNFromName(m_name);
                de.Rename(cnName);
            }

            SetProperty(DirectoryEntryEx.GetProperties(de, "displayName"), "$CimsUserVersion3", ref isDirty);

            // The pending-only keys are cleared, while any other keys in the bag are kept.
            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
            cimsData["gecos"].Clear();
            cimsData["src"].Clear();
            cimsData["ts"].Clear();
            cimsData["candidate"].Clear();
            cimsData["candidateId"].Clear();
            cimsData["statusId"].Clear();
            cimsData["status"].Clear();

            // Handling pending user candidate
            DirectoryEntry candidate = user.GetDirectoryEntry();
            // A user that returns no directory entry cannot be linked, so the import stops before
            // anything more is written.
            if (candidate == null)
            {
                throw new ApplicationException(string.Format("AD candidate object {0} is missing when importing {1}",
                                                             user.ADsPath, m_name));
            }
            // parentLink records the candidate's identifier, and unix_enabled marks the profile as
            // active.
            cimsData["parentLink"].Value = CimsDataObject.GetDirectoryObjectIdentifier(candidate);
            cimsData["unix_enabled"].Value = true.ToString();

            string importServer = DirectoryServices.GetServer(de);
            string candidateServer = DirectoryServices.GetServer(candidate);
            Connection importCn = m_cims.GetConnection(importServer);
            Connection candidateCn = m_cims.GetConnection(candidateServer);
            // Each server gets its own connection, and forest membership is compared between them.
            bool differentForest = DirectoryServices.IsOnDifferentForest(importServer, importCn, candidateServer, candidateCn);
            if (differentForest)
            {
                // For a candidate in another forest, the foreign flag and the candidate's UPN are
                // stored as well.
                cimsData["foreign"].Value = differentForest.ToString();
                cimsData["upn"].Value = CimsDataObject.GetUpn(candidate);
            }

            // An index above zero means another profile in the zone already uses this name with a
            // different identifier, so a fresh alternate GUID and that index are stored alongside.
            int altIndex = m_cims.GetAvailableAltIndex(m_zone, m_name, CimsDataObject.GetDirectoryObjectIdentifier(candidate));
            if (altIndex > 0)
            {
                cimsData["altGuid"].Value = Guid.NewGuid().ToString();
                cimsData["altIndex"].Value = altIndex.ToString("D");
            }

            SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), cimsData.GetData(), ref isDirty);

            // This first commit saves the rename, displayName and keywords before managedBy is
            // tried.
            if (isDirty)
                DirectoryEntryEx.CommitChanges(de);

            // importing the managedBy field
            if (!differentForest && m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307)
            {
                string candidateDN = DirectoryEntryEx.GetProperties(candidate, "distinguishedName").Value as string;
                SetProperty(DirectoryEntryEx.GetProperties(de, "managedBy"), candidateDN, ref isDirty);

                // Save the changes
                if (isDirty)
                {
                    try
                    {
                        DirectoryEntryEx.CommitChanges(de);
                    }
                    catch (COMException e)
                    {
                        // 0x8007202F: a constraint violation occurred
                        if (e.ErrorCode == unchecked((int)0x8007202F))
                        {
                            // This constraint violation is downgraded to a trace; managedBy is
                            // cleared in the cached entry, and no further commit happens in this
                            // method.
                            Util.Trace.Warning(string.Format("ManagedBy is not set for {0} : {1}", de.Path, e.ToString()));
                            // can't set it, so set to blank so when we update the zone it won't try again
                            DirectoryEntryEx.GetProperties(de, "managedBy").Clear();
                        }
                        else
                        {
                            // Any other COM error is rethrown to the caller.
                            throw;
                        }
                    }
                }
            }
        }
    }
}
