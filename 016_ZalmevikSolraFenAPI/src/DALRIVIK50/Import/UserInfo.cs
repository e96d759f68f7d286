/*
 * Represents a Unix user waiting to be imported into a zone or a hierarchical computer zone, kept
 * in the directory as a serviceConnectionPoint. Its Unix fields live either in RFC 2307 attributes
 * or in the keywords data, depending on the zone schema. Instances are built only through the
 * static Create and Retrieve factories, which load data from a directory search result or an XML
 * node into the protected fields of the base class. The overridden members do the per-schema work:
 * FindCandidate searches Active Directory for the matching account, GetStatus grades the pending
 * import, CreateNewDirectoryEntry and UpdateObject persist the pending record, and ImportObject
 * turns that record into a user profile linked to the chosen account.
 */
namespace Zalmevik.SolraFen.API.DALRIVIK50.Import {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Xml;
    using Zalmevik.SolraFen.Util;
    using Zalmevik.SolraFen.Util.AD;
    using Zalmevik.SolraFen.Util.Threading;
    using Zalmevik.SolraFen.API.Import;

    #region PendingUser class
    /// <summary>
    /// Exposed to COM with ClassInterfaceType.None, so no class interface is generated and COM
    /// clients reach the object only through the interfaces it implements.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class UserInfo : UserInfoBase {
        /// <summary>
        /// Each private constructor ties the instance to exactly one container. Later members test
        /// m_zone for null to choose between the zone and the computer zone, so exactly one of the
        /// two is expected to be set.
        /// </summary>
        private UserInfo(Cims cims, HierarchicalZoneComputer hZoneComputer) 
            : base(cims, hZoneComputer)
        {}

        private UserInfo(Cims cims, Zone zone) 
            : base(cims, zone)
        {}

        /// <summary>
        /// Stamps a freshly constructed instance with its import source and time; every other
        /// pending field keeps whatever value the base constructor gave it.
        /// </summary>
        private static UserInfo Create(UserInfo uInfo, string source, DateTime timestamp) {
            uInfo.m_importSource = source;
            uInfo.m_importTime = timestamp;

            return uInfo;
        }

        /// <summary>
        /// Factory for a new pending user in a regular zone. UpdateObject later writes the source
        /// label and timestamp given here to the src and ts keywords.
        /// </summary>
        internal static UserInfo Create(Cims cims, Zone zone, string source, DateTime timestamp) {
            return Create(new UserInfo(cims, zone), source, timestamp);
        }

        /// <summary>
        /// Same as the zone factory, but binds the instance to a hierarchical computer zone
        /// instead.
        /// </summary>
        internal static UserInfo Create(Cims cims, HierarchicalZoneComputer hZoneComputer, string source, 
            DateTime timestamp)
        {
            return Create(new UserInfo(cims, hZoneComputer), source, timestamp);
        }

        /// <summary>
        /// Rebuilds a pending user from a directory search result. sourcePath is used only to label
        /// warnings. The schema decides whether the Unix fields come from posixAccount attributes
        /// or from the keywords data. The import metadata, candidate and status always come from
        /// keywords.
        /// </summary>
        private static UserInfo Retrieve(UserInfo uInfo, SearchResult result, ZoneSchema schema, string sourcePath) {
            // m_dn holds this record's own DN. The duplicate checks in GetStatus compare search
            // hits against it, so the record is not counted as a duplicate of itself.
            uInfo.m_dn = DirectoryServices.GetDNFromLdapPath(result.Path);
            // GetID throws ApplicationException when the result carries no GUID bytes, so a result
            // without objectGuid stops the whole retrieval.
            uInfo.m_id = uInfo.GetID(DirectoryEntryEx.GetProperties(result, "objectGuid"));

            // The keywords attribute is parsed once here and serves every later lookup in this
            // method.
            CimsData _data = new CimsData(DirectoryEntryEx.GetProperties(result, "keywords"));

            // RFC 2307 zones keep the Unix fields in standard attributes. For a schema that
            // matches neither branch, name, uid, shell, home, gid and gecos are not assigned here
            // at all.
            if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                uInfo.m_name = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, "uid"), null);
                // When uidNumber is missing, the -1 default passed here is what lands in m_uid.
                uInfo.m_uid = GetUnsignedIntFromProperty(DirectoryEntryEx.GetProperties(result, "uidNumber"), -1);
                uInfo.m_shell = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, "loginShell"), null);
                uInfo.m_homeDirectory = GetStringFromProperty(
                    DirectoryEntryEx.GetProperties(result, "unixHomeDirectory"), null);
                uInfo.m_gid = GetUnsignedIntFromProperty(DirectoryEntryEx.GetProperties(result, "gidNumber"), -1);
                uInfo.m_gecos = GetStringFromProperty(DirectoryEntryEx.GetProperties(result, "gecos"), null);
            } 
            else if (schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                // The dynamic schema stores the same fields as keywords entries under short keys,
                // such as login for the name and home for the home directory.
                uInfo.m_name = GetStringFromProperty(_data["login"], null);
                uInfo.m_uid = GetUnsignedIntFromProperty(_data["uid"], -1);
                uInfo.m_shell = GetStringFromProperty(_data["shell"], null);
                uInfo.m_homeDirectory = GetStringFromProperty(_data["home"], null);
                uInfo.m_gid = GetUnsignedIntFromProperty(_data["gid"], -1);
                uInfo.m_gecos = GetStringFromProperty(_data["gecos"], null);
            }

            uInfo.m_importSource = GetStringFromProperty(_data["src"], null);

            // If GetDateTimeFromProperty throws ApplicationException, the warning is logged and
            // m_importTime keeps its earlier value, so one bad timestamp does not abort retrieval.
            try
            {
                uInfo.m_importTime = GetDateTimeFromProperty(_data["ts"], DateTime.MinValue);
            }
            catch (ApplicationException e) {
                Zalmevik.SolraFen.Util.Trace.Warning(
                    string.Format("Time stamp is not defined for pending user '{0}' in zone '{1}' [Data='{2}']", 
                        uInfo.m_name,
                        sourcePath,
                        _data["ts"].Value as string),
                    e
                );
            }

            // A stored candidateId takes precedence over a stored candidate DN. The flag records
            // whether it parsed, so the fallback below runs when it is absent, has no '@', or
            // holds a bad GUID.
            bool setCandidateGuid = false;
            string candidateId = GetStringFromProperty(_data["candidateId"], null);
            if (!string.IsNullOrEmpty(candidateId)) {
                // The count of 2 splits only at the first '@'. For example, "{guid}@dom@x" gives
                // the GUID text and "dom@x". Text with no '@' yields one element and skips
                // straight to the fallback.
                string[] elements = candidateId.Split(new char[]{'@'}, 2);
                if (elements.Length == 2) {
                    try {
                        uInfo.m_candidateGuid = new Guid(elements[0]);
                        uInfo.m_candidateDomain = elements[1];
                        uInfo.m_candidateDN = null;
                        setCandidateGuid = true;
                    }
                    catch (FormatException) {
                        Zalmevik.SolraFen.Util.Trace.Warning(
                            "Invalid candidate GUID for pending user '{0}' in zone '{1}' [Data='{2}']",
                            new object[]{uInfo.m_name, sourcePath, elements[0]}
                        );
                    }
                    catch (OverflowException) {
                        Zalmevik.SolraFen.Util.Trace.Warning(
                            "Invalid candidate GUID for pending user '{0}' in zone '{1}' [Data='{2}']",
                            new object[]{uInfo.m_name, sourcePath, elements[0]}
                        );
                    }
                }
            }

            // A pending user holds either a GUID-plus-domain candidate or a candidate DN, never
            // both. This branch clears the GUID form so that the two cannot mix.
            if (!setCandidateGuid) {
                uInfo.m_candidateGuid = Guid.Empty;
                uInfo.m_candidateDomain = null;
                uInfo.m_candidateDN = GetStringFromProperty(_data["candidate"], null);
            }

            // A missing statusId falls back to Unknown.
            uInfo.m_statusId = GetIntFromProperty(_data["statusId"], (int)StatusType.Unknown);
            uInfo.m_statusDesc = GetStringFromProperty(_data["status"], null);

            return uInfo;
        }


        /// <summary>
        /// Zone variant: the zone's schema selects the attribute layout, and the zone name labels
        /// any warnings.
        /// </summary>
        internal static UserInfo Retrieve(Cims cims, Zone zone, SearchResult result) {
            return Retrieve(new UserInfo(cims, zone), result, zone.Schema, zone.Name);
        }

        /// <summary>
        /// Computer zone variant: the computer's canonical name labels any warnings instead of a
        /// zone name.
        /// </summary>
        internal static UserInfo Retrieve(Cims cims, HierarchicalZoneComputer hZoneComputer, SearchResult result) {
            return Retrieve(new UserInfo(cims, hZoneComputer), result, hZoneComputer.Schema, hZoneComputer.CanonicalName);
        }
        
        /// <summary>
        /// Rebuilds a pending user from an XML node rather than the directory, so m_dn is null.
        /// Every element except candidateId and candidate is read without a null check. A missing
        /// element therefore raises NullReferenceException, and non-numeric uid, PrimaryGroupID or
        /// statusId text raises FormatException from Parse.
        /// </summary>
        internal static UserInfo Retrieve(UserInfo retVal, XmlNode XMLNode, bool isStorePendingXml, 
            string storePendingXmlPath, string sourcePath)
        {
                retVal.m_dn = null;
                // The ID is taken from whichever attribute comes first on the node, whatever its
                // name.
                retVal.m_id = XMLNode.Attributes.Item(0).Value.ToString();
                retVal.m_name = XMLNode["Name"].InnerText;
                // uid and PrimaryGroupID are parsed as long, so negative values pass through here
                // and are only flagged later by GetStatus.
                retVal.m_uid = long.Parse(XMLNode["uid"].InnerText);
                retVal.m_gecos = XMLNode["Gecos"].InnerText;
                retVal.m_shell = XMLNode["Shell"].InnerText;
                retVal.m_homeDirectory = XMLNode["HomeDirectory"].InnerText;
                retVal.m_gid = long.Parse(XMLNode["PrimaryGroupID"].InnerText);

                // DateTime.Parse uses the current culture, so the ts text must be in a form that
                // culture accepts.
                retVal.m_importTime = DateTime.Parse(XMLNode["ts"].InnerText);
                retVal.m_importSource = XMLNode["src"].InnerText;

                bool setCandidateGuid = false;
                // candidateId is optional here; it is parsed with the same "{guid}@{domain}" rule
                // and the same logging as in the search-result overload.
                XmlElement candidateIdElement = XMLNode["candidateId"];
                if (candidateIdElement != null && !string.IsNullOrEmpty(candidateIdElement.InnerText)) {
                    string[] elements = candidateIdElement.InnerText.Split(new char[]{'@'}, 2);
                    if (elements.Length == 2) {
                        try {
                            retVal.m_candidateGuid = new Guid(elements[0]);
                            retVal.m_candidateDomain = elements[1];
                            retVal.m_candidateDN = null;
                            setCandidateGuid = true;
                        }
                        catch (FormatException) {
                            Zalmevik.SolraFen.Util.Trace.Warning(
                                "Invalid candidate GUID for pending user '{0}' in zone '{1}' [Data='{2}']",
                                new object[]{retVal.m_name, sourcePath, elements[0]}
                            );
                        }
                        catch (OverflowException) {
                            Zalmevik.SolraFen.Util.Trace.Warning(
                                "Invalid candidate GUID for pending user '{0}' in zone '{1}' [Data='{2}']",
                                new object[]{retVal.m_name, sourcePath, elements[0]}
                            );
                        }
                    }
                }

                if (!setCandidateGuid) {
                    retVal.m_candidateGuid = Guid.Empty;
                    retVal.m_candidateDomain = null;
                    // candidate is optional as well. If it is absent, the record has no candidate
                    // of either kind.
                    XmlElement candidateDNElement = XMLNode["candidate"];
                    retVal.m_candidateDN = candidateDNElement == null ? null : candidateDNElement.InnerText;
                }

                retVal.m_statusId = int.Parse(XMLNode["statusId"].InnerText);
                retVal.m_statusDesc = XMLNode["status"].InnerText;
                // The XML file path is kept only when pending XML is being stored. UpdateObject
                // checks this field to decide whether to write the candidate DN.
                retVal.m_pendingXmlFilePath = isStorePendingXml ? storePendingXmlPath : null;

                return retVal;
        }

        /// <summary>
        /// Zone variant of the XML load; the zone name labels any warnings.
        /// </summary>
        internal static UserInfo Retrieve(Cims cims, Zone zone, XmlNode XMLNode, bool isStorePendingXml, 
            string storePendingXmlPath)
        {
                return Retrieve(new UserInfo(cims, zone), XMLNode, isStorePendingXml, 
                    storePendingXmlPath, zone.Name);
        }

        /// <summary>
        /// Computer zone variant of the XML load; the canonical name labels any warnings.
        /// </summary>
        internal static UserInfo Retrieve(Cims cims, HierarchicalZoneComputer hZoneComputer, XmlNode XMLNode, 
            bool isStorePendingXml, string storePendingXmlPath)
        {
                return Retrieve(new UserInfo(cims, hZoneComputer), XMLNode, isStorePendingXml, 
                    storePendingXmlPath, hZoneComputer.CanonicalName);
        }

        /// <summary>
        /// Turns objectGuid property values into the string form of the GUID. Only the first
        /// byte-array value is used. The Guid(byte[]) constructor needs exactly 16 bytes and throws
        /// ArgumentException otherwise.
        /// </summary>
        private string GetID(ICollection propertyValues)
        {
            Guid guid = Guid.Empty;
            foreach (object obj in propertyValues) {
                byte[] _value = obj as byte[];
                if (_value != null) {
                    guid = new Guid(_value);
                    break;
                }
            }
            // If no byte array was found, guid is still Empty, and the method logs an error and
            // throws instead of returning an ID.
            if (guid == Guid.Empty) {
                Zalmevik.SolraFen.Util.Trace.Error("Failed to access the objectGuid to retrieve pending user info.");
                throw new ApplicationException("Failed to access the object ID.");
            }
            return guid.ToString();
        }

        /// <summary>
        /// Tells whether the candidate named by m_candidateDN already has a Unix profile in this
        /// zone. It returns false whenever there is no DN, so candidates known only by GUID and
        /// domain are never checked here.
        /// </summary>
        private bool IsCandidateOnZone(IZone zone) {
            string _dn = m_candidateDN;
            if (_dn != null && _dn.Length > 0) {
                // The DN is turned into an LDAP path and opened with the zone's connection
                // credentials, so the candidate entry is bound the same way as the zone's own
                // objects.
                Connection conn = zone.Cims.GetConnection();                
                DirectoryEntry deForest = DirectoryServices.GetDirectoryEntry(
                    DirectoryServices.GetLdapPathFromDN(conn, _dn), /* In forest */
                    conn.UserName, conn.Password
                );
                IUser _user = zone.Cims.GetUser(deForest);
                return zone.UserUnixProfileExists(_user);
            }

            return false;
        }

        /// <summary>
        /// Same check as IsCandidateOnZone, but it resolves the candidate through the computer's
        /// parent zone and asks the hierarchical computer zone for the profile.
        /// </summary>
        private bool IsCandidateOnComputerZone(HierarchicalZoneComputer hZoneComputer) {
            string _dn = m_candidateDN;
            if (_dn != null && _dn.Length > 0) {
                Connection conn = hZoneComputer.Zone.Cims.GetConnection();
                DirectoryEntry deForest = DirectoryServices.GetDirectoryEntry(
                    DirectoryServices.GetLdapPathFromDN(conn, _dn), /* In forest */
                    conn.UserName, conn.Password
                );
                IUser _user = hZoneComputer.Zone.Cims.GetUser(deForest);
                return ((IHierarchicalZoneComputer)hZoneComputer).UserUnixProfileExists(_user);
            }

            return false;
        }

        /// <summary>
        /// Searches for the AD user this pending user should be linked to. It builds up to two
        /// filters, one from Gecos and one from Name, and returns the first hit, trying them in
        /// that order. With no Gecos and no Name there are no filters, no search runs, and null is
        /// returned.
        /// </summary>
        private SearchResult FindCandidate(bool exactMatch, DirectoryEntry searchRoot)
        {
            List<string> identities = new List<string>();
            // A Gecos of several words adds joined variants. For example, "Ann Lee" yields "Ann
            // Lee", "Ann.Lee", "Ann_Lee" and "Ann-Lee". A single-word Gecos adds only itself.
            if (Gecos != null && Gecos.Length > 0) {
                identities.Add(Gecos);
                // \w+ keeps letters, digits and underscores, so punctuation inside Gecos is
                // dropped from the joined variants.
                MatchCollection mc = Regex.Matches(Gecos, @"\w+");
                if (mc.Count > 1) {
                    List<string> names = new List<string>();
                    foreach (Match match in mc) {
                        names.Add(match.Value);
                    }
                    identities.Add(string.Join(".", names.ToArray()));
                    identities.Add(string.Join("_", names.ToArray()));
                    identities.Add(string.Join("-", names.ToArray()));
                }
            }

            List<ISearchFilter> filters = new List<ISearchFilter>();
            if (identities.Count > 0) {
                List<ISearchFilter> identityFilters = new List<ISearchFilter>();
                foreach (string identity in identities) {
                    // Each identity is tested against four attributes. Exact mode uses equality,
                    // while loose mode uses substring or prefix matches.
                    identityFilters.Add(
                        exactMatch 
                        ? SearchFilter.EqualityMatch("CN", identity)
                        : SearchFilter.Contains("CN", identity)
                    );
                    identityFilters.Add(
                        exactMatch
                        ? SearchFilter.EqualityMatch("displayName", identity)
                        : SearchFilter.Contains("displayName", identity)
                    );
                    // In exact mode the UPN must start with the identity followed by '@', which
                    // pins the whole user part. In loose mode any UPN starting with the identity
                    // matches.
                    identityFilters.Add(
                        exactMatch
                        ? SearchFilter.StartsWith("userPrincipalName", identity + "@")
                        : SearchFilter.StartsWith("userPrincipalName", identity)
                    );
                    identityFilters.Add(
                        exactMatch
                        ? SearchFilter.EqualityMatch("sAMAccountName", identity)
                        : SearchFilter.Contains("sAMAccountName", identity)
                    );
                }

                // All identity tests are ORed together and then ANDed with the user-class filter,
                // so only user objects can match.
                filters.Add(
                    SearchFilter.And(
                        ADUserSchema.GetSearchFilter(),
                        SearchFilter.Or(identityFilters.ToArray())
                    )
                );
            }

            // The Name filter is a separate entry and is tried only after the Gecos filter finds
            // nothing.
            if (Name != null && Name.Length > 0) {
                List<ISearchFilter> nameFilters = new List<ISearchFilter>();

                nameFilters.Add(
                    exactMatch
                    ? SearchFilter.EqualityMatch("CN", Name)
                    : SearchFilter.Contains("CN", Name)
                );
                nameFilters.Add(
                    exactMatch
                    ? SearchFilter.EqualityMatch("displayName", Name)
                    : SearchFilter.Contains("displayName", Name)
                );
                nameFilters.Add(
                    exactMatch
                    ? SearchFilter.StartsWith("userPrincipalName", Name + "@")
                    : SearchFilter.StartsWith("userPrincipalName", Name)
                );
                nameFilters.Add(
                    exactMatch
                    ? SearchFilter.EqualityMatch("sAMAccountName", Name)
                    : SearchFilter.EqualityMatch("sAMAccountName", Name)
                );

                filters.Add(
                    SearchFilter.And(
                        ADUserSchema.GetSearchFilter(),
                        SearchFilter.Or(nameFilters.ToArray())
                    )
                );
            }

            SearchResult sr = null;
            // With no explicit search root, the search goes to the configured server with stored
            // credentials. If that finds nothing, the global catalog is searched next.
            if (searchRoot == null)
            {
                // Only the DN and objectGUID are loaded, which keeps each FindOne result small.
                using (DirectorySearcherEx deSearcher = new DirectorySearcherEx(m_cims.Server, m_cims.UserName, m_cims.Password)) {
                    deSearcher.PropertiesToLoad.Add("distinguishedName");
                    deSearcher.PropertiesToLoad.Add("objectGUID");

                    foreach (ISearchFilter filter in filters) {
                        deSearcher.SearchFilter = filter;
                        sr = deSearcher.FindOne();
                        if (sr != null) {
                            break;
                        }
                    }
                }
                // The global catalog pass reuses the same filters in the same order. It runs only
                // when the server search returned nothing.
                if(sr == null)
                {
                    DirectoryEntry gcRoot = null;
                    try
                    {
                        // A preconfigured GC entry is used when one exists; otherwise a GC entry
                        // is located through the server with the same credentials.
                        if (m_cims.Gc != null)
                        {
                            gcRoot = DirectoryServices.GetGCDirectoryEntry(m_cims.Gc);
                        }
                        else
                        {
                            gcRoot = DirectoryServices.GetGCDirectoryEntry(m_cims.Server, m_cims.UserName, m_cims.Password);
                        }
                        using (DirectorySearcherEx deSearcher = new DirectorySearcherEx(gcRoot))
                        {
                            deSearcher.PropertiesToLoad.Add("distinguishedName");
                            deSearcher.PropertiesToLoad.Add("objectGUID");

                            foreach (ISearchFilter filter in filters)
                            {
                                deSearcher.SearchFilter = filter;
                                sr = deSearcher.FindOne();
                                if (sr != null)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    catch (NoGcException e)
                    {
                        // A missing GC is logged only on the first exception of that kind, which
                        // avoids repeating the warning for every pending user.
                        if (e.IsFirstException)
                        {
                            Trace.Warning("GC is not available when searching for import candidate: {0}", e.Message);
                        }
                    }
                    catch (COMException e)
                    {
                        // COM and application errors during the GC search are logged and
                        // swallowed, so the method returns null rather than failing.
                        Trace.Warning("GC is not available when searching for import candidate", e);
                    }
                    catch (ApplicationException e)
                    {
                        Trace.Warning("GC is not available when searching for import candidate", e);
                    }
                    finally
                    {
                        // The GC entry was created in this method, so it is released here on both
                        // success and failure.
                        if (gcRoot != null)
                        {
                            gcRoot.Dispose();
                        }
                    }
                }
            }
            else {
                // An explicit root limits the search to that subtree, with no global catalog
                // fallback.
                using (DirectorySearcherEx deSearcher = new DirectorySearcherEx(searchRoot)) {
                    deSearcher.PropertiesToLoad.Add("distinguishedName");
                    deSearcher.PropertiesToLoad.Add("objectGUID");

                    foreach (ISearchFilter filter in filters) {
                        deSearcher.SearchFilter = filter;
                        sr = deSearcher.FindOne();
                        if (sr != null) {
                            break;
                        }
                    }
                }
            }

            return sr;
        }

        /// <summary>
        /// Reads objectGuid from a live entry and returns it in the same string form that Retrieve
        /// uses.
        /// </summary>
        protected override string GetID(DirectoryEntry de)
        {
            return GetID(DirectoryEntryEx.GetProperties(de, "objectGuid"));
        }

        /// <summary>
        /// Tries exact matching first. Unless the registry setting restricts matching to exact
        /// only, a miss is retried with loose matching. A loose hit is never preferred over an
        /// exact one.
        /// </summary>
        protected override SearchResult FindCandidate(DirectoryEntry searchRoot)
        {
            SearchResult sr = null;
            if (Registry.IsExactMatchOnly) {
                sr = FindCandidate(true, searchRoot);
            }
            else {
                sr = FindCandidate(true, searchRoot);
                if (sr == null) {
                    sr = FindCandidate(false, searchRoot);
                }
            }

            return sr;
        }

        /// <summary>
        /// Grades the pending import. Conflict checks run first. Warning checks then run only while
        /// nothing has reached Conflict, and some of them only while nothing has reached Warning.
        /// Descriptions build up in order. searchRoot is not read in this method.
        /// </summary>
        protected override void GetStatus(Zone zone, DirectoryEntry searchRoot, out StatusType status, out string statusDesc)
        {
            StatusType _status = StatusType.Unknown;
            List<string> _statusDesc = new List<string>();

            try {
                // A negative UID or GID is a Conflict, which blocks every later check except the
                // ones gated on Warning or less.
                if (_status < StatusType.Conflict 
                    && UserId < 0) { // InvalidUid
                    _status = StatusType.Conflict;
                    _statusDesc.Add(string.Format("Invalid UID:{0}. UID cannot be negative", UserId));
                }

                if (_status < StatusType.Conflict 
                    && GroupId < 0) { // InvalidPrimaryGroupId
                    _status = StatusType.Conflict;
                    _statusDesc.Add(string.Format("Invalid GID:{0}. Primary group GID cannot be negative.", GroupId));
                }

                // A name lookup that throws ApplicationException is treated as the name already
                // being in use.
                if (_status < StatusType.Conflict) {
                    bool bAlreadyExist = false;
                    try {
                        bAlreadyExist = zone.GetUserUnixProfileByName(Name) != null;
                    }
                    catch (ApplicationException e) {
                        Zalmevik.SolraFen.Util.Trace.Warning("Duplicated user name found", e);
                        bAlreadyExist = true; // Consider exist if multiple users using same login name.
                    }
                    
                    if (bAlreadyExist) {
                        _status = StatusType.Conflict;
                        _statusDesc.Add(string.Format("There is another AD User with the Unix Login Name:'{0}' in this Zone.", Name));
                   }
                }

                // An existing profile with the same UID is only a Warning. The message says
                // whether that profile is an orphan, but a lookup that threw leaves
                // existingProfile null and so reports a plain duplicate.
                if (_status <= StatusType.Warning) {
                    bool bAlreadyExist = false;
                    IUserUnixProfile existingProfile = null;
                    try {
                        existingProfile = zone.GetUserUnixProfileByUid(UserId);
                        bAlreadyExist = existingProfile != null;
                    }
                    catch (ApplicationException e) {
                        Zalmevik.SolraFen.Util.Trace.Warning("Duplicated uid found", e);
                        bAlreadyExist = true; // Consider exist if multiple users using same uid.
                    }
                    
                    if (bAlreadyExist) {
                        _status = StatusType.Warning;
                        bool isOrphanUser = false;
                        if (existingProfile != null)
                        {
                            isOrphanUser = existingProfile.IsOrphan;
                        }
                        if (isOrphanUser)
                            _statusDesc.Add(string.Format("User with UID:{0} already exists in Active Directory as an Orphan.", UserId));
                        else
                            _statusDesc.Add(string.Format("User with UID:{0} already exists in Active Directory.", UserId));
                    }
                }

                IGroupUnixProfile existingGroupProfile = null;
                // The group check runs only while the status is below Warning. For example, if a
                // duplicate UID was just found, a missing primary group goes unreported.
                if (_status < StatusType.Warning) {
                    try {
                        existingGroupProfile = zone.GetGroupUnixProfileByGid(GroupId);
                    }
                    catch (ApplicationException e) {
                        Zalmevik.SolraFen.Util.Trace.Warning("Error getting group profile", e);
                    }

                    if (existingGroupProfile == null) {
                        _status = StatusType.Warning;
                        _statusDesc.Add("No group with the corresponding GID found in Active Directory.");
                    }
                }

                // IsCandidateOnZone reads only m_candidateDN, so a GUID-only candidate never sets
                // this warning.
                if (_status <= StatusType.Warning 
                    && IsCandidateOnZone(zone)) { 
                    _status = StatusType.Warning;
                    _statusDesc.Add("The candidate already has a Unix profile on this zone.");
                }

                // A candidate counts as present if either a GUID with a non-empty domain or a
                // non-empty DN is set.
                if (_status <= StatusType.Warning 
                    && (m_candidateGuid == Guid.Empty || m_candidateDomain == null || m_candidateDomain.Length == 0)
                    && (m_candidateDN == null || m_candidateDN.Length == 0))
                {
                    _status = StatusType.Warning;
                    _statusDesc.Add("No import candidate found.");
                }

                // Looks for other pending-user objects anywhere under the users container that
                // have the same uidNumber.
                if (_status <= StatusType.Warning) { // DuplicateUid
                    using (DirectorySearcherEx deSearcher = new DirectorySearcherEx(zone.GetUsersContainer())) {
                        deSearcher.SearchScope = SearchScope.Subtree;
                        deSearcher.SearchFilter = SearchFilter.And(
                            UserInfoSchema.GetSearchFilter(),
                            SearchFilter.EqualityMatch("uidNumber", UserId.ToString())
                        );
                        
                        bool otherCandidate = false;
                        using (SearchResultCollection src = deSearcher.FindAll()) {
                            foreach (SearchResult sr in src) {
                                string candidateDN = DirectoryServices.GetDNFromLdapPath(sr.Path);
                                // Any hit whose DN differs from this record's own DN is another
                                // pending user. When m_dn is null, as after an XML load, every hit
                                // counts.
                                otherCandidate = otherCandidate || (candidateDN != m_dn);

                                if (otherCandidate) {
                                    break;
                                }
                            }
                        }

                        if (otherCandidate) {
                            _status = StatusType.Warning;
                            _statusDesc.Add("There is another pending imported user using the same UID.");
                        }
                    }
                }

                // Same scan as the UID check, but it matches on the uid attribute, which holds the
                // login name.
                if (_status <= StatusType.Warning) { // DuplicateName
                    using (DirectorySearcherEx deSearcher = new DirectorySearcherEx(zone.GetUsersContainer())) {
                        deSearcher.SearchScope = SearchScope.Subtree;
                        deSearcher.SearchFilter = SearchFilter.And(
                            UserInfoSchema.GetSearchFilter(),
                            SearchFilter.EqualityMatch("uid", Name)
                        );
                        
                        bool otherCandidate = false;
                        using (SearchResultCollection src = deSearcher.FindAll()) {
                            foreach (SearchResult sr in src) {
                                string candidateDN = DirectoryServices.GetDNFromLdapPath(sr.Path);
                                otherCandidate = otherCandidate || (candidateDN != m_dn);

                                if (otherCandidate) {
                                    break;
                                }
                            }
                        }

                        if (otherCandidate) {
                            _status = StatusType.Warning;
                            _statusDesc.Add("There is another pending imported user using the same user name.");
                        }
                    }
                }
            }
            catch (Exception e) {
                // The exception goes to WorkerThread.RethrowTerminationException first, before it
                // is logged and turned into a status description.
                WorkerThread.RethrowTerminationException(e);
                Zalmevik.SolraFen.Util.Trace.Error("Failed checking status of a pending imported user", e);
                _statusDesc.Add("Failed checking status of the pending imported user.");
            }
            finally {
                // Runs even after a caught failure, so a check that throws part way still reports
                // the worst status reached so far; Unknown with no description means no check
                // flagged anything and becomes Ready.
                status = _status == StatusType.Unknown && _statusDesc.Count == 0 ? StatusType.Ready : _status;
                // Several descriptions are joined with newlines. For example, a missing group plus
                // no candidate gives two lines under Warning.
                statusDesc = _statusDesc.Count == 0 ? "Ready to import." : string.Join("\n", _statusDesc.ToArray());
            }
        }

        /// <summary>
        /// Same sequence of checks as the zone overload, but the profile lookups go through the
        /// hierarchical computer zone, and the duplicate scans search the computer zone entry
        /// instead of the users container.
        /// </summary>
        protected override void GetStatus(HierarchicalZoneComputer hZoneComputer, out StatusType status, out string statusDesc)
        {
            StatusType _status = StatusType.Unknown;
            List<string> _statusDesc = new List<string>();

            try {
                // The conflict rules match the zone overload, so a negative UID or GID blocks the
                // name check here as well.
                if (_status < StatusType.Conflict 
                    && UserId < 0) { // InvalidUid
                    _status = StatusType.Conflict;
                    _statusDesc.Add(string.Format("Invalid UID:{0}. UID cannot be negative", UserId));
                }

                if (_status < StatusType.Conflict 
                    && GroupId < 0) { // InvalidPrimaryGroupId
                    _status = StatusType.Conflict;
                    _statusDesc.Add(string.Format("Invalid GID:{0}. Primary group GID cannot be negative.", GroupId));
                }

                if (_status < StatusType.Conflict) {
                    bool bAlreadyExist = false;
                    try {
                        bAlreadyExist = ((IHierarchicalZoneComputer)hZoneComputer).GetUserUnixProfileByName(Name) != null;
                    }
                    catch (ApplicationException e) {
                        Zalmevik.SolraFen.Util.Trace.Warning("Duplicated user name found", e);
                        bAlreadyExist = true; // Consider exist if multiple users using same login name.
                    }

                    if (bAlreadyExist) {
                        _status = StatusType.Conflict;
                        _statusDesc.Add(string.Format("There is another AD User with the Unix Login Name:'{0}' in this computer zone.", Name));
                    }
                }

                if (_status <= StatusType.Warning) {
                    bool bAlreadyExist = false;
                    IUserUnixProfile existingProfile = null;
                    try {
                        // The computer zone is cast to its interface for the profile lookups, as
                        // in the name check above.
                        existingProfile = ((IHierarchicalZoneComputer)hZoneComputer).GetUserUnixProfileByUid(UserId);
                        bAlreadyExist = existingProfile != null;
                    }
                    catch (ApplicationException e) {
                        Zalmevik.SolraFen.Util.Trace.Warning("Duplicated uid found", e);
                        bAlreadyExist = true; // Consider exist if multiple users using same uid.
                    }

                    if (bAlreadyExist) {
                        _status = StatusType.Warning;
                        bool isOrphanUser = false;
                        if (existingProfile != null)
                        {
                            isOrphanUser = existingProfile.IsOrphan;
                        }
                        if (isOrphanUser)
                            _statusDesc.Add(string.Format("User with UID:{0} already exists in Active Directory as an Orphan.", UserId));
                        else
                            _statusDesc.Add(string.Format("User with UID:{0} already exists in Active Directory.", UserId));
                    }
                }

                IGroupUnixProfile existingGroupProfile = null;
                if (_status < StatusType.Warning) {
                    try {
                        existingGroupProfile = ((IHierarchicalZoneComputer)hZoneComputer).GetGroupUnixProfileByGid(GroupId);
                    }
                    catch (ApplicationException e) {
                        Zalmevik.SolraFen.Util.Trace.Warning("Error getting group profile", e);
                    }

                    if (existingGroupProfile == null) {
                        _status = StatusType.Warning;
                        _statusDesc.Add("No group with the corresponding GID found in Active Directory.");
                    }
                }

                if (_status <= StatusType.Warning 
                    && IsCandidateOnComputerZone(hZoneComputer)) { 
                    _status = StatusType.Warning;
                    _statusDesc.Add("The candidate already has a Unix profile on this computer.");
                }

                if (_status <= StatusType.Warning 
                    && (m_candidateGuid == Guid.Empty || m_candidateDomain == null || m_candidateDomain.Length == 0)
                    && (m_candidateDN == null || m_candidateDN.Length == 0))
                {
                    _status = StatusType.Warning;
                    _statusDesc.Add("No import candidate found.");
                }

                if (_status <= StatusType.Warning) { // DuplicateUid
                    // The duplicate UID and name scans search the whole computer zone subtree, so
                    // pending users on other computers are not seen.
                    using (DirectorySearcherEx deSearcher = new DirectorySearcherEx(hZoneComputer.GetComputerZoneEntry())) {
                        deSearcher.SearchScope = SearchScope.Subtree;
                        deSearcher.SearchFilter = SearchFilter.And(
                            UserInfoSchema.GetSearchFilter(),
                            SearchFilter.EqualityMatch("uidNumber", UserId.ToString())
                        );

                        bool otherCandidate = false;
                        using (SearchResultCollection src = deSearcher.FindAll()) {
                            foreach (SearchResult sr in src) {
                                string candidateDN = DirectoryServices.GetDNFromLdapPath(sr.Path);
                                otherCandidate = otherCandidate || (candidateDN != m_dn);

                                if (otherCandidate) {
                                    break;
                                }
                            }
                        }

                        if (otherCandidate) {
                            _status = StatusType.Warning;
                            _statusDesc.Add("There is another pending imported user using the same UID.");
                        }
                    }
                }

                if (_status <= StatusType.Warning) { // DuplicateName
                    using (DirectorySearcherEx deSearcher = new DirectorySearcherEx(hZoneComputer.GetComputerZoneEntry())) {
                        deSearcher.SearchScope = SearchScope.Subtree;
                        deSearcher.SearchFilter = SearchFilter.And(
                            UserInfoSchema.GetSearchFilter(),
                            SearchFilter.EqualityMatch("uid", Name)
                        );

                        bool otherCandidate = false;
                        using (SearchResultCollection src = deSearcher.FindAll()) {
                            foreach (SearchResult sr in src) {
                                string candidateDN = DirectoryServices.GetDNFromLdapPath(sr.Path);
                                otherCandidate = otherCandidate || (candidateDN != m_dn);

                                if (otherCandidate) {
                                    break;
                                }
                            }
                        }

                        if (otherCandidate) {
                            _status = StatusType.Warning;
                            _statusDesc.Add("There is another pending imported user using the same user name.");
                        }
                    }
                }
            }
            catch (Exception e) {
                WorkerThread.RethrowTerminationException(e);
                Zalmevik.SolraFen.Util.Trace.Error("Failed checking status of a pending imported user", e);
                _statusDesc.Add("Failed checking status of the pending imported user.");
            }
            finally {
                // If a check fails while the status is still Unknown, the failure text makes the
                // description list non-empty. The result is then Unknown, not Ready.
                status = _status == StatusType.Unknown && _statusDesc.Count == 0 ? StatusType.Ready : _status;
                statusDesc = _statusDesc.Count == 0 ? "Ready to import." : string.Join("\n", _statusDesc.ToArray());
            }
        }

        /// <summary>
        /// Creates an empty pending-user object under the users container of whichever zone is set,
        /// using a newly generated name. The object is committed once with its marker displayName.
        /// RFC 2307 zones get the posixAccount class added in a second commit.
        /// </summary>
        protected override DirectoryEntry CreateNewDirectoryEntry() {
            DirectoryEntry de = null;

            string cn = DirectoryServices.GetCNFromName(UserInfoSchema.GetNewName());
            DirectoryEntry usersDe = (m_zone != null) ? m_zone.GetUsersContainer() : m_hZoneComputer.GetUsersContainer();
            ZoneSchema zSchema = (m_zone != null) ? m_zone.Schema : m_hZoneComputer.Schema;

            de = usersDe.Children.Add(cn, "serviceConnectionPoint");
            // The marker displayName is what ImportObject later replaces with the user marker when
            // the record becomes a real profile.
            DirectoryEntryEx.GetProperties(de, "displayName").Value = "$CimsPendingUserVersion4";
            DirectoryEntryEx.CommitChanges(de);

            if (zSchema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                DirectoryEntryEx.GetProperties(de, "objectClass").Add("posixAccount");
                DirectoryEntryEx.CommitChanges(de);
            }

            return de;
        }

        /// <summary>
        /// Writes the in-memory fields back to the entry. Under RFC 2307 the Unix fields go to
        /// posixAccount attributes; under the dynamic schema they go into keywords as strings. Any
        /// other schema throws before anything is written.
        /// </summary>
        protected override void UpdateObject(DirectoryEntry de, bool isDirty)
        {
            CimsData _data = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));

            ZoneSchema zSchema = (m_zone != null) ? m_zone.Schema : m_hZoneComputer.Schema;
            if(zSchema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                SetProperty(DirectoryEntryEx.GetProperties(de, "uid"), m_name, ref isDirty);
                // uid and gid are narrowed to int for the numeric attributes, while the dynamic
                // schema writes their full text.
                SetProperty(DirectoryEntryEx.GetProperties(de, "uidNumber"), (int)m_uid, ref isDirty);
                SetProperty(DirectoryEntryEx.GetProperties(de, "loginShell"), m_shell, ref isDirty);
                SetProperty(DirectoryEntryEx.GetProperties(de, "unixHomeDirectory"), m_homeDirectory, ref isDirty);
                SetProperty(DirectoryEntryEx.GetProperties(de, "gidNumber"), (int)m_gid, ref isDirty);
                SetProperty(DirectoryEntryEx.GetProperties(de, "gecos"), m_gecos, ref isDirty);
            }
            else if (zSchema == ZoneSchema.Dynamic_Schema_5_0)
            {
                _data["login"].Value = m_name;
                _data["uid"].Value = m_uid.ToString();
                _data["shell"].Value = m_shell;
                _data["home"].Value = m_homeDirectory;
                _data["gid"].Value = m_gid.ToString();
            }
            else
            {
                throw new InvalidOperationException();
            }

            // Gecos, source, timestamp and status go into keywords for both schemas. For RFC 2307,
            // gecos is therefore stored twice.
            _data["gecos"].Value = m_gecos;
            _data["src"].Value = m_importSource;
            // The timestamp is written with the default ToString format, which Retrieve must be
            // able to parse back.
            _data["ts"].Value = m_importTime.ToString();
            _data["statusId"].Value = m_statusId.ToString();
            _data["status"].Value = m_statusDesc;

            // Only one candidate form is kept. A valid GUID and domain writes candidateId and
            // removes candidate; otherwise candidateId is removed and the DN may be written.
            if (m_candidateGuid != Guid.Empty 
                && m_candidateDomain != null 
                && m_candidateDomain.Length > 0) {
                _data["candidateId"].Value = string.Format("{0}@{1}", m_candidateGuid.ToString(), m_candidateDomain);
                if (_data.Contains("candidate")) {
                    _data.Remove("candidate");
                }
            }
            else {
                if (_data.Contains("candidateId")) {
                    _data.Remove("candidateId");
                }

                // PendingXmlFile should not be saved with this field. After the file is removed, candidate should be the only way to found the user.
                if (m_pendingXmlFilePath == null || m_pendingXmlFilePath.Length == 0) {
                    _data["candidate"].Value = m_candidateDN;
                }
            }

            // SetProperty receives isDirty by ref, and the commit below runs only if it ends up
            // true.
            SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), _data.GetData(), ref isDirty);

            if (isDirty) {
                DirectoryEntryEx.CommitChanges(de);
            }
        }

        /// <summary>
        /// Turns the pending object into a Unix user profile for the given AD user. It renames the
        /// entry to an available name, swaps the marker, strips the pending-only keys, links the
        /// entry to the user, and marks cross-forest links.
        /// </summary>
        protected override void ImportObject(DirectoryEntry de, IUser user, bool isDirty)
        {
            string _name = string.Empty;
            string _cn = string.Empty;
            int index = 0;

            DirectoryEntry userDe = user.GetDirectoryEntry();

            // The candidate's entry must still exist. Otherwise the import stops before anything
            // on the pending entry has been changed.
            if (userDe == null) {
                throw new ApplicationException(string.Format(
                    "AD candidate object {0} is missing when importing {1}", user.ADsPath, m_name)); // String in message
            }

            if (m_zone != null) {
                // GetAvailableUnixUserCn also reports an index through out; a value above zero
                // means an alternate name was chosen, and that is recorded further down.
                _name = m_cims.GetAvailableUnixUserCn(m_zone, userDe, out index);
                // The displayName marker depends on the schema; any other schema throws before the
                // rename. If neither container is set, both name and marker stay empty.
                if (m_zone.Schema == ZoneSchema.Dynamic_Schema_5_0)
                    _cn = "$CimsUserVersion4";
                else if (m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                    _cn = "$CimsUserVersion5";
                else
                    throw new InvalidOperationException();
            }
            else if (m_hZoneComputer != null) {
                _name = m_cims.GetAvailableUnixUserCn(m_hZoneComputer, userDe, out index);
                if (m_hZoneComputer.Schema == ZoneSchema.Dynamic_Schema_5_0)
                    _cn = "$CimsUserVersion4";
                else if (m_hZoneComputer.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                    _cn = "$CimsUserVersion5";
                else
                    throw new InvalidOperationException();
            }

            // The entry is renamed only when its current Name differs from the available name.
            if (!object.Equals(DirectoryEntryEx.GetProperties(de, "Name").Value, _name)) {
                string cn = DirectoryServices.GetCNFromName(_name);
                de.Rename(cn);
            }

            SetProperty(DirectoryEntryEx.GetProperties(de, "displayName"), _cn, ref isDirty);

            CimsData _data = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));

            // RFC 2307 keeps gecos in its own attribute, so the keywords copy is dropped. The
            // dynamic schema keeps it, because keywords is its only home there.
            if ((m_zone != null && m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                || (m_hZoneComputer != null && m_hZoneComputer.Schema == ZoneSchema.DALRIVIK_RFC_2307_3))
                _data["gecos"].Clear();
            // These keys describe only the pending state, so they are cleared once the object
            // becomes a real profile.
            _data["src"].Clear();
            _data["ts"].Clear();
            _data["candidate"].Clear();
            _data["candidateId"].Clear();
            _data["statusId"].Clear();
            _data["status"].Clear();
            // parentLink ties the new profile to the AD user it was imported for.
            _data["parentLink"].Value = CimsDataObject.GetDirectoryObjectIdentifier(userDe);

            // Set Foreign and UPN
            string deServer = DirectoryServices.GetServer(de); // Pending
            string userServer = DirectoryServices.GetServer(userDe); // User
            Connection deConn = m_cims.GetConnection(deServer);
            Connection userConn = m_cims.GetConnection(userServer);
            // The foreign flag and the UPN are written only when the pending entry and the user
            // sit in different forests; otherwise neither key is set.
            bool isDeForeign = DirectoryServices.IsOnDifferentForest(deServer, deConn, userServer, userConn);
            if (isDeForeign) {
                _data["foreign"].Value = isDeForeign.ToString();
                _data["upn"].Value = CimsDataObject.GetUpn(userDe);
            }

            // When an alternate name was used, a fresh GUID and the decimal index are recorded
            // alongside it.
            if (index > 0) {
                _data["altGuid"].Value = Guid.NewGuid().ToString();
                _data["altIndex"].Value = index.ToString("D");
            }

            // All keyword changes go out through one SetProperty call and are committed only if
            // something changed.
            SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), _data.GetData(), ref isDirty);

            if (isDirty) {
                DirectoryEntryEx.CommitChanges(de);
            }
        }
    }
    #endregion
}
// vim: autoindent tabstop=4 shiftwidth=4 expandtab
