using System;
using System.Collections.Generic;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// DOC
    /// </summary>
    public static class Utilities
    {
    }
}
