namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Data.SqlTypes;
    using System.Security.Principal;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Zalmevik.DirectAudit.GatewayDatabase.Tables;
    using Microsoft.SqlServer.Server;

    /// <summary>
    /// Return one row with all the Installation Properties.
    /// </summary>
    public partial class InstallationGetV4 : GatewayStoredProcedure<InstallationGetV4, InstallationGetV4.Input, InstallationGetV4.Output, InstallationGetV4.Variables>
    {
        /// <summary>
        /// Parameters. 
        /// This is also the OutputMapping from the stored procedure.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Gets or sets ClientName.
            /// </summary>
            [OutputMapping(0, SqlDbType.NVarChar, 64)]
            public string Name;

            /// <summary>
            /// Gets or sets Version.
            /// </summary>
            [OutputMapping(1, SqlDbType.NVarChar, 64)]
            public string Version;

            /// <summary>
            /// Gets or sets LastUpdateTime of the Gateway.
            /// </summary>
            [OutputMapping(2, SqlDbType.DateTime)]
            public DateTime LastUpdateTime;

            /// <summary>
            /// Gets or sets ReportingDatabaseServer.
            /// </summary>
            [OutputMapping(3, SqlDbType.NVarChar, 255)]
            public string ReportingDatabaseServer;

            /// <summary>
            /// Gets or sets ReportingDatabaseName.
            /// </summary>
            [OutputMapping(4, SqlDbType.NVarChar, 255)]
            public string ReportingDatabaseName;

            /// <summary>
            /// Gets or sets ReportingEngine.
            /// </summary>
            [OutputMapping(5, SqlDbType.NVarChar, 255)]
            public string ReportingEngine;

            /// <summary>
            /// Gets or sets PopupMessage.
            /// </summary>
            [OutputMapping(6, SqlDbType.NVarChar, -1)]
            public string PopupMessage;

            /// <summary>
            /// Gets or sets PopupMessageFile.
            /// </summary>
            [OutputMapping(7, SqlDbType.NVarChar, 512)]
            public string PopupMessageFile;

            /// <summary>
            /// Gets or sets PopupImageFile.
            /// </summary>
            [OutputMapping(8, SqlDbType.NVarChar, 512)]
            public string PopupImageFile;

            /// <summary>
            /// Gets or sets PopupImage base64 data.
            /// </summary>
            [OutputMapping(9, SqlDbType.NVarChar, -1)]
            public string PopupImage;

            /// <summary>
            /// Gets or sets PopupEnabled.
            /// </summary>
            [OutputMapping(10, SqlDbType.Bit)]
            public bool PopupEnabled;

            /// <summary>
            /// Gets or sets DisableVideoAudit.
            /// </summary>
            [OutputMapping(11, SqlDbType.Bit)]
            public bool DisableVideoAudit;

            /// <summary>
            /// Gets or sets Count.
            /// </summary>
            [OutputMapping(12, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Results Variables.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// System Name.
            /// </summary>
            [Variable(Direction.Output)]
            Name,

            /// <summary>
            /// System Version.
            /// </summary>
            [Variable(Direction.Output)]
            Version,

            /// <summary>
            /// System LastUpdateTime.
            /// </summary>
            [Variable(Direction.Output)]
            LastUpdateTime,

            /// <summary>
            /// System ReportingDatabaseServer.
            /// </summary>
            [Variable(Direction.Output)]
            ReportingDatabaseServer,

            /// <summary>
            /// System ReportingDatabaseName.
            /// </summary>
            [Variable(Direction.Output)]
            ReportingDatabaseName,

            /// <summary>
            /// System ReportingEngine.
            /// </summary>
            [Variable(Direction.Output)]
            ReportingEngine,

            /// <summary>
            /// System PopupMessage.
            /// </summary>
            [Variable(Direction.Output)]
            PopupMessage,

            /// <summary>
            /// System PopupMessageFile.
            /// </summary>
            [Variable(Direction.Output)]
            PopupMessageFile,

            /// <summary>
            /// System PopupImageFile.
            /// </summary>
            [Variable(Direction.Output)]
            PopupImageFile,

            /// <summary>
            /// System PopupImage.
            /// </summary>
            [Variable(Direction.Output)]
            PopupImage,

            /// <summary>
            /// System PopupEnabled.
            /// </summary>
            [Variable(Direction.Output)]
            PopupEnabled,

            /// <summary>
            /// System DisableVideoAudit.
            /// </summary>
            [Variable(Direction.Output)]
            DisableVideoAudit,

            /// <summary>
            /// How many rows were found
            /// </summary>
            [Variable(Direction.Output)]
            Count,
        }

        /// <summary>
        /// The stored procedure implementation. The parameters are used to communicate back
        /// to the caller and must be annotated properly.
        /// </summary>
        /// <param name="clientVersion">Client Version</param>
        /// <param name="name">Name</param>
        /// <param name="version">Version</param>
        /// <param name="lastUpdateTime">Last update time.</param>
        /// <param name="reportingDatabaseServer">Database server name for the reporting database</param>
        /// <param name="reportingDatabaseName">Reporting Database Name.</param>
        /// <param name="reportingEngine">Reporting engine name.</param>
        /// <param name="popupMessage">Pop Up Message text for the agent</param>
        /// <param name="popupMessageFile">File containing pop up message for the agent</param>
        /// <param name="popupImageFile">File containing pop up image data for the agent</param>
        /// <param name="popupImage">Pop up Image for the agent</param>
        /// <param name="popupEnabled">Pop up Enabled for the agent</param>
        /// <param name="disableVideoAudit">Disable video auditing. If true, we expect removal informations from the agent.</param>
        /// <param name="count">Number of rows.</param>
        [StoredProcedure(ExecuteBy = "user", ExecuteAs = WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(
            string clientVersion,
            out string name,
            out string version,
            out DateTime lastUpdateTime,
            out string reportingDatabaseServer,
            out string reportingDatabaseName,
            out string reportingEngine,
            out string popupMessage,
            out string popupMessageFile,
            out string popupImageFile,
            out string popupImage,
            out bool popupEnabled,
            out bool disableVideoAudit,
            out int count)
        {
            // The client's version is checked before any SQL is built or run, so a rejected client
            // gets no settings back and no command is executed.
            CheckVersion(clientVersion);

            // Each setting read is followed at once by a SET that adds @@ROWCOUNT to Count. Any
            // statement placed between a read and its SET would reset @@ROWCOUNT and lose that
            // read from the total, so keep each pair together when adding or reordering settings.
            // The first SET assigns instead of adding, so the total does not depend on the
            // variable's starting value. Example: if all twelve settings exist once each, Count
            // ends at 12. If only the name exists, it ends at 1.
            string sql = Build(
                BuildGetSystemProperty(SystemPropertyItem.SystemName, Variables.Name, Variables.Count),
                "SET", Variables.Count, "= @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.SystemVersion, Variables.Version, Variables.Count),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.LastUpdateTime, Variables.LastUpdateTime, Variables.Count),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.ReportingDatabaseServer, Variables.ReportingDatabaseServer, Variables.Count),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.ReportingDatabaseName, Variables.ReportingDatabaseName, Variables.Count),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.ReportingEngine, Variables.ReportingEngine, Variables.Count),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.PopupMessage, SystemProperty.Hugevalue, Variables.PopupMessage, Variables.Count),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.PopupMessageFile, Variables.PopupMessageFile, Variables.Count),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.PopupImageFile, Variables.PopupImageFile, Variables.Count),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.PopupImage, SystemProperty.Hugevalue, Variables.PopupImage, Variables.Count),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.PopupEnabled, Variables.PopupEnabled, Variables.Count),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                 BuildGetSystemProperty(SystemPropertyItem.DisableVideoAudit, Variables.DisableVideoAudit, Variables.Count),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT");

            using (SqlCommand command = CreateCommand(sql))
            {
                // The parameters are added before execution so that the output variables named in
                // the SQL can be read back from this command once it has run.
                command.Parameters.AddRange(Parameters(new Input()));
                // ExecuteAndSend runs the batch and sends any result it produces straight to the
                // calling client. The out values below are then read from the command's
                // parameters, not from that result.
                SqlContext.Pipe.ExecuteAndSend(command);
                // Count is given a value first, because C# needs an assigned variable before it
                // can be passed by ref.
                count = 0;
                SqlHelper.GetValue(command, Variables.Count, ref count);
                // Any found setting is enough to fill the row here. Example: a count of 1, where
                // only the name exists, still takes this branch, and the settings not found keep
                // the defaults set below.
                if (count > 0)
                {
                    // Every out parameter gets a default before the GetValue calls. The language
                    // needs this before they can be passed by ref, and it also leaves a defined
                    // value for any setting that was not found.
                    name = string.Empty;
                    version = string.Empty;
                    // SqlDateTime.MinValue is the earliest value the SQL datetime type accepts.
                    // Using it keeps the default inside the range of the DateTime output mapping,
                    // where DateTime.MinValue would fall outside it.
                    SqlDateTime initDate = SqlDateTime.MinValue;
                    lastUpdateTime = initDate.Value;
                    reportingDatabaseServer = string.Empty;
                    reportingDatabaseName = string.Empty;
                    reportingEngine = string.Empty;
                    popupMessage = string.Empty;
                    popupMessageFile = string.Empty;
                    popupImageFile = string.Empty;
                    popupImage = string.Empty;
                    popupEnabled = false;
                    disableVideoAudit = false;

                    SqlHelper.GetValue(command, Variables.Name, ref name);
                    SqlHelper.GetValue(command, Variables.Version, ref version);
                    SqlHelper.GetValue(command, Variables.LastUpdateTime, ref lastUpdateTime);
                    SqlHelper.GetValue(command, Variables.ReportingDatabaseServer, ref reportingDatabaseServer);
                    SqlHelper.GetValue(command, Variables.ReportingDatabaseName, ref reportingDatabaseName);
                    SqlHelper.GetValue(command, Variables.ReportingEngine, ref reportingEngine);
                    SqlHelper.GetValue(command, Variables.PopupMessage, ref popupMessage);
                    SqlHelper.GetValue(command, Variables.PopupMessageFile, ref popupMessageFile);
                    SqlHelper.GetValue(command, Variables.PopupImageFile, ref popupImageFile);
                    SqlHelper.GetValue(command, Variables.PopupImage, ref popupImage);
                    SqlHelper.GetValue(command, Variables.PopupEnabled, ref popupEnabled);
                    SqlHelper.GetValue(command, Variables.DisableVideoAudit, ref disableVideoAudit);
                    // Count is reported as the number of rows returned, which is one, and not as
                    // the number of settings found. Example: 12 settings found still gives count =
                    // 1.
                    count = 1;
                }
                else
                {
                    // With no settings found, the caller gets empty strings, false flags, the
                    // earliest SQL datetime and a count of 0. The row is therefore always fully
                    // populated and never null.
                    name = string.Empty;
                    version = string.Empty;
                    SqlDateTime initDate = SqlDateTime.MinValue;
                    lastUpdateTime = initDate.Value;
                    reportingDatabaseServer = string.Empty;
                    reportingDatabaseName = string.Empty;
                    reportingEngine = string.Empty;
                    popupMessage = string.Empty;
                    popupMessageFile = string.Empty;
                    popupImageFile = string.Empty;
                    popupEnabled = false;
                    // This block assigns the same defaults as the found branch, in a different
                    // order. Keep the two branches in step when an output is added, so every out
                    // parameter is set on both paths.
                    popupImage = string.Empty;
                    disableVideoAudit = false;
                    count = 0;
                }
            }
        }
        public struct Input { }
    }
}
