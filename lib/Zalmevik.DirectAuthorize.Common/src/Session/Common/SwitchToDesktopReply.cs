using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Session.Common
{
    /// <summary>
    /// dzsession's answer to SwitchToDesktopRequest.
    /// </summary>
    [Serializable]
    public class SwitchToDesktopReply : SessionMessage
    {
        public override string ToString()
        {
            return "SwitchToDesktopReply";
        }
    }
}
