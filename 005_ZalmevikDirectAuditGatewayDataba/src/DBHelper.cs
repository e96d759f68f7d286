namespace Zalmevik.DirectAudit.GatewayDatabase
{
    /// <summary>
    /// SQL fragments that procedures put into their statement text.
    /// </summary>
    public static class DBHelper
    {
        /// <summary>
        /// Table hint that reads without taking shared locks.
        /// </summary>
        public const string WithNoLock = " WITH (NOLOCK) ";
    }
}
