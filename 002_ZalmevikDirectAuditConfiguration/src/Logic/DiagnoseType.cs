namespace Zalmevik.DirectAudit.Configuration.Logic
{
    /// <summary>
    /// What a Diagnose checks.
    /// </summary>
    public enum DiagnoseType
    {
        /// <summary>
        /// Whether the audit agent's service answers on its pipe.
        /// </summary>
        AgentConnection,
    }
}
