using System;
using System.Collections.Generic;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// DOC
    /// </summary>
    public static class NetManagement
    {
    }
}
