/*
 * Reads installation-wide settings from the SystemProperty table and returns them as out
 * parameters of a SQL CLR stored procedure. The method first checks the client version. It then
 * runs a single batch in which each property key is read by its own SELECT into an output
 * variable, while @Count adds up how many rows matched. After execution it reads @Count and either
 * copies every output value or returns fixed defaults. The Variables enum names the parameters for
 * SqlHelper.GetValue, and the Output struct maps those same indices to SQL types and sizes.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Data.SqlTypes;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;

    public partial class InstallationGetV5 : GatewayStoredProcedure<InstallationGetV5, InstallationGetV5.Input, InstallationGetV5.Output, InstallationGetV5.Variables>
    {
        /// <summary>
        /// Every out parameter is assigned on both branches below, as C# requires before return.
        /// count comes back as 1 when at least one property row was found and 0 otherwise, not as
        /// the raw match total.
        /// </summary>
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, out string name, out string version, out DateTime lastUpdateTime, out string reportingDatabaseServer, out string reportingDatabaseName, out string reportingEngine, out string popupMessage, out string popupMessageFile, out string popupImageFile, out string popupImage, out bool popupEnabled, out bool disableVideoAudit, out bool disableSelfReview, out bool disableSelfDelete, out int count)
        {
            // Runs before the batch is built or executed, so whatever it enforces on clientVersion
            // takes effect before any database access.
            CheckVersion(clientVersion);

            // A SELECT that assigns a variable sets @@ROWCOUNT to the number of matching rows. If
            // no row matches, the variable keeps its earlier value. The first SET initialises
            // @Count, and the later SETs add to it, so it must stay the first counting statement:
            // @Count starts NULL, and NULL plus anything stays NULL. Example: if only 'SystemName'
            // and 'SystemVersion' rows exist, @Count ends at 2. PopupMessage and PopupImage are
            // read from Hugevalue, and every other key from Value. A CONVERT that fails, such as
            // non-date text for LastUpdateTime, raises an error for the whole batch.
            const string SQL = @" 
   SELECT  @Name  =  CONVERT(NVarChar(64),  [SystemProperty].[Value]  ) 
FROM  [SystemProperty] 
WHERE  [SystemProperty].[Name]  =  'SystemName' 
 SET  @Count  = @@ROWCOUNT 


   SELECT  @Version  =  CONVERT(NVarChar(64),  [SystemProperty].[Value]  ) 
FROM  [SystemProperty] 
WHERE  [SystemProperty].[Name]  =  'SystemVersion' 
 SET  @Count  =  @Count  + @@ROWCOUNT 


   SELECT  @LastUpdateTime  =  CONVERT(DateTime,  [SystemProperty].[Value]  ) 
FROM  [SystemProperty] 
WHERE  [SystemProperty].[Name]  =  'LastUpdateTime' 
 SET  @Count  =  @Count  + @@ROWCOUNT 


   SELECT  @ReportingDatabaseServer  =  CONVERT(NVarChar(255),  [SystemProperty].[Value]  ) 
FROM  [SystemProperty] 
WHERE  [SystemProperty].[Name]  =  'ReportingDatabaseServer' 
 SET  @Count  =  @Count  + @@ROWCOUNT 


   SELECT  @ReportingDatabaseName  =  CONVERT(NVarChar(255),  [SystemProperty].[Value]  ) 
FROM  [SystemProperty] 
WHERE  [SystemProperty].[Name]  =  'ReportingDatabaseName' 
 SET  @Count  =  @Count  + @@ROWCOUNT 


   SELECT  @ReportingEngine  =  CONVERT(NVarChar(255),  [SystemProperty].[Value]  ) 
FROM  [SystemProperty] 
WHERE  [SystemProperty].[Name]  =  'ReportingEngine' 
 SET  @Count  =  @Count  + @@ROWCOUNT 


   SELECT  @PopupMessage  =  CONVERT(NVarChar(MAX),  [SystemProperty].[Hugevalue]  ) 
FROM  [SystemProperty] 
WHERE  [SystemProperty].[Name]  =  'PopupMessage' 
 SET  @Count  =  @Count  + @@ROWCOUNT 


   SELECT  @PopupMessageFile  =  CONVERT(NVarChar(512),  [SystemProperty].[Value]  ) 
FROM  [SystemProperty] 
WHERE  [SystemProperty].[Name]  =  'PopupMessageFile' 
 SET  @Count  =  @Count  + @@ROWCOUNT 


   SELECT  @PopupImageFile  =  CONVERT(NVarChar(512),  [SystemProperty].[Value]  ) 
FROM  [SystemProperty] 
WHERE  [SystemProperty].[Name]  =  'PopupImageFile' 
 SET  @Count  =  @Count  + @@ROWCOUNT 


   SELECT  @PopupImage  =  CONVERT(NVarChar(MAX),  [SystemProperty].[Hugevalue]  ) 
FROM  [SystemProperty] 
WHERE  [SystemProperty].[Name]  =  'PopupImage' 
 SET  @Count  =  @Count  + @@ROWCOUNT 


   SELECT  @PopupEnabled  =  CONVERT(Bit,  [SystemProperty].[Value]  ) 
FROM  [SystemProperty] 
WHERE  [SystemProperty].[Name]  =  'PopupEnabled' 
 SET  @Count  =  @Count  + @@ROWCOUNT 


   SELECT  @DisableVideoAudit  =  CONVERT(Bit,  [SystemProperty].[Value]  ) 
FROM  [SystemProperty] 
WHERE  [SystemProperty].[Name]  =  'DisableVideoAudit' 
 SET  @Count  =  @Count  + @@ROWCOUNT 


   SELECT  @DisableSelfReview  =  CONVERT(Bit,  [SystemProperty].[Value]  ) 
FROM  [SystemProperty] 
WHERE  [SystemProperty].[Name]  =  'DisableReviewingOwnSession' 
 SET  @Count  =  @Count  + @@ROWCOUNT 


   SELECT  @DisableSelfDelete  =  CONVERT(Bit,  [SystemProperty].[Value]  ) 
FROM  [SystemProperty] 
WHERE  [SystemProperty].[Name]  =  'DisableDeletingOwnSession' 
 SET  @Count  =  @Count  + @@ROWCOUNT ";

            // The names, SQL types and sizes here have to match the variables assigned in the
            // batch. Size -1 declares NVarChar(MAX) for the two Hugevalue reads. The using block
            // disposes the command once the values have been read.
            using (SqlCommand command = CreateCommand(SQL))
            {
                // Variables
                command.Parameters.AddRange(new SqlParameter[]
                {
                    OutputParameter("@Name", SqlDbType.NVarChar, 64),
                    OutputParameter("@Version", SqlDbType.NVarChar, 64),
                    OutputParameter("@LastUpdateTime", SqlDbType.DateTime),
                    OutputParameter("@ReportingDatabaseServer", SqlDbType.NVarChar, 255),
                    OutputParameter("@ReportingDatabaseName", SqlDbType.NVarChar, 255),
                    OutputParameter("@ReportingEngine", SqlDbType.NVarChar, 255),
                    OutputParameter("@PopupMessage", SqlDbType.NVarChar, -1),
                    OutputParameter("@PopupMessageFile", SqlDbType.NVarChar, 512),
                    OutputParameter("@PopupImageFile", SqlDbType.NVarChar, 512),
                    OutputParameter("@PopupImage", SqlDbType.NVarChar, -1),
                    OutputParameter("@PopupEnabled", SqlDbType.Bit),
                    OutputParameter("@DisableVideoAudit", SqlDbType.Bit),
                    OutputParameter("@DisableSelfReview", SqlDbType.Bit),
                    OutputParameter("@DisableSelfDelete", SqlDbType.Bit),
                    OutputParameter("@Count", SqlDbType.Int)
                });

                // The batch only assigns variables, so it produces no result rows to send. What
                // matters is that the output parameters hold their values once execution returns.
                SqlContext.Pipe.ExecuteAndSend(command);

                // count must be assigned before it can be passed by ref, and 0 is what stays if
                // GetValue leaves it unchanged.
                count = 0;
                SqlHelper.GetValue(command, Variables.Count, ref count);

                // A single matched key is enough to take this branch. Partial data therefore
                // returns real values for the keys that exist and the defaults below for the rest.
                if (count > 0)
                {
                    // These defaults are needed for the ref calls and also stand for any property
                    // whose value GetValue leaves untouched. lastUpdateTime falls back to the
                    // smallest value SQL datetime can hold, not to DateTime.MinValue.
                    name = String.Empty;
                    version = String.Empty;
                    lastUpdateTime = SqlDateTime.MinValue.Value;
                    reportingDatabaseServer = String.Empty;
                    reportingDatabaseName = String.Empty;
                    reportingEngine = String.Empty;
                    popupMessage = String.Empty;
                    popupMessageFile = String.Empty;
                    popupImageFile = String.Empty;
                    popupImage = String.Empty;
                    popupEnabled = false;
                    disableVideoAudit = false;
                    disableSelfReview = false;
                    disableSelfDelete = false;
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
                    SqlHelper.GetValue(command, Variables.DisableSelfReview, ref disableSelfReview);
                    SqlHelper.GetValue(command, Variables.DisableSelfDelete, ref disableSelfDelete);
                    // The match total is collapsed to a flag. With all 14 keys present, @Count is
                    // 14 but the caller receives 1.
                    count = 1;
                }
                else
                {
                    // These are the same defaults as the found branch, so with no rows the caller
                    // gets the same values as it would for keys that are all missing, plus count
                    // 0.
                    name = String.Empty;
                    version = String.Empty;
                    lastUpdateTime = SqlDateTime.MinValue.Value;
                    reportingDatabaseServer = String.Empty;
                    reportingDatabaseName = String.Empty;
                    reportingEngine = String.Empty;
                    popupMessage = String.Empty;
                    popupMessageFile = String.Empty;
                    popupImageFile = String.Empty;
                    popupEnabled = false;
                    popupImage = String.Empty;
                    disableVideoAudit = false;
                    disableSelfReview = false;
                    disableSelfDelete = false;
                    count = 0;
                }
            }
        }

        /// <summary>
        /// The int values come from declaration order, running from Name = 0 to Count = 14. They
        /// are what the Output mappings cast, so inserting or reordering members shifts every
        /// index. Each member name matches a batch variable without its @ prefix.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Output)]
            Name,
            [Variable(Direction.Output)]
            Version,
            [Variable(Direction.Output)]
            LastUpdateTime,
            [Variable(Direction.Output)]
            ReportingDatabaseServer,
            [Variable(Direction.Output)]
            ReportingDatabaseName,
            [Variable(Direction.Output)]
            ReportingEngine,
            [Variable(Direction.Output)]
            PopupMessage,
            [Variable(Direction.Output)]
            PopupMessageFile,
            [Variable(Direction.Output)]
            PopupImageFile,
            [Variable(Direction.Output)]
            PopupImage,
            [Variable(Direction.Output)]
            PopupEnabled,
            [Variable(Direction.Output)]
            DisableVideoAudit,
            [Variable(Direction.Output)]
            DisableSelfReview,
            [Variable(Direction.Output)]
            DisableSelfDelete,
            [Variable(Direction.Output)]
            Count
        }

        /// <summary>
        /// Each field's SQL type and size mirrors the parameter added for the same variable,
        /// including -1 for the two NVarChar(MAX) values. Count is carried here as well.
        /// </summary>
        public struct Output
        {
            [OutputMapping((int) Variables.Name, SqlDbType.NVarChar, 64)]
            public String Name;
            [OutputMapping((int) Variables.Version, SqlDbType.NVarChar, 64)]
            public String Version;
            [OutputMapping((int) Variables.LastUpdateTime, SqlDbType.DateTime)]
            public DateTime LastUpdateTime;
            [OutputMapping((int) Variables.ReportingDatabaseServer, SqlDbType.NVarChar, 255)]
            public String ReportingDatabaseServer;
            [OutputMapping((int) Variables.ReportingDatabaseName, SqlDbType.NVarChar, 255)]
            public String ReportingDatabaseName;
            [OutputMapping((int) Variables.ReportingEngine, SqlDbType.NVarChar, 255)]
            public String ReportingEngine;
            [OutputMapping((int) Variables.PopupMessage, SqlDbType.NVarChar, -1)]
            public String PopupMessage;
            [OutputMapping((int) Variables.PopupMessageFile, SqlDbType.NVarChar, 512)]
            public String PopupMessageFile;
            [OutputMapping((int) Variables.PopupImageFile, SqlDbType.NVarChar, 512)]
            public String PopupImageFile;
            [OutputMapping((int) Variables.PopupImage, SqlDbType.NVarChar, -1)]
            public String PopupImage;
            [OutputMapping((int) Variables.PopupEnabled, SqlDbType.Bit)]
            public bool PopupEnabled;
            [OutputMapping((int) Variables.DisableVideoAudit, SqlDbType.Bit)]
            public bool DisableVideoAudit;
            [OutputMapping((int) Variables.DisableSelfReview, SqlDbType.Bit)]
            public bool DisableSelfReview;
            [OutputMapping((int) Variables.DisableSelfDelete, SqlDbType.Bit)]
            public bool DisableSelfDelete;
            [OutputMapping((int) Variables.Count, SqlDbType.Int)]
            public int Count;
        }
        /// <summary>
        /// Declares no fields. It only fills the generic argument of the base class, and
        /// clientVersion reaches the procedure as a plain method argument.
        /// </summary>
        public struct Input { }
    }
}
