namespace Zalmevik.DirectAudit.AuditDatabase
{
    /// <summary>
    /// Column names as written in SQL text, [Table].[Column], taken from the table enums.
    /// </summary>
    public static class AuditDatabaseFields
    {
        /// <summary>
        /// Static readonly fields are built when a nested class is first used. An exception from
        /// ColumnName then comes back as a TypeInitializationException.
        /// </summary>
        public static class DesktopInfo
        {
            public static readonly string DesktopGuid = Tables.DeskTopInfo.DesktopGuid.ColumnName();
            public static readonly string DesktopName = Tables.DeskTopInfo.DesktopName.ColumnName();
            public static readonly string RoleUsed = Tables.DeskTopInfo.RoleUsed.ColumnName();
        }

        public static class Session
        {
            public static readonly string ClientName = Tables.Session.ClientName.ColumnName();
            public static readonly string EndTime = Tables.Session.EndTime.ColumnName();
            public static readonly string SessionId = Tables.Session.SessionId.ColumnName();
            public static readonly string State = Tables.Session.State.ColumnName();
        }

        /// <summary>
        /// WashData and WashEvent both have SequenceNumber and SessionId columns. Their strings
        /// still differ because each is qualified by its own table.
        /// </summary>
        public static class WashData
        {
            public static readonly string SequenceNumber = Tables.WashData.SequenceNumber.ColumnName();
            public static readonly string SessionId = Tables.WashData.SessionId.ColumnName();
        }

        public static class WashEvent
        {
            public static readonly string SequenceNumber = Tables.WashEvent.SequenceNumber.ColumnName();
            public static readonly string SessionId = Tables.WashEvent.SessionId.ColumnName();
        }

        public static class WashSession
        {
            public static readonly string ColorMap = Tables.WashSession.ColorMap.ColumnName();
            public static readonly string PixelFormat = Tables.WashSession.PixelFormat.ColumnName();
            public static readonly string SessionId = Tables.WashSession.SessionId.ColumnName();
        }
    }
}
