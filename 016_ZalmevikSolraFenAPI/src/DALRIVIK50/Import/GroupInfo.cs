#region using

using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Xml;
using Zalmevik.SolraFen.API.Import;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.Threading;

#endregion

#region SolraFen namespace

namespace Zalmevik.SolraFen.API.DALRIVIK50.Import
{
    /// <summary>
    /// Pending imported group.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class GroupInfo : GroupInfoBase
    {
        #region Constructor and destructor

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="cims">The CIMS object.</param>
        /// <param name="zone">The zone object.</param>
        private GroupInfo(Cims cims, Zone zone)
            : base(cims, zone)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="cims">The CIMS object.</param>
        /// <param name="hZoneComputer">The HierarchicalZoneComputer object.</param>
        private GroupInfo(Cims cims, HierarchicalZoneComputer hZoneComputer) : base(cims, hZoneComputer)
        {
        }

        #endregion

        #region private methods
        /// <summary>
        /// Create new group info object
        /// </summary>
        /// <param name="gInfo">group info object</param>
        /// <param name="cims">The CIMS object.</param>
        /// <param name="source">import source object</param>
        /// <param name="timestamp">time stamp</param>
        /// <returns>group info object</returns>
        private static GroupInfo Create(GroupInfo gInfo, Cims cims, string source, DateTime timestamp)
        {
            gInfo.m_importSource = source;
            gInfo.m_importTime = timestamp;
            gInfo.m_members = new GroupMembers(null);
            return gInfo;
        }
        #endregion

        #region Internal methods

        /// <summary>
        /// Create new group info object
        /// </summary>
        /// <param name="cims">The CIMS object.</param>
        /// <param name="zone">zone object</param>
        /// <param name="source">import source</param>
        /// <param name="timestamp">time stamp</param>
        /// <returns>group info object</returns>
        internal static GroupInfo Create(Cims cims, Zone zone, string source, DateTime timestamp)
        {
            return Create(new GroupInfo(cims, zone), cims, source, timestamp);
        }

        /// <summary>
        /// Create new group info object
        /// </summary>
        /// <param name="cims">The CIMS object.</param>
        /// <param name="hZoneComputer">HierarchicalZoneComputer object</param>
        /// <param name="source">import source</param>
        /// <param name="timestamp">time stamp</param>
        /// <returns>group info object</returns>
        internal static GroupInfo Create(Cims cims, HierarchicalZoneComputer hZoneComputer, string source, DateTime timestamp)
        {
            return Create(new GroupInfo(cims, hZoneComputer), cims, source, timestamp);
        }

        /// <summary>
        /// Retrieve exsiting group info object from the directory.
        /// </summary>
        /// <param name="gInfo">group info object</param>
        /// <param name="cims">The CIMS object.</param>
        /// <param name="result">Search result from AD</param>
        /// <param name="schema">zone schema</param>
        /// <param name="sourcePath">zone ldap path</param>
        /// <returns>group info object</returns>
        private static GroupInfo Retrieve(GroupInfo gInfo, Cims cims, SearchResult result, ZoneSchema schema, string sourcePath)
        {
            // Get pending group from existing pending group object in AD
            gInfo.m_dn = DirectoryServices.GetDNFromLdapPath(result.Path);
            // objectGuid is the ID of the pending group. GetID throws if it is missing or is not a
            // byte array.
            gInfo.m_id = gInfo.GetID(DirectoryEntryEx.GetProperties(result, "objectGuid"));
            string unixGroupFlagKey;
            // The displayName flag that marks a group as imported depends on the schema. An
            // unsupported schema stops the read before any keywords are parsed.
            if (schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                unixGroupFlagKey = "$CimsGroupVersion4";
            }
            else if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                unixGroupFlagKey = "$CimsGroupVersion5";
            }
            else
            {
                throw new ApplicationException(string.Format("Unsupported zone type: {0}", schema));
            }
            // A group counts as imported only when displayName equals the imported flag for its
            // schema. New pending entries carry "$CimsPendingGroupVersion4", so they read as not
            // imported.
            gInfo.m_isImported = string.Equals(ObjectInfoBase.GetStringFromProperty(DirectoryEntryEx.GetProperties(result, "displayName"), null), unixGroupFlagKey);

            CimsData cdata = new CimsData(DirectoryEntryEx.GetProperties(result, "keywords"));
            gInfo.m_name = ObjectInfoBase.GetStringFromProperty(cdata["login"], null);
            // On DALRIVIK_RFC_2307_3 the GID comes from the gidNumber attribute, and on
            // Dynamic_Schema_5_0 it comes from the "gid" keyword. -1 is the fallback when the
            // value is absent.
            if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                gInfo.m_gid = ObjectInfoBase.GetUnsignedIntFromProperty(DirectoryEntryEx.GetProperties(result, "gidNumber"), -1);
            }
            else if (schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                gInfo.m_gid = ObjectInfoBase.GetUnsignedIntFromProperty(cdata["gid"], -1);
            }
            else
            {
                // Should never happen.
                throw new InvalidOperationException();
            }
            gInfo.m_members = new GroupMembers(cdata["member"]);
            gInfo.m_importSource = ObjectInfoBase.GetStringFromProperty(cdata["src"], null);
            // A bad or missing timestamp is only logged, and the import time keeps the value it
            // already had, so one broken entry does not stop the load.
            try
            {
                gInfo.m_importTime = ObjectInfoBase.GetDateTimeFromProperty(cdata["ts"], DateTime.MinValue);
            }
            catch (ApplicationException e)
            {
                Trace.Warning(string.Format("Time stamp is not defined for pending group '{0}' in zone '{1}' [Data='{2}']",
                    gInfo.m_name, sourcePath, cdata["ts"].Value as string), e);
            }
            // For an imported group the candidate is resolved from parentLink. The DN stays null
            // if that link no longer resolves to an entry.
            if (gInfo.m_isImported)
            {
                string parentLink = ObjectInfoBase.GetStringFromProperty(cdata["parentLink"], null);
                if (!string.IsNullOrEmpty(parentLink))
                {
                    // The group is imported into AD.
                    DirectoryEntry de = CimsDataObject.GetDirectoryEntryFromIdentifier(parentLink, cims);
                    gInfo.m_candidateDN = (de == null ? null : DirectoryServices.GetDNFromLdapPath(de.Path));
                }
            }
            else
            {
                // The import candidate is found.
                gInfo.m_candidateDN = ObjectInfoBase.GetStringFromProperty(cdata["candidate"], null);
            }

            gInfo.m_statusId = ObjectInfoBase.GetIntFromProperty(cdata["statusId"], 0);
            gInfo.m_statusDesc = ObjectInfoBase.GetStringFromProperty(cdata["status"], null);
            return gInfo;
        }

        /// <summary>
        /// Retrieve exsiting group info object from the directory.
        /// </summary>
        /// <param name="cims">The CIMS object.</param>
        /// <param name="zone">zone object</param>
        /// <param name="result">Search result from AD</param>
        /// <returns>group info object</returns>
        internal static GroupInfo Retrieve(Cims cims, Zone zone, SearchResult result)
        {
            return Retrieve(new GroupInfo(cims, zone), cims, result, zone.Schema, zone.Name);
        }

        /// <summary>
        /// Retrieve exsiting group info object from the directory.
        /// </summary>
        /// <param name="cims">The CIMS object.</param>
        /// <param name="hZoneComputer">HierarchicalZoneComputer object</param>
        /// <param name="result">Search result from AD</param>
        /// <returns>group info object</returns>
        internal static GroupInfo Retrieve(Cims cims, HierarchicalZoneComputer hZoneComputer, SearchResult result)
        {
            return Retrieve(new GroupInfo(cims, hZoneComputer), cims, result, hZoneComputer.Schema, hZoneComputer.CanonicalName);
        }

        /// <summary>
        /// Retrieve exsiting group info object from disk.
        /// </summary>
        /// <param name="retVal">group object</param>
        /// <param name="xmlNode">xml node</param>
        /// <param name="isStorePendingXml">isStorePendingXml</param>
        /// <param name="storePendingXmlPath">storePendingXmlPath</param>
        /// <returns>group info object</returns>
        internal static GroupInfo Retrieve(GroupInfo retVal, XmlNode xmlNode, bool isStorePendingXml, string storePendingXmlPath)
        {
            // Pending data read from XML has no directory entry, so m_dn is null. The first
            // attribute of the node is taken as the ID whatever its name.
            retVal.m_dn = null;
            retVal.m_id = xmlNode.Attributes.Item(0).Value.ToString();
            // The entity replacements undo XML escaping. "&amp;" is handled first, so "&amp;lt;"
            // becomes "&lt;" and then "<", which is two decode steps in one.
            retVal.m_id = retVal.m_id.Replace("&amp;", "&");
            retVal.m_id = retVal.m_id.Replace("&lt;", "<");
            retVal.m_id = retVal.m_id.Replace("&gt;", ">");
            retVal.m_id = retVal.m_id.Replace("&quot;", "\"");
            retVal.m_id = retVal.m_id.Replace("&apos;", "'");
            retVal.m_name = xmlNode["name"].InnerXml.ToString();
            retVal.m_name = retVal.m_name.Replace("&amp;", "&");
            retVal.m_name = retVal.m_name.Replace("&lt;", "<");
            retVal.m_name = retVal.m_name.Replace("&gt;", ">");
            retVal.m_name = retVal.m_name.Replace("&quot;", "\"");
            retVal.m_name = retVal.m_name.Replace("&apos;", "'");
            // long.Parse, int.Parse and DateTime.Parse throw on missing or malformed values, and a
            // missing child element throws a NullReferenceException. Both escape to the caller.
            retVal.m_gid = long.Parse(xmlNode["gid"].InnerXml.ToString());
            retVal.m_importSource = xmlNode["src"].InnerXml.ToString();
            retVal.m_importSource = retVal.m_importSource.Replace("&amp;", "&");
            retVal.m_importSource = retVal.m_importSource.Replace("&lt;", "<");
            retVal.m_importSource = retVal.m_importSource.Replace("&gt;", ">");
            retVal.m_importSource = retVal.m_importSource.Replace("&quot;", "\"");
            retVal.m_importSource = retVal.m_importSource.Replace("&apos;", "'");
            retVal.m_candidateDN = xmlNode["candidate"].InnerXml.ToString();
            retVal.m_candidateDN = retVal.m_candidateDN.Replace("&amp;", "&");
            retVal.m_candidateDN = retVal.m_candidateDN.Replace("&lt;", "<");
            retVal.m_candidateDN = retVal.m_candidateDN.Replace("&gt;", ">");
            retVal.m_candidateDN = retVal.m_candidateDN.Replace("&quot;", "\"");
            retVal.m_candidateDN = retVal.m_candidateDN.Replace("&apos;", "'");
            retVal.m_statusId = int.Parse(xmlNode["statusId"].InnerXml.ToString());
            retVal.m_statusDesc = xmlNode["status"].InnerXml.ToString();
            retVal.m_statusDesc = retVal.m_statusDesc.Replace("&amp;", "&");
            retVal.m_statusDesc = retVal.m_statusDesc.Replace("&lt;", "<");
            retVal.m_statusDesc = retVal.m_statusDesc.Replace("&gt;", ">");
            retVal.m_statusDesc = retVal.m_statusDesc.Replace("&quot;", "\"");
            retVal.m_statusDesc = retVal.m_statusDesc.Replace("&apos;", "'");
            retVal.m_importTime = DateTime.Parse(xmlNode["ts"].InnerXml.ToString());
            IList memberArray = new List<object>();
            foreach (XmlNode node in xmlNode["Members"].ChildNodes)
            {
                // Each member string is the member's text followed directly by its CandidateDN
                // attribute with no separator, in the form GroupMembers is given.
                memberArray.Add(node.InnerText.ToString() + node.Attributes["CandidateDN"].Value.ToString());
            }
            retVal.m_members = new GroupMembers(memberArray);
            // The XML path is kept only when pending data is stored in a file. UpdateObject uses
            // it to decide whether the candidate is written to the directory.
            retVal.m_pendingXmlFilePath = isStorePendingXml ? storePendingXmlPath : null;
            return retVal;
        }

        /// <summary>
        /// Retrieve exsiting group info object from disk.
        /// </summary>
        /// <param name="cims">The CIMS object.</param>
        /// <param name="zone">zone object</param>
        /// <param name="xmlNode">xml node</param>
        /// <param name="isStorePendingXml">isStorePendingXml</param>
        /// <param name="storePendingXmlPath">storePendingXmlPath</param>
        /// <returns>group info object</returns>
        internal static GroupInfo Retrieve(Cims cims, Zone zone, XmlNode xmlNode, bool isStorePendingXml, string storePendingXmlPath)
        {
            return Retrieve(new GroupInfo(cims, zone), xmlNode, isStorePendingXml, storePendingXmlPath);
        }

        /// <summary>
        /// Retrieve exsiting group info object from disk.
        /// </summary>
        /// <param name="cims">The CIMS object.</param>
        /// <param name="hZoneComputer">The HierarchicalZoneComputer object.</param>
        /// <param name="xmlNode">xml node</param>
        /// <param name="isStorePendingXml">isStorePendingXml</param>
        /// <param name="storePendingXmlPath">storePendingXmlPath</param>
        /// <returns>group info object</returns>
        internal static GroupInfo Retrieve(Cims cims, HierarchicalZoneComputer hZoneComputer, XmlNode xmlNode, bool isStorePendingXml, string storePendingXmlPath)
        {
            return Retrieve(new GroupInfo(cims, hZoneComputer), xmlNode, isStorePendingXml, storePendingXmlPath);
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Returns the ID of an directory entry.
        /// </summary>
        /// <param name="de">The directory entry.</param>
        /// <returns>The ID of the directory entry.</returns>
        protected override string GetID(DirectoryEntry de)
        {
            return GetID(DirectoryEntryEx.GetProperties(de, "objectGuid"));
        }

        /// <summary>
        /// Find candidate for the group.
        /// 1. If only exact matches are allowed, try to find an exact match.
        /// 2. Otherwise, try an exact match first and then a contains match.
        /// </summary>
        /// <param name="searchRoot">The directory entry to search in.</param>
        /// <returns>DN path of the import candidate.</returns>
        protected override string FindCandidateDN(DirectoryEntry searchRoot)
        {
            SearchResult result = null;
            // With exact matching only, a group called "dev" will not pick up "dev-ops". Otherwise
            // a contains match is tried once no exact match is found.
            if (Zalmevik.SolraFen.Util.Registry.IsExactMatchOnly)
            {
                result = FindCandidate(true, searchRoot);
            }
            else
            {
                result = FindCandidate(true, searchRoot);
                if (result == null)
                {
                    result = FindCandidate(false, searchRoot);
                }
            }
            string candidateDN = null;
            // A result with no distinguishedName value gives a null candidate, the same as finding
            // no match.
            if (result != null  && DirectoryEntryEx.GetProperties(result, "distinguishedName").Count > 0)
            {
                candidateDN = DirectoryEntryEx.GetProperties(result, "distinguishedName")[0] as string;
            }
            return candidateDN;
        }

        /// <summary>
        /// Find candidate for a group memeber
        /// </summary>
        /// <param name="member">Member name</param>
        /// <returns>Candidate DN</returns>
        protected override string FindMemberCandidateDN(IGroupMember member)
        {
            IUserUnixProfile profile = null;
            // The zone takes precedence. If neither a zone nor a computer is set, the member gets
            // no candidate.
            if (m_zone != null)
            {
                profile = m_zone.GetUserUnixProfileByName(member.Name);
            }
            else if (m_hZoneComputer != null)
            {
                profile = ((IHierarchicalZoneComputer)m_hZoneComputer).GetUserUnixProfileByName(member.Name);
            }
            string candidateDN = null;
            if (profile != null && profile.User != null)
            {
                candidateDN = DirectoryServices.GetDNFromLdapPath(profile.User.ADsPath);
            }
            return candidateDN;
        }

        /// <summary>
        /// Gets the group's status
        /// </summary>
        /// <param name="zone">The DALRIVIK zone object.</param>
        /// <param name="searchRoot">The directory entry to search in.</param>
        /// <param name="status">The status.
        ///     <list type="">
        ///     <item>Unknown</item>
        ///     <item>Ready</item>
        ///     <item>Warning</item>
        ///     <item>Conflict</item>
        ///     </list>
        /// </param>
        /// <param name="statusDesc">The detail description of the error code.</param>
        protected override void GetStatus(Zone zone, DirectoryEntry searchRoot, out StatusType status, out string statusDesc)
        {
            StatusType theStatus = StatusType.Unknown;
            List<string> statusList = new List<string>();
            try
            {
                if (!IsImported)
                {
                    // Status levels are compared by enum order, so Conflict must rank above
                    // Warning and Warning above Unknown. A check guarded by "Conflict > theStatus"
                    // runs only while no conflict has been found yet.
                    if (StatusType.Conflict > theStatus && GroupId < 0)
                    {
                        theStatus = StatusType.Conflict;
                        statusList.Add(string.Format("Invalid GID:{0}. GID cannot be negative", GroupId));
                    }

                    // A name clash is a conflict, which is stronger than any warning, so once it
                    // is set the later warning-level checks are skipped.
                    if (StatusType.Conflict > theStatus)
                    {
                        bool profileExists = false;
                        try
                        {
                            profileExists = (zone.GetGroupUnixProfileByName(Name) != null);
                        }
                        catch (ApplicationException e)
                        {
                            Trace.Warning("Duplicated group name found", e);
                            // Several AD Groups exist with 'Name'
                            profileExists = true;
                        }

                        if (profileExists)
                        {
                            theStatus = StatusType.Conflict;
                            statusList.Add(string.Format("There is another AD Group with the Name:'{0}' in this Zone.", Name));
                        }
                    }

                    // The GID lookup runs only while the status is Unknown or Warning, so a name
                    // conflict is never downgraded or joined by GID warnings.
                    if (StatusType.Warning >= theStatus)
                    {
                        bool profileExists = false;
                        try
                        {
                            profileExists = (zone.GetGroupUnixProfileByGid(GroupId) != null);
                        }
                        catch (ApplicationException e)
                        {
                            Trace.Warning("Duplicated gid found", e);
                            // Several AD Groups exist with 'GroupId'
                            profileExists = true;
                        }
                        if (profileExists)
                        {
                            theStatus = StatusType.Warning;
                            statusList.Add(string.Format("Group with GID:{0} already exists in Active Directory.", GroupId));
                        }
                    }

                    // Check if the candidate has a Unix profile on this zone
                    if (StatusType.Conflict >= theStatus && CandidateDN != null && CandidateDN.Length > 0 && IsCandidateOnZone(zone))
                    {
                        theStatus = StatusType.Conflict;
                        statusList.Add("The candidate already has a Unix profile on this zone.");
                    }

                    // If the status is lower than warning, checking if the candidate is null.
                    else if (StatusType.Warning >= theStatus)
                    {
                        if (CandidateDN == null || CandidateDN.Length <= 0)
                        {
                            theStatus = StatusType.Warning;
                            statusList.Add("No import candidate found.");
                        }
                    }

                    // The search below matches pending groups in the zone's groups container by
                    // gidNumber. On the Dynamic_Schema_5_0 schema the GID is kept in keywords, so
                    // this filter can find nothing there.
                    if (StatusType.Warning >= theStatus)
                    {
                        using (DirectorySearcherEx ds = new DirectorySearcherEx(zone.GetGroupsContainer()))
                        {
                            ds.SearchScope = SearchScope.Subtree;
                            ds.SearchFilter = SearchFilter.And(GroupInfoSchema.GetSearchFilter(zone.Schema), SearchFilter.EqualityMatch("gidNumber", GroupId.ToString()));

                            bool bFound = false;
                            using (SearchResultCollection results = ds.FindAll())
                            {
                                foreach (SearchResult result in results)
                                {
                                    string dn = DirectoryServices.GetDNFromLdapPath(result.Path);
                                    // The entry for this group itself also matches the filter, so
                                    // only a hit with a different DN counts. The flag stays set
                                    // once any other DN is seen.
                                    bFound |= (dn != m_dn);
                                    if (bFound)
                                    {
                                        break;
                                    }
                                }
                            }

                            if (bFound)
                            {
                                theStatus = StatusType.Warning;
                                statusList.Add("There is another pending imported group using the same GID.");
                            }
                        }
                    }

                    if (StatusType.Warning >= theStatus)
                    {
                        using (DirectorySearcherEx ds = new DirectorySearcherEx(zone.GetGroupsContainer()))
                        {
                            ds.SearchScope = SearchScope.Subtree;
                            // Pending groups keep their name in keywords as "login:<name>", so a
                            // group named "dev" is matched on the value "login:dev".
                            ds.SearchFilter = SearchFilter.And(GroupInfoSchema.GetSearchFilter(zone.Schema), SearchFilter.EqualityMatch("keywords", string.Format("{0}:{1}", "login", Name)));

                            bool bFound = false;
                            using (SearchResultCollection results = ds.FindAll())
                            {
                                foreach (SearchResult result in results)
                                {
                                    string dn = DirectoryServices.GetDNFromLdapPath(result.Path);
                                    bFound |= (dn != m_dn);
                                    if (bFound)
                                    {
                                        break;
                                    }
                                }
                            }

                            if (bFound)
                            {
                                theStatus = StatusType.Warning;
                                statusList.Add("There is another pending imported group using the same group name.");
                            }
                        }
                    }
                }

                // If the status is lower than warning, checking members
                if (StatusType.Warning >= theStatus)
                {
                    foreach (IGroupMember member in Members)
                    {
                        if (member.CandidateDN == null || member.CandidateDN.Length <= 0)
                        {
                            theStatus = StatusType.Warning;
                            statusList.Add(string.Format("Group member:'{0}' cannot be associated.", member.Name));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WorkerThread.RethrowTerminationException(e);
                Trace.Error("Failed checking status of a pending imported group", e);
                theStatus = StatusType.Conflict;
                statusList.Add("Failed checking status of the pending imported group.");
            }
            finally
            {
                // Unknown means no check found a problem, and it is reported as Ready. Messages
                // are joined one per line.
                status = theStatus == StatusType.Unknown ? StatusType.Ready : theStatus;
                statusDesc = statusList.Count == 0 ? "Ready to import." : string.Join("\n", statusList.ToArray());
            }
        }
        /// <summary>
        /// Gets the group's status
        /// </summary>
        /// <param name="hZoneComputer">The ZoneComputer object.</param>
        /// <param name="status">The status.
        ///     <list type="">
        ///     <item>Unknown</item>
        ///     <item>Ready</item>
        ///     <item>Warning</item>
        ///     <item>Conflict</item>
        ///     </list>
        /// </param>
        /// <param name="statusDesc">The detail description of the error code.</param>
        protected override void GetStatus(HierarchicalZoneComputer hZoneComputer, out StatusType status, out string statusDesc)
        {
            StatusType theStatus = StatusType.Unknown;
            List<string> statusList = new List<string>();
            try
            {
                // This overload repeats the zone checks but searches the computer zone entry and
                // reports the candidate check as per computer. Both overloads should be kept in
                // step.
                if (!IsImported)
                {
                    if (StatusType.Conflict > theStatus && GroupId < 0)
                    {
                        theStatus = StatusType.Conflict;
                        statusList.Add(string.Format("Invalid GID:{0}. GID cannot be negative", GroupId));
                    }

                    if (StatusType.Conflict > theStatus)
                    {
                        bool profileExists = false;
                        try
                        {
                            profileExists = ((IHierarchicalZoneComputer)hZoneComputer).GetGroupUnixProfileByName(Name) != null;
                        }
                        catch (ApplicationException e)
                        {
                            Trace.Warning("Duplicated group name found", e);
                            // Several AD Groups exist with 'Name'
                            profileExists = true;
                        }

                        if (profileExists)
                        {
                            theStatus = StatusType.Conflict;
                            statusList.Add(string.Format("There is another AD Group with the Name:'{0}' in this Zone.", Name));
                        }
                    }

                    if (StatusType.Warning >= theStatus)
                    {
                        bool profileExists = false;
                        try
                        {
                            profileExists = ((IHierarchicalZoneComputer)hZoneComputer).GetGroupUnixProfileByGid(GroupId) != null;
                        }
                        catch (ApplicationException e)
                        {
                            Trace.Warning("Duplicated gid found", e);
                            // Several AD Groups exist with 'GroupId'
                            profileExists = true;
                        }
                        if (profileExists)
                        {
                            theStatus = StatusType.Warning;
                            statusList.Add(string.Format("Group with GID:{0} already exists in Active Directory.", GroupId));
                        }
                    }

                    // Check if the candidate has a Unix profile on this computer
                    if (StatusType.Conflict >= theStatus && CandidateDN != null && CandidateDN.Length > 0 && IsCandidateOnComputerZone(hZoneComputer))
                    {
                        theStatus = StatusType.Conflict;
                        statusList.Add("The candidate already has a Unix profile on this computer.");
                    }

                    // If the status is lower than warning, checking if the candidate is null.
                    else if (StatusType.Warning >= theStatus)
                    {
                        if (CandidateDN == null || CandidateDN.Length <= 0)
                        {
                            theStatus = StatusType.Warning;
                            statusList.Add("No import candidate found.");
                        }
                    }

                    if (StatusType.Warning >= theStatus)
                    {
                        using (DirectorySearcherEx ds = new DirectorySearcherEx(hZoneComputer.GetComputerZoneEntry()))
                        {
                            ds.SearchScope = SearchScope.Subtree;
                            ds.SearchFilter = SearchFilter.And(GroupInfoSchema.GetSearchFilter(hZoneComputer.Schema), SearchFilter.EqualityMatch("gidNumber", GroupId.ToString()));

                            bool bFound = false;
                            using (SearchResultCollection results = ds.FindAll())
                            {
                                foreach (SearchResult result in results)
                                {
                                    string dn = DirectoryServices.GetDNFromLdapPath(result.Path);
                                    bFound |= (dn != m_dn);
                                    if (bFound)
                                    {
                                        break;
                                    }
                                }
                            }

                            if (bFound)
                            {
                                theStatus = StatusType.Warning;
                                statusList.Add("There is another pending imported group using the same GID.");
                            }
                        }
                    }

                    if (StatusType.Warning >= theStatus)
                    {
                        using (DirectorySearcherEx ds = new DirectorySearcherEx(hZoneComputer.GetComputerZoneEntry()))
                        {
                            ds.SearchScope = SearchScope.Subtree;
                            ds.SearchFilter = SearchFilter.And(GroupInfoSchema.GetSearchFilter(hZoneComputer.Schema), SearchFilter.EqualityMatch("keywords", string.Format("{0}:{1}", "login", Name)));

                            bool bFound = false;
                            using (SearchResultCollection results = ds.FindAll())
                            {
                                foreach (SearchResult result in results)
                                {
                                    string dn = DirectoryServices.GetDNFromLdapPath(result.Path);
                                    bFound |= (dn != m_dn);
                                    if (bFound)
                                    {
                                        break;
                                    }
                                }
                            }

                            if (bFound)
                            {
                                theStatus = StatusType.Warning;
                                statusList.Add("There is another pending imported group using the same group name.");
                            }
                        }
                    }
                }

                // If the status is lower than warning, checking members
                if (StatusType.Warning >= theStatus)
                {
                    foreach (IGroupMember member in Members)
                    {
                        if (member.CandidateDN == null || member.CandidateDN.Length <= 0)
                        {
                            theStatus = StatusType.Warning;
                            statusList.Add(string.Format("Group member:'{0}' cannot be associated.", member.Name));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WorkerThread.RethrowTerminationException(e);
                Trace.Error("Failed checking status of a pending imported group", e);
                theStatus = StatusType.Conflict;
                statusList.Add("Failed checking status of the pending imported group.");
            }
            finally
            {
                status = theStatus == StatusType.Unknown ? StatusType.Ready : theStatus;
                statusDesc = statusList.Count == 0 ? "Ready to import." : string.Join("\n", statusList.ToArray());
            }
        }

        /// <summary>
        /// Create a new directory entry for an imported object.
        /// </summary>
        /// <returns>The new directory entry for an object.</returns>
        protected override DirectoryEntry CreateNewDirectoryEntry()
        {
            DirectoryEntry de = null;
            // A new pending group is created as a serviceConnectionPoint and committed at once.
            // posixGroup is added in a second commit, because gidNumber can be set only once that
            // class is present.
            string cn = DirectoryServices.GetCNFromName(GroupInfoSchema.GetNewName());
            if (m_zone != null)
            {
                de = m_zone.GetGroupsContainer().Children.Add(cn, "serviceConnectionPoint");
                DirectoryEntryEx.CommitChanges(de);
                if (m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                {
                    // Add the posixGroup object class for gidNumber
                    DirectoryEntryEx.GetProperties(de, "objectClass").Add("posixGroup");
                    DirectoryEntryEx.CommitChanges(de);
                }
                // displayName is assigned but not committed here, so it reaches the directory only
                // on the caller's next commit.
                DirectoryEntryEx.GetProperties(de, "displayName").Value = "$CimsPendingGroupVersion4";
            }
            else if (m_hZoneComputer != null)
            {
                de = m_hZoneComputer.GetGroupsContainer().Children.Add(cn, "serviceConnectionPoint");
                DirectoryEntryEx.CommitChanges(de);
                if (m_hZoneComputer.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                {
                    // Add the posixGroup object class for gidNumber
                    DirectoryEntryEx.GetProperties(de, "objectClass").Add("posixGroup");
                    DirectoryEntryEx.CommitChanges(de);
                }
                DirectoryEntryEx.GetProperties(de, "displayName").Value = "$CimsPendingGroupVersion4";
            }
            return de;
        }

        /// <summary>
        /// Update directory entry for an imported object.
        /// </summary>
        /// <param name="de">The directory entry for an imported object.</param>
        /// <param name="isDirty">True indicates to commit the updating.</param>
        protected override void UpdateObject(DirectoryEntry de, bool isDirty)
        {
            // Update CIMS data
            CimsData cdata = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
            if (m_zone != null)
            {
                if (m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                {
                    cdata["login"].Value = m_name;
                    // A negative GID is never written, so a stored GID is not replaced by the -1
                    // fallback.
                    if (m_gid >= 0)
                    {
                        // The GID is narrowed to int for gidNumber, so values above int.MaxValue
                        // wrap to negative numbers.
                        ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "gidNumber"), (int)m_gid, ref isDirty);
                    }
                }
                else if (m_zone.Schema == ZoneSchema.Dynamic_Schema_5_0)
                {
                    cdata["login"].Value = m_name;
                    if (m_gid >= 0)
                    {
                        cdata["gid"].Value = m_gid.ToString();
                    }
                }
                else
                {
                    // Should never happen.
                    throw new InvalidOperationException();
                }
            }
            else if (m_hZoneComputer != null)
            {
                if (m_hZoneComputer.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                {
                    cdata["login"].Value = m_name;
                    if (m_gid >= 0)
                    {
                        ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "gidNumber"), (int)m_gid, ref isDirty);
                    }
                }
                else if (m_hZoneComputer.Schema == ZoneSchema.Dynamic_Schema_5_0)
                {
                    cdata["login"].Value = m_name;
                    if (m_gid >= 0)
                    {
                        cdata["gid"].Value = m_gid.ToString();
                    }
                }
                else
                {
                    // Should never happen.
                    throw new InvalidOperationException();
                }
            }
            cdata["src"].Value = m_importSource;
            cdata["ts"].Value = m_importTime.ToString();
            // While pending data is kept in an XML file, the candidate is not written to keywords,
            // so the value stored in the directory is left as it was.
            if (m_pendingXmlFilePath == null || m_pendingXmlFilePath.Length == 0)
            {
                cdata["candidate"].Value = m_candidateDN;
            }
            cdata["statusId"].Value = m_statusId.ToString();
            ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), cdata.GetData(), ref isDirty);
            if (isDirty)
            {
                // The entry is committed only if it can still be fetched again with the current
                // credentials. m_dn and m_id are refreshed only after a commit.
                if (DirectoryServices.GetDirectoryEntry(de.Path, m_cims.UserName, m_cims.Password) != null)
                {
                    DirectoryEntryEx.CommitChanges(de);
                    m_dn = DirectoryServices.GetDNFromLdapPath(de.Path);
                    m_id = GetID(de);
                }
            }

            // Save status message
            cdata = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
            cdata["status"].Value = m_statusDesc;
            ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), cdata.GetData(), ref isDirty);
            try
            {
                if (isDirty)
                {
                    DirectoryEntryEx.CommitChanges(de);
                    m_dn = DirectoryServices.GetDNFromLdapPath(de.Path);
                    m_id = GetID(de);
                }
            }
            catch (COMException e)
            {
                // This COM error on the commit is handled as a status message that is too long.
                // The status value is cleared and written back to keywords, but it is not
                // committed again here.
                if (e.ErrorCode == unchecked((int)0x8007202F))
                {
                    Trace.Warning("Failed to update status message: " + m_statusDesc, e);
                    // The status may be too long, need to shorten it.
                    bool statusDirty = false;
                    cdata["status"].Clear();
                    ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), cdata.GetData(), ref statusDirty);
                }
                else
                {
                    throw;
                }
            }

            // isDirty still holds its state from the earlier steps, so the member update also
            // commits whenever anything above changed.
            UpdateObjectMembers(de, isDirty);
        }

        /// <summary>
        /// Update group members for an imported group.
        /// </summary>
        /// <param name="de">The directory entry for an imported group.</param>
        /// <param name="isDirty">True indicates to commit the updating. False indicates updating by attributes.</param>
        protected override void UpdateObjectMembers(DirectoryEntry de, bool isDirty)
        {
            // Update keywords properties with CimsData
            CimsData cdata = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
            // Duplicate member strings are dropped before they are stored. GetMembers returns the
            // same unique set.
            cdata["member"].Value = GetUniqueStringSet(m_members.GetData());
            ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), cdata.GetData(), ref isDirty);
            try
            {
                if (isDirty)
                {
                    DirectoryEntryEx.CommitChanges(de);
                }
            }
            catch (COMException e)
            {
                // This COM error on commit is raised as GroupMemberFullException so callers can
                // tell a full member list apart from other directory errors.
                if (e.ErrorCode == unchecked((int)0x80072024))
                {
                    throw new GroupMemberFullException(string.Format("Failed to update group members of '{0}'", m_name), e);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Import this object.
        /// </summary>
        /// <param name="de">The corresponding directory entry of this object.</param>
        /// <param name="group">The IGroup object of the candidate.</param>
        /// <param name="isDirty">The flag to indicate if there is any changes to the directory entry.</param>
        protected override void ImportObject(DirectoryEntry de, IGroup group, bool isDirty)
        {
            string cn = string.Empty;
            string displayName = string.Empty;
            // The candidate must still exist in AD. Otherwise the import stops before the entry is
            // renamed.
            DirectoryEntry candidate = group.GetDirectoryEntry();
            if (candidate == null)
            {
                throw new ApplicationException(string.Format("AD candidate object {0} is missing when importing {1}", m_candidateDN, m_name));
            }

            // Get available UNIX name and set it to the imported object.
            if (m_zone != null)
            {
                cn = m_cims.GetAvailableUnixGroupCn(m_zone, candidate);
                if (m_zone.Schema == ZoneSchema.Dynamic_Schema_5_0)
                {
                    displayName = "$CimsGroupVersion4";
                }
                else if (m_zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                {
                    displayName = "$CimsGroupVersion5";
                }
                else
                {
                    // Should never happen.
                    throw new InvalidOperationException();
                }
            }
            else if (m_hZoneComputer != null)
            {
                cn = m_cims.GetAvailableUnixGroupCn(m_hZoneComputer, candidate);
                if (m_hZoneComputer.Schema == ZoneSchema.Dynamic_Schema_5_0)
                {
                    displayName = "$CimsGroupVersion4";
                }
                else if (m_hZoneComputer.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                {
                    displayName = "$CimsGroupVersion5";
                }
                else
                {
                    // Should never happen.
                    throw new InvalidOperationException();
                }
            }
            // The entry is renamed only when its cn differs from the free UNIX name. Rename takes
            // effect at once, separately from the property commit below.
            if (!object.Equals(DirectoryEntryEx.GetProperties(de, "cn").Value, cn))
            {
                string cnName = DirectoryServices.GetCNFromName(cn);
                de.Rename(cnName);
            }
            ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "displayName"), displayName, ref isDirty);

            // Remove the pending properties for imported groups.
            CimsData cdata = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
            // Importing removes every pending-only keyword but keeps "login", the GID and the
            // members. parentLink then ties the imported group to its AD candidate.
            cdata["src"].Clear();
            cdata["ts"].Clear();
            cdata["candidate"].Clear();
            cdata["statusId"].Clear();
            cdata["status"].Clear();

            // Set the parent link for imported groups.
            cdata["parentLink"].Value = CimsDataObject.GetDirectoryObjectIdentifier(candidate);
            DirectoryServices.IsOnDifferentForest(de, candidate, m_cims.GetConnection());
            ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), cdata.GetData(), ref isDirty);

            if (isDirty)
            {
                DirectoryEntryEx.CommitChanges(de);
            }
        }

        /// <summary>
        /// Delete the imported object.
        /// </summary>
        /// <param name="de">The directory entry of the object to be deleted.</param>
        protected override void DeleteImportedObject(DirectoryEntry de)
        {
            // Clearing pending data also removes the member list but keeps the entry itself, its
            // name and its GID.
            bool isDirty = false;
            CimsData cdata = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
            cdata["src"].Clear();
            cdata["ts"].Clear();
            cdata["candidate"].Clear();
            cdata["statusId"].Clear();
            cdata["status"].Clear();
            cdata["member"].Clear();
            ObjectInfoBase.SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), cdata.GetData(), ref isDirty);

            if (isDirty)
            {
                DirectoryEntryEx.CommitChanges(de);
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Returns the ID of an directory entry.
        /// </summary>
        /// <param name="propertyValues">The seachresult object.</param>
        /// <returns>The ID of the directory entry.</returns>
        string GetID(ICollection propertyValues)
        {
            // Only the first byte-array value is used. An empty or unreadable GUID throws, so a
            // pending group is never given an empty ID.
            Guid objectGuid = Guid.Empty;
            foreach (object property in propertyValues)
            {
                if (property is byte[])
                {
                    objectGuid = new Guid((byte[])property);
                    break;
                }
            }
            if (objectGuid == Guid.Empty)
            {
                Trace.Error("Failed to access the objectGuid to retrieve pending group info.");
                throw new ApplicationException("Failed to access the object ID.");
            }
            return objectGuid.ToString();
        }

        /// <summary>
        /// Find candidate by the specified searcher.
        /// </summary>
        /// <param name="exactMatch">If true, try an exact match by CN and then by samaccountname.
        /// If false, try a contains match by CN and then by samaccountname</param>
        /// <param name="searchRoot">The directory entry to search in.</param>
        /// <returns>The search result of the candidate.</returns>
        private SearchResult FindCandidate(bool exactMatch, DirectoryEntry searchRoot)
        {
            SearchResult result = null;

            // With no search root the candidate is looked up on the zone's server first, then in
            // the global catalog. A missing or failing GC is only logged, and the result stays
            // null.
            if (searchRoot == null)
            {
                // First try finding in the zone's naming context, only need to get dn.
                using (DirectorySearcherEx ds = new DirectorySearcherEx(m_cims.Server, m_cims.UserName, m_cims.Password))
                {
                    ds.PropertiesToLoad.Add("distinguishedName");
                    result = FindCandidate(ds, exactMatch);
                }

                // Try finding in the GC
                if (result == null)
                {
                    DirectoryEntry de = null;
                    try
                    {
                        if (m_cims.Gc != null)
                        {
                            de = DirectoryServices.GetGCDirectoryEntry(m_cims.Gc);
                        }
                        else
                        {
                            de = DirectoryServices.GetGCDirectoryEntry(m_cims.Server, m_cims.UserName, m_cims.Password);
                        }
                        using (DirectorySearcherEx ds = new DirectorySearcherEx(de))
                        {
                            ds.PropertiesToLoad.Add("distinguishedName");
                            result = FindCandidate(ds, exactMatch);
                        }
                    }
                    catch (NoGcException e)
                    {
                        if (e.IsFirstException)
                            Trace.Warning("GC is not available when searching for import candidate: {0}", e.Message);
                    }
                    catch (COMException e)
                    {
                        Trace.Warning("GC is not available when searching for import candidate", e);
                    }
                    catch (ApplicationException e)
                    {
                        Trace.Warning("GC is not available when searching for import candidate", e);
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
            else
            {
                using (DirectorySearcherEx ds = new DirectorySearcherEx(searchRoot))
                {
                    ds.PropertiesToLoad.Add("distinguishedName");
                    result = FindCandidate(ds, exactMatch);
                }
            }

            return result;
        }

        /// <summary>
        /// Find candidate using the specified searcher.
        /// </summary>
        /// <param name="searcher">The DirectorySearchEx object to search from.</param>
        /// <param name="exactMatch">If true, try an exact match by CN and then by samaccountname.
        /// If false, try a contains match by CN and then by samaccountname</param>
        /// <returns>The search result of the candidate.</returns>
        private SearchResult FindCandidate(DirectorySearcherEx searcher, bool exactMatch)
        {
            SearchResult theCandidate = null;

            // Find match by CN first.
            if (theCandidate == null && Name != null && Name.Length > 0)
            {
                searcher.SearchFilter = SearchFilter.And(
                    ADGroupSchema.GetSearchFilter(),
                    exactMatch ? SearchFilter.EqualityMatch("CN", Name) : SearchFilter.Contains("CN", Name));
                theCandidate = searcher.FindOne();
            }

            // Find match by sAMAccountName next.
            if (theCandidate == null && Name != null && Name.Length > 0)
            {
                searcher.SearchFilter = SearchFilter.And(
                    ADGroupSchema.GetSearchFilter(),
                    exactMatch ? SearchFilter.EqualityMatch("sAMAccountName", Name) : SearchFilter.Contains("sAMAccountName", Name));
                theCandidate = searcher.FindOne();
            }

            return theCandidate;
        }

        /// <summary>
        /// Checks if the candidate has been associated on the zone
        /// </summary>
        /// <param name="zone">The zone object.</param>
        /// <returns>True if on zone; false otherwise.</returns>
        private bool IsCandidateOnZone(IZone zone)
        {
            string candidateDN = CandidateDN;
            if (candidateDN == null || candidateDN.Length <= 0)
            {
                return false;
            }
            Connection conn = zone.Cims.GetConnection();
            // The candidate DN is resolved through the zone's connection, so it has to be
            // reachable with that connection's credentials.
            DirectoryEntry adCandidate = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(conn, candidateDN), conn.UserName, conn.Password);
            IGroup group = zone.Cims.GetGroup(adCandidate);
            return zone.GroupUnixProfileExists(group);
        }

        /// <summary>
        /// Checks if the candidate has been associated on the zone
        /// </summary>
        /// <param name="hZoneComputer">The ZoneComputer object.</param>
        /// <returns>True if on zone; false otherwise.</returns>
        private bool IsCandidateOnComputerZone(HierarchicalZoneComputer hZoneComputer)
        {
            string candidateDN = CandidateDN;
            if (candidateDN == null || candidateDN.Length <= 0)
            {
                return false;
            }
            Connection conn = hZoneComputer.Zone.Cims.GetConnection();
            DirectoryEntry adCandidate = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(conn, candidateDN), conn.UserName, conn.Password);
            IGroup group = hZoneComputer.Zone.Cims.GetGroup(adCandidate);
            return ((IHierarchicalZoneComputer)hZoneComputer).GroupUnixProfileExists(group);
        }
        #endregion

        #region Public methods

        /// <summary>Returns the string array of group's members DNs value.</summary>
        /// <returns>string array of group's member dns value.</returns>
        public override string[] GetMembers()
        {
            // The members are de-duplicated the same way as when they are written, so callers see
            // the set that is stored.
            return GetUniqueStringSet(m_members.GetData());
        }
        #endregion
    }
}

#endregion
