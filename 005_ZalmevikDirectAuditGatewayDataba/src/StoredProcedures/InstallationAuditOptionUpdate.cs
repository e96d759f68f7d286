using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Sets the audit option for an installation
    /// </summary>
    /// <param name="disableVideoAudit">Disable video audit.</param>
    /// <returns>1 for Success, 0 for Failure</returns>
    [Obsolete("19.100.0.0")]
    public class InstallationAuditOptionUpdate : GatewayStoredProcedure<InstallationAuditOptionUpdate, InstallationAuditOptionUpdate.Input, InstallationAuditOptionUpdate.Output, InstallationAuditOptionUpdate.Variables>
    {
        /// <summary>
        /// Sets the audit option for an installation
        /// </summary>
        /// <param name="clientVersion">Client version</param>
        /// <param name="disableVideoAudit">Disable video audit.</param>
        /// <param name="count">1 for Success, 0 for Failure</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(String clientVersion, bool disableVideoAudit, out Int32 count)
        {
            // An unsupported client version is rejected before the permission check.
            CheckVersion(clientVersion);

            if (!CanModifyInstallationAuditOption)
            {
                RaiseUnauthorizedException("You have no permission to execute InstallationAuditOptionUpdate stored procedure.");
            }

            // Count takes @@ROWCOUNT straight after the write, so it is 1 once the option is written.
            var sql = Build(
                BuildSetSystemProperty(Tables.SystemPropertyItem.DisableVideoAudit, Variables.DisableVideoAudit, null), "SET", Variables.Count, "= @@ROWCOUNT"
                );
            using (var command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input(disableVideoAudit)));
                SqlContext.Pipe.ExecuteAndSend(command);
                // Zeroed so count has a value even if the variable is not read back.
                count = 0;
                command.GetValue(Variables.Count, ref count);
            }

            // The update time is stamped whenever any row was reported, and count is returned
            // unnormalised rather than as 1 or 0.
            if (count > 0)
            {
                SetInstallationLastUpdate();
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public bool DisableVideoAudit;

            public Input(bool disableVideoAudit)
            {
                DisableVideoAudit = disableVideoAudit;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Position 1 is the out parameter after disableVideoAudit.
            /// </summary>
            [OutputMapping(1, System.Data.SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            DisableVideoAudit,

            [Variable(Direction.Output)]
            Count
        }
    }
}
