using System;
using System.Collections.Generic;

namespace Zalmevik.DirectAuthorize.Mfa
{
    /// <summary>
    /// DOC
    /// </summary>
    public interface ICisSettingSource
    {
    }
}
