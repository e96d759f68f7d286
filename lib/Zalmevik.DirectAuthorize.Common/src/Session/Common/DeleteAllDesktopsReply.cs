using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Session.Common
{
    /// <summary>
    /// dzsession's answer to DeleteAllDesktopsRequest.
    /// </summary>
    [Serializable]
    public class DeleteAllDesktopsReply : SessionMessage
    {
        public override string ToString()
        {
            return "DeleteAllDesktopsReply";
        }
    }
}
