namespace Zalmevik.DirectAudit.AuditDatabase {
    /// <summary>
    /// Defines the exe type.
    /// </summary>
    public enum SessionType : byte {
        /// <summary>
        /// Values are explicit and start at 1, so zero is no valid member.
        /// </summary>
        Unix = 2,
        Windows = 1
    }
}
