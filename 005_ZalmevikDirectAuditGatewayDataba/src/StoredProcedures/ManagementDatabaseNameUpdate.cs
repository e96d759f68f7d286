/*
 * Writes a new display name for the management database into the DisplayName system property.
 * Callers must pass the client version check and CanModifyDatabaseName. BuildSetSystemProperty
 * then produces the statement that takes the Name input and reports affected rows in Count. The
 * installation's last-update mark is set only when count is positive, inside the command's using
 * block.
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
    public class ManagementDatabaseNameUpdate : GatewayStoredProcedure<ManagementDatabaseNameUpdate, ManagementDatabaseNameUpdate.Input, ManagementDatabaseNameUpdate.Output, ManagementDatabaseNameUpdate.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string name, out int count)
        {
            CheckVersion(clientVersion);

            // 
            // administrator only can call it.
            //
            if (!CanModifyDatabaseName())
            {
                RaiseUnauthorizedException("You have no permission to execute ManagementDatabaseNameUpdate stored procedure.");
            }

            // count stays 0 if the statement changes no row, and that also skips
            // SetInstallationLastUpdate.
            count = 0;
            string SQL = BuildSetSystemProperty(SystemPropertyItem.DisplayName, Variables.Name, Variables.Count);

            using (SqlCommand command = CreateCommand(SQL))
            {
                command.Parameters.AddRange(Parameters(new Input(name)));
                SqlContext.Pipe.ExecuteAndSend(command);
                SqlHelper.GetValue(command, Variables.Count, ref count);
                if (count > 0)
                {
                    SetInstallationLastUpdate();
                }
            }
        }

        /// <summary>
        /// Name maps to index 0 and Output's Count to 1, in the order of the name and count
        /// parameters after clientVersion.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public string Name;
            public Input(string name)
            {
                Name = name;
            }
        }

        public struct Output
        {
            [OutputMapping(1, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            Name,
            [Variable(Direction.Output)]
            Count
        }
    }
}
