/*
 * Represents a group that is pending import into a zone, or that has already been imported. Its
 * fields come from one of three sources: a directory search result whose "keywords" attribute
 * holds CimsData name/value pairs, an existing group Unix profile, or a node of a pending-import
 * XML file. The protected overrides do the directory work on the shared fields m_name, m_gid,
 * m_members, m_candidateDN and the status fields. GetStatus checks the group for conflicts and
 * warnings. CreateNewDirectoryEntry makes the serviceConnectionPoint that stores the data, and
 * UpdateObject writes the fields to it and then calls UpdateObjectMembers. ImportObject writes the
 * gid into a real group's Unix profile and marks the entry as imported.
 */
using System;
using System.DirectoryServices;
using System.Collections;
using System.Collections.Generic;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.Threading;
using Zalmevik.Cfw.Core;
using System.Xml;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.API.DALRIVIK50;

namespace Zalmevik.SolraFen.API.Import
{
    /// <summary>
    /// Class <c>GroupInfo</c> implements <c>IGroupInfo</c>.
    /// This class represents a partial imported/pending group from an alternative directory.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), ComVisible(true)]
    public class GroupInfo : GroupInfoBase
    {
        // 0x8007202F: the directory rejected the change (constraint violation)
        private const int ErrorConstraintViolation = -2147016657;
        // 0x80072024: an administrative limit of the directory was exceeded
        private const int ErrorAdminLimitExceeded = -2147016668;

        #region Initialization

        /// <summary>
        /// The constructor is private, so instances come only from Create and the Retrieve
        /// overloads.
        /// </summary>
        private GroupInfo(Cims cims, Zone zone)
            : base(cims, zone)
        {
        }


        /// <summary>
        /// Builds a new pending group that holds only its import source, its timestamp and an empty
        /// member list. Name, gid and candidate are left as the base constructor sets them until
        /// the caller fills them.
        /// </summary>
        internal static GroupInfo Create(
            Cims cims, Zone zone, string source, DateTime timestamp)
        {
            return new GroupInfo(cims, zone)
            {
                m_importSource = source,
                m_importTime = timestamp,
                m_members = new GroupMembers(null)
            };
        }

        /// <summary>
        /// Loads a stored pending group from its directory entry. Most fields are parsed from the
        /// CimsData packed into the "keywords" attribute, and m_dn and m_id come from the entry
        /// itself.
        /// </summary>
        internal static GroupInfo Retrieve(
            Cims cims, Zone zone, SearchResult result)
        {
            GroupInfo data = new GroupInfo(cims, zone);

            data.m_dn = DirectoryServices.GetDNFromLdapPath(result.Path);
            // GetID throws an ApplicationException when no objectGuid byte array is present, so an
            // entry without a GUID cannot be loaded.
            data.m_id = data.GetID(DirectoryEntryEx.GetProperties(result, "objectGuid"));

            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(result, "keywords"));

            data.m_name = (cimsData["cn"].Value as string);
            // A missing gidNumber yields -1. UpdateObject writes the gid back only when it is
            // nonnegative, so -1 means "no gid".
            data.m_gid = ObjectInfoBase.GetUnsignedIntFromProperty(cimsData["gidNumber"], -1);

            data.m_members = new GroupMembers(cimsData["member"]);

            // Convert.ToBoolean returns false for a null value, so an entry without isImported
            // counts as still pending.
            data.m_isImported = Convert.ToBoolean(cimsData["isImported"].Value);
            data.m_importSource = ObjectInfoBase.GetStringFromProperty(cimsData["src"], null);
            try
            {
                // If the timestamp cannot be read, only a warning is traced and m_importTime keeps
                // its default, so loading still succeeds.
                data.m_importTime = ObjectInfoBase.GetDateTimeFromProperty(cimsData["ts"], DateTime.MinValue);
            }
            catch (ApplicationException ex)
            {
                Trace.Warning(String.Format("Time stamp is not defined for pending user '{0}' in zone '{1}' [Data='{2}']", data.m_name, zone,(cimsData["ts"].Value as string)), ex);
            }

            // An imported group stores a link to the real group rather than a DN. The link is
            // resolved back to that group's current DN, and a link that no longer resolves leaves
            // the candidate null.
            if (data.m_isImported)
            {
                string parentLink = ObjectInfoBase.GetStringFromProperty(cimsData["parentLink"], null);
                if (!string.IsNullOrEmpty(parentLink))
                {
                    // It's possible that the parent is deleted.
                    DirectoryEntry de = CimsDataObject.GetDirectoryEntryFromIdentifier(
                        parentLink,
                        cims);
                    data.m_candidateDN = (de == null) ? null
                        : DirectoryServices.GetDNFromLdapPath(de.Path);
                }
            }
            else
            {
                // A pending group stores its candidate DN directly as text.
                data.m_candidateDN = ObjectInfoBase.GetStringFromProperty(cimsData["candidate"], null);
            }
            // A missing statusId becomes StatusType.Unknown, and a missing status description
            // becomes null.
            data.m_statusId = ObjectInfoBase.GetIntFromProperty(cimsData["statusId"], (int)StatusType.Unknown);
            data.m_statusDesc = ObjectInfoBase.GetStringFromProperty(cimsData["status"], null);

            return data;
        }

        /// <summary>
        /// Wraps a group that already has a Unix profile as an imported GroupInfo. Its candidate is
        /// the DN of the profile's own directory entry, and its members are empty. m_dn and m_id
        /// are not set, because no pending entry exists for it.
        /// </summary>
        internal static GroupInfo Retrieve(Zone zone, IGroupUnixProfile groupUnix)
        {
            GroupInfo data = new GroupInfo(zone.Cims, zone)
            {
                m_name = groupUnix.Name,
                m_gid = groupUnix.GID,
                m_members = new GroupMembers(null),
                m_isImported = true,
                m_importSource = string.Empty,
                m_importTime = DateTime.MinValue,
                m_candidateDN = DirectoryServices.GetDNFromLdapPath(groupUnix.GetDirectoryEntry().Path),
                m_statusId = 0,
                m_statusDesc = null
            };

            return data;
        }

        internal static GroupInfo Retrieve(Cims cims, Zone zone, XmlNode xmlNode, bool isStorePendingXml, string storePendingXmlPath)
        {
            GroupInfo data = new GroupInfo(cims, zone);

            data.m_dn = null;
            // The id is taken from the node's first attribute by position, so attribute order in
            // the XML matters. The Replace calls undo entity escapes still left in the text; &amp;
            // is decoded first, so "&amp;lt;" turns into "<", not "&lt;".
            data.m_id = xmlNode.Attributes.Item(0).Value.ToString();
            data.m_id = data.m_id.Replace("&amp;", "&");
            data.m_id = data.m_id.Replace("&lt;", "<");
            data.m_id = data.m_id.Replace("&gt;", ">");
            data.m_id = data.m_id.Replace("&quot;", "\"");
            data.m_id = data.m_id.Replace("&apos;", "'");

            // InnerXml returns the element's content in escaped form, so name, src, candidate and
            // status each go through the same decoding steps as the id. The elements name, gid,
            // src, candidate, statusId, status, ts and Members must all be present, or indexing
            // yields null and the call throws.
            data.m_name = xmlNode["name"].InnerXml.ToString();
            data.m_name = data.m_name.Replace("&amp;", "&");
            data.m_name = data.m_name.Replace("&lt;", "<");
            data.m_name = data.m_name.Replace("&gt;", ">");
            data.m_name = data.m_name.Replace("&quot;", "\"");
            data.m_name = data.m_name.Replace("&apos;", "'");

            // Int64.Parse and the Int32.Parse and DateTime.Parse calls below throw a
            // FormatException on bad text, so the whole node fails to load. Negative gids parse
            // here and are flagged later by GetStatus.
            data.m_gid = Int64.Parse(xmlNode["gid"].InnerXml.ToString());

            data.m_importSource = xmlNode["src"].InnerXml.ToString();
            data.m_importSource = data.m_importSource.Replace("&amp;", "&");
            data.m_importSource = data.m_importSource.Replace("&lt;", "<");
            data.m_importSource = data.m_importSource.Replace("&gt;", ">");
            data.m_importSource = data.m_importSource.Replace("&quot;", "\"");
            data.m_importSource = data.m_importSource.Replace("&apos;", "'");

            data.m_candidateDN = xmlNode["candidate"].InnerXml.ToString();
            data.m_candidateDN = data.m_candidateDN.Replace("&amp;", "&");
            data.m_candidateDN = data.m_candidateDN.Replace("&lt;", "<");
            data.m_candidateDN = data.m_candidateDN.Replace("&gt;", ">");
            data.m_candidateDN = data.m_candidateDN.Replace("&quot;", "\"");
            data.m_candidateDN = data.m_candidateDN.Replace("&apos;", "'");

            data.m_statusId = Int32.Parse(xmlNode["statusId"].InnerXml.ToString());

            data.m_statusDesc = xmlNode["status"].InnerXml.ToString();
            data.m_statusDesc = data.m_statusDesc.Replace("&amp;", "&");
            data.m_statusDesc = data.m_statusDesc.Replace("&lt;", "<");
            data.m_statusDesc = data.m_statusDesc.Replace("&gt;", ">");
            data.m_statusDesc = data.m_statusDesc.Replace("&quot;", "\"");
            data.m_statusDesc = data.m_statusDesc.Replace("&apos;", "'");

            // DateTime.Parse reads the text using the current culture.
            data.m_importTime = DateTime.Parse(xmlNode["ts"].InnerXml.ToString());

            IList listOfPendingGrpMembers = new List<object>();
            // Each member string is the child's text followed directly by its CandidateDN
            // attribute, with no separator. For example, text "alice" with CandidateDN
            // "CN=alice,DC=x" gives "aliceCN=alice,DC=x". Splitting these strings is left to
            // GroupMembers.
            foreach (XmlNode childNode in xmlNode["Members"].ChildNodes)
            {
                listOfPendingGrpMembers.Add(childNode.InnerText.ToString() + childNode.Attributes["CandidateDN"].Value.ToString());
            }

            data.m_members = new GroupMembers(listOfPendingGrpMembers);

            // The path is kept only when the caller stores pending data in XML. A non-empty path
            // makes UpdateObject skip writing the candidate DN into the directory.
            data.m_pendingXmlFilePath = isStorePendingXml ? storePendingXmlPath : null;

            return data;
        }
        #endregion

        #region Helper function
        /// <summary>
        /// Returns the first byte-array value as GUID text and ignores any other value types. If no
        /// byte array is found, or the GUID equals Guid.Empty, the method logs an error and throws
        /// an ApplicationException instead of returning an empty id.
        /// </summary>
        private string GetID(ICollection propertyValues)
        {
            Guid id = Guid.Empty;
            foreach (object value in propertyValues)
            {
                byte[] data = value as byte[];
                if (data != null)
                {
                    id = new Guid(data);
                    break;
                }
            }
            // Sanitary check
            if (id == Guid.Empty)
            {
                Trace.Error("Failed to access the objectGuid to retrieve pending group info.");
                throw new ApplicationException("Failed to access the object ID.");
            }
            return id.ToString();
        }

        /// <summary>
        /// With no search root, the method searches the zone's SFU domain using the Cims
        /// credentials; otherwise it searches under the given root. Either way only
        /// distinguishedName is loaded, because FindCandidateDN reads nothing else.
        /// </summary>
        private SearchResult FindCandidate(bool exactMatch, DirectoryEntry searchRoot)
        {
            SearchResult result = null;
            if (searchRoot == null)
            {
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(
                    Zone.SFUDomain, m_cims.UserName, m_cims.Password))
                {
                    searcher.PropertiesToLoad.Add("distinguishedName");
                    result = FindCandidate(searcher, exactMatch);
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
        /// The method first tries CN and then sAMAccountName, each combined with the AD group-class
        /// filter. An exact search uses equality, and a loose search uses a substring match, so a
        /// loose search for "dev" can return "devops". A null or empty Name returns null without
        /// searching, and FindOne returns only the first hit.
        /// </summary>
        private SearchResult FindCandidate(DirectorySearcherEx searcher, bool exactMatch)
        {
            SearchResult result = null;
            // Find a group candidate with exact match, 0 : CN, 1 : sAMAccountName
            if (result == null && Name != null && Name.Length > 0)
            {
                ISearchFilter[] filters = new ISearchFilter[2];
                filters[0] = ADGroupSchema.GetSearchFilter();
                filters[1] = exactMatch
                    ? SearchFilter.EqualityMatch("CN", Name)
                    : SearchFilter.Contains("CN", Name);
                searcher.SearchFilter = SearchFilter.And(filters);
                result = searcher.FindOne();
            }
            if (result == null && Name != null && Name.Length > 0)
            {
                ISearchFilter[] filters = new ISearchFilter[2];
                filters[0] = ADGroupSchema.GetSearchFilter();
                filters[1] = exactMatch
                    ? SearchFilter.EqualityMatch("sAMAccountName", Name)
                    : SearchFilter.Contains("sAMAccountName", Name);
                searcher.SearchFilter = SearchFilter.And(filters);
                result = searcher.FindOne();
            }
            return result;
        }

        /// <summary>
        /// Resolves the candidate DN to an entry with the connection's credentials, wraps it as a
        /// group and asks the zone whether that group already has a Unix profile. An empty
        /// candidate returns false without any directory access.
        /// </summary>
        private bool IsCandidateOnZone(IZone zone)
        {
            string candidateDN = CandidateDN;
            // Invalid candidateDN: INVALID CANDIDATE
            if (candidateDN == null || candidateDN.Length <= 0)
                return false;

            Connection conn = zone.Cims.GetConnection();
            DirectoryEntry candidate = DirectoryServices.GetDirectoryEntry(
                                            DirectoryServices.GetLdapPathFromDN(conn, candidateDN),
                                            conn.UserName, conn.Password);

            IGroup group = zone.Cims.GetGroup(candidate);
            return zone.GroupUnixProfileExists(group);
        }
        #endregion

        #region Abstract methods override
        protected override string GetID(DirectoryEntry de)
        {
            return GetID(DirectoryEntryEx.GetProperties(de, "objectGuid"));
        }

        /// <summary>
        /// Exact matching always comes first. The substring search is tried only when the registry
        /// setting permits more than exact matches and the exact search found nothing. The method
        /// returns the first distinguishedName value, or null when nothing matches.
        /// </summary>
        protected override string FindCandidateDN(DirectoryEntry searchRoot)
        {
            SearchResult result = null;
            if (SolraFen.Util.Registry.IsExactMatchOnly)
            {
                result = FindCandidate(true, searchRoot);
            }
            else
            {
                result = FindCandidate(true, searchRoot);
                if (result == null) result = FindCandidate(false, searchRoot);
            }

            string candidateDN = null;
            if (result != null && DirectoryEntryEx.GetProperties(result, "distinguishedName").Count > 0)
            {
                candidateDN = DirectoryEntryEx.GetProperties(result, "distinguishedName")[0] as string;
            }
            return candidateDN;
        }

        /// <summary>
        /// A member is matched to a user by the name of that user's Unix profile in the zone. The
        /// member gets no candidate when no profile exists or the profile has no user.
        /// </summary>
        protected override string FindMemberCandidateDN(IGroupMember member)
        {
            IUserUnixProfile candidate = m_zone.GetUserUnixProfileByName(member.Name);
            string candidateDN = null;
            if (candidate != null && candidate.User != null)
            {
                candidateDN = DirectoryServices.GetDNFromLdapPath(candidate.User.ADsPath);
            }
            return candidateDN;
        }

        /// <summary>
        /// Collects every problem found into statusInfo and keeps the most severe type in
        /// statusType. Each check is gated by a numeric comparison against StatusType values:
        /// checks gated with "Conflict &gt;" stop once a Conflict is recorded, and checks gated
        /// with "Conflict &gt;=" still run and can add more conflict lines. Imported groups skip
        /// every check except the member check.
        /// </summary>
        protected override void GetStatus(
                                Zone zone,
                                DirectoryEntry searchRoot,
                                out StatusType status,
                                out string statusDesc)
        {
            StatusType statusType = StatusType.Unknown;

            List<string> statusInfo = new List<string>();
            try
            {
                if (!IsImported)
                {
                    if (zone.IsSFU)
                    {
                        // The group might exist in an SFU zone already.
                        SearchResult r = FindCandidate(true, searchRoot);
                        // Unlike FindCandidateDN, this search always falls back to a substring
                        // match, whatever the exact-match registry setting says.
                        if (r == null) r = FindCandidate(false, searchRoot);
                        if (r != null)
                        {
                            using (DirectoryEntry candidate = r.GetDirectoryEntry())
                            {
                                IGroup candidateGroup = zone.Cims.GetGroup(candidate);
                                // A non-empty return is the SFU zone that already holds the group,
                                // and it is reported in the conflict text.
                                string cn = zone.Cims.GroupInSFUZone(candidateGroup);
                                if (!string.IsNullOrEmpty(cn))
                                {
                                    statusType = StatusType.Conflict;
                                    string info = string.Format("Group {0} already exists in SFU zone {1}. Each group may be in only one SFU zone.", DirectoryServices.GetCanonicalNameFromDN(candidate.Path), cn);
                                    statusInfo.Add(info);
                                }
                            } /* using (DirectoryEntry candidate...) */
                        } /* if (r != null) */
                    } // if (zone.IsSFU)

                    // Mandatory properties
                    if ((StatusType.Conflict > statusType) && GroupId < 0)
                    {
                        statusType = StatusType.Conflict;
                        statusInfo.Add(String.Format("Invalid GID:{0}. GID cannot be negative", GroupId));
                    }

                    // There is a group unix profile with the same name already
                    if (StatusType.Conflict > statusType)
                    {
                        bool exists = false;
                        try
                        {
                            // A lookup that throws an ApplicationException is treated as "a
                            // profile with this name exists", so an ambiguous name still counts as
                            // a conflict.
                            exists = ((zone.GetGroupUnixProfileByName(Name) != null));
                        }
                        catch (ApplicationException ex)
                        {
                            Trace.Warning("Duplicated group name found", ex);
                            exists = true;
                        }
                        if (exists)
                        {
                            statusType = StatusType.Conflict;
                            statusInfo.Add(String.Format("There is another AD Group with the Name:'{0}' in this Zone.", Name));
                        }
                    }

                    // There is an object using same common name already
                    if ((StatusType.Conflict >= statusType))
                    {
                        // This one-level search of the groups container looks for any object with
                        // the same name. The pending entry itself is skipped by comparing DNs, and
                        // for a group not yet saved m_dn is null, so every match counts.
                        using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetGroupsContainer()))
                        {
                            searcher.SearchScope = SearchScope.OneLevel;
                            searcher.SearchFilter = SearchFilter.EqualityMatch("name", Name);
                            bool exists = false;
                            using (SearchResultCollection results = searcher.FindAll())
                            {
                                foreach (SearchResult result in results)
                                {
                                    string dn = DirectoryServices.GetDNFromLdapPath(result.Path);
                                    exists = exists || (dn != m_dn);
                                    if (exists) break;
                                }
                            }
                            if (exists)
                            {
                                statusType = StatusType.Conflict;
                                statusInfo.Add("There is another object using the same common name.");
                            }
                        }
                    }

                    // There is a group unix profile with the same gid already
                    if (StatusType.Warning >= statusType)
                    {
                        bool exists = false;
                        try
                        {
                            // A gid clash is only a warning, and a lookup that throws is treated
                            // as a clash.
                            exists = ((zone.GetGroupUnixProfileByGid(GroupId) != null));
                        }
                        catch (ApplicationException ex)
                        {
                            Trace.Warning("Duplicated gid found", ex);
                            exists = true;
                        }
                        if (exists)
                        {
                            statusType = StatusType.Warning;
                            statusInfo.Add(String.Format("Group with GID:{0} already exists in Active Directory.", GroupId));
                        }
                    }

                    // A candidate that already has a Unix profile here is a conflict. When there
                    // is no candidate, the else branch gives a warning instead. A candidate that
                    // exists but has no profile adds nothing.
                    if (StatusType.Conflict >= statusType
                        && CandidateDN != null && CandidateDN.Length > 0
                        && IsCandidateOnZone(zone))
                    {
                        statusType = StatusType.Conflict;
                        statusInfo.Add("The candidate already has a Unix profile on this zone.");
                    }
                    else if (StatusType.Warning >= statusType)
                    {
                        if (CandidateDN == null || CandidateDN.Length <= 0)
                        {
                            statusType = StatusType.Warning;
                            statusInfo.Add("No import candidate found.");
                        }
                    }

                    // Make the warning type selection based on priority.
                    // There is another pending imported group with the same gidNumber
                    if (StatusType.Warning >= statusType)
                    {
                        using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetGroupsContainer()))
                        {
                            searcher.SearchScope = SearchScope.Subtree;
                            // Pending groups keep their data as keywords values of the form
                            // "key:value", so for GroupId 500 this filter matches "gidNumber:500".
                            // Matches other than this entry's own DN count as duplicates.
                            searcher.SearchFilter = SearchFilter.And(
                                new ISearchFilter[]
							            {
							                GroupInfoSchema.GetSearchFilter(),
							                SearchFilter.EqualityMatch(
							            	    "keywords",
							            	    String.Format("{0}:{1}", "gidNumber", GroupId.ToString()))
							            }
                              );
                            bool exists = false;
                            using (SearchResultCollection results = searcher.FindAll())
                            {
                                foreach (SearchResult result in results)
                                {
                                    string dn = DirectoryServices.GetDNFromLdapPath(result.Path);
                                    exists = exists || (dn != m_dn);
                                    if (exists) break;
                                }
                            }
                            if (exists)
                            {
                                statusType = StatusType.Warning;
                                statusInfo.Add("There is another pending imported group using the same GID.");
                            }
                        }
                    }
                    // There is another pending imported group with the same group name
                    if (StatusType.Warning >= statusType)
                    {
                        using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetGroupsContainer()))
                        {
                            searcher.SearchScope = SearchScope.Subtree;
                            // This is the same search as the gid check, run against "name:<Name>",
                            // and it finds other pending groups that carry this group's name.
                            searcher.SearchFilter = SearchFilter.And(
                                new ISearchFilter[]
							            {
							                GroupInfoSchema.GetSearchFilter(),
							                SearchFilter.EqualityMatch(
							            	    "keywords",
							            	    String.Format("{0}:{1}", "name", Name))
							            }
                              );
                            bool exists = false;
                            using (SearchResultCollection results = searcher.FindAll())
                            {
                                foreach (SearchResult result in results)
                                {
                                    string dn = DirectoryServices.GetDNFromLdapPath(result.Path);
                                    exists = exists || (dn != m_dn);
                                    if (exists) break;
                                }
                            }
                            if (exists)
                            {
                                statusType = StatusType.Warning;
                                statusInfo.Add("There is another pending imported group using the same group name.");
                            }
                        }
                    }
                }

                #region Group members
                // Each member without a candidate DN adds its own warning line, so one group can
                // report several unassociated members.
                if (StatusType.Warning >= statusType)
                {
                    // At least one group member cannot be associated.
                    foreach (IGroupMember member in Members)
                    {
                        if (member.CandidateDN == null || member.CandidateDN.Length <= 0)
                        {
                            statusType = StatusType.Warning;
                            statusInfo.Add(String.Format("Group member:'{0}' cannot be associated.", member.Name));
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // The exception is handed to WorkerThread.RethrowTerminationException before it is
                // logged. Any other exception becomes a Conflict whose text includes the exception
                // message.
                WorkerThread.RethrowTerminationException(ex);
                Trace.Error("Failed checking status of a pending imported group", ex);
                statusType = StatusType.Conflict;
                statusInfo.Add(String.Format("Failed checking status of the group: {0}", ex.Message));
            }
            finally
            {
                // Unknown means no check raised anything, so it becomes Ready; a caught exception
                // is reported as a Conflict with its message.
                status = (StatusType.Unknown == statusType) ? StatusType.Ready : statusType;
                // The messages are joined with newlines. When no check added a message, the fixed
                // text "Ready to import." is used.
                statusDesc = (0 == statusInfo.Count) ? "Ready to import."
                             : String.Join("\n", statusInfo.ToArray());
            }
        }

        /// <summary>
        /// Creates the pending group's storage entry as a serviceConnectionPoint under the zone's
        /// groups container, with a generated name. The entry is committed first so that it exists
        /// in the directory. The displayName version marker is set afterwards and is still
        /// uncommitted on the entry returned to the caller.
        /// </summary>
        protected override DirectoryEntry CreateNewDirectoryEntry()
        {
            // Create de on zone
            string cn = DirectoryServices.GetCNFromName(GroupInfoSchema.GetNewName());

            DirectoryEntry de = m_zone.GetGroupsContainer().Children.Add(
                cn,
                "serviceConnectionPoint");

            DirectoryEntryEx.CommitChanges(de);

            // Update non-CIMS properties
            DirectoryEntryEx.GetProperties(de, "displayName").Value =
                "$CimsPendingGroupVersion4";

            return de;
        }

        /// <summary>
        /// Writes the fields into the entry in three stages. The main fields are committed first,
        /// then the status, then the members through UpdateObjectMembers. Committing the attributes
        /// first means the name is already stored when the members are updated. Keeping the status
        /// in its own stage lets a status that the directory rejects be dropped without losing the
        /// other data.
        /// </summary>
        protected override void UpdateObject(DirectoryEntry de, bool isDirty)
        {
            // Update CIMS properties
            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));

            cimsData["cn"].Value = m_name;
            // A negative gid, such as the -1 default, is not written, so any gidNumber already
            // stored stays.
            if (m_gid >= 0)
            {
                cimsData["gidNumber"].Value = m_gid.ToString();
            }
            cimsData["src"].Value = m_importSource;
            cimsData["ts"].Value = m_importTime.ToString();
            // When pending data is kept in an XML file, the candidate DN is not written to the
            // directory.
            if (m_pendingXmlFilePath == null || m_pendingXmlFilePath.Length == 0)
            {
                cimsData["candidate"].Value = m_candidateDN;
            }

            cimsData["statusId"].Value = m_statusId.ToString();
            cimsData["isImported"].Value = m_isImported;

            // Only imported groups store parentLink, which holds an identifier of the real group's
            // entry. Retrieve resolves it back to a DN.
            if (!string.IsNullOrEmpty(CandidateDN) && m_isImported)
            {
                using (DirectoryEntry candidate = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(m_cims.GetConnection(), CandidateDN), m_cims.UserName, m_cims.Password))
                {
                    cimsData["parentLink"].Value = CimsDataObject.GetDirectoryObjectIdentifier(candidate);
                }
            }

            ObjectInfoBase.SetProperty(
                DirectoryEntryEx.GetProperties(de, "keywords"),
                cimsData.GetData(),
                ref isDirty);

            // The commit happens only when something changed and the entry's path can be opened
            // again with the Cims credentials. m_dn and m_id are then refreshed from the committed
            // entry.
            if (isDirty && DirectoryServices.GetDirectoryEntry(de.Path, m_cims.UserName, m_cims.Password) != null)
            {
                // Update attributes before modifying GroupMembers, because GroupInfo name is used in GroupMembers Update.
                DirectoryEntryEx.CommitChanges(de);
                m_dn = DirectoryServices.GetDNFromLdapPath(de.Path);
                m_id = GetID(de);
            }

            // CimsData is re-read from the property that SetProperty just updated, so the status
            // is added on top of the values already written.
            cimsData = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
            cimsData["status"].Value = m_statusDesc;
            ObjectInfoBase.SetProperty(
                DirectoryEntryEx.GetProperties(de, "keywords"),
                cimsData.GetData(),
                ref isDirty);

            // Actually modify the directory object.
            try
            {
                if (isDirty)
                {
                    DirectoryEntryEx.CommitChanges(de);
                    m_dn = DirectoryServices.GetDNFromLdapPath(de.Path);
                    m_id = GetID(de);
                }
            }
            catch (COMException ex)
            {
                // A constraint violation is not an actual error.  It could happen when status description is huge.
                if (ex.ErrorCode == ErrorConstraintViolation)
                {
                    Trace.Warning("Failed to update status message: " + m_statusDesc, ex);
                    bool dt = false;
                    // The status is cleared from the entry's keywords but not committed here.
                    // isDirty is still true, so the commit in UpdateObjectMembers writes the
                    // keywords without the status.
                    cimsData["status"].Clear();
                    ObjectInfoBase.SetProperty(
                        DirectoryEntryEx.GetProperties(de, "keywords"),
                        cimsData.GetData(),
                        ref dt);
                }
                else
                {
                    throw;
                }
            }

            UpdateObjectMembers(de, isDirty);
        }

        /// <summary>
        /// Stores the deduplicated member strings in the "member" key and commits when anything
        /// changed. An administrative-limit error is turned into a GroupMemberFullException so
        /// callers can tell that a full member list was the cause; every other COM error is
        /// rethrown unchanged.
        /// </summary>
        protected override void UpdateObjectMembers(DirectoryEntry de, bool isDirty)
        {
            // Update members on the directory object.  Huge memebers will be limited by CIMS Data Driver.
            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));

            cimsData["member"].Value = ObjectInfoBase.GetUniqueStringSet(m_members.GetData());
            ObjectInfoBase.SetProperty(
                DirectoryEntryEx.GetProperties(de, "keywords"),
                cimsData.GetData(),
                ref isDirty);


            // Actually modify the directory object.
            try
            {
                if (isDirty)
                {
                    DirectoryEntryEx.CommitChanges(de);
                }
            }
            catch (COMException ex)
            {
                // It may be too large to commit to the CIMS Data driver.
                if (ex.ErrorCode == ErrorAdminLimitExceeded)
                {
                    throw new GroupMemberFullException(String.Format("Failed to update group members of '{0}'", m_name), ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Hierarchical zones get an SfuGroupUnixProfile and the others get a GroupSfuProfile. The
        /// gid comes from the stored keywords, or -1 when it is missing. The profile is committed
        /// before the pending entry is marked as imported, so if the profile commit throws, the
        /// entry stays pending.
        /// </summary>
        protected override void ImportObject(DirectoryEntry de, IGroup group, bool isDirty)
        {
            // Get the properties for accessing CIMS Data driver
            CimsData cimsData = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));

            DirectoryEntry groupDE = (group == null) ? null : group.GetDirectoryEntry();
            IGroupUnixProfile profile = null;
            if (m_zone.IsHierarchical) //DALRIVIK5.0 hierarchical store
            {
                profile = new SfuGroupUnixProfile(m_cims, groupDE, m_zone.NISDomain);
            }
            else
            {
                profile = new GroupSfuProfile(m_cims, groupDE, m_zone.NISDomain);
            }

            // Set gid
            profile.GroupId = ObjectInfoBase.GetUnsignedIntFromProperty(cimsData["gidNumber"], -1);
            GroupSfuProfile gsfuProfile = profile as GroupSfuProfile;
            // set cn attribute again
            if (gsfuProfile != null &&
                gsfuProfile.Version == GroupSfuProfile.SfuVersion.SFU_30)
            {
                // Only GroupSfuProfile at version SFU_30 also has its name set from the stored cn.
                profile.Name = cimsData["cn"].Value as string;
            }

            profile.Commit();

            // Mark as imported
            cimsData["isImported"].Value = true;
            // parentLink records which group received the profile, and Retrieve later resolves it
            // back to that group's DN.
            cimsData["parentLink"].Value = CimsDataObject.GetDirectoryObjectIdentifier(groupDE);

            ObjectInfoBase.SetProperty(
                DirectoryEntryEx.GetProperties(de, "keywords"),
                cimsData.GetData(),
                ref isDirty);

            // Actually modify the directory object.
            if (isDirty)
            {
                DirectoryEntryEx.CommitChanges(de);
            }
        }

        /// <exception cref="UnauthorizedAccessException">The user does not has rights to the UNIX profile</exception>
        protected override void DeleteImportedObject(DirectoryEntry de)
        {
            DirectoryEntry parent = null;
            try
            {
                // The parent is read before removal because the error message names the zone
                // through parent.Parent. The parent is disposed in the finally block whether or
                // not removal succeeds.
                parent = de.Parent;
                DirectoryEntryEx.Remove(de);
            }
            catch (UnauthorizedAccessException ex)
            {
                string error = String.Format("Insufficient access rights to remove the UNIX profile in zone '{0}'",
                                        DirectoryServices.GetCanonicalNameFromDN(parent.Parent.Path));
                Trace.Error(error, ex);
                throw new UnauthorizedAccessException(error, ex);
            }
            finally
            {
                if (parent != null)
                    parent.Dispose();
            }
        }
        #endregion
        /// <summary>
        /// Returns the member strings with duplicates removed, the same set that
        /// UpdateObjectMembers writes.
        /// </summary>
        public override string[] GetMembers()
        {
            return ObjectInfoBase.GetUniqueStringSet(m_members.GetData());
        }
    }
}
