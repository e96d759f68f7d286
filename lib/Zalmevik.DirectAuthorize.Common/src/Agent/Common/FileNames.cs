using System;
using System.Collections.Generic;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// DOC
    /// </summary>
    public static class FileNames
    {
    }
}
