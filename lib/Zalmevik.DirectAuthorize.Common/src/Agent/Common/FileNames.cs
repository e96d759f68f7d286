using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The names of the agent's cache files in AgentSettings.CacheDirectory; dzdump /d reads the same files.
    /// </summary>
    public static class FileNames
    {
        /// <summary>
        /// File names only, without a directory; renaming one leaves existing cache files unread
        /// and breaks dzdump /d.
        /// </summary>
        public const string Sids = "sids.cache";

        public const string Names = "names.cache";

        public const string Assignees = "assignees.cache";

        public const string RoleAssignments = "roleassignments.cache";

        public const string RoleDefinitions = "roledefinitions.cache";

        public const string Rights = "rights.cache";

        public const string Tokens = "tokens.cache";

        public const string LocalRoleAssignments = "localroleassignments.cache";

        public const string ZoneHierarchy = "zonehierarchy.cache";

        public const string Connectors = "connectors.cache";

        public const string RecentLogons = "recentlogons.cache";

        /// <summary>
        /// Each name must stay unique, or two caches would share one file.
        /// </summary>
        public const string OfflineProfiles = "offlineprofiles.cache";
    }
}
