namespace Zalmevik.DirectAudit.Common.SqlClr
{
    /// <summary>
    /// The marker SqlScript looks up by name: the database assembly opens connections and files
    /// outside SQL Server, so it is created WITH PERMISSION_SET = EXTERNAL_ACCESS.
    /// </summary>
    public static class AssemblyAccessType
    {
        public static readonly bool EXTERNAL_ACCESS = true;
    }
}
