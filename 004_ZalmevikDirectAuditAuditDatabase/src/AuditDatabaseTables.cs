namespace Zalmevik.DirectAudit.AuditDatabase
{
    using Common.SqlClr;

    /// <summary>
    /// Table names as written in SQL text, [Table], taken from each table enum's TableAttribute.
    /// </summary>
    public static class AuditDatabaseTables
    {
        /// <summary>
        /// All names are built once, at type initialisation. A table enum without its attribute
        /// fails there, as a TypeInitializationException.
        /// </summary>
        public static readonly string AuditTrailEvent = Name(typeof(Tables.AuditTrailEvent));
        public static readonly string AuditTrailEventParameterValues = Name(typeof(Tables.AuditTrailEventParameterValues));
        public static readonly string Command = Name(typeof(Tables.Command));
        public static readonly string DesktopInfo = Name(typeof(Tables.DeskTopInfo));
        public static readonly string RawData = Name(typeof(Tables.RawData));
        public static readonly string Session = Name(typeof(Tables.Session));
        public static readonly string Snapshot = Name(typeof(Tables.Snapshot));
        public static readonly string WashData = Name(typeof(Tables.WashData));
        public static readonly string WashEvent = Name(typeof(Tables.WashEvent));
        public static readonly string WashSession = Name(typeof(Tables.WashSession));

        /// <summary>
        /// The built text is trimmed so that only the bracketed name is spliced into SQL.
        /// </summary>
        static string Name(System.Type table)
        {
            return SqlHelper.Build(table).Trim();
        }
    }
}
