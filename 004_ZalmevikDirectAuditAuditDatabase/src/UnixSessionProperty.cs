namespace Zalmevik.DirectAudit.AuditDatabase
{
    /// <summary>
    /// Values a Unix session reports for what it has not stored yet.
    /// </summary>
    public static class UnixSessionProperty
    {
        /// <summary>
        /// The snapshot terminal data of a session with no snapshot: no bytes.
        /// </summary>
        public static readonly byte[] DEFAULT_DATA_TERMINALDATA = new byte[0];
    }
}
