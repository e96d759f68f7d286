using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Common;
using System;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    /// <summary>Accumulated context information of a client process that has
    /// just connected and is in the process of obtaining or changing its desktop.</summary>
    public class ClientContext
    {
        /// <summary>The access token of the connected client process, once it is known (via an authentication event). The
        /// intention is not to use the information on the access token, but rather to use this AccessToken
        /// object instance as a marker that an authentication has already been processed in this ClientContext.</summary>
        public AccessToken AccessToken { get; set; }

        /// <summary>Process Id from connection request (uint as returned in the protocols)</summary>
        public int ProcessId { get; set; }

        /// <summary>Thread Id from connection request (uint as returned in the protocols)</summary>
        public int ThreadId { get; set; }

        /// <summary>Session Id already known by the client process (usually -1)</summary>
        public int SessionId { get; set; }

        /// <summary>Convert to a useful diagnostic string</summary>
        public override string ToString()
        {
            return SafeFormat.Format("(AccessToken.LogonId={0}, ProcessId={1}, ThreadId={2}, SessionId={3})",
                AccessToken == null ? "<none>" : AccessToken.LogonId.ToString(),
                ProcessId, ThreadId, SessionId);
        }
    }
}
