using System;
using System.Collections.Generic;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// DOC
    /// </summary>
    public static class TsAPI
    {
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }
    }
}
