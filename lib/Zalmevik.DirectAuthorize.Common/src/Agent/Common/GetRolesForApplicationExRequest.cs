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
    /// Asks the agent on the pipe DirectAuthorizeUser; answered by its handler GetRolesForApplicationEx with GetRolesForApplicationExReply.
    /// </summary>
    [Serializable]
    public class GetRolesForApplicationExRequest : AgentMessage
    {
        public string Application { get; set; }

        public string Arguments { get; set; }

        public string DesktopName { get; set; }

        /// <summary>
        /// Beyond the three fields of GetRolesForApplicationRequest, the Ex form adds RoleArgument,
        /// LocalRoleArgument and NetworkRoleArguments.
        /// </summary>
        public string RoleArgument { get; set; }

        public string LocalRoleArgument { get; set; }

        public List<string> NetworkRoleArguments { get; set; }

        public override string ToString()
        {
            // Application and Arguments go into ToString as they are, so whatever a caller passes
            // in them appears wherever the request is printed.
            return SafeFormat.Format("GetRolesForApplicationExRequest(Application={0}, Arguments={1}, DesktopName={2}, RoleArgument={3}, LocalRoleArgument={4}, NetworkRoleArguments={5})", Application, Arguments, DesktopName, RoleArgument, LocalRoleArgument, NetworkRoleArguments);
        }
    }
}
