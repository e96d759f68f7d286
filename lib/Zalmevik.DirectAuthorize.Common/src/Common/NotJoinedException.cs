using System;
using System.Collections.Generic;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// DOC
    /// </summary>
    [Serializable]
    public class NotJoinedException
    {
    }
}
