using System;
using System.Collections.Generic;
using System.Text;
using System.DirectoryServices;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using Zalmevik.SolraFen.Util.ActiveDirectory;
#region Zalmevik using
#endregion
namespace Zalmevik.SolraFen.Util.AD
{
    public static class AuthzManager
    {
        /// <summary>
        /// Check whether the group entry is a securitygroup
        /// </summary>
        /// <param name="groupEntry"></param>
        /// <returns>Return whether the group entry is a security group</returns>
        static bool IsSecurityGroup(DirectoryEntry groupEntry)
        {
            bool result = false;

            // check "System.Int32 groupType (SAM_GROUP_TYPE)"
            // http://msdn.microsoft.com/en-us/library/cc223253(PROT.10).aspx
            if (groupEntry.Properties.Contains("groupType"))
            {
                Int32 groupType = (Int32)DirectoryEntryEx.GetProperties(groupEntry, "groupType").Value;
                // The high bit of groupType, 0x80000000, marks a security group; distribution
                // groups leave it clear.
                if ((groupType & unchecked((Int32)0x80000000)) != 0)
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// construct primary group sid according to user sid and primary groupid
        /// </summary>
        /// <param name="userSid">The sid of the user</param>
        /// <param name="primaryGroupID">The primary group id of the user</param>
        /// Return the constructed primary group sid
        /// <returns></returns>
        static byte[] ConstructPrimaryGroupSID(/*in*/byte[] userSid, /*in*/int primaryGroupID)
        {
            //Create a buffer the same size as the object SID
            byte[] retSid = new byte[userSid.Length];
            // The user's sid is copied so the input array is not changed.
            userSid.CopyTo(retSid, 0);

            //Modify the buffer, replacing the RID with the primary group ID
            byte[] RIDPart = BitConverter.GetBytes(primaryGroupID);
            for (int i = 0; i < RIDPart.Length; ++i)
            {
                // The last 4 bytes of the sid, its RID, are overwritten with the little-endian
                // primary group id. For example, a user sid ending in 1105 with a primaryGroupID
                // of 513 gives the same domain prefix ending in 513.
                retSid.SetValue(RIDPart[i], retSid.Length - (RIDPart.Length - i));
            }
            return retSid;
        }
        static byte[] GetPrimaryGroupSid(DirectoryEntry userEntry)
        {
            byte[] primaryGroupSid = null;
            byte[] objectSid = DirectoryEntryEx.GetProperties(userEntry, "objectSid").Value as byte[];
            int? primaryGroupId = null;
            if (userEntry.Properties.Contains("primaryGroupId"))
            {
                primaryGroupId = (int)DirectoryEntryEx.GetProperties(userEntry, "primaryGroupId").Value;
            }

            // Without both an objectSid and a primaryGroupId there is no primary group to add.
            if (objectSid != null && primaryGroupId.HasValue)
            {
                primaryGroupSid = ConstructPrimaryGroupSID(objectSid, primaryGroupId.Value);
            }
            return primaryGroupSid;
        }
        /// <summary>
        /// Query parent groups according to the user entry
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="userEntry"></param>
        /// Return the user parent group sids.
        /// <returns></returns>
        static object[] GetParentGroups(Connection conn, DirectoryEntry userEntry)
        {
            List<object> result = new List<object>();
            // it seems we need to trace memberOf, too.
            Queue<string> parentQueue = new Queue<string>();

            // The primary group does not appear in memberOf, so it is found separately by its
            // constructed sid.
            byte[] primaryGroupSid = GetPrimaryGroupSid(userEntry);

            if (primaryGroupSid != null)
            {
                DirectorySearcherEx dsEx = new DirectorySearcherEx(DirectoryServices.GetServer(userEntry), conn.UserName, conn.Password);
                dsEx.Target = DirectorySearcherEx.TargetType.DC;
                dsEx.SearchFilter = SearchFilter.EqualityMatch("objectSid", primaryGroupSid);
                SearchResult parentResult = dsEx.FindOne();
                if (parentResult != null)
                {
                    string parentDn = DirectoryServices.GetDNFromLdapPath(parentResult.Path);
                    parentQueue.Enqueue(parentDn);
                }
            }

            // handle some cases that tokenGrooups query is not work, AD forest functional level < 2003
            if (userEntry.Properties.Contains("memberOf"))
            {
                foreach (string parentGroup in DirectoryEntryEx.GetProperties(userEntry, "memberOf"))
                {
                    parentQueue.Enqueue(parentGroup);
                }
            }

            //remove duplicated group;
            Dictionary<string, object> parentGroups = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);

            Dictionary<string, string> domainPreferredServer = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            // Breadth-first walk over nested groups; the case-insensitive set of visited DNs keeps
            // cycles from looping forever.
            while (parentQueue.Count > 0)
            {
                string parentDN = parentQueue.Dequeue();
                try
                {
                    if (!parentGroups.ContainsKey(parentDN))
                    {
                        parentGroups.Add(parentDN, null);

                        string domainName = DirectoryServices.GetDomainNameFromDN(parentDN);
                        string preferredServer;
                        // One preferred server is looked up for each domain and reused for every
                        // group DN in that domain.
                        if (!domainPreferredServer.TryGetValue(domainName, out preferredServer))
                        {
                            preferredServer = DirectoryServices.GetPreferredServer(domainName, conn.UserName, conn.Password);
                            domainPreferredServer.Add(domainName, preferredServer);
                        }

                        using (DirectoryEntry parent = new DirectoryEntryEx(DirectoryServices.GetLdapPathFromDN(preferredServer, parentDN), conn.UserName, conn.Password))
                        {
                            // Distribution groups are skipped, and so are their parents, because
                            // they carry no access.
                            if (IsSecurityGroup(parent))
                            {
                                byte[] sidBytes = DirectoryEntryEx.GetProperties(parent, "objectSid").Value as byte[];
                                if (sidBytes != null)
                                {
                                    result.Add(sidBytes);
                                }
                                if (parent.Properties.Contains("memberOf"))
                                {
                                    foreach (string parentGroup in DirectoryEntryEx.GetProperties(parent, "memberOf"))
                                    {
                                        parentQueue.Enqueue(parentGroup);
                                    }
                                }
                            }
                        }

                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    // A group that cannot be read is logged and skipped, so the result may be only
                    // part of the membership.
                    Trace.Warning(string.Format("Fail to get parent for group: {0}", parentDN), ex);
                }
                catch (ApplicationException ex)
                {
                    Trace.Warning(string.Format("Fail to get parent for group: {0}", parentDN), ex);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Transform sid binary to string form
        /// </summary>
        /// <param name="sid"></param>
        /// Return sid string form.
        /// <returns></returns>
        static string GetStringSid(SecurityIdentifier sid)
        {
            return sid.ToString();
        }

        /// <summary>
        /// Get token groups
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="principalEntry"></param>
        /// <param name="resourceEntry"></param>
        /// <returns>Return token groups</returns>
        static SecurityIdentifier[] GetTokenGroups(Connection conn, DirectoryEntry principalEntry, DirectoryEntry resourceEntry)
        {
            SecurityIdentifier principalSid = new SecurityIdentifier(DirectoryServices.GetStringSid(principalEntry));
            List<SecurityIdentifier> tokenGroups = new List<SecurityIdentifier>();
            // The principal's own sid comes first so its direct grants are checked too.
            tokenGroups.Add(principalSid); // add principal itself

            object[] groups = null;
            byte[] group = null;

            Object tokenGroup = null;
            try
            {
                DirectoryEntryEx.RefreshCache(principalEntry, new string[] { "tokenGroups" });
                tokenGroup = DirectoryEntryEx.GetProperties(principalEntry, "tokenGroups").Value;
                // tokenGroups may come back as an array of sids or, when there is only one, as a
                // single byte array; both shapes are handled below.
                groups = tokenGroup as object[];
                group = tokenGroup as byte[];
            }
            catch (DirectoryServicesCOMException) //when AD forest functional level < 2003, it will throw exception so consider it not exist and handle in catch block.
            {
                // The fallback gives only security groups found through the primary group and
                // memberOf, not a server-built token.
                groups = GetParentGroups(conn, principalEntry);
            }
            string principalDN = DirectoryServices.GetDomainNameFromLdapPath(principalEntry.Path);
            string resourceDN = DirectoryServices.GetDomainNameFromLdapPath(resourceEntry.Path);
            bool IsInSameDomain = string.Compare(principalDN, resourceDN, true) == 0 ? true : false;

            if (groups != null && groups.Length > 0)
            {
                foreach (byte[] g in groups)
                {
                    SecurityIdentifier sid = new SecurityIdentifier(g, 0);
                    //When principal and resource are not in the same domain,drop builtin sid as spec, because builtin group sid is a domain local group and has no meaning in different domain.
                    if (IsInSameDomain || !IsBuiltinSid(sid))
                    {
                        tokenGroups.Add(sid);
                    }
                }
            }
            else if (group != null && group.Length > 0)
            {
                SecurityIdentifier sid = new SecurityIdentifier(group, 0);
                //When principal and resource are not in the same domain,drop builtin sid as spec, because builtin group sid is a domain local group and has no meaning in different domain.
                if (IsInSameDomain || !IsBuiltinSid(sid))
                {
                    tokenGroups.Add(sid);
                }

            }
            return tokenGroups.ToArray();
        }

        /// <summary>
        /// Check sid whether is builtin sid
        /// </summary>
        /// <param name="sid"></param>
        /// <returns>Return whether is builtin sid</returns>
        static bool IsBuiltinSid(SecurityIdentifier sid)
        {
            return sid.IsWellKnown(WellKnownSidType.BuiltinAccountOperatorsSid)
                   || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
                   || sid.IsWellKnown(WellKnownSidType.BuiltinAuthorizationAccessSid)
                   || sid.IsWellKnown(WellKnownSidType.BuiltinBackupOperatorsSid)
                   || sid.IsWellKnown(WellKnownSidType.BuiltinDomainSid)
                   || sid.IsWellKnown(WellKnownSidType.BuiltinGuestsSid)
                   || sid.IsWellKnown(WellKnownSidType.BuiltinIncomingForestTrustBuildersSid)
                   || sid.IsWellKnown(WellKnownSidType.BuiltinNetworkConfigurationOperatorsSid)
                   || sid.IsWellKnown(WellKnownSidType.BuiltinPerformanceLoggingUsersSid)
                   || sid.IsWellKnown(WellKnownSidType.BuiltinPerformanceMonitoringUsersSid)
                   || sid.IsWellKnown(WellKnownSidType.BuiltinPowerUsersSid)
                   || sid.IsWellKnown(WellKnownSidType.BuiltinPreWindows2000CompatibleAccessSid)
                   || sid.IsWellKnown(WellKnownSidType.BuiltinPrintOperatorsSid)
                   || sid.IsWellKnown(WellKnownSidType.BuiltinRemoteDesktopUsersSid)
                   || sid.IsWellKnown(WellKnownSidType.BuiltinReplicatorSid)
                   || sid.IsWellKnown(WellKnownSidType.BuiltinSystemOperatorsSid)
                   || sid.IsWellKnown(WellKnownSidType.BuiltinUsersSid)
                   || sid.IsWellKnown(WellKnownSidType.WinBuiltinTerminalServerLicenseServersSid);
        }
        /// <summary>
        /// Build query according to rights and resources
        /// </summary>
        /// <param name="rights">The rights to be checked</param>
        /// <param name="conn">The connected server</param>
        /// <param name="trusteeEntry">The principal entry</param>
        /// <param name="resourceEntry">The resource entry</param>
        /// Return the generated query
        /// <returns></returns>
        static public AccessQuery BuildQuery(Connection conn, DirectoryEntry trusteeEntry, DirectoryEntry resourceEntry, params AccessRight[] rights)
        {
            SecurityIdentifier[] tokenGroups = GetTokenGroups(conn, trusteeEntry, resourceEntry);
            // The query checks the principal together with every group in its token against the
            // resource.
            return new AccessQuery().ForPrincipals(tokenGroups).OnObject(resourceEntry).SetAccessRight(rights);
        }

        #region Queries the API builds
        // The trustee may be given as its directory entry (its token groups are read from it) or
        // as a SID (the account is found by SID on the resource's server). The cache keeps the
        // token groups of each trustee for the queries that follow. An effective query is the
        // same check; its IsAllowed(out sids) names the SIDs of the token that grant the right.

        static public AccessQuery BuildQuery(Connection conn, SecurityIdentifier trustee, DirectoryEntry resourceEntry, params AccessRight[] rights)
        {
            return BuildQuery(new AccessCheckCache(), trustee, resourceEntry, rights);
        }

        static public AccessQuery BuildQuery(AccessCheckCache cache, DirectoryEntry trustee, DirectoryEntry resourceEntry, params AccessRight[] rights)
        {
            return new AccessQuery().ForPrincipals(GetTokenGroups(cache, trustee, resourceEntry)).OnObject(resourceEntry).SetAccessRight(rights);
        }

        static public AccessQuery BuildQuery(AccessCheckCache cache, SecurityIdentifier trustee, DirectoryEntry resourceEntry, params AccessRight[] rights)
        {
            return new AccessQuery().ForPrincipals(GetTokenGroups(cache, trustee, resourceEntry)).OnObject(resourceEntry).SetAccessRight(rights);
        }

        /// <summary>
        /// The check against an object of a schema class not created yet: the default security
        /// descriptor of the class in the resource domain, where the trustee will be the creator.
        /// </summary>
        static public AccessQuery BuildQuery(AccessCheckCache cache, DirectoryEntry trustee, string className, Session session, Domain resourceDomain, params AccessRight[] rights)
        {
            using (DirectoryEntry schemaClass = GetSchemaClass(session, resourceDomain, className))
            {
                return BuildClassQuery(GetTokenGroups(cache, trustee, schemaClass), schemaClass, rights);
            }
        }

        static public AccessQuery BuildQuery(AccessCheckCache cache, SecurityIdentifier trustee, string className, Session session, Domain resourceDomain, params AccessRight[] rights)
        {
            using (DirectoryEntry schemaClass = GetSchemaClass(session, resourceDomain, className))
            {
                return BuildClassQuery(GetTokenGroups(cache, trustee, schemaClass), schemaClass, rights);
            }
        }

        static public AccessQuery BuildEffectiveQuery(AccessCheckCache cache, DirectoryEntry trustee, DirectoryEntry resourceEntry, params AccessRight[] rights)
        {
            return BuildQuery(cache, trustee, resourceEntry, rights);
        }

        static public AccessQuery BuildEffectiveQuery(AccessCheckCache cache, SecurityIdentifier trustee, DirectoryEntry resourceEntry, params AccessRight[] rights)
        {
            return BuildQuery(cache, trustee, resourceEntry, rights);
        }

        static public AccessQuery BuildEffectiveQuery(AccessCheckCache cache, DirectoryEntry trustee, string className, Session session, Domain resourceDomain, params AccessRight[] rights)
        {
            return BuildQuery(cache, trustee, className, session, resourceDomain, rights);
        }

        static public AccessQuery BuildEffectiveQuery(AccessCheckCache cache, SecurityIdentifier trustee, string className, Session session, Domain resourceDomain, params AccessRight[] rights)
        {
            return BuildQuery(cache, trustee, className, session, resourceDomain, rights);
        }

        static SecurityIdentifier[] GetTokenGroups(AccessCheckCache cache, DirectoryEntry trustee, DirectoryEntry resourceEntry)
        {
            SecurityIdentifier[] tokenGroups;
            if (!cache.TryGetTokenGroups(trustee.Path, out tokenGroups))
            {
                tokenGroups = GetTokenGroups(new Connection(DirectoryServices.GetServer(trustee), trustee.Username, null), trustee, resourceEntry);
                cache.SetTokenGroups(trustee.Path, tokenGroups);
            }
            return tokenGroups;
        }

        static SecurityIdentifier[] GetTokenGroups(AccessCheckCache cache, SecurityIdentifier trustee, DirectoryEntry resourceEntry)
        {
            SecurityIdentifier[] tokenGroups;
            if (!cache.TryGetTokenGroups(trustee.Value, out tokenGroups))
            {
                string server = DirectoryServices.GetServer(resourceEntry);
                string path = "LDAP://" + (string.IsNullOrEmpty(server) ? "" : server + "/") + "<SID=" + trustee.Value + ">";
                using (DirectoryEntry trusteeEntry = DirectoryServices.GetDirectoryEntry(path, resourceEntry.Username, null))
                {
                    tokenGroups = GetTokenGroups(new Connection(server, resourceEntry.Username, null), trusteeEntry, resourceEntry);
                }
                cache.SetTokenGroups(trustee.Value, tokenGroups);
            }
            return tokenGroups;
        }

        static DirectoryEntry GetSchemaClass(Session session, Domain resourceDomain, string className)
        {
            string schemaNamingContext;
            using (DirectoryEntry rootDse = session.GetDirectoryEntry(resourceDomain.Name, "RootDSE", null))
            {
                schemaNamingContext = (string)DirectoryEntryEx.GetProperties(rootDse, "schemaNamingContext").Value;
            }
            return session.GetDirectoryEntry(resourceDomain.Name, "CN=" + className + "," + schemaNamingContext, new string[] { "defaultSecurityDescriptor" });
        }

        /// <summary>
        /// Creator-owner entries of the default descriptor apply to the trustee, who creates the
        /// object.
        /// </summary>
        static AccessQuery BuildClassQuery(SecurityIdentifier[] tokenGroups, DirectoryEntry schemaClass, AccessRight[] rights)
        {
            ActiveDirectorySecurity security = new ActiveDirectorySecurity();
            security.SetSecurityDescriptorSddlForm((string)DirectoryEntryEx.GetProperties(schemaClass, "defaultSecurityDescriptor").Value);
            List<SecurityIdentifier> principals = new List<SecurityIdentifier>(tokenGroups);
            principals.Add(new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null));
            AccessQuery query = new AccessQuery().ForPrincipals(principals.ToArray()).SetAccessRight(rights);
            query.OnSecurity(security);
            return query;
        }
        #endregion

    }
}
