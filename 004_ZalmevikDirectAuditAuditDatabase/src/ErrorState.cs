namespace Zalmevik.DirectAudit.AuditDatabase {
    /// <summary>
    /// Defines error types.
    /// </summary>
    public enum ErrorState : byte {
        /// <summary>
        /// Access denied
        /// </summary>
        AccessDenied = 127,

        /// <summary>
        /// An attempt was made to remove an agent that is under management.
        /// </summary>
        InvalidManagerRemove = 126,

        /// <summary>
        /// The AgentSvrTimeCheck session record has not been recorded.
        /// </summary>
        MissingSessionRecord = 125,

        /// <summary>
        /// The agent version is an older major version. This conflicts with the requirement to be greater than the previous
        /// major version.
        /// </summary>
        IncompatibleMajorOlderClientVersion = 124,

        /// <summary>
        /// The agent version is a newer major version. This conflicts with the requirement that the major version can only
        /// be exactly equal to the server version.
        /// </summary>
        IncompatibleMajorNewerClientVersion = 123,

        /// <summary>
        /// The server version is lesser than the client version with the same major version.
        /// </summary>
        IncompatibleMinorNewerClientVersion = 122,

        /// <summary>
        /// The product category is not supported.
        /// </summary>
        UnsupportedProductCategory = 115,

        /// <summary>
        /// Sits between 113 and 115; codes are explicit because callers compare the numeric values,
        /// so never renumber existing members.
        /// </summary>
        ProductSpecificationRequired = 114,

        /// <summary>
        /// This error caused when installing agent and no audit store has been configured.
        /// </summary>
        NoAuditStoreFound = 113,


        /// <summary>
        /// Lowest code in use; the gap from 2 to 112 is unassigned here.
        /// </summary>
        InternalError = 1,
    } // ErrorState

}
