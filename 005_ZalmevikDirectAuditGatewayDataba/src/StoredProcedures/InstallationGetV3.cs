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
    [Obsolete("19.49.0.0")]
    public partial class InstallationGetV3 : GatewayStoredProcedure<InstallationGetV3, InstallationGetV3.Input, InstallationGetV3.Output, InstallationGetV3.Variables>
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
            /// Gets or sets Count.
            /// </summary>
            [OutputMapping(11, SqlDbType.Int)]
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
            out int count)
        {
            // The version check runs first, so an unsupported client fails before any SQL is built
            // or executed.
            CheckVersion(clientVersion);

            // Each read is paired with a SET that adds @@ROWCOUNT to Count straight after it.
            // Putting another statement between them would reset @@ROWCOUNT and drop that read
            // from the total. The first SET assigns rather than adds, so earlier contents of Count
            // have no effect. Example: eleven settings present once each give Count = 11.
            string sql = Build(
                BuildGetSystemProperty(SystemPropertyItem.SystemName, Variables.Name),
                "SET", Variables.Count, "= @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.SystemVersion, Variables.Version),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.LastUpdateTime, Variables.LastUpdateTime),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.ReportingDatabaseServer, Variables.ReportingDatabaseServer),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.ReportingDatabaseName, Variables.ReportingDatabaseName),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.ReportingEngine, Variables.ReportingEngine),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.PopupMessage, SystemProperty.Hugevalue, Variables.PopupMessage),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.PopupMessageFile, Variables.PopupMessageFile),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.PopupImageFile, Variables.PopupImageFile),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.PopupImage, SystemProperty.Hugevalue, Variables.PopupImage),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",

                BuildGetSystemProperty(SystemPropertyItem.PopupEnabled, Variables.PopupEnabled),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT");

            using (SqlCommand command = CreateCommand(sql))
            {
                // The parameters must be in place before execution so the output variables written
                // by the batch can be read back afterwards.
                command.Parameters.AddRange(Parameters(new Input()));
                // Any result of the batch goes straight to the client through the pipe. The out
                // values are read afterwards from the command's parameters.
                SqlContext.Pipe.ExecuteAndSend(command);
                // Count is assigned before the ref read because C# needs an assigned variable for
                // a ref argument.
                count = 0;
                SqlHelper.GetValue(command, Variables.Count, ref count);
                // At least three settings must be found before any value is returned. Below that,
                // every output is left at its empty default. Example: if only the name and version
                // exist, Count is 2 and the caller gets empty values with count = 0.
                if (count >= 3)
                {
                    // Defaults are assigned before the reads so each out parameter is assigned
                    // before it is passed by ref. Any setting that is not read back keeps its
                    // default.
                    name = string.Empty;
                    version = string.Empty;
                    // The earliest SQL datetime is used as the default so the value stays within
                    // the DateTime output mapping's range.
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
                    // The returned count means one row, not the number of settings found. Example:
                    // eleven settings found still returns 1.
                    count = 1;
                }
                else
                {
                    // When too few settings are found, the caller receives empty strings, a false
                    // flag, the earliest SQL datetime and a count of 0.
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
                    // These are the same defaults as the other branch, in a different order. An
                    // output added to one branch must also be assigned here.
                    popupEnabled = false;
                    popupImage = string.Empty;
                    count = 0;
                }
            }
        }
        public struct Input { }
    }
}
