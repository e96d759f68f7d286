namespace Zalmevik.DirectAudit.GatewayDatabase
{
    /// <summary>
    /// Identifies the type of database.
    /// </summary>
    public enum DatabaseType
    {
        /// <summary>
        /// A management database.
        /// </summary>
        Management,

        /// <summary>
        /// An audit database.
        /// </summary>
        Audit,

        /// <summary>
        /// A reporting database.
        /// </summary>
        Reporting
    }
}
