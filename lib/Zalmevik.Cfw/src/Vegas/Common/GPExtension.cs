using System;

namespace Zalmevik.Cfw.Vegas.Common
{
    /// <summary>
    /// Group policy client-side extensions.
    /// </summary>
    public static class GPExtension
    {
        /// <summary>
        /// The extension that applies Registry.pol settings.
        /// </summary>
        public static readonly Guid REGISTRY_GP_EXTENSION = new Guid("35378EAC-683F-11D2-A89A-00C04FBBCFA2");
    }
}
