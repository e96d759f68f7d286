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
    /// The agent's answer to RunApplicationRequest.
    /// </summary>
    [Serializable]
    public class RunApplicationReply : AgentMessage
    {
        public SamName User { get; set; }

        public AuthenticationType RequireAuth { get; set; }

        public int LastErrorCode { get; set; }

        /// <summary>
        /// The reply carries a public key as exponent and modulus, plus an IV and SessionId. The
        /// request carries EncryptedPassword, EncryptedSessionKey, IV and SessionId.
        /// </summary>
        public byte[] PublicKeyExponent { get; set; }

        public byte[] PublicKeyModulus { get; set; }

        public byte[] IV { get; set; }

        public string SessionId { get; set; }

        public int ProcessId { get; set; }

        public int ThreadId { get; set; }

        /// <summary>
        /// A raw IntPtr value as sent, not an owned handle object, and nothing in this class closes
        /// it.
        /// </summary>
        public IntPtr ProcessHandle { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("RunApplicationReply(User={0}, RequireAuth={1}, LastErrorCode={2}, PublicKeyExponent={3}, PublicKeyModulus={4}, IV={5}, SessionId={6}, ProcessId={7}, ThreadId={8}, ProcessHandle={9})", User, RequireAuth, LastErrorCode, PublicKeyExponent, PublicKeyModulus, IV, SessionId, ProcessId, ThreadId, ProcessHandle);
        }
    }
}
