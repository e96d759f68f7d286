/*
 * Reports a fixed server-side interface version, 1.1, to a caller that has passed the client
 * version check.
 */
using System;
using System.Security.Principal;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class VersionGet : GatewayStoredProcedure<VersionGet, VersionGet.Input, VersionGet.Output, VersionGet.Variables>
    {
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "VersionGet")]
        public static void StoredProcedure(
            string clientVersion,
            out string version)
        {
            // The client version is checked before the output is assigned.
            CheckVersion(clientVersion);
            version = "1.1";
        }

        /// <summary>
        /// Struct for holding Stored Procedure's output
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// The output is NVarChar with a length of 10, which leaves room for short version
            /// strings such as 1.1.
            /// </summary>
            [Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(0, SqlDbType.NVarChar, 10)]
            public string Version;
        }

        public enum Variables
        {
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Version,
        }
        /// <summary>
        /// There are no mapped inputs; clientVersion is only checked and is not part of Input.
        /// </summary>
        public struct Input { }
    }
}
