namespace Zalmevik.SolraFen.Util
{
    /// <summary>
    /// Process-wide settings of the directory helpers.
    /// </summary>
    public static class ZalmevikSettings
    {
        /// <summary>
        /// When true, directory binds add signing and sealing (Secure | Sealing). Off by default.
        /// </summary>
        public static bool EncryptData { get; set; }
    }
}
