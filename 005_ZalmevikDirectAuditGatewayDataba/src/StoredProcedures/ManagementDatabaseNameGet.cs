/*
 * Reads the management database display name, held as the DisplayName system property, together
 * with a count of matching rows. After the client version check, BuildGetSystemProperty produces
 * the query that fills the Name and Count output variables, and the command runs through the SQL
 * CLR pipe. The name is read back only when count is positive. Otherwise displayName stays
 * String.Empty and count stays 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public partial class ManagementDatabaseNameGet : GatewayStoredProcedure<ManagementDatabaseNameGet, ManagementDatabaseNameGet.Input, ManagementDatabaseNameGet.Output, ManagementDatabaseNameGet.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, out string displayName, out int count)
        {
            CheckVersion(clientVersion);
            count = 0;
            displayName = String.Empty;
            string SQL = BuildGetSystemProperty(SystemPropertyItem.DisplayName, Variables.Name, Variables.Count);

            using (SqlCommand command = CreateCommand(SQL))
            {
                // output parameter, no need to pass any value here.
                command.Parameters.AddRange(Parameters(new Input()));
                SqlContext.Pipe.ExecuteAndSend(command);
                SqlHelper.GetValue(command, Variables.Count, ref count);
                if (count > 0)
                {
                    SqlHelper.GetValue(command, Variables.Name, ref displayName);
                }
            }
        }

        /// <summary>
        /// Name is sent as NVarChar of length 64. Output indices start at 0 because Input has no
        /// fields.
        /// </summary>
        public struct Output
        {
            [OutputMapping(0, SqlDbType.NVarChar, 64)]
            public string Name;
            [OutputMapping(1, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Output)]
            Name,
            [Variable(Direction.Output)]
            Count
        }
        public struct Input { }
    }
}
