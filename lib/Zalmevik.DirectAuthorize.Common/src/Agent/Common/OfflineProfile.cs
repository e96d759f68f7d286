using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The offline multi-factor authentication profile of a user: the shared token and the last results.
    /// </summary>
    [Serializable]
    public class OfflineProfile : Serializable
    {
        public SerializableSid Sid { get; set; }

        public string SharedToken { get; set; }

        public bool LastOfflineMfaSuccess { get; set; }

        public DateTime LastOfflineMfaSuccessTime { get; set; }

        public bool LastOnlineMfaSuccess { get; set; }

        public DateTime LastOnlineMfaSuccessTime { get; set; }
    }
}
