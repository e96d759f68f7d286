using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A right of a role as the agent caches it; ApplicationRight, DesktopRight and NetworkRight derive from it.
    /// </summary>
    [Serializable]
    public class Right : Serializable
    {
        public RightReference RightReference { get; set; }

        public string Description { get; set; }

        public int Priority { get; set; }

        public ElevatedAccount ElevatedAccount { get; set; }

        public string CanonicalName { get; set; }

        public AuthenticationType AuthRequired { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("{0}(RightReference={1}, Priority={2}, AuthRequired={3})", GetType().Name, RightReference, Priority, AuthRequired);
        }
    }
}
