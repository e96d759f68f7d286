/*
 * Writes a full set of installation settings (identity, name, version, reporting database server,
 * name and engine, and popup message, image and enabled options) as system properties in one T-SQL
 * batch run from a SQL CLR stored procedure. The client version is checked first, then the caller
 * must pass the management database administrator test. The eleven caller values are packed into
 * an Input struct whose InputMapping attributes link each field to a Variables member, and
 * Parameters turns that struct into the command's parameters. After execution the row total
 * gathered in Count is reduced to 1 or 0.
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

    /// <summary>
    /// Deprecated starting from 19.49.0.0.
    /// </summary>
    [Obsolete("19.49.0.0")]
    public class InstallationSetV3 : GatewayStoredProcedure<InstallationSetV3, InstallationSetV3.Input, InstallationSetV3.Output, InstallationSetV3.Variables>
    {
        /// <summary>
        /// One field per input variable; each field names the Variables member it feeds through its
        /// InputMapping attribute.
        /// </summary>
        public struct Input
        {
            [InputMapping(Variables.Id)]
            public Guid Id;

            [InputMapping(Variables.Name)]
            public string Name;

            [InputMapping(Variables.Version)]
            public string Version;

            [InputMapping(Variables.ReportingDatabaseServer)]
            public string ReportingDatabaseServer;

            [InputMapping(Variables.ReportingDatabaseName)]
            public string ReportingDatabaseName;

            [InputMapping(Variables.ReportingEngine)]
            public string ReportingEngine;

            [InputMapping(Variables.PopupMessage)]
            public string PopupMessage;

            [InputMapping(Variables.PopupMessageFile)]
            public string PopupMessageFile;

            [InputMapping(Variables.PopupImageFile)]
            public string PopupImageFile;

            [InputMapping(Variables.PopupImage)]
            public string PopupImage;

            /// <summary>
            /// Besides Id, this is the only setting that is not a string.
            /// </summary>
            [InputMapping(Variables.PopupEnabled)]
            public bool PopupEnabled;

            /// <summary>
            /// Positional constructor used by StoredProcedure below; several adjacent parameters
            /// are strings, so a swapped argument there would compile without error and store a
            /// value under the wrong property.
            /// </summary>
            public Input(
                Guid id,
                string name,
                string version,
                string reportingDatabaseServer,
                string reportingDatabaseName,
                string reportingEngine,
                string popupMessage,
                string popupMessageFile,
                string popupImageFile,
                string popupImage,
                bool popupEnabled)
            {
                Id = id;
                Name = name;
                Version = version;
                ReportingDatabaseServer = reportingDatabaseServer;
                ReportingDatabaseName = reportingDatabaseName;
                ReportingEngine = reportingEngine;
                PopupMessage = popupMessage;
                PopupMessageFile = popupMessageFile;
                PopupImageFile = popupImageFile;
                PopupImage = popupImage;
                PopupEnabled = popupEnabled;
            }
        }

        /// <summary>
        /// Count is the only output; no stored setting is read back.
        /// </summary>
        public struct Output
        {
            [OutputMapping(Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Eleven input members and one output. LastUpdateTime has no member because the batch
        /// writes GETDATE() for it, which is how eleven inputs become twelve writes.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Id,
            [Variable(Direction.Input)]
            Name,
            [Variable(Direction.Input)]
            Version,
            [Variable(Direction.Input)]
            ReportingDatabaseServer,
            [Variable(Direction.Input)]
            ReportingDatabaseName,
            [Variable(Direction.Input)]
            ReportingEngine,
            [Variable(Direction.Input)]
            PopupMessage,
            [Variable(Direction.Input)]
            PopupMessageFile,
            [Variable(Direction.Input)]
            PopupImageFile,
            [Variable(Direction.Input)]
            PopupImage,
            [Variable(Direction.Input)]
            PopupEnabled,
            [Variable(Direction.Output)]
            Count
        }
        
        /// <summary>
        /// The parameters mirror Input's constructor, with clientVersion first and the count result
        /// last.
        /// </summary>
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            Guid id,
            string name,
            string version,
            string reportingDatabaseServer,
            string reportingDatabaseName,
            string reportingEngine,
            string popupMessage,
            string popupMessageFile,
            string popupImageFile,
            string popupImage,
            bool popupEnabled,
            out int count)
        {
            // Runs before the permission test and before any SQL is built.
            CheckVersion(clientVersion);

            // Callers who are not management database administrators are passed to
            // RaiseUnauthorizedException before the batch is built.
            if (!IsManagementDatabaseAdministrator)
            {
                RaiseUnauthorizedException("You have no permission to execute InstallationSetV3 stored procedure.");
            }

            // There are twelve property writes, each followed at once by adding @@ROWCOUNT to
            // Count. A statement placed between a write and its SET would replace @@ROWCOUNT.
            // LastUpdateTime takes GETDATE(), so it records the database server's clock at
            // execution rather than a caller value. PopupMessage and PopupImageFile use the
            // overload taking SystemProperty.Hugevalue, unlike the other ten.
            string commandText = Build(
                BuildSetSystemProperty(SystemPropertyItem.SystemId, InstallationSetV3.Variables.Id),
                "SET", Variables.Count, "= @@ROWCOUNT",
                BuildSetSystemProperty(SystemPropertyItem.SystemName, InstallationSetV3.Variables.Name),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(SystemPropertyItem.SystemVersion, InstallationSetV3.Variables.Version),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(SystemPropertyItem.LastUpdateTime, "GETDATE()"),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(SystemPropertyItem.ReportingDatabaseServer, InstallationSetV3.Variables.ReportingDatabaseServer),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(SystemPropertyItem.ReportingDatabaseName, InstallationSetV3.Variables.ReportingDatabaseName),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(SystemPropertyItem.ReportingEngine, InstallationSetV3.Variables.ReportingEngine),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(SystemPropertyItem.PopupMessage, SystemProperty.Hugevalue, InstallationSetV3.Variables.PopupMessage, null, false),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(SystemPropertyItem.PopupMessageFile, InstallationSetV3.Variables.PopupMessageFile),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(SystemPropertyItem.PopupImageFile, SystemProperty.Hugevalue, InstallationSetV3.Variables.PopupImageFile, null, false),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(SystemPropertyItem.PopupImage, InstallationSetV3.Variables.PopupImage),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(SystemPropertyItem.PopupEnabled, InstallationSetV3.Variables.PopupEnabled),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT");

            using (SqlCommand command = CreateCommand(commandText))
            {
                // Arguments go to the Input constructor in the same order as this method's
                // parameters; Count is not part of Input.
                command.Parameters.AddRange(
                    Parameters(new InstallationSetV3.Input(
                        id, name, version, reportingDatabaseServer, reportingDatabaseName, reportingEngine,
                        popupMessage, popupMessageFile, popupImageFile, popupImage, popupEnabled)));

                // SqlPipe.ExecuteAndSend runs the whole batch and forwards any results to the
                // calling client.
                SqlContext.Pipe.ExecuteAndSend(command);

                // Seeded with 0 because GetValue takes it by ref.
                count = 0;
                SqlHelper.GetValue(command, InstallationSetV3.Variables.Count, ref count);

                // 12 is the number of writes in the batch, so it must change whenever a property
                // is added or removed. A total of 12 is taken as every setting stored, and any
                // other total, including partial success, reports 0.
                if (count == 12)
                {
                    // Callers see a flag, not the raw total of 12.
                    count = 1;
                }
                else
                {
                    // For example, if one write affects no row and the other eleven affect one
                    // each, the total is 11 and the caller gets 0 even though eleven rows were
                    // affected.
                    count = 0;
                }
            }
        }
    }
}
