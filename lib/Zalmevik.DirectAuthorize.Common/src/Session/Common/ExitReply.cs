using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Session.Common
{
    /// <summary>
    /// dzsession's answer to ExitRequest.
    /// </summary>
    [Serializable]
    public class ExitReply : SessionMessage
    {
        public override string ToString()
        {
            return "ExitReply";
        }
    }
}
