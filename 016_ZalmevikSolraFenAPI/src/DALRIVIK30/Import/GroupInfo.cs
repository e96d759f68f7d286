/*
 * Represents groups waiting to be imported into a zone and moves each one between three forms: a
 * directory search result, an XML node, and a directory entry whose "keywords" attribute holds the
 * pending data as name:value items. GroupInfos lets the inherited collection logic find these
 * entries using the zone's searcher and filter, and turns each hit or XML node into a GroupInfo
 * through the matching Retrieve overload. GroupInfo overrides the base-class steps that run an
 * import: it looks up a candidate AD group by name, works out a Ready, Warning or Conflict status,
 * writes the pending data back, and finally converts the entry to an imported group linked to its
 * candidate. Each item carries the Cims and Zone it was created with, and that pair is used for
 * every later directory access.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Xml;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.DALRIVIK30.Import
{
    using Import = Zalmevik.SolraFen.API.Import;

    /// <summary>
    /// A Collection of pending imported group information.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [CLSCompliant(false)]
    public class GroupInfos :
        Zalmevik.SolraFen.API.Import.ObjectCollection<Zalmevik.SolraFen.API.Import.IGroupInfo>,
        Zalmevik.SolraFen.API.Import.IGroupInfosImportXml
    {
        /// <summary>
        /// Connection context passed on to every GroupInfo this collection creates.
        /// </summary>
        private readonly Cims m_cims;
        /// <summary>
        /// Zone that scopes the searcher and is handed to every retrieved GroupInfo.
        /// </summary>
        private readonly Zone m_zone;

        /// <summary>
        /// Both values are stored as given, without checks; every later search and retrieval
        /// depends on them.
        /// </summary>
        internal GroupInfos(Cims cims, Zone zone)
        {
            m_cims = cims;
            m_zone = zone;
        }

        #region ObjectCollection<IGroupInfo> implementation

        /// <summary>
        /// The searcher comes from the stored zone, so enumeration only covers pending groups in
        /// that zone.
        /// </summary>
        protected override DirectorySearcherEx GetSearcher()
        {
            return GroupInfoSchema.GetSearcher(m_zone);
        }

        /// <summary>
        /// Builds the filter used to find one pending group by its identifier; the zone plays no
        /// part here.
        /// </summary>
        protected override ISearchFilter GetSearchFilter(string id)
        {
            return GroupInfoSchema.GetSearchFilter(id);
        }

        /// <summary>
        /// Converts one directory hit into a GroupInfo that shares this collection's Cims and Zone.
        /// </summary>
        protected override Import.IGroupInfo RetrieveInstance(System.DirectoryServices.SearchResult result)
        {
            return GroupInfo.Retrieve(m_cims, m_zone, result);
        }

        /// <summary>
        /// Converts one XML node into a GroupInfo, passing along whether the pending XML file path
        /// should be kept on the item.
        /// </summary>
        protected override Import.IGroupInfo RetrieveInstance(XmlNode xmlNode, bool isStorePendingXml, string storePendingXmlPath)
        {
            return GroupInfo.Retrieve(m_cims, m_zone, xmlNode, isStorePendingXml, storePendingXmlPath);
        }

        /// <summary>
        /// Explicit interface method that hands back the collection's own non-generic enumerator,
        /// so both interfaces enumerate the same items.
        /// </summary>
        IEnumerator Import.IGroupInfos.GetEnumerator()
        {
            return ((IEnumerable)this).GetEnumerator();
        }

        #endregion
    }

    /// <summary>
    /// A single pending or already imported group; the static Create and Retrieve methods are the
    /// only ways to build one, because the constructor is private.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class GroupInfo : Zalmevik.SolraFen.API.Import.GroupInfoBase
    {
        #region Constructor

        private GroupInfo(Cims cims, Zone zone)
            : base(cims, zone)
        {
        }

        #endregion

        /// <summary>
        /// Builds a new in-memory pending group that has only a source and a timestamp; the member
        /// list starts out built from null, and the DN, id, name and GID stay unset until later
        /// steps fill them in.
        /// </summary>
        internal static GroupInfo Create(Cims cims, Zone zone, string source, DateTime timestamp)
        {
            GroupInfo grpInfo = new GroupInfo(cims, zone);
            grpInfo.m_importSource = source;
            grpInfo.m_importTime = timestamp;
            grpInfo.m_members = new API.Import.GroupMembers(null);
            return grpInfo;
        }

        /// <summary>
        /// Retrieve an instance of GroupInfo from a search result.
        /// </summary>
        internal static GroupInfo Retrieve(Cims cims, Zone zone, SearchResult result)
        {
            GroupInfo grpInfo = new GroupInfo(cims, zone);
            // The DN is taken from the LDAP path of the hit, and the id from the first byte-array
            // value of objectGuid; GetID throws if no such value exists.
            grpInfo.m_dn = DirectoryServices.GetDNFromLdapPath(result.Path);
            grpInfo.m_id = grpInfo.GetID(DirectoryEntryEx.GetProperties(result, "objectGuid"));

            // A group counts as imported only when displayName exactly equals this marker string,
            // and ImportObject writes the same marker; this flag decides where the name and
            // candidate are read from.
            grpInfo.m_isImported = string.Equals(API.Import.ObjectInfoBase.GetStringFromProperty(DirectoryEntryEx.GetProperties(result, "displayName"), null), "$CimsGroupVersion3");
            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(result, "keywords"));
            // After import the group's name is its cn, because ImportObject renames the entry; a
            // pending group keeps its name in the keywords "name" item.
            grpInfo.m_name = grpInfo.IsImported
                ? API.Import.ObjectInfoBase.GetStringFromProperty(DirectoryEntryEx.GetProperties(result, "cn"), null)
                : API.Import.ObjectInfoBase.GetStringFromProperty(cimsData["name"], null);
            // The default of -1 applies when gidNumber is absent, and GetStatus later reports that
            // value as a negative-GID conflict.
            grpInfo.m_gid = API.Import.ObjectInfoBase.GetUnsignedIntFromProperty(DirectoryEntryEx.GetProperties(result, "gidNumber"), -1);
             // The member list is built from the raw keywords "member" values, in the form
             // UpdateObjectMembers stored them.
             grpInfo.m_members = new API.Import.GroupMembers(cimsData["member"]);
            grpInfo.m_importSource = API.Import.ObjectInfoBase.GetStringFromProperty(cimsData["src"], null);
            // A missing or unreadable "ts" item is logged and does not fail the retrieval, so
            // m_importTime stays at its default.
            try
            {
                grpInfo.m_importTime = API.Import.ObjectInfoBase.GetDateTimeFromProperty(cimsData["ts"], DateTime.MinValue);
            }
            catch(ApplicationException ex)
            {
                // Ignore the error of non-existing timestamp when retrieving a pending imported group from AD
                Trace.Warning(string.Format("Time stamp is not defined for pending user '{0}' in zone '{1}' [Data='{2}']", grpInfo.Name, zone, cimsData["ts"].Value as string), ex);
            }
            // Once imported, the candidate is found again through the parentLink identifier that
            // ImportObject stored; a pending group stores the candidate DN as plain text.
            if(grpInfo.IsImported)
            {
                string parentLink = API.Import.ObjectInfoBase.GetStringFromProperty(cimsData["parentLink"], null);
                if ( !string.IsNullOrEmpty(parentLink) )
                {
                    // When the identifier no longer resolves to an entry, the candidate DN is left
                    // null rather than an error being raised.
                    DirectoryEntry candidate = CimsDataObject.GetDirectoryEntryFromIdentifier(parentLink, cims);            
                    grpInfo.m_candidateDN = null == candidate ? null : DirectoryServices.GetDNFromLdapPath(candidate.Path);
                }
            }
            else
            {
                // Pending groups read back the DN that UpdateObject saved under "candidate".
                grpInfo.m_candidateDN = API.Import.ObjectInfoBase.GetStringFromProperty(cimsData["candidate"], null);
            }
            // A missing statusId reads as 0 and a missing status description reads as null.
            grpInfo.m_statusId = API.Import.ObjectInfoBase.GetIntFromProperty(cimsData["statusId"], 0);
            grpInfo.m_statusDesc = API.Import.ObjectInfoBase.GetStringFromProperty(cimsData["status"], null);
            return grpInfo;
        }

        /// <summary>
        /// Rebuilds a pending group from a node in a pending-import XML file; no directory entry
        /// exists yet, so the DN is null. Each element read here must be present: the XmlNode
        /// indexer returns null for a missing child, which throws when dereferenced.
        /// </summary>
        internal static GroupInfo Retrieve(Cims cims, Zone zone, XmlNode xmlNode, bool isStorePendingXml, string storePendingXmlPath)
        {
            GroupInfo grpInfo = new GroupInfo(cims, zone);
            grpInfo.m_dn = null;
            // The id is the value of the node's first attribute, whatever that attribute is
            // called; it is unescaped in the same way as the text fields below.
            grpInfo.m_id = xmlNode.Attributes.Item(0).Value.ToString();

            // Transfer XML special characters back
            grpInfo.m_id = grpInfo.m_id.Replace("&amp;", "&");
            // "&amp;" is replaced first, so text that was doubly escaped, such as "&amp;lt;",
            // comes back as "&lt;" rather than "<".
            grpInfo.m_id = grpInfo.m_id.Replace("&lt;", "<");
            grpInfo.m_id = grpInfo.m_id.Replace("&gt;", ">");
            grpInfo.m_id = grpInfo.m_id.Replace("&quot;", "\"");
            grpInfo.m_id = grpInfo.m_id.Replace("&apos;", "'");

            // Transfer XML special characters back
            grpInfo.m_name = xmlNode["name"].InnerXml.ToString();
            grpInfo.m_name = grpInfo.m_name.Replace("&amp;", "&");
            grpInfo.m_name = grpInfo.m_name.Replace("&lt;", "<");
            grpInfo.m_name = grpInfo.m_name.Replace("&gt;", ">");
            grpInfo.m_name = grpInfo.m_name.Replace("&quot;", "\"");
            grpInfo.m_name = grpInfo.m_name.Replace("&apos;", "'");

            // GID, statusId and timestamp go through Parse, so malformed text throws instead of
            // falling back to a default as the directory path does.
            grpInfo.m_gid = long.Parse(xmlNode["gid"].InnerXml.ToString());

            grpInfo.m_importSource = xmlNode["src"].InnerXml.ToString();
            // Transfer XML special characters back
            grpInfo.m_importSource = grpInfo.m_importSource.Replace("&amp;", "&");
            grpInfo.m_importSource = grpInfo.m_importSource.Replace("&lt;", "<");
            grpInfo.m_importSource = grpInfo.m_importSource.Replace("&gt;", ">");
            grpInfo.m_importSource = grpInfo.m_importSource.Replace("&quot;", "\"");
            grpInfo.m_importSource = grpInfo.m_importSource.Replace("&apos;", "'");

            // Transfer XML special characters back
            grpInfo.m_candidateDN = xmlNode["candidate"].InnerXml.ToString();
            grpInfo.m_candidateDN = grpInfo.m_candidateDN.Replace("&amp;", "&");
            grpInfo.m_candidateDN = grpInfo.m_candidateDN.Replace("&lt;", "<");
            grpInfo.m_candidateDN = grpInfo.m_candidateDN.Replace("&gt;", ">");
            grpInfo.m_candidateDN = grpInfo.m_candidateDN.Replace("&quot;", "\"");
            grpInfo.m_candidateDN = grpInfo.m_candidateDN.Replace("&apos;", "'");

            grpInfo.m_statusId = int.Parse(xmlNode["statusId"].InnerXml.ToString());

            grpInfo.m_statusDesc = xmlNode["status"].InnerXml.ToString();
            // Transfer XML special characters back
            grpInfo.m_statusDesc = grpInfo.m_statusDesc.Replace("&amp;", "&");
            grpInfo.m_statusDesc = grpInfo.m_statusDesc.Replace("&lt;", "<");
            grpInfo.m_statusDesc = grpInfo.m_statusDesc.Replace("&gt;", ">");
            grpInfo.m_statusDesc = grpInfo.m_statusDesc.Replace("&quot;", "\"");
            grpInfo.m_statusDesc = grpInfo.m_statusDesc.Replace("&apos;", "'");

            // DateTime.Parse follows the current culture, and UpdateObject writes timestamps with
            // the culture-dependent ToString().
            grpInfo.m_importTime = DateTime.Parse(xmlNode["ts"].InnerXml.ToString());

            IList members = new List<Object>();
            // Each member string is the element's text joined directly to its CandidateDN
            // attribute, with no separator in between, and GroupMembers receives the combined
            // strings as is. An element without that attribute throws.
            foreach(XmlNode memberNode in xmlNode["Members"].ChildNodes)
            {
                members.Add(memberNode.InnerText.ToString() + memberNode.Attributes["CandidateDN"].Value.ToString());
            }
            grpInfo.m_members = new API.Import.GroupMembers(members);
            // The file path is only kept when storing pending XML was requested; UpdateObject
            // checks it to decide whether to write the candidate item.
            grpInfo.m_pendingXmlFilePath = isStorePendingXml ? storePendingXmlPath : null;
            return grpInfo;
        }    
    
        #region private method

        /// <summary>
        /// Read the object identifier from PropertyValueCollection of a certain directory entry
        /// </summary>
        /// <param name="propertyValues">PropertyValueCollection from the certain directory entry</param>
        /// <returns>string of object identifier</returns>
        private string GetID(ICollection propertyValues)
        {
            // Takes the first byte-array value as the GUID and ignores any other value types; if
            // no byte array is found, id stays Guid.Empty and the check below throws.
            Guid id = Guid.Empty;
            foreach(object o in propertyValues)
            {
                byte[] bytes = o as byte[];
                if( null != bytes )
                {
                    id = new Guid(bytes);
                    break;
                }
            }
            if(Guid.Empty == id)
            {
                Trace.Error("Failed to access the objectGuid to retrieve pending group info.");
                throw new ApplicationException("Failed to access the object ID.");
            }
            // Uses the default Guid format, for example "0f8fad5b-d9cb-469f-a165-70867728950e",
            // which is the form m_id uses everywhere.
            return id.ToString();
        }

        /// <summary>
        /// Without a search root, the search first runs against the configured server and then, if
        /// nothing matched, against the global catalog. With a root, only that subtree is searched.
        /// Returns null when nothing matched in any of these places.
        /// </summary>
        private SearchResult FindCandidate(bool exactMatch, DirectoryEntry searchRoot)
        {
            SearchResult result = null;
            if (null == searchRoot)
            {
                // Each searcher loads only distinguishedName, because FindCandidateDN reads
                // nothing else from the result.
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(m_cims.Server, m_cims.UserName, m_cims.Password))
                {
                    searcher.PropertiesToLoad.Add("distinguishedName");
                    result = FindCandidate(searcher, exactMatch);
                }
                // The global catalog is only tried after the normal search has failed, so a
                // domain-local match always takes priority.
                if (null == result)
                {
                    DirectoryEntry gcRoot = null;
                    try
                    {
                        // A global catalog connection configured on Cims is preferred; otherwise
                        // one is derived from the server and credentials.
                        if (null != m_cims.Gc)
                        {
                            gcRoot = DirectoryServices.GetGCDirectoryEntry(m_cims.Gc);
                        }
                        else
                        {
                            gcRoot = DirectoryServices.GetGCDirectoryEntry(m_cims.Server, m_cims.UserName, m_cims.Password);
                        }
                        using (DirectorySearcherEx searcher = new DirectorySearcherEx(gcRoot))
                        {
                            searcher.PropertiesToLoad.Add("distinguishedName");
                            result = FindCandidate(searcher, exactMatch);
                        }
                    }
                    catch (NoGcException ex)
                    {
                        // it is OK to have no GC (cache hit)
                        if (ex.IsFirstException)
                        {
                            Trace.Warning("GC is not available when searching for import candidate: {0}", ex.Message);
                        }
                    }
                    catch (COMException ex)
                    {
                        // it is OK to have no GC (no GC exists e.g. on Windows 2000)
                        Trace.Warning("GC is not available when searching for import candidate", ex);
                    }
                    catch (ApplicationException ex)
                    {
                        // it is OK to have no GC (no GC in the ZoneForest and LDAP bind user is not a member of "Schema Administrators" when getting GC directory entry)
                        Trace.Warning("GC is not available when searching for import candidate", ex);
                    }
                    finally
                    {
                        // The catalog root is disposed here on every path, including after the
                        // catch blocks that swallow a missing catalog, which leave result as null.
                        if (null != gcRoot)
                        {
                            gcRoot.Dispose();
                        }
                    }
                }
            }
            else
            {
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(searchRoot))
                {
                    searcher.PropertiesToLoad.Add("distinguishedName");
                    result = FindCandidate(searcher, exactMatch);
                }
            }
            return result;
        }

        /// <summary>
        /// Tries cn first and sAMAccountName second and returns the first hit. With a null or empty
        /// Name neither query runs and null comes back. Exact mode uses an equality filter;
        /// otherwise the filters match any value containing the name.
        /// </summary>
        private SearchResult FindCandidate(DirectorySearcherEx searcher, bool exactMatch)
        {
            SearchResult result = null;
            
            // Search with a CN as Name
            if(null == result && null != this.Name && this.Name.Length>0)
            {
                // Both filters are combined with the AD group class filter, so users or other
                // objects with the same name are never chosen.
                searcher.SearchFilter = SearchFilter.And(
                    ADGroupSchema.GetSearchFilter(),
                    exactMatch 
                        ? SearchFilter.EqualityMatch("CN", this.Name)
                        : SearchFilter.Contains("CN", this.Name)
                    );
                result = searcher.FindOne();
            }
            // Search with a SAMAccountName as Name
            if(null == result && null != this.Name && this.Name.Length>0)
            {
                searcher.SearchFilter = SearchFilter.And(
                    ADGroupSchema.GetSearchFilter(),
                    exactMatch 
                        ? SearchFilter.EqualityMatch("sAMAccountName", this.Name)
                        : SearchFilter.Contains("sAMAccountName", this.Name)
                    );
                result = searcher.FindOne();
            }

            return result;
        }

        /// <summary>
        /// Reports whether the stored candidate group already has a Unix profile in the given zone;
        /// with no candidate DN the answer is false and no directory call is made.
        /// </summary>
        private bool IsCandidateOnZone(IZone zone)
        {
            string candidatedn = this.CandidateDN;
            if (candidatedn==null || candidatedn.Length<=0)
            {
                return false;
            }
            Connection connection = zone.Cims.GetConnection();
            // Binds to the candidate using the zone's own connection credentials, which may differ
            // from those held in m_cims.
            DirectoryEntry candidatede = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(connection, candidatedn), connection.UserName, connection.Password);
            IGroup candidate = zone.Cims.GetGroup(candidatede);
            return zone.GroupUnixProfileExists(candidate);
        }

        #endregion

        #region implementation for abstract member functions for GroupInfoBase

        /// <summary>
        /// Same GUID extraction as the search-result path, applied to a bound entry; it throws when
        /// objectGuid has no byte value.
        /// </summary>
        protected override string GetID(DirectoryEntry de)
        {
            return GetID(DirectoryEntryEx.GetProperties(de, "objectGuid"));
        }

        /// <summary>
        /// With the exact-only registry setting, only equality matches count. Otherwise a substring
        /// match is the fallback; for example, name "dev" with no exact hit could return the first
        /// group whose cn contains "dev".
        /// </summary>
        protected override string FindCandidateDN(DirectoryEntry searchRoot)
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

            // Null is returned both when no group was found and when the hit has no
            // distinguishedName value.
            string candidateDN = null;
            if (null != result && 
                DirectoryEntryEx.GetProperties(result, "distinguishedName").Count>0)
            {
                candidateDN = DirectoryEntryEx.GetProperties(result, "distinguishedName")[0] as string;
            }
            return candidateDN;
        }

        /// <summary>
        /// A member can only be associated through a user Unix profile in this zone with the same
        /// name; the AD user DN comes from that profile's ADsPath, and the result is null if there
        /// is no profile or no user.
        /// </summary>
        protected override string FindMemberCandidateDN(API.Import.IGroupMember member)
        {
            IUserUnixProfile candidate = m_zone.GetUserUnixProfileByName(member.Name);
            string candidatedn = null;
            if (null != candidate && null != candidate.User)
            {
                candidatedn = DirectoryServices.GetDNFromLdapPath(candidate.User.ADsPath);
            }
            return candidatedn;
        }

        /// <summary>
        /// Runs the checks one after another and raises currentStatus as problems appear; each
        /// message is collected for the description. The finally block always assigns both out
        /// values, even after the early return or a caught failure.
        /// </summary>
        protected override void GetStatus(Zone zone, DirectoryEntry searchRoot, out API.Import.StatusType status, out string statusDesc)
        {
            // return "Ready" if no conflicts, or "Warning" if a candidate with the same Name already exists or "Conflict" otherwise
            API.Import.StatusType currentStatus = API.Import.StatusType.Unknown;
            List<string> messages = new List<string>();
            // Imported groups skip every name, GID and candidate check, and only the member
            // association check further down applies to them.
            try
            {
                if (!this.IsImported)
                {
                    // check if the group name exceed 64 characters
                    if (API.Import.StatusType.Conflict > currentStatus && Name.Length > 64)
                    {
                        // The checks guarded by "Conflict > currentStatus" stop running once this
                        // conflict is set, so one invalid name does not trigger more lookups by
                        // that name.
                        currentStatus = API.Import.StatusType.Conflict;
                        messages.Add("The length of name cannot exceed 64 characters.");
                    }

                    // check if GID is negative
                    if (API.Import.StatusType.Conflict > currentStatus && this.GroupId < 0)
                    { 
                        currentStatus = API.Import.StatusType.Conflict;
                        messages.Add(string.Format("Invalid GID:{0}. GID cannot be negative", this.GroupId));
                    }

                    // check if there is an AD group with the same Name
                    if (API.Import.StatusType.Conflict > currentStatus)
                    {
                        // A lookup that throws ApplicationException is treated as a match, so an
                        // ambiguous name still produces a conflict.
                        bool exist = false;
                        try
                        {
                            exist = null != zone.GetGroupUnixProfileByName(Name);
                        }
                        catch (ApplicationException ex)
                        {
                            // Actually, this exception is not "Duplicated group found", but "Duplicated group name found"
                            Trace.Warning("Duplicated group name found", ex);
                            exist = true;
                        }
                        if (exist)
                        {
                            currentStatus = API.Import.StatusType.Conflict;
                            messages.Add(string.Format("There is another AD Group with the Name:'{0}' in this Zone.", Name));
                        }
                    }

                    // check if there is an object with the same common name
                    if (API.Import.StatusType.Conflict >= currentStatus)
                    {
                        // This check is guarded by ">=", so it still runs after an earlier
                        // conflict and can add its own message next to that one.
                        using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetGroupsContainer()))
                        {
                            searcher.SearchScope = SearchScope.OneLevel;
                            searcher.SearchFilter = SearchFilter.EqualityMatch("name", this.Name);
                            bool match = false;
                            using (SearchResultCollection results = searcher.FindAll())
                            {
                                foreach (SearchResult result in results)
                                {
                                    string thisdn = DirectoryServices.GetDNFromLdapPath(result.Path);
                                    // Any object in the groups container with this name counts,
                                    // unless it is this pending entry itself. For an item not yet
                                    // stored, m_dn is null, so every hit counts.
                                    match = match || (thisdn!=this.m_dn);
                                    if (match)
                                        break;
                                }
                            }
                            if (match)
                            {
                                currentStatus = API.Import.StatusType.Conflict;
                                messages.Add("There is another object using the same common name.");
                            }
                        }
                    }

                    // check if there is an AD group with the same gid
                    if (API.Import.StatusType.Warning >= currentStatus)
                    {
                        // An existing AD group with the same GID only produces a warning, and only
                        // while no conflict has been set.
                        bool exist = false;
                        try
                        {
                            exist = null != zone.GetGroupUnixProfileByGid(GroupId);
                        }
                        catch (ApplicationException ex)
                        {
                            Trace.Warning("Duplicated gid found", ex);
                            exist = true;
                        }
                        if (exist)
                        {
                            currentStatus = API.Import.StatusType.Warning;
                            messages.Add(string.Format("Group with GID:{0} already exists in Active Directory.", GroupId));
                        }
                    }

                    //check if candidate has unix profile
                    if (API.Import.StatusType.Conflict >= currentStatus && null != CandidateDN && CandidateDN.Length>0 && this.IsCandidateOnZone(zone))
                    {
                        // IsCandidateOnZone only runs when a candidate DN exists and the status
                        // still allows it, because the && conditions short-circuit.
                        currentStatus = API.Import.StatusType.Conflict;
                        messages.Add("The candidate already has a Unix profile on this zone.");
                    }
                    //check if there is any candidate found
                    else if ( API.Import.StatusType.Warning >= currentStatus)
                    {
                        // A missing candidate is a warning, not a conflict. For example, pending
                        // group "ops" with no candidate and one member that has no Unix profile
                        // ends as Warning with two messages joined by "\n".
                        if (null == CandidateDN || CandidateDN.Length<=0)
                        {
                            currentStatus = API.Import.StatusType.Warning;
                            messages.Add("No import candidate found.");
                        }
                    }                   

                     // check if there is a pending imported group with the same gid
                    if (API.Import.StatusType.Warning >= currentStatus)
                    {
                        using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetDirectoryEntry()))
                        {
                            searcher.SearchScope = SearchScope.Subtree;
                            // Searches the whole zone subtree for other pending group entries with
                            // the same gidNumber and ignores this entry by its DN.
                            searcher.SearchFilter = SearchFilter.And(
                                GroupInfoSchema.GetSearchFilter(),
                                SearchFilter.EqualityMatch("gidNumber", GroupId.ToString()));
                            bool match = false;
                            using (SearchResultCollection results = searcher.FindAll())
                            {
                                foreach (SearchResult result in results)
                                {
                                    string thisdn = DirectoryServices.GetDNFromLdapPath(result.Path);
                                    match = match || (thisdn!=this.m_dn);
                                    if (match)
                                        break;
                                }
                            }
                            if (match)
                            {
                                currentStatus = API.Import.StatusType.Warning;
                                messages.Add("There is another pending imported group using the same GID.");
                            }
                        }
                    }

                    // check if there is a pending imported group with the same group name
                    if (API.Import.StatusType.Warning >= currentStatus)
                    {
                        using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetDirectoryEntry()))
                        {
                            searcher.SearchScope = SearchScope.Subtree;
                            // Pending names sit in keywords as a "name:<Name>" item, so an
                            // equality match on that whole string finds other pending groups with
                            // the same name.
                            searcher.SearchFilter = SearchFilter.And(
                                GroupInfoSchema.GetSearchFilter(),
                                SearchFilter.EqualityMatch("keywords", string.Format("{0}:{1}", "name", Name)));
                            bool match = false;
                            using (SearchResultCollection results = searcher.FindAll())
                            {
                                foreach (SearchResult result in results)
                                {
                                    string thisdn = DirectoryServices.GetDNFromLdapPath(result.Path);
                                    match = match || (thisdn != this.m_dn);
                                    if (match)
                                        break;
                                }
                            }
                            if (match)
                            {
                                currentStatus = API.Import.StatusType.Warning;
                                messages.Add("There is another pending imported group using the same group name.");
                            }
                        }
                    }
                }

                if (API.Import.StatusType.Warning >= currentStatus)
                {                  
                    // check if all group members can be associated
                    foreach (API.Import.IGroupMember member in this.Members)
                    {
                        // Each member without a candidate DN adds its own warning message; a group
                        // with no members passes this check.
                        if (null == member.CandidateDN || member.CandidateDN.Length <= 0)
                        {
                            currentStatus = API.Import.StatusType.Warning;
                            messages.Add(string.Format("Group member:'{0}' cannot be associated.", member.Name));
                        }
                    }
                }

                // The return still runs the finally block, which turns the collected state into
                // the out values.
                return;
            }
            catch (Exception e)
            {
                // Termination exceptions are rethrown before anything else, so only other failures
                // are turned into a Conflict status with the error message.
                Zalmevik.SolraFen.Util.Threading.WorkerThread.RethrowTerminationException(e);
                Trace.Error("Failed checking status of a pending imported group", e);
                currentStatus = API.Import.StatusType.Conflict;
                messages.Add(string.Format("Failed checking status: {0}", e.Message));
            }
            finally
            {
                // If no check raised the status, it stays Unknown, which is reported as Ready.
                status = API.Import.StatusType.Unknown != currentStatus ? currentStatus : API.Import.StatusType.Ready;
                // An empty message list gives the fixed ready text; otherwise all messages are
                // joined by newlines in the order the checks ran.
                statusDesc = 0 == messages.Count ? "Ready to import." : string.Join("\n", messages.ToArray());
            }
        }

        /// <summary>
        /// Creates the directory entry for a new pending group under the zone's groups container,
        /// with a generated name. It is committed once to create the object and again to add the
        /// auxiliary class, and the displayName marker is set last but left uncommitted here.
        /// </summary>
        protected override DirectoryEntry CreateNewDirectoryEntry()
        {
            string cn = DirectoryServices.GetCNFromName(GroupInfoSchema.GetNewName());
            // The structural class is serviceConnectionPoint; posixGroup is added afterwards as an
            // auxiliary class in a second commit.
            DirectoryEntry objInfoDE = m_zone.GetGroupsContainer().Children.Add(cn, "serviceConnectionPoint");
            DirectoryEntryEx.CommitChanges(objInfoDE);

            // set auxiliary class for partial 2307 schema
            DirectoryEntryEx.GetProperties(objInfoDE, "objectClass").Add("posixGroup");
            DirectoryEntryEx.CommitChanges(objInfoDE);
            // set the display name at last for a "Create" and not when "Import"ing the object
            DirectoryEntryEx.GetProperties(objInfoDE, "displayName").Value = "$CimsPendingGroupVersion3";

            // The caller receives the entry with displayName still uncommitted; UpdateObject's
            // commits write it out together with the keyword data.
            return objInfoDE;
        }

        /// <summary>
        /// Writes the pending data in two commits: first gidNumber and the core keyword items, then
        /// the status description. The status is written separately so that a status text that is
        /// too long does not block the rest. It ends by writing the member list.
        /// </summary>
        protected override void UpdateObject(DirectoryEntry de, bool isDirty)
        {
            // update designated properties
            API.Import.ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "gidNumber"), (int)this.GroupId, ref isDirty);
            
            // CimsData wraps the multi-valued keywords attribute; each indexer name addresses one
            // name:value item in it.
            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
            cimsData["name"].Value = this.Name;
            cimsData["src"].Value = this.Source;
            cimsData["ts"].Value = this.TimeStamp.ToString();
            // Groups loaded from a stored pending XML file do not write the candidate item, so the
            // candidate already held in the directory is left unchanged.
            if (m_pendingXmlFilePath == null || m_pendingXmlFilePath.Length == 0)
            {
                cimsData["candidate"].Value = this.CandidateDN;
            }
            cimsData["statusId"].Value = this.m_statusId.ToString();
            API.Import.ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), cimsData.GetData(), ref isDirty);
            // Update Keywords attribute to get the identity of the object which may be used when disaster recovery happens when updating status
            if (isDirty && DirectoryServices.GetDirectoryEntry(de.Path, m_cims.UserName, m_cims.Password) != null)    // Object may not Exist if imported from Command Line
            {
                // Disaster Recovery Step 1: Create Step
                DirectoryEntryEx.CommitChanges(de);
                // recalculate the dn as parameter to Disater Recovery Step 2
                m_dn = DirectoryServices.GetDNFromLdapPath(de.Path);
                // After the first commit the DN and GUID are read again from the entry, because a
                // newly created entry only gets them at this point.
                m_id = GetID(de);
            }

            // update status at last
            // re-gather the data because we need the latest data when update field
            cimsData = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
            // The keywords are re-read from the entry so that the status item is added to the data
            // just committed, not to the earlier local copy.
            cimsData["status"].Value = this.StatusDescription;
            API.Import.ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), cimsData.GetData(), ref isDirty);
            try
            {
                if(isDirty)
                {
                    // Disaster Recovery Step 2: Final Step
                    DirectoryEntryEx.CommitChanges(de);
                    m_dn = DirectoryServices.GetDNFromLdapPath(de.Path);
                    m_id = GetID(de);
                }
            }
            catch (COMException ex)
            {
                // Name of CimsData item has a limitation 256 bytes
                if (ex.ErrorCode == unchecked((int)0x8007202F))
                {
                    // DirectoryServicesCOMException (0x8007202F): A constraint violation occurred
                    Trace.Warning("Failed to update status message: " + this.StatusDescription, ex);
                    // After a constraint violation the status item is dropped and the keywords are
                    // set again without a separate commit. Because this path only runs when
                    // isDirty was true, UpdateObjectMembers then commits the keywords without the
                    // status.
                    bool isStatusDirty = false;
                    cimsData["status"].Clear();
                    API.Import.ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), cimsData.GetData(), ref isStatusDirty);
                }
                else
                {
                    throw;
                }
            }
            // Members are written last, and the isDirty flag from this method decides whether that
            // step commits.
            this.UpdateObjectMembers(de, isDirty);
        }

        /// <summary>
        /// Replaces the stored member item with the current member strings after removing
        /// duplicates, and commits only if something changed.
        /// </summary>
        protected override void UpdateObjectMembers(DirectoryEntry de, bool isDirty)
        {
            // group members are stored in keywords attribute in a lot of property bags with the format "name:value"
            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
            cimsData["member"].Value = API.Import.ObjectInfoBase.GetUniqueStringSet(m_members.GetData());
            API.Import.ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), cimsData.GetData(), ref isDirty);
            try
            {
                if (isDirty)
                {
                    // The directory's administrative limit error is turned into
                    // GroupMemberFullException, so callers can handle a member list that is too
                    // large on its own; other COM errors are rethrown unchanged.
                    DirectoryEntryEx.CommitChanges(de);
                }
            }
            catch (COMException ex)
            {
                // LDAP_ADMIN_LIMIT_EXCEEDED(0x80072024) when too many multi-values of group members are set in AD
                if (ex.ErrorCode == unchecked((int)0x80072024))
                {
                    // DirectoryServicesCOMException (0x80072024): The administrative limit for this request was exceeded.
                    throw new API.Import.GroupMemberFullException(string.Format("Failed to update group members of '{0}'", m_name), ex);
                }
                else
                {
                    throw;
                }                
            }    
        }

        /// <summary>
        /// Turns a pending entry into an imported group. It renames the entry to the group name,
        /// sets the imported displayName marker, removes the pending keyword items, and stores a
        /// parentLink to the candidate. In the RFC 2307 zone schema it also sets managedBy to the
        /// candidate when both are in the same forest.
        /// </summary>
        protected override void ImportObject(DirectoryEntry de, IGroup group, bool isDirty)
        {
            // update designated properties
            if (!object.Equals(DirectoryEntryEx.GetProperties(de, "cn").Value, this.m_name))
            {
                // A name longer than 64 characters is rejected before renaming; GetStatus reports
                // the same limit as a conflict for pending groups.
                if(this.m_name.Length>64)
                {
                    throw new ArgumentException(string.Format("The length of name {0} exceed 64 characters already.", this.Name));
                }
                string cn = DirectoryServices.GetCNFromName(this.m_name);
                de.Rename(cn);
            }

            // SET_DISPLAYNAME: "Import" finally
            API.Import.ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "displayName"), "$CimsGroupVersion3", ref isDirty);

            // clear designated properties
            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
            // All pending-only items are cleared; the member item stays, because imported groups
            // keep their member list in keywords.
            cimsData["name"].Clear();
            cimsData["src"].Clear();
            cimsData["ts"].Clear();
            cimsData["candidate"].Clear();
            cimsData["statusId"].Clear();
            cimsData["status"].Clear();

            // The Dn of new group will not be same as import candidate as cross-domain import.

            DirectoryEntry candidateDE = group.GetDirectoryEntry();
            // A missing candidate entry throws before the keywords are committed, so the pending
            // data stays in the directory.
            if (null == candidateDE)
            {
                throw new ApplicationException(string.Format("AD candidate object {0} is missing when importing {1}", m_candidateDN, m_name));
            }
            // This identifier is what Retrieve resolves again to find the candidate DN of an
            // imported group.
            cimsData["parentLink"].Value = CimsDataObject.GetDirectoryObjectIdentifier(candidateDE);
                       
            // The forest comparison is made before the keywords are committed, and its result
            // decides the managedBy step below.
            bool needToSetManagedBy = !DirectoryServices.IsOnDifferentForest(de, candidateDE, m_cims.GetConnection());
            API.Import.ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), cimsData.GetData(), ref isDirty);
            if (isDirty)
            {
                DirectoryEntryEx.CommitChanges(de);
            }

            // Set ManagedBy only if the candidate is in the same forest
            if (needToSetManagedBy && (m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307))
            {
                string candidateDn = DirectoryEntryEx.GetProperties(candidateDE, "distinguishedName").Value as string;
                API.Import.ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "managedBy"), candidateDn, ref isDirty);
                if (isDirty)
                {
                    try
                    {
                        DirectoryEntryEx.CommitChanges(de);
                    }
                    catch (COMException ex)
                    {
                        if (ex.ErrorCode == unchecked((int)0x8007202F))
                        {
                            // DirectoryServicesCOMException (0x8007202F): A constraint violation occurred
                            Trace.Warning("ManagedBy is not set for {0} : {1}", de.Path, ex);
                            // On a constraint violation the managedBy value is cleared on the
                            // local entry and the import goes on; other COM errors are rethrown.
                            DirectoryEntryEx.GetProperties(de, "managedBy").Clear();
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes every pending item, including the member list, from the keywords, and commits
        /// only when something was actually removed.
        /// </summary>
        protected override void DeleteImportedObject(DirectoryEntry de)
        {
            // reset designated properties only to a pending imported object
            bool isDirty = false;
            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
            cimsData["name"].Clear();
            cimsData["src"].Clear();
            cimsData["ts"].Clear();
            cimsData["candidate"].Clear();
            cimsData["statusId"].Clear();
            cimsData["status"].Clear();
            
            // clear Members at last because once cleared, we can not read the cimsData any more
            cimsData["member"].Clear();
            API.Import.ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), cimsData.GetData(), ref isDirty);
            if (isDirty)
            {
                DirectoryEntryEx.CommitChanges(de);
            }
        }

        /// <summary>
        /// Returns the stored member strings with duplicates removed, which is the same set
        /// UpdateObjectMembers writes.
        /// </summary>
        public override string[] GetMembers()
        {
            return API.Import.ObjectInfoBase.GetUniqueStringSet(m_members.GetData());
        }
        #endregion
    }
}
