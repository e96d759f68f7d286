/*
 * Records a collector's current registration and state in the Collector table as a SQL CLR stored
 * procedure. It inserts a row for a new collector SID or updates the existing row for that SID.
 * StoredProcedure first checks the client version and works out the startup time and the current
 * UTC time. It writes both times into the SQL text as invariant-culture literals and binds the
 * remaining values as parameters. The row count of the insert or update comes back through the
 * @Count output, and Input, Output and Variables describe the parameters by Variables integer
 * value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using System.Security.Principal;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    /// <summary>
    /// This version of the procedure added a new parameter, AuditStoreDBVersion, in order to record the version value of a Audit Store.
    /// </summary>
    public class CollectorUpdateV2_1 : AuditDatabaseStoredProcedure<CollectorUpdateV2_1, CollectorUpdateV2_1.Input, CollectorUpdateV2_1.Output, CollectorUpdateV2_1.Variables>
    {
        /// <summary>
        /// Input values for one call; UpTimeTicks is nullable to match the procedure's optional
        /// upTimeTicks argument.
        /// </summary>
        public struct Input
        {
            #region Input Parameters

            [InputMapping((int)Variables.CollectorSid)]
            public Byte[] CollectorSid;
            [InputMapping((int)Variables.CollectorName)]
            public String CollectorName;
            [InputMapping((int)Variables.IPAddress)]
            public String IPAddress;
            [InputMapping((int)Variables.PortNumber)]
            public Int32 PortNumber;
            [InputMapping((int)Variables.UpdateInterval)]
            public Int32 UpdateInterval;
            [InputMapping((int)Variables.StartupTime)]
            public DateTime StartupTime;
            [InputMapping((int)Variables.UpTimeTicks)]
            public Int64? UpTimeTicks;
            [InputMapping((int)Variables.State)]
            public CollectorState State;
            [InputMapping((int)Variables.StateDescription)]
            public String StateDescription;
            [InputMapping((int)Variables.CollectorVersion)]
            public String CollectorVersion;
            [InputMapping((int)Variables.AuditStoreDBVersion)]
            public String AuditStoreDBVersion;
            #endregion
            /// <summary>
            /// Copies each argument into its field unchanged.
            /// </summary>
            public Input(Byte[] collectorSid,
                    String collectorName,
                    String ipAddress,
                    Int32 portNumber,
                    Int32 updateInterval,
                    DateTime startupTime,
                    Int64? upTimeTicks,
                    CollectorState state,
                    string stateDescription,
                    string collectorVersion,
                    string auditStoreDBVersion)
            {
                CollectorSid = collectorSid;
                CollectorName = collectorName;
                IPAddress = ipAddress;
                PortNumber = portNumber;
                UpdateInterval = updateInterval;
                StartupTime = startupTime;
                UpTimeTicks = upTimeTicks;
                State = state;
                StateDescription = stateDescription;
                CollectorVersion = collectorVersion;
                AuditStoreDBVersion = auditStoreDBVersion;
            }
        }

        /// <summary>
        /// Single output holding the number of rows written, mapped as SQL int.
        /// </summary>
        public struct Output
        {
            #region Output Parameters
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public Int32 Count;
            #endregion
        }

        /// <summary>
        /// Runs for the collector; upTimeTicks may be omitted, in which case it defaults to SQL
        /// NULL.
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(
                    String clientVersion,
                    Byte[] collectorSid,
                    String collectorName,
                    String ipAddress,
                    Int32 portNumber,
                    Int32 updateInterval,
                    DateTime startupTime,
                    [StoredProcedureParameter(HasDefaultValue = true, DefaultValue = null)] System.Data.SqlTypes.SqlInt64 upTimeTicks,
                    Byte state,
                    string stateDescription,
                    string collectorVersion,
                    string auditStoreDBVersion,
                    out Int32 count
                    )
        {
            // Check current version during the connection with server
            CheckVersion(clientVersion);

            // A single UTC timestamp is taken and used both as LastUpdateTime and, when uptime is
            // supplied, as the base for StartupTime, so the two values agree.
            DateTime now = DateTime.UtcNow;
            // When uptime is supplied, it replaces the startup time sent by the collector. For
            // example, now 12:00:00 and an uptime of 36,000,000,000 ticks (one hour) give a
            // StartupTime of 11:00:00. Without uptime, the supplied startupTime is used as is.
            if (!upTimeTicks.IsNull)
            {
                // when lastupdatetime is fixed up by timezone change, this calculation garantees collector's uptime.
                startupTime = now - TimeSpan.FromTicks(upTimeTicks.Value);
            }
            //Use OUTPUT to return @@RowCount. SELECT @@ROWCOUNT in ExecuteNonQuery() will not work
            string sql = string.Format(
@"IF NOT EXISTS(SELECT  [Collector].[CollectorSid]  FROM  [Collector]  WHERE  [Collector].[CollectorSid]  =  @CollectorSid  )  BEGIN  INSERT INTO  [Collector]  (   [Collector].[CollectorSid] ,  [Collector].[CollectorName] ,  [Collector].[IPAddress] ,  [Collector].[PortNumber] ,  [Collector].[UpdateInterval] ,  [Collector].[StartupTime] ,  [Collector].[LastUpdateTime] ,  [Collector].[State] ,  [Collector].[StateDescription] ,  [Collector].[CollectorVersion] ,  [Collector].[AuditStoreDBVersion]   ) VALUES(   @CollectorSid ,  @CollectorName ,  @IPAddress ,  @PortNumber ,  @UpdateInterval ,  '{0}' ,  '{1}' ,  @State ,  @StateDescription ,  @CollectorVersion ,  @AuditStoreDBVersion   )  END ELSE  BEGIN  UPDATE  [Collector]  SET    [Collector].[CollectorName]  =  @CollectorName  ,   [Collector].[IPAddress]  =  @IPAddress  ,   [Collector].[PortNumber]  =  @PortNumber  ,   [Collector].[UpdateInterval]  =  @UpdateInterval  ,   [Collector].[LastUpdateTime]  =  '{1}'  ,   [Collector].[StartupTime]  =  '{0}'  ,   [Collector].[State]  =  @State  ,   [Collector].[StateDescription]  =  @StateDescription  ,   [Collector].[CollectorVersion]  =  @CollectorVersion  ,   [Collector].[AuditStoreDBVersion]  =  @AuditStoreDBVersion    WHERE  [Collector].[CollectorSid]  =  @CollectorSid  END  SET  @Count  =@@ROWCOUNT "
                , startupTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
                );

            // The SQL inserts when no row has this CollectorSid and otherwise updates that row.
            // Both times are inlined as 'yyyy-MM-ddTHH:mm:ss' text, dropping fractional seconds,
            // while every other value is bound as a parameter listed below. State arrives as a
            // byte and is bound as CollectorState. @Count is then set from the @@ROWCOUNT of
            // whichever statement ran.
            using (SqlCommand cmd = CreateCommand(sql))
            {
                //mapping parameter and its value
                SqlParameter[] parameters = new[] {
                    InputParameter("@CollectorSid", typeof(Byte[]), collectorSid),
                    InputParameter("@CollectorName", typeof(String), collectorName),
                    InputParameter("@IPAddress", typeof(String), ipAddress),
                    InputParameter("@PortNumber", typeof(Int32), portNumber),
                    InputParameter("@UpdateInterval", typeof(Int32), updateInterval),
                    InputParameter("@State", typeof(CollectorState), (CollectorState)state),
                    InputParameter("@StateDescription", typeof(String), stateDescription),
                    InputParameter("@CollectorVersion", typeof(String), collectorVersion),
                    InputParameter("@AuditStoreDBVersion", typeof(String), auditStoreDBVersion),
                    OutputParameter("@Count", SqlDbType.Int, 0)
                };

                // fix max length to 255
                parameters = SqlHelper.DefineReferenceTableColumn(parameters, Variables.CollectorName, 255);
                parameters = SqlHelper.DefineReferenceTableColumn(parameters, Variables.StateDescription, 255);
                parameters = SqlHelper.DefineReferenceTableColumn(parameters, Variables.CollectorVersion, 255);
                parameters = SqlHelper.DefineReferenceTableColumn(parameters, Variables.AuditStoreDBVersion, 255);
                // Parameters are added only after all four lengths are set, because each
                // DefineReferenceTableColumn call returns the array used from then on.
                cmd.Parameters.AddRange(parameters);

                // go
                SqlContext.Pipe.ExecuteAndSend(cmd);

                // count must be assigned before it can be passed by ref; 0 is its starting value
                // before GetValue reads @Count.
                count = 0;
                // Gives the number of rows the insert or update touched, which is 1 when a single
                // collector row has this SID.
                SqlHelper.GetValue(cmd, Variables.Count, ref count);
            }
        }

        /// <summary>
        /// Parameter names with their directions. StartupTime and UpTimeTicks are listed as inputs,
        /// although StartupTime reaches the SQL as inlined text and UpTimeTicks is only used to
        /// calculate StartupTime.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            CollectorSid,
            [Variable(Direction.Input)]
            CollectorName,
            [Variable(Direction.Input)]
            IPAddress,
            [Variable(Direction.Input)]
            PortNumber,
            [Variable(Direction.Input)]
            UpdateInterval,
            [Variable(Direction.Input)]
            StartupTime,
            [Variable(Direction.Input)]
            UpTimeTicks,
            [Variable(Direction.Input)]
            State,
            [Variable(Direction.Input)]
            StateDescription,
            [Variable(Direction.Input)]
            CollectorVersion,
            [Variable(Direction.Input)]
            AuditStoreDBVersion,

            [Variable(Direction.Output)]
            Count
        }
    }
}
