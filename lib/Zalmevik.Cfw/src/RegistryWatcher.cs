using System;
using System.Collections.Generic;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// DOC
    /// </summary>
    [Serializable]
    public class RegistryWatcher
    {
    }
}
