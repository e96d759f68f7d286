using System;
using System.Collections.Generic;

namespace Zalmevik.Cfw.DirectoryServices.ActiveDirectory
{
    /// <summary>
    /// DOC
    /// </summary>
    [Serializable]
    public class ADDomain
    {
    }
}
