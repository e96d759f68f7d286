using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Defines parameters used by SystemIdGet stored procedure.
    /// </summary>
    public class SystemIdGet : GatewayStoredProcedure<SystemIdGet, SystemIdGet.Input, SystemIdGet.Output, SystemIdGet.Variables>
    {
        /// <summary>
        /// Defines output parameters of stored procedure SystemIdGet.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Indicates the value of SystemId system property or @count<= 0 if SystemIdGet failed.
            /// </summary>
            [OutputMapping(0, SqlDbType.UniqueIdentifier)]
            public Guid SystemId;

            /// <summary>
            /// Indicates the number of system properties loaded.
            /// </summary>
            [OutputMapping(1, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Defines variables used by stored procedures SystemIdGet.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// Indicates the system id.
            /// </summary>
            [Variable(Direction.Output)]
            SystemId,

            /// <summary>
            /// Indicates the count.
            /// </summary>
            [Variable(Direction.Output)]
            Count
        }

        /// <summary>
        /// Reads the system id from gateway system table.
        /// </summary>
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            out Guid systemId,
            out int count)
        {
            CheckVersion(clientVersion);
            // This overload sets Count inside the generated SQL, so no @@ROWCOUNT bookkeeping is
            // needed here.
            var sql = BuildGetSystemProperty(SystemPropertyItem.SystemId, Variables.SystemId, Variables.Count);
            using (SqlCommand command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters());
                SqlContext.Pipe.ExecuteAndSend(command);

                // Both out parameters get values before the read, so they hold defined values on
                // every path.
                count = 0;
                // Guid.Empty is what callers receive when the system id property is not found.
                systemId = Guid.Empty;
                SqlHelper.GetValue<int>(command, Variables.Count, ref count);
                // The GUID is read only when the property exists. Unlike the account procedures,
                // count is returned as loaded, not reduced to 1.
                if (count > 0)
                {
                    SqlHelper.GetValue<Guid>(command, Variables.SystemId, ref systemId);
                }
            }
        }
        public struct Input { }
    }
}
