namespace Zalmevik.DirectAudit.AuditDatabase
{
    /// <summary>
    /// An enumeration of the states the agent passes to the desktop session recorder when initializing.
    /// </summary>
    public enum AgentState : byte
    {
        /// <summary>
        /// Unknown state. Used when first initializing the session recorder
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// The SolraFen Agent service is stopped.
        /// </summary>
        Stopped,
        
        /// <summary>
        /// The SolraFen Agent service is initializing.
        /// </summary>
        Initializing,
        
        /// <summary>
        /// (Deprecated: the Agent never sends it anymore)
        /// </summary>
        DeterminingInstallation,
        
        /// <summary>
        /// (Deprecated: the Agent never sends it anymore)
        /// </summary>
        InstallationNotConfigured,
        
        /// <summary>
        /// (Deprecated: the Agent never sends it anymore)
        /// </summary>
        DeterminingAuditStore,
        
        /// <summary>
        /// (Deprecated: the Agent never sends it anymore)
        /// </summary>
        AgentNotInAuditStoreScope,
        
        /// <summary>
        /// (Deprecated: the Agent never sends it anymore)
        /// </summary>
        CollectorNotConnected,

        /// <summary>
        /// (Deprecated: the Agent never sends it anymore)
        /// </summary>
        SpoolPartitionFull,
        
        /// <summary>
        /// (Deprecated: the Agent never sends it anymore)
        /// </summary>
        Running,
        /// <summary>
        /// Sent by the Agent when it is initialized and all the auditing engines are up and running.
        /// </summary>
        Initialized,
    }
}
