using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Session.Common
{
    /// <summary>
    /// dzsession's answer to CreateDesktopRequest.
    /// </summary>
    [Serializable]
    public class CreateDesktopReply : SessionMessage
    {
        public override string ToString()
        {
            return "CreateDesktopReply";
        }
    }
}
