/*
 * Represents one pending Unix user record and implements the directory-specific steps that
 * UserInfoBase drives. A record is loaded either from an AD search result, whose keywords
 * attribute holds name:value entries read through CimsData, or from a User element of a pending
 * XML document. GetStatus runs a chain of checks that raises a status from Unknown to Warning or
 * Conflict and gathers one message per problem. UpdateObject writes the fields back into keywords,
 * and FindCandidate searches for the AD account the record most likely belongs to. ImportObject
 * turns the stored data into a Unix profile for a chosen AD user and then deletes the pending
 * object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.Threading;

namespace Zalmevik.SolraFen.API.Import
{
    /// <summary>
    /// UserInfo is a wrapper for an AD object that contains pending user data.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class UserInfo : UserInfoBase
    {
        #region Constructor.
        /// <summary>
        /// Private, so instances come only from Create or the Retrieve overloads, which fill the
        /// fields that the base constructor leaves unset.
        /// </summary>
        private UserInfo(Cims cims, Zone zone) : base(cims, zone)
        {

        }
        #endregion

        #region Static Methods.
        /// <summary>
        /// Leaves m_dn null, so a later Commit creates a fresh storage object for the record. Only
        /// source and timestamp are set here; the Unix fields are assigned afterwards through the
        /// base properties.
        /// </summary>
        internal static UserInfo Create(Cims cims, Zone zone, string source, DateTime timestamp)
        {
            return new UserInfo(cims, zone)
            {
                m_importSource = source,
                m_importTime = timestamp
            };
        }

        /// <summary>
        /// Rebuilds a record from a stored pending object. Every Unix, status and candidate field
        /// comes from the name:value entries in its keywords attribute.
        /// </summary>
        internal static UserInfo Retrieve(Cims cims, Zone zone, SearchResult result)
        {
            UserInfo user = new UserInfo(cims, zone);
            // The DN links the record to its stored object for Commit, Delete and the
            // self-exclusion tests in GetStatus.
            user.m_dn = DirectoryServices.GetDNFromLdapPath(result.Path);
            // GetID throws ApplicationException when no byte-array objectGuid value is present, so
            // a result loaded without that attribute fails the whole retrieve.
            user.m_id = user.GetID(result.GetProperties("objectGuid"));

            // Load the data from Keywords values
            CimsData data = new CimsData(result.GetProperties("keywords"));

            user.m_name = GetStringFromProperty(data["uid"], null);
            // -1 marks a uidNumber that is missing or not numeric; GetStatus later reports any
            // negative UID as a conflict.
            user.m_uid = GetUnsignedIntFromProperty(data["uidNumber"], -1L);
            user.m_shell = GetStringFromProperty(data["loginShell"], null);
            user.m_homeDirectory = GetStringFromProperty(data["unixHomeDirectory"], null);
            // The same -1 default applies to a missing gidNumber, which GetStatus turns into a
            // negative-GID conflict.
            user.m_gid = GetUnsignedIntFromProperty(data["gidNumber"], -1L);
            user.m_gecos = GetStringFromProperty(data["gecos"], null);

            user.m_importSource = GetStringFromProperty(data["src"], null);
            // A bad timestamp does not stop the load: if reading throws ApplicationException, the
            // warning is logged and the record is returned with m_importTime left at its default.
            try
            {
                user.m_importTime = GetDateTimeFromProperty(data["ts"], DateTime.MinValue);
            }
            catch (ApplicationException e)
            {
                Trace.Warning($"Time stamp is not defined for pending user '{user.m_name}' in zone '{zone}' [Data='{data["ts"].Value as string}']", e);
            }

            // candidateId has the form guid@domain. It is preferred over the plain candidate DN
            // whenever it parses.
            bool isGoodCandidateId = false;
            string candidateId = GetStringFromProperty(data["candidateId"], null);
            if (!string.IsNullOrEmpty(candidateId))
            {
                // The limit of 2 splits at the first '@' only: the text before it is parsed as the
                // GUID, and everything after it, including any later '@', becomes the domain.
                string[] values = candidateId.Split(new char[] { '@' }, 2);
                if (2 == values.Length)
                {
                    try
                    {
                        // new Guid(string) throws on text that is not a GUID. Both catch blocks
                        // only log, leaving isGoodCandidateId false so that the fallback below
                        // runs.
                        user.m_candidateGuid = new Guid(values[0]);
                        user.m_candidateDomain = values[1];
                        user.m_candidateDN = null;
                        isGoodCandidateId = true;
                    }
                    catch (FormatException)
                    {
                        Trace.Warning(
                            "Invalid candidate GUID for pending user '{0}' in zone '{1}' [Data='{2}']",
                            user.m_name, zone, values[0]);
                    }
                    catch (OverflowException)
                    {
                        Trace.Warning(
                            "Invalid candidate GUID for pending user '{0}' in zone '{1}' [Data='{2}']",
                            user.m_name, zone, values[0]);
                    }
                }
            }
            // This fallback runs when candidateId is absent, has no '@', or holds a bad GUID. The
            // GUID/domain pair is cleared and the stored candidate DN is used instead, so only one
            // form of identification is kept.
            if (!isGoodCandidateId)
            {
                user.m_candidateGuid = Guid.Empty;
                user.m_candidateDomain = null;
                user.m_candidateDN = GetStringFromProperty(data["candidate"], null);
            }

            // A missing statusId yields 0, and the Status property casts this number straight to
            // StatusType.
            user.m_statusId = GetIntFromProperty(data["statusId"], 0);
            user.m_statusDesc = GetStringFromProperty(data["status"], null);

            return user;
        }

        /// <summary>
        /// Loads a record from a User element of the pending XML file, so there is no DN and a
        /// Commit would create a new directory object. The children Name, uid, Gecos, Shell,
        /// HomeDirectory, PrimaryGroupID, ts, src, statusId and status must all be present: a
        /// missing child makes the indexer return null and the InnerText access throw. The Parse
        /// calls throw on text that is not numeric or not a date.
        /// </summary>
        internal static UserInfo Retrieve(Cims cims, Zone zone, XmlNode xmlNode, bool isStorePendingXml, string storePendingXmlPath)
        {
            UserInfo user = new UserInfo(cims, zone);
            user.m_dn = null;
            // Attributes.Item(0) takes the first attribute whatever its name; AddtoPendingData
            // writes ID as the element's only attribute.
            user.m_id = xmlNode.Attributes.Item(0).Value.ToString();
            user.m_name = xmlNode["Name"].InnerText;
            // Unlike the AD overload, there is no -1 default here; a negative number in the file
            // is kept as it is and flagged later by GetStatus.
            user.m_uid = long.Parse(xmlNode["uid"].InnerText);
            user.m_gecos = xmlNode["Gecos"].InnerText;
            user.m_shell = xmlNode["Shell"].InnerText;
            user.m_homeDirectory = xmlNode["HomeDirectory"].InnerText;
            user.m_gid = long.Parse(xmlNode["PrimaryGroupID"].InnerText);
            user.m_importTime = DateTime.Parse(xmlNode["ts"].InnerText);
            user.m_importSource = xmlNode["src"].InnerText;
            user.m_statusId = int.Parse(xmlNode["statusId"].InnerText);
            user.m_statusDesc = xmlNode["status"].InnerText;

            bool isGoodCandidateId = false;
            XmlElement candidateIdNode = xmlNode["candidateId"];
            // Parses guid@domain the same way as the AD overload, except that the candidateId
            // element itself may be absent.
            if (null != candidateIdNode && !string.IsNullOrEmpty(candidateIdNode.InnerText))
            {
                string[] values = candidateIdNode.InnerText.Split(new char[] { '@' }, 2);
                if (2 == values.Length)
                {
                    try
                    {
                        user.m_candidateGuid = new Guid(values[0]);
                        user.m_candidateDomain = values[1];
                        user.m_candidateDN = null;
                        isGoodCandidateId = true;
                    }
                    catch (FormatException)
                    {
                        Trace.Warning(
                            "Invalid candidate GUID for pending user '{0}' in zone '{1}' [Data='{2}']",
                            user.m_name, zone, values[0]);
                    }
                    catch (OverflowException)
                    {
                        Trace.Warning(
                            "Invalid candidate GUID for pending user '{0}' in zone '{1}' [Data='{2}']",
                            user.m_name, zone, values[0]);
                    }
                }
            }
            if (!isGoodCandidateId)
            {
                user.m_candidateGuid = Guid.Empty;
                user.m_candidateDomain = null;
                XmlElement candidateNode = xmlNode["candidate"];
                // The candidate element is optional; without it the record has no candidate DN.
                user.m_candidateDN = null == candidateNode ? null : candidateNode.InnerText;
            }

            // When the path is kept, UpdateObject leaves the candidate DN out of keywords for this
            // record.
            user.m_pendingXmlFilePath = isStorePendingXml ? storePendingXmlPath : null;

            return user;
        }
        #endregion

        #region Methods.

        /// <summary>
        /// Returns the first byte-array value in the collection as a GUID string and skips values
        /// of any other type. If no such value is found, objectGuid stays Guid.Empty and an
        /// ApplicationException is thrown after logging.
        /// </summary>
        string GetID(ICollection propertyValues)
        {
            Guid objectGuid = Guid.Empty;
            foreach (object obj in propertyValues)
            {
                byte[] bytes = obj as byte[];
                if (null != bytes)
                {
                    objectGuid = new Guid(bytes);
                    break;
                }
            }

            if (Guid.Empty == objectGuid)
            {
                Trace.Error("Failed to access the objectGuid to retrieve pending user info.");
                throw new ApplicationException("Failed to access the object ID.");
            }

            return objectGuid.ToString();
        }

        /// <summary>
        /// Tells whether the AD user at the candidate DN already has a Unix profile in the zone.
        /// With no candidate DN it returns false without touching the directory; otherwise it opens
        /// the entry with the connection's credentials, resolves it to an IUser and asks the zone.
        /// </summary>
        bool IsCandidateOnZone(IZone zone)
        {
            // If the candidate DN is missing, the user did not get imported and cannot exist in the zone
            string distinguishedName = m_candidateDN;
            if (null == distinguishedName || distinguishedName.Length <= 0)
            {
                return false;
            }

            // Get the candidate and ask for their unix profile
            Connection adConnection = zone.Cims.GetConnection();
            DirectoryEntry candidateEntry = DirectoryServices.GetDirectoryEntry(
                DirectoryServices.GetLdapPathFromDN(adConnection, distinguishedName),
                adConnection.UserName,
                adConnection.Password);
            IUser candidate = zone.Cims.GetUser(candidateEntry);
            return zone.UserUnixProfileExists(candidate);
        }

        /// <summary>
        /// Builds up to two filters, one from Gecos variants and one from the Unix name, each
        /// limited to AD user objects, and returns the first hit, with the Gecos filter tried
        /// first. Exact mode matches CN, displayName and sAMAccountName exactly and requires the
        /// UPN to start with the value plus '@'; loose mode uses substring matches and a bare UPN
        /// prefix. With neither Gecos nor Name set, no filter is built and the method returns null.
        /// </summary>
        SearchResult FindCandidate(bool exactMatch, DirectoryEntry searchRoot)
        {
            var searchValues = new List<string>();
            if (!string.IsNullOrEmpty(Gecos))
            {
                // The Gecos may contain an id number, a full name or a dotted name
                searchValues.Add(Gecos);
                // Example: the Gecos "alpha beta" gives the words alpha and beta, so the values
                // searched are "alpha beta", "alpha.beta", "alpha_beta" and "alpha-beta". A Gecos
                // with one word is searched only as it stands.
                MatchCollection matches = Regex.Matches(Gecos, @"\w+");
                if (1 < matches.Count)
                {
                    var parts = new List<string>();
                    foreach (Match match in matches)
                    {
                        parts.Add(match.Value);
                    }

                    // The name parts joined with '.', '_' and '-'
                    searchValues.Add(string.Join(".", parts.ToArray()));
                    searchValues.Add(string.Join("_", parts.ToArray()));
                    searchValues.Add(string.Join("-", parts.ToArray()));
                }
            }

            var searchFilters = new List<ISearchFilter>();
            if (searchValues.Count > 0)
            {
                var nameValueFilters = new List<ISearchFilter>();
                foreach (string value in searchValues)
                {
                    // Each value adds four alternatives (CN, displayName, UPN and sAMAccountName),
                    // so a two-word Gecos gives 4 values times 4, which is 16 OR terms.
                    nameValueFilters.Add(exactMatch
                        ? SearchFilter.EqualityMatch("CN", value)
                        : SearchFilter.Contains("CN", value));
                    nameValueFilters.Add(exactMatch
                        ? SearchFilter.EqualityMatch("displayName", value)
                        : SearchFilter.Contains("displayName", value));
                    // In exact mode the appended '@' makes the value "ab" match the UPN "ab@…" but
                    // not "abc@…".
                    nameValueFilters.Add(exactMatch
                        ? SearchFilter.StartsWith("userPrincipalName", value + "@")
                        : SearchFilter.StartsWith("userPrincipalName", value));
                    nameValueFilters.Add(exactMatch
                        ? SearchFilter.EqualityMatch("sAMAccountName", value)
                        : SearchFilter.Contains("sAMAccountName", value));
                }

                // The user filter from ADUserSchema is ANDed in, so the name terms only match
                // objects whose objectCategory and objectClass are both "user".
                searchFilters.Add(
                    SearchFilter.And(
                        ADUserSchema.GetSearchFilter(),
                        SearchFilter.Or(
                            nameValueFilters.ToArray())));
            }

            if (!string.IsNullOrEmpty(Name))
            {
                var nameValueFilters = new List<ISearchFilter>();
                nameValueFilters.Add(exactMatch
                    ? SearchFilter.EqualityMatch("CN", Name)
                    : SearchFilter.Contains("CN", Name));
                nameValueFilters.Add(exactMatch
                    ? SearchFilter.EqualityMatch("displayName", Name)
                    : SearchFilter.Contains("displayName", Name));
                nameValueFilters.Add(exactMatch
                    ? SearchFilter.StartsWith("userPrincipalName", Name + "@")
                    : SearchFilter.StartsWith("userPrincipalName", Name));
                nameValueFilters.Add(exactMatch
                    ? SearchFilter.EqualityMatch("sAMAccountName", Name)
                    : SearchFilter.Contains("sAMAccountName", Name));

                searchFilters.Add(
                    SearchFilter.And(
                        ADUserSchema.GetSearchFilter(),
                        SearchFilter.Or(
                            nameValueFilters.ToArray())));
            }

            SearchResult result = null;
            // Without a search root, the zone's whole SFU domain is searched with the Cims
            // credentials; otherwise only the tree under searchRoot is searched. Both searches
            // load just distinguishedName and objectGUID, which UpdateStatus reads from the
            // result.
            if (null == searchRoot)
            {
                // No search root entry provided - search whole domain
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(Zone.SFUDomain, m_cims.UserName, m_cims.Password))
                {
                    searcher.PropertiesToLoad.Add("distinguishedName");
                    searcher.PropertiesToLoad.Add("objectGUID");

                    // Filters are tried in order and the first non-null FindOne ends the loop, so
                    // a Gecos match wins over a name match. When several objects match, FindOne
                    // returns only one of them.
                    foreach (ISearchFilter searchFilter in searchFilters)
                    {
                        searcher.SearchFilter = searchFilter;
                        result = searcher.FindOne();
                        if (null != result)
                        {
                            break;
                        }
                    }
                }
            }
            else
            {
                // Search the provided search root entry
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(searchRoot) {  })
                {
                    searcher.PropertiesToLoad.Add("distinguishedName");
                    searcher.PropertiesToLoad.Add("objectGUID");

                    foreach (ISearchFilter searchFilter in searchFilters)
                    {
                        searcher.SearchFilter = searchFilter;
                        result = searcher.FindOne();
                        if (null != result)
                        {
                            break;
                        }
                    }
                }
            }
           
            return result;
        }
        #endregion

        #region Methods for Interface

        /// <summary>
        /// Uses objectGuid, the same identifier that Retrieve reads from search results.
        /// </summary>
        protected override string GetID(DirectoryEntry de)
        {
            return GetID(de.GetProperties("objectGuid"));
        }

        /// <summary>
        /// The exact search always runs first. The substring search runs only when the exact search
        /// finds nothing and Registry.IsExactMatchOnly is false.
        /// </summary>
        protected override SearchResult FindCandidate(DirectoryEntry searchRoot)
        {
            SearchResult result = null;
            if (Registry.IsExactMatchOnly)
            {
                result = FindCandidate(true, searchRoot);
            }
            else
            {
                result = FindCandidate(true, searchRoot);
                if (null == result)
                {
                    result = FindCandidate(false, searchRoot);
                }
            }

            return result;
        }

        /// <summary>
        /// Runs ordered checks against the zone and records one message per problem. Each check is
        /// gated by comparing the status reached so far with a StatusType value, so which later
        /// checks still run depends on the order of the StatusType values. Any exception becomes a
        /// Conflict carrying its message. The finally block turns an untouched Unknown into Ready
        /// with the text "Ready to import."
        /// </summary>
        protected override void GetStatus(Zone zone, DirectoryEntry searchRoot, out StatusType status, out string statusDesc)
        {
            // Start by assuming the object is ready to import
            StatusType newStatus = StatusType.Unknown;
            var messages = new List<string>();
            try
            {
                // In an SFU zone, a candidate for whom UserInSFUZone returns a zone name is a
                // Conflict, because a user may belong to only one SFU zone.
                if (zone.IsSFU)
                {
                    SearchResult result = FindCandidate(searchRoot);
                    if (null != result)
                    {
                        // The using block disposes the candidate's entry once the zone check is
                        // done.
                        using (DirectoryEntry candidate = result.GetDirectoryEntry())
                        {
                            IUser user = zone.Cims.GetUser(candidate);
                            string sfuZone = m_zone.Cims.UserInSFUZone(user);
                            if (!string.IsNullOrEmpty(sfuZone))
                            {
                                // Oops - can't import this user into more than one SFU zone
                                newStatus = StatusType.Conflict;
                                string message = string.Format(
                                    "User {0} already exists in SFU zone {1}. Each user may be in only one SFU zone.",
                                    DirectoryServices.GetCanonicalNameFromDN(candidate.Path),
                                    sfuZone);
                                messages.Add(message);
                            }
                        }
                    }
                }

                // A negative UID can come from the -1 default that Retrieve uses when uidNumber is
                // missing or not numeric.
                if (newStatus < StatusType.Warning
                    && this.UserId < 0)
                {
                    newStatus = StatusType.Conflict;
                    messages.Add(string.Format("Invalid UID:{0}. UID cannot be negative", this.UserId));
                }

                if (newStatus < StatusType.Warning
                    && this.GroupId < 0)
                {
                    newStatus = StatusType.Conflict;
                    messages.Add(string.Format("Invalid GID:{0}. Primary group GID cannot be negative.", this.GroupId));
                }

                if (newStatus < StatusType.Warning)
                {
                    bool exists = false;
                    try
                    {
                        // An ApplicationException from the name lookup counts as a clash; it is
                        // logged as a duplicated name.
                        exists = null != zone.GetUserUnixProfileByName(this.Name);
                    }
                    catch (ApplicationException e)
                    {
                        Trace.Warning("Duplicated user name found", e);
                        exists = true;
                    }
                    if (exists)
                    {
                        newStatus = StatusType.Conflict;
                        messages.Add(
                            string.Format(
                                "There is another AD User with the Unix Login Name:'{0}' in this Zone.",
                                this.Name));
                    }
                }

                if (newStatus <= StatusType.Conflict)
                {
                    // Check for conflict with AD user that is not currently a unix user
                    // Must do this before checking for duplicate users on the next test to avoid
                    // sAMAccountName exception if there are two candidates found.
                    using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetUsersContainer()) { SearchScope = SearchScope.OneLevel })
                    {
                        // OneLevel scope compares only the direct children of the zone's users
                        // container whose name equals the Unix name.
                        searcher.SearchFilter = SearchFilter.EqualityMatch("name", this.Name);
                        bool foundConflictingUser = false;
                        using (SearchResultCollection results = searcher.FindAll())
                        {
                            foreach (object dummy in results)
                            {
                                // Verify it is not the same user (besides matching name)
                                string distinguishedName = DirectoryServices.GetDNFromLdapPath(((SearchResult)dummy).Path);
                                // The flag latches once any result's DN differs from m_dn. For a
                                // record without a DN, m_dn is null, so any hit counts as a
                                // conflict.
                                foundConflictingUser = foundConflictingUser || (distinguishedName != this.m_dn);
                                if (foundConflictingUser)
                                {
                                    break;
                                }
                            }
                        }

                        if (foundConflictingUser)
                        {
                            newStatus = StatusType.Conflict;
                            messages.Add("There is another object using the same common name.");
                        }
                    }
                }

                if (newStatus <= StatusType.Warning)
                {
                    bool hasUidNumberConflict = false;
                    IUserUnixProfile existingUserUnixProfile = null;
                    try
                    {
                        // A profile that already has this UID gives only a Warning. The message
                        // says whether that profile is an orphan, and an ApplicationException from
                        // the lookup also counts as a UID clash.
                        existingUserUnixProfile = zone.GetUserUnixProfileByUid(this.UserId);
                        hasUidNumberConflict = (null != existingUserUnixProfile);
                    }
                    catch (ApplicationException e)
                    {
                        Trace.Warning("Duplicated uid found", e);
                        hasUidNumberConflict = true;
                    }
                    if (hasUidNumberConflict)
                    {
                        newStatus = StatusType.Warning;

                        bool isRetryAble = false;
                        if (null != existingUserUnixProfile)
                        {
                            isRetryAble = existingUserUnixProfile.IsOrphan;
                        }
                        if (isRetryAble)
                        {
                            messages.Add(string.Format(
                                "User with UID:{0} already exists in Active Directory as an Orphan.",
                                this.UserId));
                        }
                        else
                        {
                            messages.Add(string.Format(
                                "User with UID:{0} already exists in Active Directory.",
                                this.UserId));
                        }
                    }
                }

                IGroupUnixProfile group = null;
                // A missing primary group is a Warning. A lookup error is logged and treated like
                // "not found", because group stays null.
                if (newStatus < StatusType.Warning)
                {
                    try
                    {
                        group = zone.GetGroupUnixProfileByGid(this.GroupId);
                    }
                    catch (ApplicationException e)
                    {
                        Trace.Warning("Error getting group profile", e);
                    }
                    if (null == group)
                    {
                        newStatus = StatusType.Warning;
                        messages.Add("No group with the corresponding GID found in Active Directory.");
                    }
                }

                if (newStatus <= StatusType.Warning
                    && IsCandidateOnZone(zone))
                {
                    newStatus = StatusType.Warning;
                    messages.Add("The candidate already has a Unix profile on this zone.");
                }

                // "No import candidate found" is reported only when the GUID/domain pair is
                // incomplete and the candidate DN is empty as well.
                if (newStatus <= StatusType.Warning
                    && (Guid.Empty == m_candidateGuid || string.IsNullOrEmpty(m_candidateDomain)))
                {
                    if (string.IsNullOrEmpty(m_candidateDN))
                    {
                        newStatus = StatusType.Warning;
                        messages.Add("No import candidate found.");
                    }
                }

                if (newStatus <= StatusType.Warning)
                {
                    // Check for another placeholder with same uid
                    using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetUsersContainer()) { SearchScope = SearchScope.Subtree })
                    {
                        // keywords holds name:value strings, so a UID of 1005 is matched as
                        // "uidNumber:1005". Other pending objects anywhere under the users
                        // container are found, and a hit with this record's own DN is ignored.
                        searcher.SearchFilter = SearchFilter.And(
                            UserInfoSchema.GetSearchFilter(),
                            SearchFilter.EqualityMatch(
                                "keywords",
                                string.Format(
                                    "{0}:{1}",
                                    "uidNumber", this.UserId.ToString())));
                        bool foundConflictingUser = false;
                        foreach (object dummy in searcher.FindAll())
                        {
                            // Should be only 1 result -- verify it is not the same user
                            string distinguishedName = DirectoryServices.GetDNFromLdapPath(((SearchResult)dummy).Path);
                            foundConflictingUser = foundConflictingUser || (distinguishedName != this.m_dn);
                            if (foundConflictingUser)
                            {
                                break;
                            }
                        }
                        if (foundConflictingUser)
                        {
                            newStatus = StatusType.Warning;
                            messages.Add("There is another pending imported user using the same UID.");
                        }
                    }
                }

                if (newStatus <= StatusType.Warning)
                {
                    // Also check the name
                    using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetUsersContainer()) { SearchScope = SearchScope.Subtree })
                    {
                        // Does the same for the Unix name, which is stored in keywords under the
                        // entry name uid.
                        searcher.SearchFilter = SearchFilter.And(
                            UserInfoSchema.GetSearchFilter(),
                            SearchFilter.EqualityMatch(
                                "keywords",
                                string.Format(
                                    "{0}:{1}",
                                    "uid", this.Name)));
                        bool foundConflictingUser = false;
                        foreach (object dummy in searcher.FindAll())
                        {
                            // Should be only 1 result -- verify it is not the same user
                            string distinguishedName = DirectoryServices.GetDNFromLdapPath(((SearchResult)dummy).Path);
                            foundConflictingUser = foundConflictingUser || (distinguishedName != this.m_dn);
                            if (foundConflictingUser)
                            {
                                break;
                            }
                        }
                        if (foundConflictingUser)
                        {
                            newStatus = StatusType.Warning;
                            messages.Add("There is another pending imported user using the same user name.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The exception goes to WorkerThread.RethrowTerminationException before it is
                // logged and recorded as a Conflict.
                WorkerThread.RethrowTerminationException(e);
                Trace.Error("Failed checking status of a pending imported user", e);
                newStatus = StatusType.Conflict;
                messages.Add("Failed checking status: " + e.Message);
            }
            finally
            {
                // Note: we cannot throw here because the info cache would get out of sync for imports
                status = StatusType.Unknown == newStatus
                    ? StatusType.Ready
                    : newStatus;
                // Several messages are joined with newline characters into one description.
                statusDesc = 0 == messages.Count
                    ? "Ready to import."
                    : string.Join("\n", messages.ToArray());
            }
        }

        /// <summary>
        /// Creates the storage object as a serviceConnectionPoint child of the zone's users
        /// container, named from UserInfoSchema.GetNewName. It is committed at once with
        /// displayName set to the version string that UserInfoSchema.GetSearchFilter matches, so
        /// searches find it even before UpdateObject fills keywords.
        /// </summary>
        protected override DirectoryEntry CreateNewDirectoryEntry()
        {
            // Create an object of class serviceConnectionPoint
            string name = DirectoryServices.GetCNFromName(UserInfoSchema.GetNewName());
            DirectoryEntry de = this.m_zone.GetUsersContainer().Children.Add(name, "serviceConnectionPoint");

            // Set the known property
            de.GetProperties("displayName").Value = "$CimsPendingUserVersion4";

            DirectoryEntryEx.CommitChanges(de);

            return de;
        }

        /// <summary>
        /// Rewrites every field into the keywords name:value set. The object is committed only if
        /// SetProperty reports a change or the caller passed isDirty true, as Commit does for a new
        /// object.
        /// </summary>
        protected override void UpdateObject(DirectoryEntry de, bool isDirty)
        {
            // Update the Keywords property
            CimsData data = new CimsData(de.GetProperties("keywords"));

            data["uid"].Value = this.m_name;
            data["uidNumber"].Value = this.m_uid.ToString();
            data["loginShell"].Value = this.m_shell;
            data["unixHomeDirectory"].Value = this.m_homeDirectory;
            data["gidNumber"].Value = this.m_gid.ToString();
            data["gecos"].Value = this.m_gecos;
            data[GroupInfoSchema.ATTRIBUTE_LOAD_SOURCE].Value = this.m_importSource;
            // The timestamp is written with DateTime.ToString and read back in Retrieve with
            // DateTime.Parse, and both use the current culture.
            data[GroupInfoSchema.ATTRIBUTE_LOAD_TIMESTAMP].Value = this.m_importTime.ToString();
            data[GroupInfoSchema.ATTRIBUTE_STATUS_ID].Value = this.m_statusId.ToString();
            data[GroupInfoSchema.ATTRIBUTE_STATUS_MESSAGE].Value = this.m_statusDesc;
            // Only one form of candidate is stored. When both GUID and domain are set, candidateId
            // is written and any candidate entry is removed; otherwise candidateId is removed and
            // the DN is written, but only for records without a pending XML file path.
            if (Guid.Empty != this.m_candidateGuid
                && !string.IsNullOrEmpty(this.m_candidateDomain))
            {
                data["candidateId"].Value =
                    string.Format("{0}@{1}", this.m_candidateGuid.ToString(), this.m_candidateDomain);
                if (data.Contains(GroupInfoSchema.ATTRIBUTE_STATUS_CANDIDATE))
                {
                    data.Remove(GroupInfoSchema.ATTRIBUTE_STATUS_CANDIDATE);
                }
            }
            else
            {
                if (data.Contains("candidateId"))
                {
                    data.Remove("candidateId");
                }
                if (null == m_pendingXmlFilePath || m_pendingXmlFilePath.Length == 0)
                {
                    data[GroupInfoSchema.ATTRIBUTE_STATUS_CANDIDATE].Value = this.m_candidateDN;
                }
            }
            // The string-array overload of SetProperty compares the old and new values as sets and
            // sets isDirty only when they differ.
            ObjectInfoBase.SetProperty(
                de.GetProperties("keywords"),
                data.GetData(),
                ref isDirty);

            // Commit the changes if needed
            if (isDirty)
            {
                DirectoryEntryEx.CommitChanges(de);
            }
        }

        /// <summary>
        /// Builds a Unix profile for the given AD user from the keywords stored on de rather than
        /// from the in-memory fields; Import calls Commit first so that the two match. Hierarchical
        /// zones get a profile type that also carries Gecos. After the profile is committed, the
        /// pending object is deleted.
        /// </summary>
        protected override void ImportObject(DirectoryEntry de, IUser user, bool isDirty)
        {
            CimsData data = new CimsData(de.GetProperties("keywords"));

            // Create the SFU user profile for the given user
            DirectoryEntry ade = null == user ? null : user.GetDirectoryEntry();
            IUserUnixProfile up = null;
          
            if(this.m_zone.IsHierarchical)
            {
                up = new SfuUserUnixProfile(m_cims, ade, m_zone.NISDomain, m_zone);
                ((IHierarchicalUser)up).Gecos = data["gecos"].Value as string;
            }
            else
            {
                up = new UserSfuProfile(m_cims, ade, m_zone.NISDomain, m_zone);
            }

            up.Name = data["uid"].Value as string;
            // A missing or non-numeric uidNumber or gidNumber becomes -1 here as well.
            up.UserId = ObjectInfoBase.GetUnsignedIntFromProperty(data["uidNumber"], -1L);
            up.Shell = data["loginShell"].Value as string;
            up.HomeDirectory = data["unixHomeDirectory"].Value as string;
            up.PrimaryGroup = ObjectInfoBase.GetUnsignedIntFromProperty(data["gidNumber"], -1L);
            up.Commit();

            // Remove the pending user
            Delete();
        }
        #endregion

    }
}
