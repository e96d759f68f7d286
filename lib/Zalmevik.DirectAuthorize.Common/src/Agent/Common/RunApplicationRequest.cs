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
    /// Asks the agent on the pipe DirectAuthorizeUser; answered by its handler RunApplication with RunApplicationReply.
    /// </summary>
    [Serializable]
    public class RunApplicationRequest : AgentMessage
    {
        public string Application { get; set; }

        public string Arguments { get; set; }

        public string DesktopName { get; set; }

        public string StartIn { get; set; }

        /// <summary>
        /// Null and empty are both plain values here, and the request itself does not check them.
        /// </summary>
        public List<string> EnvironmentVariables { get; set; }

        /// <summary>
        /// A single RoleReference plus a list of NetworkRoleReferences, the same pair
        /// SetDesktopInfoRequest carries and LogonInfoDiagnostics shows.
        /// </summary>
        public RoleReference RoleReference { get; set; }

        public List<RoleReference> NetworkRoleReferences { get; set; }

        public int ParentProcessId { get; set; }

        public bool WaitForExit { get; set; }

        /// <summary>
        /// The three pipe names are independent, so any of them may be null while the others are
        /// set.
        /// </summary>
        public string StdinPipeName { get; set; }

        public string StdoutPipeName { get; set; }

        public string StderrPipeName { get; set; }

        public bool MapNetworkDrives { get; set; }

        /// <summary>
        /// These byte arrays are passed as is. The request neither encrypts nor checks them.
        /// </summary>
        public byte[] EncryptedPassword { get; set; }

        public byte[] EncryptedSessionKey { get; set; }

        public byte[] IV { get; set; }

        public string SessionId { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("RunApplicationRequest(Application={0}, Arguments={1}, DesktopName={2}, StartIn={3}, EnvironmentVariables={4}, RoleReference={5}, NetworkRoleReferences={6}, ParentProcessId={7}, WaitForExit={8}, StdinPipeName={9}, StdoutPipeName={10}, StderrPipeName={11}, MapNetworkDrives={12}, EncryptedPassword={13}, EncryptedSessionKey={14}, IV={15}, SessionId={16})", Application, Arguments, DesktopName, StartIn, EnvironmentVariables, RoleReference, NetworkRoleReferences, ParentProcessId, WaitForExit, StdinPipeName, StdoutPipeName, StderrPipeName, MapNetworkDrives, EncryptedPassword, EncryptedSessionKey, IV, SessionId);
        }
    }
}
