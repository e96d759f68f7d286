/*
 * Manages one group that is waiting to be imported into a zone: its name, gid, source, timestamp,
 * candidate AD object, status and members. The data lives in the "keywords" attribute of a
 * directory entry and is read and written through CimsData. A group is built with Create, or with
 * Retrieve from a directory search result or an XML node. The overridden hooks then find candidate
 * DNs, compute an import status, write the pending data (UpdateObject, then UpdateObjectMembers)
 * and finally convert the entry to an imported group (ImportObject) or strip its pending metadata
 * (DeleteImportedObject).
 */
using System;
using System.DirectoryServices;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.Threading;
using Zalmevik.SolraFen.API.Import;

namespace Zalmevik.SolraFen.API.DALRIVIK20.Import
{
    /// <summary>
    /// Exposed to COM with no generated class interface, so COM clients reach it only through the
    /// interfaces it implements.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class GroupInfo : GroupInfoBase
    {
        /// <summary>
        /// COM error codes compared against COMException.ErrorCode in UpdateObject and
        /// ImportObject; when it matches, the failed write is logged and its value dropped instead
        /// of rethrown.
        /// </summary>
        private const int ERROR_DS_CONSTRAINT_VIOLATION = unchecked((int)0x8007202F);
        /// <summary>
        /// Matched in UpdateObjectMembers to turn a failed member commit into
        /// GroupMemberFullException.
        /// </summary>
        private const int ERROR_DS_ADMIN_LIMIT_EXCEEDED = unchecked((int)0x80072024);

        /// <summary>
        /// Private, so instances come only from Create or the two Retrieve overloads, each of which
        /// fills the inherited fields directly.
        /// </summary>
        private GroupInfo(Cims cims, Zone zone)
            : base(cims, zone)
        {
        }

        /// <summary>
        /// Create a group to create an ADSI directory entry object for the newly created group
        /// </summary>
        internal static GroupInfo Create(Cims cims, Zone zone, string source, DateTime timestamp)
        {
            // A freshly created group has no DN or id yet; those are set by UpdateObject once the
            // entry has been committed.
            GroupInfo group = new GroupInfo(cims, zone);
            group.m_importSource = source;
            group.m_importTime = timestamp;
            // Starts with an empty member set; passing null gives GroupMembers no existing values.
            group.m_members = new GroupMembers(null);
            
            return group;
        }

        /// <summary>
        /// Retrieve the information of the pendng imported group from a specified ADSI directory entry
        /// </summary>
        internal static GroupInfo Retrieve(Cims cims, Zone zone, SearchResult result)
        {
            // m_dn is later compared against the DNs found by the duplicate searches in GetStatus,
            // so the group's own entry is never counted as a conflict.
            GroupInfo group = new GroupInfo(cims, zone);
            group.m_dn = DirectoryServices.GetDNFromLdapPath(result.Path);
            group.m_id = group.GetID(DirectoryEntryEx.GetProperties(result, "objectGuid"));
            // The entry counts as imported only when displayName equals the marker that
            // ImportObject writes; pending entries carry the different marker set in
            // CreateNewDirectoryEntry.
            group.m_isImported = string.Equals(GetStringFromProperty(DirectoryEntryEx.GetProperties(result, "displayName"), null), "$CimsGroupVersion2");


            // All pending fields are sub-values of the multi-valued "keywords" attribute, reached
            // by key through CimsData.
            CimsData data = new CimsData(DirectoryEntryEx.GetProperties(result, "keywords"));
            // We change the cn of pending group (V2 model) to uuid, and this breaks VRM.  Keep using the name from keywords
            // attribute and only use dn only as a fallback
            group.m_name = group.m_isImported ? GetStringFromProperty(DirectoryEntryEx.GetProperties(result, "cn"), null) :
                GetStringFromProperty(data["name"], null);
            // A missing gid falls back to -1, and GetStatus reports a negative GroupId as a
            // conflict.
            group.m_gid = GetUnsignedIntFromProperty(data["gid"], -1);
            group.m_members = new GroupMembers(data["member"]);
            // The source is read with no timestamp check, so a missing "src" simply gives null.
            group.m_importSource = GetStringFromProperty(data["src"], null);
            // A bad or missing timestamp is only logged; m_importTime keeps its initial value so
            // retrieval still succeeds.
            try
            {
                group.m_importTime = GetDateTimeFromProperty(data["ts"], DateTime.MinValue);
            }
            catch (ApplicationException e)
            {
                // Value is read with "as String", so a non-string timestamp is logged as empty.
                Trace.Warning(String.Format("Time stamp is not defined for pending user '{0}' in zone '{1}' [Data='{2}']", group.m_name, zone, data["ts"].Value as String), e);
            }

            // Imported groups find their candidate through parentLink, which ImportObject stores,
            // while pending groups keep the candidate DN as plain text.
            if (group.m_isImported)
            {
                string strParentLink = GetStringFromProperty(data["parentLink"], null);
                if (!string.IsNullOrEmpty(strParentLink))
                {
                    // The stored identifier is resolved back to an entry and then to a DN; if it
                    // can't be resolved, the candidate DN becomes null.
                    DirectoryEntry parentEntry = CimsDataObject.GetDirectoryEntryFromIdentifier(strParentLink, cims);
                    group.m_candidateDN = (parentEntry == null) ? null : DirectoryServices.GetDNFromLdapPath(parentEntry.Path);
                }
            } else
            {
                group.m_candidateDN = GetStringFromProperty(data["candidate"], null);
            }
            // A missing statusId falls back to the integer value of StatusType.Unknown.
            group.m_statusId = GetIntFromProperty(data["statusId"], (int)(StatusType.Unknown));
            group.m_statusDesc = GetStringFromProperty(data["status"], null);

            return group;
        }

        /// <summary>
        /// Builds a group from a saved XML record instead of the directory, so there is no DN, and
        /// every child element read here must exist or the lookup throws.
        /// </summary>
        internal static GroupInfo Retrieve(Cims cims, Zone zone, XmlNode xmlNode, Boolean isStorePendingXml, string storePendingXmlPath)
        {
            GroupInfo group = new GroupInfo(cims, zone);
            group.m_dn = null;
            // The id is taken from the node's first attribute, whatever its name.
            group.m_id = xmlNode.Attributes.Item(0).Value.ToString();
            group.m_name = xmlNode["name"].InnerXml.ToString();
            // The numeric fields are parsed strictly, so bad text throws instead of falling back
            // to a default as the directory path does.
            group.m_gid = long.Parse(xmlNode["gid"].InnerXml.ToString());
            group.m_importSource = xmlNode["src"].InnerXml.ToString();
            group.m_candidateDN = xmlNode["candidate"].InnerXml.ToString();
            group.m_statusId = int.Parse(xmlNode["statusId"].InnerXml.ToString());
            group.m_statusDesc = xmlNode["status"].InnerXml.ToString();
            group.m_importTime = DateTime.Parse(xmlNode["ts"].InnerXml.ToString());
            IList member = new List<Object>();
            foreach (XmlNode childNode in xmlNode["Members"].ChildNodes)
            {
                // Each member string is the member's inner text followed directly by its
                // CandidateDN attribute, with no separator.
                member.Add(childNode.InnerText.ToString() + childNode.Attributes["CandidateDN"].Value.ToString());
            }
            group.m_members = new GroupMembers(member);

            // The XML path is kept only when the caller asks to store pending XML; otherwise it is
            // cleared to null.
            if(isStorePendingXml) {
                group.m_pendingXmlFilePath = storePendingXmlPath;
            }
            else {
                group.m_pendingXmlFilePath = null;
            }
            return group;
        }

        /// <summary>
        /// Takes the first property value that is a byte array and reads it as a Guid; null values,
        /// which occur when the directory entry can't be fetched, are skipped.
        /// </summary>
        private string GetID(ICollection propertyValues)
        {
            Guid id = Guid.Empty;
            foreach (object value in propertyValues)
            {
                // Some property value may be null, for instance, GC might fail to get directory entry
                Byte[] bytes = value as Byte[];
                if (bytes != null)
                {
                    id = new Guid(bytes);
                    break;
                }
            }

            // If no usable value was found, the error is logged and ApplicationException is
            // thrown, so callers never receive an id built from Guid.Empty.
            if (id == Guid.Empty)
            {
                Trace.Error("Failed to access the objectGuid to retrieve pending group info.");
                throw new ApplicationException("Failed to access the object ID.");
            }
            return id.ToString();
        }

        /// <summary>
        /// With no search root, searches through the configured server first and, only if nothing
        /// is found there, through the global catalog. With a root, searches only under that root.
        /// </summary>
        private SearchResult FindCandidate(Boolean exactMatch, DirectoryEntry searchRoot)
        {
            SearchResult candidate = null;
            if (searchRoot == null)
            {
                // First, global catalog needs to know the domain
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(m_cims.Server, m_cims.UserName, m_cims.Password))
                {
                    // Only distinguishedName is loaded, because that is the one property
                    // FindCandidateDN reads from the result.
                    searcher.PropertiesToLoad.Add("distinguishedName");
                    candidate = FindCandidate(searcher, exactMatch);
                }

                if (candidate == null)
                {
                    // Declared outside the try so that the finally block can dispose the catalog
                    // entry whether or not the search threw.
                    DirectoryEntry gcEntry = null;
                    try
                    {
                        // Uses the configured catalog when there is one; otherwise it is looked up
                        // with the server credentials.
                        if (m_cims.Gc != null)
                        {
                            gcEntry = DirectoryServices.GetGCDirectoryEntry(m_cims.Gc);
                        }
                        else
                        {
                            gcEntry = DirectoryServices.GetGCDirectoryEntry(m_cims.Server, m_cims.UserName, m_cims.Password);
                        }

                        // If GC still unavailable, skip importing by Global Catalog
                        using (DirectorySearcherEx searcher = new DirectorySearcherEx(gcEntry))
                        {
                            searcher.PropertiesToLoad.Add("distinguishedName");
                            candidate = FindCandidate(searcher, exactMatch);
                        }
                    } catch (NoGcException e)
                    {
                        // Catalog failures are only logged and leave candidate null, so a missing
                        // catalog means "no candidate" rather than an error; NoGcException is
                        // logged only the first time.
                        if (e.IsFirstException)
                            Trace.Warning("GC is not available when searching for import candidate: {0}", e.Message);
                    } catch (COMException e)
                    {
                        Trace.Warning("GC is not available when searching for import candidate", e);
                    }
                    catch (ApplicationException e)
                    {
                        Trace.Warning("GC is not available when searching for import candidate", e);
                    }
                    finally
                    {
                        if (gcEntry != null)
                            gcEntry.Dispose();
                    }
                }
            }
            else
            {
                // A caller-supplied root limits the search to that subtree, and the catalog
                // fallback is skipped.
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(searchRoot))
                {
                    searcher.PropertiesToLoad.Add("distinguishedName");
                    candidate = FindCandidate(searcher, exactMatch);
                }
            }

            return candidate;
        }

        /// <summary>
        /// Two passes against the same searcher: first the group's CN, then sAMAccountName. An
        /// exact match uses equality; otherwise a contains-match is used. With a null or empty
        /// Name, both passes are skipped and null is returned.
        /// </summary>
        private SearchResult FindCandidate(Zalmevik.SolraFen.Util.AD.DirectorySearcherEx searcher, Boolean exactMatch)
        {
            SearchResult candidateObject = null;

            // try to find the exact object
            if (null == candidateObject &&
                Name != null && Name.Length > 0)
            {
                // Combining the filter with ADGroupSchema's filter limits matches to group
                // objects; FindOne returns only the first hit.
                searcher.SearchFilter =
                    Zalmevik.SolraFen.Util.AD.SearchFilter.And(
                    ADGroupSchema.GetSearchFilter(),
                    exactMatch ?
                    Zalmevik.SolraFen.Util.AD.SearchFilter.EqualityMatch("CN", Name) :
                    Zalmevik.SolraFen.Util.AD.SearchFilter.Contains("CN", Name)
                    );

                candidateObject = searcher.FindOne();
            }

            // Try match with sAMAccountName, because UNIX name (alias) is appended to DE's username in case of conflict
            // and that name (alias) should be caught in sAMAccountName
            if (null == candidateObject &&
                Name != null && Name.Length > 0)
            {
                // The second pass runs only if the CN pass found nothing, so a CN match always
                // wins.
                searcher.SearchFilter =
                    Zalmevik.SolraFen.Util.AD.SearchFilter.And(
                    ADGroupSchema.GetSearchFilter(),
                    exactMatch ?
                    Zalmevik.SolraFen.Util.AD.SearchFilter.EqualityMatch("sAMAccountName", Name) :
                    Zalmevik.SolraFen.Util.AD.SearchFilter.Contains("sAMAccountName", Name)
            );

                candidateObject = searcher.FindOne();
            }

            return candidateObject;
        }

        /// <summary>
        /// Returns false when there is no candidate DN; otherwise binds to the candidate with the
        /// zone connection's credentials and asks the zone whether that group already has a Unix
        /// profile.
        /// </summary>
        private bool IsCandidateOnZone(IZone zone)
        {
            string strCandidateDN = CandidateDN;
            if (strCandidateDN == null || strCandidateDN.Length <= 0)
            {
                return false;
            }

            Connection conn = zone.Cims.GetConnection();
            DirectoryEntry candidateEntry = DirectoryServices.GetDirectoryEntry(
                DirectoryServices.GetLdapPathFromDN(conn, strCandidateDN),
                conn.UserName,
                conn.Password);
            IGroup group = zone.Cims.GetGroup(candidateEntry);
            return zone.GroupUnixProfileExists(group);
        }

        /// <summary>
        /// Construct the ID string for a directory entry
        /// </summary>
        protected override string GetID(DirectoryEntry de)
        {
            // Delegates to the collection overload, so a missing objectGuid throws here too.
            return GetID(DirectoryEntryEx.GetProperties(de, "objectGuid"));
        }


        /// <summary>
        /// Find the distinguished name of the directory entry that this group information will
        /// be mapped to
        /// </summary>
        protected override string FindCandidateDN(DirectoryEntry searchRoot)
        {
            SearchResult candidateObject = null;

            // When the registry asks for exact matches only, a single exact pass is made;
            // otherwise a contains-match pass follows only when the exact pass finds nothing.
            if (Zalmevik.SolraFen.Util.Registry.IsExactMatchOnly)
            {
                candidateObject = FindCandidate(true, searchRoot);
            }
            else
            {
                candidateObject = FindCandidate(true, searchRoot);
                if (candidateObject == null)
                {
                    candidateObject = FindCandidate(false, searchRoot);
                }
            }

            string candidateDn = null;
            // Returns the first distinguishedName value of the match, or null when there is no
            // match or the property is empty.
            if (candidateObject != null && DirectoryEntryEx.GetProperties(candidateObject, "distinguishedName").Count > 0)
            {
                candidateDn = DirectoryEntryEx.GetProperties(candidateObject, "distinguishedName")[0] as string;
            }

            return candidateDn;
        }

        /// <summary>
        /// Find the distinguished name of the directory entry that the user will be mapped to
        /// </summary>
        protected override string FindMemberCandidateDN(IGroupMember member)
        {
            // A member's candidate is the AD user behind the zone profile with the member's name;
            // no profile or no linked user gives null.
            IUserUnixProfile memberImportProfile = m_zone.GetUserUnixProfileByName(member.Name);

            string candidateDn = null;
            if (memberImportProfile != null && memberImportProfile.User != null)
            {
                candidateDn = DirectoryServices.GetDNFromLdapPath(memberImportProfile.User.ADsPath); ;
            }

            return candidateDn;
        }

        /// <summary>
        /// Get the status on whether this group information can be imported 
        /// and the description of the status
        /// </summary>
        protected override void GetStatus(
            Zone zone,
            DirectoryEntry searchRoot,
            out StatusType status,
            out string statusDesc)
        {
            // ret only moves upward in severity; each later check runs only while ret is still at
            // or below the threshold it compares against. For example, a 70-character name sets
            // Conflict, which skips the next two "< Conflict" checks, while the "<= Conflict"
            // checks still run.
            StatusType ret = StatusType.Unknown;
            List<string> description = new List<string>();

            try
            {
                // Groups already marked imported skip the name, gid and candidate checks and go
                // straight to member validation.
                if (!IsImported)
                {
                    // The 64-character limit is the same one ImportObject enforces when it renames
                    // the entry.
                    if (ret < StatusType.Conflict && Name.Length > 64)
                    {
                        ret = StatusType.Conflict;
                        description.Add("The length of name cannot exceed 64 characters.");
                    }

                    if (ret < StatusType.Conflict && GroupId < 0)
                    {
                        ret = StatusType.Conflict;
                        description.Add(String.Format("Invalid GID:{0}. GID cannot be negative", GroupId));
                    }

                    // For group name and gid, they should not exist in the current zone.
                    // If they exist, the error will occur when applying the UNIX profile to AD object
                    // So we mark it as conflict here to avoid confusing
                    if (ret < StatusType.Conflict)
                    {
                        bool exists = false;
                        try
                        {
                            exists = (zone.GetGroupUnixProfileByName(Name) != null);
                        }
                        catch (ApplicationException e)
                        {
                            Trace.Warning("Duplicated group name found", e);
                            exists = true;
                        }

                        if (exists)
                        {
                            ret = StatusType.Conflict;
                            description.Add(String.Format("There is another AD Group with the Name:'{0}' in this Zone.", Name));
                        }
                    }

                    // Conflict: another object uses the same common name
                    if (ret <= StatusType.Conflict)
                    {
                        // Validate if there is other group using the same common name
                        using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetGroupsContainer()))
                        {
                            // OneLevel searches only the direct children of the groups container,
                            // where CreateNewDirectoryEntry puts pending entries and ImportObject
                            // renames them to the group name.
                            searcher.SearchScope = SearchScope.OneLevel;
                            searcher.SearchFilter =
                                SearchFilter.EqualityMatch("name", Name);

                            bool conflict = false;
                            using (SearchResultCollection candidateObjects = searcher.FindAll())
                            {
                                foreach (SearchResult result in candidateObjects)
                                {
                                    string dn = DirectoryServices.GetDNFromLdapPath(result.Path);
                                    // Any match whose DN differs from this object's own DN is a
                                    // conflict. For a group from Create, m_dn is null, so every
                                    // match counts.
                                    conflict |= (dn != this.m_dn);
                                    if (conflict) { break; }
                                }
                            }

                            if (conflict)
                            {
                                ret = StatusType.Conflict;
                                description.Add("There is another object using the same common name.");
                            }
                        }
                    }

                    // Warning: zone conflict, post import operation will failed
                    if (ret <= StatusType.Warning)
                    {
                        bool exists = false;
                        try
                        {
                            // A gid already used in the zone is only a warning, not a conflict.
                            exists = (zone.GetGroupUnixProfileByGid(GroupId) != null);
                        }
                        catch (ApplicationException e)
                        {
                            Trace.Warning("Duplicated gid found", e);
                            exists = true;
                        }

                        if (exists)
                        {
                            ret = StatusType.Warning;
                            description.Add(String.Format("Group with GID:{0} already exists in Active Directory.", GroupId));
                        }
                    }

                    // Conflict
                    if (ret <= StatusType.Conflict &&
                        CandidateDN != null && CandidateDN.Length > 0 && IsCandidateOnZone(zone))
                    {
                        ret = StatusType.Conflict;
                        description.Add("The candidate already has a Unix profile on this zone.");
                    }
                    else if (ret <= StatusType.Warning)
                    {
                        // Warning
                        if (CandidateDN == null || CandidateDN.Length <= 0)
                        {
                            ret = StatusType.Warning;
                            description.Add("No import candidate found.");
                        }
                    }

                    // Validate if there is other pending imported group using the same gid
                    if (ret <= StatusType.Warning)
                    {
                        using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetDirectoryEntry()))
                        {
                            searcher.SearchScope = SearchScope.Subtree;
                            // Matches pending group entries anywhere under the zone whose keywords
                            // hold a gid entry for this GroupId, for example "gid:1005" when
                            // GroupId is 1005.
                            searcher.SearchFilter =
                                SearchFilter.And(
                                    GroupInfoSchema.GetSearchFilter(),
                                    SearchFilter.EqualityMatch(
                                    "keywords",
                                    string.Format("{0}:{1}", "gid", GroupId)
                                ));
                            bool conflict = false;

                            using (SearchResultCollection results = searcher.FindAll())
                            {
                                foreach (SearchResult result in results)
                                {
                                    string dn = DirectoryServices.GetDNFromLdapPath(result.Path);
                                    conflict |= (dn != this.m_dn);
                                    if (conflict) { break; }
                                }
                            }

                            if (conflict)
                            {
                                ret = StatusType.Warning;
                                description.Add("There is another pending imported group using the same GID.");
                            }
                        }
                    }

                    // Validate if there is other pending imported group using the same unix name
                    if (ret <= StatusType.Warning)
                    {
                        using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetDirectoryEntry()))
                        {
                            searcher.SearchScope = SearchScope.Subtree;
                            // Same search as the gid check, but for keyword "name:<Name>", to
                            // catch another pending group with the same Unix name.
                            searcher.SearchFilter =
                                SearchFilter.And(
                                    GroupInfoSchema.GetSearchFilter(),
                                    SearchFilter.EqualityMatch(
                                    "keywords",
                                    string.Format("{0}:{1}", "name", Name)
                                ));

                            bool conflict = false;
                            using (SearchResultCollection results = searcher.FindAll())
                            {
                                foreach (SearchResult result in results)
                                {
                                    string dn = DirectoryServices.GetDNFromLdapPath(result.Path);
                                    conflict |= (dn != this.m_dn);
                                    if (conflict) { break; }
                                }
                            }

                            if (conflict)
                            {
                                ret = StatusType.Warning;
                                description.Add("There is another pending imported group using the same group name.");
                            }
                        }
                    }
                }

                // Group Members validation
                if (ret <= StatusType.Warning)
                {
                    // Each member with no resolved candidate adds its own warning line, so one
                    // group can report several unassociated members.
                    foreach (IGroupMember member in Members)
                    {
                        if (member.CandidateDN == null || member.CandidateDN.Length <= 0)
                        {
                            ret = StatusType.Warning;
                            description.Add(String.Format("Group member:'{0}' cannot be associated.", member.Name));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Termination exceptions propagate. Any other failure is logged and reported as a
                // conflict, so the group is not marked ready to import.
                WorkerThread.RethrowTerminationException(e);

                Trace.Error("Failed checking status of a pending imported group", e);
                ret = StatusType.Conflict;
                description.Add("Failed to check the status of this group.");
                // The return still runs the finally block, so the out parameters are always
                // assigned, here as Conflict with the failure message.
                return;
            }
            finally
            {
                // A ret still equal to zero means no check raised anything and is reported as
                // Ready. With no messages the description is "Ready to import."; otherwise the
                // messages are joined with newlines.
                status = (ret == 0) ? StatusType.Ready : ret;
                statusDesc = description.Count == 0 ? "Ready to import." : String.Join("\n", description.ToArray());
            }
        }
        

        /// <summary>
        /// Create a new directory entry object
        /// </summary>
        protected override DirectoryEntry CreateNewDirectoryEntry()
        {
            // Pending entries get a name generated by GroupInfoSchema, not the group name, and are
            // created as serviceConnectionPoint objects in the zone's groups container.
            string newName = DirectoryServices.GetCNFromName(GroupInfoSchema.GetNewName());
            DirectoryEntry de = m_zone.GetGroupsContainer().Children.Add(newName, "serviceConnectionPoint");
            // Add the displayName, this is needed to prevent AD from collpasing the object
            DirectoryEntryEx.GetProperties(de, "displayName").Value = "$CimsPendingGroupVersion2";
            return de;
        }

        /// <summary>
        /// Update the object
        /// </summary>
        protected override void UpdateObject(DirectoryEntry de, bool isDirty)
        {
            // Set the keywords property
            CimsData data = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
            // Every pending field is written into keywords on each update; isDirty is passed by
            // reference, so SetProperty can flag a change that needs a commit.
            data["name"].Value = m_name;
            data["gid"].Value = m_gid.ToString();
            data["src"].Value = m_importSource;
            data["ts"].Value = m_importTime.ToString();
            data["candidate"].Value = m_candidateDN;

            data["statusId"].Value = m_statusId.ToString();
            SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), data.GetData(), ref isDirty);

            // ADSI adds distinguishedName to the entry after it's committed
            if (isDirty)
            {
                string strLdapPath = de.Path;
                // The commit happens only when the entry's path already binds. After committing,
                // m_dn and m_id are refreshed from the stored entry.
                if (DirectoryServices.GetDirectoryEntry(strLdapPath, m_cims.UserName, m_cims.Password) != null)
                {
                    DirectoryEntryEx.CommitChanges(de);

                    // Update the ID of the directory entry
                    m_dn = DirectoryServices.GetDNFromLdapPath(de.Path);
                    m_id = GetID(de);
                }
            }

            // keywords is read again after the commit, and the status description is written in a
            // separate step.
            data = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
            data["status"].Value = m_statusDesc;
            SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), data.GetData(), ref isDirty);

            try
            {
                if (isDirty) { DirectoryEntryEx.CommitChanges(de); }
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                if (e.ErrorCode == ERROR_DS_CONSTRAINT_VIOLATION)
                {
                    // Ignore ATTR_ALREADY_EXISTS in case another thread/host try to write the same information
                    Trace.Warning("Failed to update status message: " + m_statusDesc, e);

                    // Clear the status and try to set again
                    bool tmpDirty = false;
                    // On a constraint violation the status value is removed and keywords is set
                    // again into a throwaway dirty flag, so it is not committed here.
                    data["status"].Clear();
                    SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), data.GetData(), ref tmpDirty);
                }
                else
                {
                    throw;
                }
            }

            // Members are always written last, with the dirty flag carried from the status write.
            UpdateObjectMembers(de, isDirty);
        }

        /// <summary>
        /// Update the members of the object
        /// </summary>
        protected override void UpdateObjectMembers(DirectoryEntry de, bool isDirty)
        {
            // Set the keywords property
            CimsData data = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
            // Duplicate member strings are removed before they are stored.
            data["member"].Value = GetUniqueStringSet(m_members.GetData());
            SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), data.GetData(), ref isDirty);
            try
            {
                if (isDirty) { DirectoryEntryEx.CommitChanges(de); }
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                if (e.ErrorCode == ERROR_DS_ADMIN_LIMIT_EXCEEDED)
                {
                    // The admin-limit error is rethrown as GroupMemberFullException, keeping the
                    // original COM exception as the inner exception.
                    throw new GroupMemberFullException(String.Format("Failed to update group members of '{0}'", m_name), e);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Imports a group
        /// </summary>
        protected override void ImportObject(DirectoryEntry de, IGroup group, bool isDirty)
        {
            // The entry is renamed to the group's name only when its Name differs, and the same
            // 64-character limit that GetStatus reports is enforced here.
            if (!object.Equals(DirectoryEntryEx.GetProperties(de, "Name").Value, m_name))
            {
                if (m_name.Length > 64)
                {
                    throw new ArgumentException(String.Format("The length of name {0} exceed 64 characters already.", Name));
                }
                string strNewCn = DirectoryServices.GetCNFromName(m_name);
                de.Rename(strNewCn);
            }

            // Writing the imported marker is what makes Retrieve treat this entry as imported and
            // read its name from cn.
            SetProperty(DirectoryEntryEx.GetProperties(de, "displayName"), "$CimsGroupVersion2", ref isDirty);

            // Clear the keywords property
            CimsData data = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
            // Clears every pending key except member, so group membership stays on the imported
            // entry.
            data["name"].Clear();
            data["src"].Clear();
            data["ts"].Clear();
            data["candidate"].Clear();
            data["statusId"].Clear();
            data["status"].Clear();

            DirectoryEntry groupEntry = group.GetDirectoryEntry();
            // The AD group object must still exist, because its identifier becomes parentLink,
            // which Retrieve uses to rebuild the candidate DN for imported groups.
            if (groupEntry == null)
            {
                throw new ApplicationException(
                                                String.Format("Active Directory candidate object {0} is missing when importing {1}", 
                                                m_candidateDN,
                                                m_name
                                                ));
            }
            data["parentLink"].Value = CimsDataObject.GetDirectoryObjectIdentifier(groupEntry);

            // The forest check decides below whether managedBy can point at the candidate.
            bool diffForest = DirectoryServices.IsOnDifferentForest(de, groupEntry, m_cims.GetConnection());

            SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), data.GetData(), ref isDirty);

            // DALRIVIK20 Zone need Candiate Link in managedBy, do not support Candidate on Different Forest.
            // Since the Group will be removed when import as pending, we do not need to worrry about loss of
            // the DN value when Candidate DN is removed from CimsData/pending.
            if (isDirty)
            {
                // keywords and displayName are committed before managedBy, so a managedBy failure
                // can't undo the import markers.
                DirectoryEntryEx.CommitChanges(de);
            }

            // DALRIVIK20 Zone MUST set managedBy to Candidate for managing password -- VBScript depends on this
            if (!diffForest && m_zone.Schema == ZoneSchema.Dynamic_Schema_2_0)
            {
                // managedBy is set only for Dynamic_Schema_2_0 zones whose candidate is in the
                // same forest, and it holds the candidate's distinguishedName.
                string strManagedByDN = DirectoryEntryEx.GetProperties(groupEntry, "distinguishedName").Value as string;
                SetProperty(DirectoryEntryEx.GetProperties(de, "managedBy"), strManagedByDN, ref isDirty);
                // DALRIVIK V2 may save as pending multiple times, and managedBy may already be set.
                // See GalteVex case 53333
                if (isDirty)
                {
                    try
                    {
                        DirectoryEntryEx.CommitChanges(de);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        if (e.ErrorCode == ERROR_DS_CONSTRAINT_VIOLATION)
                        {
                            // Ignore ATTR_ALREADY_EXISTS in case another thread/host try to write the same information
                            Trace.Warning("ManagedBy is not set for {0} : {1}", de.Path, e);
                            // On a constraint violation the local managedBy value is cleared
                            // rather than rethrown.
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
        /// Delete the meta information of the pending imported object
        /// </summary>
        protected override void DeleteImportedObject(DirectoryEntry de)
        {
            // Unlike ImportObject, this also clears member, but leaves parentLink and displayName
            // untouched; the commit happens only if something changed.
            bool isDirty = false;
            CimsData data = new CimsData(DirectoryEntryEx.GetProperties(de, "keywords"));
            data["name"].Clear();
            data["src"].Clear();
            data["ts"].Clear();
            data["candidate"].Clear();
            data["statusId"].Clear();
            data["status"].Clear();
            data["member"].Clear();
            SetProperty(DirectoryEntryEx.GetProperties(de, "keywords"), data.GetData(), ref isDirty);

            if (isDirty)
            {
                DirectoryEntryEx.CommitChanges(de);
            }
        }

        /// <summary>
        /// Get the array of members of the group
        /// </summary>
        public override string[] GetMembers()
        {
            // Returns the same de-duplicated list that UpdateObjectMembers stores.
            return GetUniqueStringSet(m_members.GetData());
        }
    }
}
