namespace Zalmevik.DirectAudit.AuditDatabase
{
    /// <summary>
    /// Defines the state of a tracked session.
    /// </summary>
    public enum SessionStatus : byte
    {
        /// <summary>
        /// The session has no specific status.
        /// </summary>
        None,

        /// <summary>
        /// The session is pending review.
        /// </summary>
        ToBeReviewed,

        /// <summary>
        /// The session has been reviewed.
        /// </summary>
        Reviewed,

        /// <summary>
        /// The session is reserved for an action.
        /// </summary>
        PendingForAction,

        /// <summary>
        /// The session should be kept forever.
        /// </summary>
        KeepForever
    }
}
