/*
 * Stored procedure that sets the installation identifier, name and version system properties and
 * stamps LastUpdateTime with the server clock, all in one batch. It reports success only when the
 * four writes together changed exactly four rows. It needs IsManagementDatabaseAdministrator after
 * the version check. Unlike the other installation updates, it does not call
 * SetInstallationLastUpdate; the batch writes LastUpdateTime itself instead.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Sets the Installation identifier, name and version
    /// </summary>
    /// <param name="id">Installation identifier.</param>
    /// <param name="name">Installation name.</param>
    /// <param name="version">Installation version.</param>
    /// <returns>1 for Success, 0 for Failure</returns>
    [Obsolete("19.45.0.0")]
    public class InstallationSet : GatewayStoredProcedure<InstallationSet, InstallationSet.Input, InstallationSet.Output, InstallationSet.Variables>
    {
        /// <summary>
        /// Sets the Installation identifier, name and version
        /// </summary>
        /// <param name="clientVersion">Client version</param>
        /// <param name="id">Installation identifier.</param>
        /// <param name="name">Installation name.</param>
        /// <param name="version">Installation version.</param>
        /// <param name="count">1 for Success, 0 for Failure</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(String clientVersion, Guid id, string name, string version, out Int32 count)
        {
            CheckVersion(clientVersion);

            // This is a stricter gate than the per-setting permissions checked by the other
            // installation procedures.
            if (!IsManagementDatabaseAdministrator)
            {
                RaiseUnauthorizedException("You have no permission to execute InstallationSet stored procedure.");
            }

            // LastUpdateTime gets the SQL expression GETDATE() instead of a parameter, so the time
            // comes from the database server when the batch runs. Each write is followed by a SET
            // that adds its @@ROWCOUNT to Count.
            var sql = Build(
                BuildSetSystemProperty(Tables.SystemPropertyItem.SystemId, Variables.Id), "SET", Variables.Count, "= @@ROWCOUNT",
                BuildSetSystemProperty(Tables.SystemPropertyItem.SystemName, Variables.Name), "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(Tables.SystemPropertyItem.SystemVersion, Variables.Version), "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(Tables.SystemPropertyItem.LastUpdateTime, "GETDATE()"), "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT"
                );

            using (var command = CreateCommand(sql))
            {
                // Input carries id, name and version in InputMapping order 0 to 2; the timestamp
                // has no input because it is computed in SQL.
                command.Parameters.AddRange(Parameters(new Input(id, name, version)));
                SqlContext.Pipe.ExecuteAndSend(command);
                count = 0;
                command.GetValue(Variables.Count, ref count);
                // The raw sum is folded into a flag. 1+1+1+1 = 4 gives 1. If one write touches no
                // row, the sum is 3 and the result is 0. If a write touches two rows, the sum is
                // 5, which also gives 0.
                count = count == 4 ? 1 : 0;
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public Guid Id;

            [InputMapping(1)]
            public string Name;

            [InputMapping(2)]
            public string Version;

            public Input(Guid id, string name, string version)
            {
                Id = id;
                Name = name;
                Version = version;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Index 3 follows the three input indices, the position of count after id, name and
            /// version.
            /// </summary>
            [OutputMapping(3, System.Data.SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            Id,

            [Variable(Direction.Input)]
            Name,

            [Variable(Direction.Input)]
            Version,

            [Variable(Direction.Output)]
            Count
        }
    }
}
