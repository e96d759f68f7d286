using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Session.Common
{
    /// <summary>
    /// dzsession's answer to GetDesktopsRequest.
    /// </summary>
    [Serializable]
    public class GetDesktopsReply : SessionMessage
    {
        public List<string> Desktops { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("GetDesktopsReply(Desktops={0})", Desktops);
        }
    }
}
