using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Session.Common
{
    /// <summary>
    /// dzsession's answer to GetDesktopNameRequest.
    /// </summary>
    [Serializable]
    public class GetDesktopNameReply : SessionMessage
    {
        public string DesktopName { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("GetDesktopNameReply(DesktopName={0})", DesktopName);
        }
    }
}
