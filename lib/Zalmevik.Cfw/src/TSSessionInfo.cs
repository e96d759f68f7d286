namespace Zalmevik.Cfw
{
    /// <summary>
    /// Facts about one terminal services session.
    /// </summary>
    public static class TSSessionInfo
    {
        /// <summary>
        /// The connect state of the session, as a TsAPI.WTS_CONNECTSTATE_CLASS value.
        /// </summary>
        public static int GetState(int sessionId)
        {
            return (int)TsAPI.GetState(sessionId);
        }
    }
}
