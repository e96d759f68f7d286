using System;
using System.Collections.Generic;
using Zalmevik.Cfw;

namespace Zalmevik.DirectAudit.Common.Dz
{
    /// <summary>
    /// A user session and whether it is audited.
    /// </summary>
    [Serializable]
    public class SessionAuditInfo
    {

    }
}
