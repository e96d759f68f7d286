/*
 * Reads the installation's name, version and last update time as system properties and returns
 * them through the out parameters of a SQL CLR stored procedure. One T-SQL batch runs three
 * property reads, each followed by adding its @@ROWCOUNT into Count, and the output variables are
 * then read back from the command. Count is reduced to 1 with the values, or 0 with empty
 * defaults.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Zalmevik.DirectAudit.GatewayDatabase.Tables;
    using Microsoft.SqlServer.Server;

    public partial class InstallationGet : GatewayStoredProcedure<InstallationGet, InstallationGet.Input, InstallationGet.Output, InstallationGet.Variables>
    {
        /// <summary>
        /// Each field's OutputMapping ties it to a Variables member with a SQL type and, for the
        /// strings, a size of 64.
        /// </summary>
        public struct Output
        {
            [OutputMapping(Variables.Name, SqlDbType.NVarChar, 64)]
            public string Name;

            [OutputMapping(Variables.Version, SqlDbType.NVarChar, 64)]
            public string Version;

            [OutputMapping(Variables.LastUpdateTime, SqlDbType.DateTime)]
            public DateTime LastUpdateTime;

            [OutputMapping(Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Output)]
            Name,
            [Variable(Direction.Output)]
            Version,
            [Variable(Direction.Output)]
            LastUpdateTime,
            [Variable(Direction.Output)]
            Count
        }

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            out string name,
            out string version,
            out DateTime lastUpdateTime,
            out int count)
        {
            CheckVersion(clientVersion);

            string commandText = Build(
                BuildGetSystemProperty(SystemPropertyItem.SystemName, InstallationGet.Variables.Name),
                "SET", Variables.Count, "= @@ROWCOUNT",
                BuildGetSystemProperty(SystemPropertyItem.SystemVersion, Variables.Version),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildGetSystemProperty(SystemPropertyItem.LastUpdateTime, Variables.LastUpdateTime),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT");

            using (SqlCommand command = CreateCommand(commandText))
            {
                command.Parameters.AddRange(Parameters(default(InstallationGet.Input)));
                SqlContext.Pipe.ExecuteAndSend(command);

                // Assigned first because GetValue takes it by ref, which C# requires to be
                // definitely assigned.
                count = 0;
                SqlHelper.GetValue(command, InstallationGet.Variables.Count, ref count);

                // Three reads adding one row each give 3; if, say, the version read affects no row
                // the total is 2 and defaults are returned.
                if (count == 3)
                {
                    // Defaults are set before the reads for the same ref rule.
                    name = String.Empty;
                    version = String.Empty;
                    lastUpdateTime = System.Data.SqlTypes.SqlDateTime.MinValue.Value;

                    SqlHelper.GetValue(command, InstallationGet.Variables.Name, ref name);
                    SqlHelper.GetValue(command, InstallationGet.Variables.Version, ref version);
                    SqlHelper.GetValue(command, InstallationGet.Variables.LastUpdateTime, ref lastUpdateTime);
                    count = 1;
                }
                else
                {
                    // Every out parameter must be assigned on this path too.
                    name = String.Empty;
                    version = String.Empty;
                    lastUpdateTime = System.Data.SqlTypes.SqlDateTime.MinValue.Value;
                    count = 0;
                }
            }
        }
        /// <summary>
        /// Empty, so the default instance supplies no caller values.
        /// </summary>
        public struct Input { }
    }
}
