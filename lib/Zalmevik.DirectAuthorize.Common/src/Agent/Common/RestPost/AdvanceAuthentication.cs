using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common.RestPost
{
    /// <summary>
    /// The user's answer to one challenge mechanism.
    /// </summary>
    [Serializable]
    public class AdvanceAuthentication
    {
        public string SessionId { get; set; }

        public string TenantId { get; set; }

        public string MechanismId { get; set; }

        public string Action { get; set; }

        public string Answer { get; set; }

        /// <summary>
        /// MemberwiseClone copies shallowly, but every field is an immutable string, so the copy
        /// can be changed without touching the original.
        /// </summary>
        public AdvanceAuthentication Clone()
        {
            return (AdvanceAuthentication)MemberwiseClone();
        }

        /// <summary>
        /// Answer is left out, so text made from this object never holds the user's answer.
        /// </summary>
        public override string ToString()
        {
            return SafeFormat.Format("AdvanceAuthentication(SessionId={0}, TenantId={1}, MechanismId={2}, Action={3})", SessionId, TenantId, MechanismId, Action);
        }
    }
}
