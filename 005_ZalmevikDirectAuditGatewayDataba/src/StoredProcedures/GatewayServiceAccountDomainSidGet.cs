using System;
using System.Data;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Returns the domain SID of the current instance's service account without running any query.
    /// </summary>
    public class GatewayServiceAccountDomainSidGet : GatewayStoredProcedure<
        GatewayServiceAccountDomainSidGet,
        GatewayServiceAccountDomainSidGet.Input,
        GatewayServiceAccountDomainSidGet.Output,
        GatewayServiceAccountDomainSidGet.Variables>
    {
        // This enum defines all the variables used
        // This maps 1 to 1 to the Input and Output structures
        // I.e. Input.Version -> Variables.Version, Output.Version -> Variables.Version
        public enum Variables
        {
            [Variable(Direction.Output)] Sid
        }

        // This struct defines the output parameters
        public struct Output
        {
            /// <summary>
            /// Uses the same VarBinary size of 85 as the reporting database SID output.
            /// </summary>
            [OutputMapping((int)Variables.Sid, SqlDbType.VarBinary, 85)]
            public byte[] Sid;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion,
                                           out byte[] sid)
        {
            CheckVersion(clientVersion);

            // Read from SqlInstance.Current, so it describes the instance running this procedure.
            sid = SqlInstance.Current.ServiceAccountDomainSid;
        }
        public struct Input { }
    }
}
