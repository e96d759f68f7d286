using System;
using System.Collections.Generic;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// DOC
    /// </summary>
    [Serializable]
    public class AdGuid
    {
    }
}
