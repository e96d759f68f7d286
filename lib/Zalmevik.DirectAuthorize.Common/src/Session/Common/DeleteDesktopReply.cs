using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Session.Common
{
    /// <summary>
    /// dzsession's answer to DeleteDesktopRequest.
    /// </summary>
    [Serializable]
    public class DeleteDesktopReply : SessionMessage
    {
        public bool Succeeded { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("DeleteDesktopReply(Succeeded={0})", Succeeded);
        }
    }
}
