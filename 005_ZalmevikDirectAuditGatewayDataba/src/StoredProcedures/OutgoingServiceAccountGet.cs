using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Defines parameters used by OutgoingServiceAccountGet stored procedure.
    /// </summary>
    public class OutgoingServiceAccountGet : GatewayStoredProcedure<OutgoingServiceAccountGet, OutgoingServiceAccountGet.Input, OutgoingServiceAccountGet.Output, OutgoingServiceAccountGet.Variables>
    {
        /// <summary>
        /// Defines output parameters of stored procedure OutgoingServiceAccountGet.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Indicates the name of the service account.
            /// </summary>
            [OutputMapping(0, SqlDbType.NVarChar, 1024)]
            public string UserName;

            /// <summary>
            /// Indicates the sid of the service account.
            /// </summary>
            [OutputMapping(1, SqlDbType.VarBinary, 85)]
            public byte[] UserSid;
        }

        /// <summary>
        /// Defines variables used by stored procedures OutgoingServiceAccountGet.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// Indicates the user name.
            /// </summary>
            [Variable(Direction.Output)]
            UserName,

            /// <summary>
            /// Indicates the user sid.
            /// </summary>
            [Variable(Direction.Output)]
            UserSid
        }

        /// <summary>
        /// Reads the service account of the SQL Server instance.
        /// </summary>
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            out string username,
            out byte[] userSid)
        {
            // There is no permission check here. Any caller that passes the version check gets the
            // service account name and SID.
            CheckVersion(clientVersion);
            {
                // Both values come from the running SQL Server instance, not from the gateway
                // system table. They reflect the current service account whatever
                // OutgoingAccountSet has stored.
                username = SqlInstance.Current.ServiceAccountName;
                userSid = SqlInstance.Current.ServiceAccountSid;
            }
        }
        public struct Input { }
    }
}
