namespace Zalmevik.DirectAudit.AuditDatabase
{
    /// <summary>
    /// Contains the state for video capture.
    /// </summary>
    public enum VideoCaptureState : byte
    {
        /// <summary>
        /// Video captures are disabled for this role.
        /// </summary>
        Disabled,

        /// <summary>
        /// Video capture are enabled for this role.
        /// </summary>
        Enabled,

        /// <summary>
        /// Use the configuration defined in the audit zone.
        /// </summary>
        Default
    }
}
