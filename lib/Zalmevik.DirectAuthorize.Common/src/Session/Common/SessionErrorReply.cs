using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Session.Common
{
    /// <summary>
    /// dzsession's reply when a request failed.
    /// </summary>
    [Serializable]
    public class SessionErrorReply : SessionMessage
    {
        public string ShortMessage { get; set; }

        public string Detail { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("SessionErrorReply(ShortMessage={0}, Detail={1})", ShortMessage, Detail);
        }
    }
}
