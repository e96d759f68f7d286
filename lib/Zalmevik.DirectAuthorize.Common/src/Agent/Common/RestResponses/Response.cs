using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common.RestResponses
{
    /// <summary>
    /// A reply of the cloud tenant's REST API.
    /// </summary>
    [Serializable]
    public class Response
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public string ErrorCode { get; set; }

        public string ErrorId { get; set; }

        public string Exception { get; set; }

        public override string ToString()
        {
            // GetType().Name puts the runtime type first, so subclasses get matching text without
            // overriding. Exception is left out.
            return SafeFormat.Format("{0}(Success={1}, Message={2}, ErrorCode={3}, ErrorId={4})", GetType().Name, Success, Message, ErrorCode, ErrorId);
        }
    }
}
