namespace Zalmevik.DirectAudit.AuditDatabase
{
    /// <summary>
    /// Database role names that StoredProcedureAttribute.ExecuteBy grants execution to.
    /// </summary>
    public static class DatabaseUser
    {
        public const string Collector = "collector";
    }
}
