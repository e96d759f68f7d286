/*
 * Stored procedure that records an installation's reporting setup: the installation identifier
 * plus the reporting database server, database name and engine, each stored as its own system
 * property. After the client version check it requires CanManageReporting. It then runs the four
 * writes in one batch that sums their @@ROWCOUNT values into Count. Count is read back, and
 * SetInstallationLastUpdate is called when the sum is above zero.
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
    /// Sets the reporting option for an installation
    /// </summary>
    /// <param name="id">Installation identifier.</param>
    /// <param name="reportingDatabaseServer">Reporting database server name.</param>
    /// <param name="reportingDatabaseName">Reporting database name.</param>
    /// <param name="reportingEngine">Reporting engine.</param>
    /// <returns>1 for Success, 0 for Failure</returns>
    public class InstallationReportingUpdate : GatewayStoredProcedure<InstallationReportingUpdate, InstallationReportingUpdate.Input, InstallationReportingUpdate.Output, InstallationReportingUpdate.Variables>
    {
        /// <summary>
        /// Sets the reporting option for an installation
        /// </summary>
        /// <param name="clientVersion">Client version</param>
        /// <param name="id">Installation identifier.</param>
        /// <param name="reportingDatabaseServer">Reporting database server name.</param>
        /// <param name="reportingDatabaseName">Reporting database name.</param>
        /// <param name="reportingEngine">Reporting engine.</param>
        /// <param name="count">1 for Success, 0 for Failure</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(String clientVersion, Guid id, string reportingDatabaseServer, string reportingDatabaseName, string reportingEngine, out Int32 count)
        {
            CheckVersion(clientVersion);

            // Reporting changes are gated by CanManageReporting, not by the modify permissions
            // used by the name and popup procedures.
            if (!CanManageReporting)
            {
                RaiseUnauthorizedException("You have no permission to execute InstallationReportingUpdate stored procedure.");
            }

            // The identifier write is part of this batch, so SystemId is overwritten with id along
            // with the reporting values. Count starts from the first write's @@ROWCOUNT and each
            // later SET adds the next one. With one row changed per write the total is 4; with
            // only the engine row changed it is 1.
            var sql = Build(
                BuildSetSystemProperty(Tables.SystemPropertyItem.SystemId, Variables.Id), "SET", Variables.Count, "= @@ROWCOUNT",
                BuildSetSystemProperty(Tables.SystemPropertyItem.ReportingDatabaseServer, Variables.ReportingDatabaseServer), "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(Tables.SystemPropertyItem.ReportingDatabaseName, Variables.ReportingDatabaseName), "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(Tables.SystemPropertyItem.ReportingEngine, Variables.ReportingEngine), "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT"
                );
            using (var command = CreateCommand(sql))
            {
                // Input takes id first and then the three reporting strings in parameter order,
                // matching InputMapping 0 to 3 and the Variables enum.
                command.Parameters.AddRange(Parameters(new Input(id, reportingDatabaseServer, reportingDatabaseName, reportingEngine)));
                SqlContext.Pipe.ExecuteAndSend(command);
                // Zero satisfies the definite-assignment rule for ref and is kept if GetValue does
                // not overwrite it.
                count = 0;
                command.GetValue(Variables.Count, ref count);
            }

            // Any changed row out of the four writes refreshes the last-update stamp.
            if (count > 0)
            {
                SetInstallationLastUpdate();
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public Guid Id;

            [InputMapping(1)]
            public string ReportingDatabaseServer;

            [InputMapping(2)]
            public string ReportingDatabaseName;

            [InputMapping(3)]
            public string ReportingEngine;

            public Input(Guid id, string reportingDatabaseServer, string reportingDatabaseName, string reportingEngine)
            {
                Id = id;
                ReportingDatabaseServer = reportingDatabaseServer;
                ReportingDatabaseName = reportingDatabaseName;
                ReportingEngine = reportingEngine;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Index 4 follows the four input indices, the position of count after the inputs.
            /// </summary>
            [OutputMapping(4, System.Data.SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            Id,

            [Variable(Direction.Input)]
            ReportingDatabaseServer,

            [Variable(Direction.Input)]
            ReportingDatabaseName,

            [Variable(Direction.Input)]
            ReportingEngine,

            [Variable(Direction.Output)]
            Count
        }
    }
}
