using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Agent.Common.RestPost;
using Zalmevik.DirectAuthorize.Agent.Common.RestResponses;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The agent's answer to DumpCacheRequest.
    /// </summary>
    [Serializable]
    public class DumpCacheReply : AgentMessage
    {
        public List<CacheEntryInfo<SamName>> Sids { get; set; }

        public List<CacheEntryInfo<SerializableSid>> Names { get; set; }

        public List<CacheEntryInfo<Assignee>> Assignees { get; set; }

        /// <summary>
        /// Unlike the lists around it, these entries are plain RoleAssignmentList values, not
        /// CacheEntryInfo wrappers.
        /// </summary>
        public List<RoleAssignmentList> LocalRoleAssignmentsList { get; set; }

        public List<CacheEntryInfo<RoleAssignmentList>> RoleAssignmentsList { get; set; }

        public List<CacheEntryInfo<RoleDefinition>> RoleDefinitions { get; set; }

        public List<CacheEntryInfo<Right>> Rights { get; set; }

        public List<CacheEntryInfo<AccessTokenInfo>> AccessTokenInfoList { get; set; }

        /// <summary>
        /// ZoneHierarchy and RecentLogonInfoList are also plain lists without CacheEntryInfo.
        /// </summary>
        public List<Zone> ZoneHierarchy { get; set; }

        public List<RecentLogonInfo> RecentLogonInfoList { get; set; }

        /// <summary>
        /// The lists themselves are passed to the formatter, so how each prints depends on
        /// SafeFormat.
        /// </summary>
        public override string ToString()
        {
            return SafeFormat.Format("DumpCacheReply(Sids={0}, Names={1}, Assignees={2}, LocalRoleAssignmentsList={3}, RoleAssignmentsList={4}, RoleDefinitions={5}, Rights={6}, AccessTokenInfoList={7}, ZoneHierarchy={8}, RecentLogonInfoList={9})", Sids, Names, Assignees, LocalRoleAssignmentsList, RoleAssignmentsList, RoleDefinitions, Rights, AccessTokenInfoList, ZoneHierarchy, RecentLogonInfoList);
        }
    }
}
