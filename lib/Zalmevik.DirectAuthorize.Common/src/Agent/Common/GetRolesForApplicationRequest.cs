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
    /// Asks the agent on the pipe DirectAuthorizeUser; answered by its handler GetRolesForApplication with GetRolesForApplicationReply.
    /// </summary>
    [Serializable]
    public class GetRolesForApplicationRequest : AgentMessage
    {
        public string Application { get; set; }

        public string Arguments { get; set; }

        public string DesktopName { get; set; }

        public override string ToString()
        {
            // Arguments is printed as it is, so any command-line value placed in it appears
            // wherever the request is printed.
            return SafeFormat.Format("GetRolesForApplicationRequest(Application={0}, Arguments={1}, DesktopName={2})", Application, Arguments, DesktopName);
        }
    }
}
