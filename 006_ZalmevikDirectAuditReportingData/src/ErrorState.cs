namespace Zalmevik.DirectAudit.ReportingDatabase
{
    /// <summary>
    /// Error state code, used to identify the raised error
    /// </summary>
    public enum ErrorState : byte
    {
        /// <summary>
        /// Each value is the state of the raised error, letting callers tell version mismatch cases
        /// apart.
        /// </summary>
        IncompatibleMajorOlderClientVersion = 118,
        IncompatibleMajorNewerClientVersion = 117,
        IncompatibleMinorNewerClientVersion = 116
    }
}
