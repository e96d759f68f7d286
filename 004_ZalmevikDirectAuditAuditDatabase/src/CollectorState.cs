namespace Zalmevik.DirectAudit.AuditDatabase
{
    /// <summary>
    /// The state of a collector.
    /// </summary>
    public enum CollectorState : byte
    {
        /// <summary>
        /// The collector state is unknown. The state should be updated soon.
        /// </summary>
        Unknown,

        /// <summary>
        /// The collector is going to shut down or has been shut down.
        /// </summary>
        Stopped,

        /// <summary>
        /// The collector is initializing.
        /// </summary>
        Initializing,

        /// <summary>
        /// The collector is determining if it is installed and configured correctly.
        /// </summary>
        DeterminingInstallation,

        /// <summary>
        /// The collector installation is invalid.
        /// </summary>
        InstallationNotConfigured,

        
        /// <summary>
        /// The collector is determining its audit store.
        /// </summary>
        DeterminingAuditStore,

        /// <summary>
        /// The collector is not in the scope of an audit store.
        /// </summary>
        CollectorNotInAuditStoreScope,

        /// <summary>
        /// The collector fails to connect to the audit store.
        /// </summary>
        AuditStoreNotConnected,

        /// <summary>
        /// The IP address of the collector is being used already.
        /// </summary>
        AddressInUse,

        /// <summary>
        /// The collector is running.
        /// </summary>
        Running,

        /// <summary>
        /// The collector is running but the audit store is low on disk space.
        /// </summary>
        AuditStoreDiskSpaceLow,

        /// <summary>
        /// The audit store is not compatible with the collector.
        /// </summary>
        AuditStoreNotCompatible,

        /// <summary>
        /// The audit store is full.
        /// </summary>
        AuditStoreFull
    }
}
