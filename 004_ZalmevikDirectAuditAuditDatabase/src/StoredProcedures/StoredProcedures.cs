/*
 * Holds SQL CLR stored procedures for the audit database: one reports whether the caller owns the
 * current database, the other inserts or updates an agent's status row, keyed by the agent SID,
 * and returns the affected row count. Each class pairs a static StoredProcedure method with Input
 * and Output structs and a Variables enum. The mapping attributes on those struct fields refer to
 * the procedure's values by the enum's integer values. Both methods call CheckVersion on the
 * client version before doing any other work.
 */
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.Security.Principal;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    /// <summary>
    /// Check if user is current database owner
    /// </summary>
    public partial class IsDatabaseOwner :
        AuditDatabaseStoredProcedure<IsDatabaseOwner, IsDatabaseOwner.Input, IsDatabaseOwner.Output, IsDatabaseOwner.Variables>
    {
        /// <summary>
        /// Has no fields: the client version is passed as a method parameter, and this procedure
        /// takes no other input.
        /// </summary>
        public struct Input { }
        /// <remarks>
        /// Since "IS_MEMBER" keyword may return null, make the stored procedure run under
        /// "LocalSystem" account so that IS_MEMBER(db_owner) always returns 1.
        /// </remarks>
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "IsDatabaseOwner"),
            StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(string clientVersion, out bool result)
        {
            // Runs before result is assigned, so the version is checked before the ownership test
            // is evaluated.
            CheckVersion(clientVersion);

            // check whether the current user is database owner or member of the role db_owner
            result = IsDatabaseOwner;
        }

        /// <summary>
        /// Output for SqlClr method
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// The literal index 0 is the value of Variables.Result, the enum's first member; keep
            /// the two in step if that enum is reordered.
            /// </summary>
            [OutputMapping(0, SqlDbType.Bit)]
            public bool Result;
        }

        /// <summary>
        /// Variables for SqlClr method
        /// </summary>
        public enum Variables : int
        {
            /// <summary>
            /// Result is the only variable and is output-only.
            /// </summary>
            [Variable(Direction.Output)]
            Result,
        }
    }

    /// <summary>
    /// Method for agent status update.
    /// </summary>
    public class AgentUpdateV2_1 :
        AuditDatabaseStoredProcedure<AgentUpdateV2_1, AgentUpdateV2_1.Input, AgentUpdateV2_1.Output, AgentUpdateV2_1.Variables>
    {
        /// <summary>
        /// Runs as LocalSystem; clientVersion comes first and count is the trailing out value,
        /// matching the Count output variable.
        /// </summary>
        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(
            string clientVersion,
            byte[] agentSid,
            byte[] collectorSid,
            string auditMachineName,
            string ipAddress,
            int updateInterval,
            System.DateTime startupTime,
            [StoredProcedureParameter(HasDefaultValue = true, DefaultValue = null)] SqlInt64 upTimeTicks,
            byte state,
            string stateDescription,
            byte agentType,
            string agentVersion,
            out int count)
        {
            CheckVersion(clientVersion);

            //  if this update comes from an old client, then just use the startup time
            System.DateTime lastUpdateTime = System.DateTime.UtcNow;
            // When an uptime is supplied, it overrides the caller's startupTime. Example:
            // lastUpdateTime 12:00:00 UTC and upTimeTicks 36,000,000,000 (one hour) give
            // startupTime 11:00:00. When upTimeTicks is null, the passed startupTime is kept.
            if (!upTimeTicks.IsNull)
            {
                // Work out the StartupTime based on the LastUpdateTime and UpTime
                startupTime = lastUpdateTime - System.TimeSpan.FromTicks(upTimeTicks.Value);
            }

            // Both timestamps are written into the SQL text with the invariant culture as
            // yyyy-MM-ddTHH:mm:ss, so fractional seconds are dropped; {0} is the startup time and
            // {1} the last update time. All other values go through parameters. The batch inserts
            // a row when no row has this AgentSid, and otherwise updates every column except
            // AgentSid. @Count then takes @@ROWCOUNT from whichever statement ran.
            string qs = string.Format(@" IF NOT EXISTS(SELECT  [Agent].[AgentSid]  FROM  [Agent]  WHERE  [Agent].[AgentSid]  =  @AgentSid  )  BEGIN  INSERT INTO  [Agent]  (   [Agent].[AgentSid] ,  [Agent].[CollectorSid] ,  [Agent].[AuditMachineName] ,  [Agent].[IPAddress] ,  [Agent].[UpdateInterval] ,  [Agent].[StartupTime] ,  [Agent].[LastUpdateTime] ,  [Agent].[State] ,  [Agent].[StateDescription] ,  [Agent].[AgentType] ,  [Agent].[AgentVersion]   ) VALUES(   @AgentSid ,  @CollectorSid ,  @AuditMachineName ,  @IPAddress ,  @UpdateInterval ,  '{0}' ,  '{1}' ,  @State ,  @StateDescription ,  @AgentType ,  @AgentVersion   )  END ELSE  BEGIN  UPDATE  [Agent]  SET    [Agent].[AuditMachineName]  =  @AuditMachineName  ,   [Agent].[IPAddress]  =  @IPAddress  ,   [Agent].[UpdateInterval]  =  @UpdateInterval  ,   [Agent].[LastUpdateTime]  =  '{1}'  ,   [Agent].[StartupTime]  =  '{0}'  ,   [Agent].[CollectorSid]  =  @CollectorSid  ,   [Agent].[State]  =  @State  ,   [Agent].[StateDescription]  =  @StateDescription  ,   [Agent].[AgentType]  =  @AgentType  ,   [Agent].[AgentVersion]  =  @AgentVersion    WHERE  [Agent].[AgentSid]  =  @AgentSid  END  SET  @Count  =@@ROWCOUNT ",
                                                startupTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                                                lastUpdateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
                                              );
            using (SqlCommand command = CreateCommand(qs))
            {
                SqlParameterCollection parameters = command.Parameters;
                // The byte state and agent type are cast to their enums here, so InputParameter
                // receives the enum types; @Count starts at 0 as an output parameter.
                SqlParameter[] values = new SqlParameter[]
                {
                    InputParameter("@AgentSid", typeof(byte[]), agentSid),
                    InputParameter("@CollectorSid", typeof(byte[]), collectorSid),
                    InputParameter("@AuditMachineName", typeof(string), auditMachineName),
                    InputParameter("@IPAddress", typeof(string), ipAddress),
                    InputParameter("@UpdateInterval", typeof(System.Int32), updateInterval),
                    InputParameter("@State", typeof(AgentState), (AgentState)state),
                    InputParameter("@StateDescription", typeof(string), stateDescription),
                    InputParameter("@AgentType", typeof(AgentType), (AgentType)agentType),
                    InputParameter("@AgentVersion", typeof(string), agentVersion),
                    OutputParameter("@Count", SqlDbType.Int, 0),
                };
                // Each DefineReferenceTableColumn call takes the array returned by the inner call,
                // so the three string columns AuditMachineName, StateDescription and AgentVersion
                // are each defined, all with the same size argument, before the parameters are
                // added.
                parameters.AddRange(
                    SqlHelper.DefineReferenceTableColumn(
                        SqlHelper.DefineReferenceTableColumn(
                            SqlHelper.DefineReferenceTableColumn(values, Variables.AuditMachineName, 255),
                            Variables.StateDescription, 255),
                        Variables.AgentVersion, 255));

                // The output parameter only holds its value after the command executes, so @Count
                // is read afterwards.
                SqlContext.Pipe.ExecuteAndSend(command);
                // The out parameter must be assigned before it can be passed by ref; GetValue then
                // overwrites it from @Count.
                count = default(int);
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }

        /// <summary>
        /// Input for SqlClr method
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Each field is tied to a Variables member by its integer value, so reordering that
            /// enum changes every mapping here.
            /// </summary>
            [InputMapping((int)Variables.AgentSid)]
            public byte[] AgentSid;
            [InputMapping((int)Variables.CollectorSid)]
            public byte[] CollectorSid;
            [InputMapping((int)Variables.AuditMachineName)]
            public string AuditMachineName;
            [InputMapping((int)Variables.IPAddress)]
            public string IPAddress;
            [InputMapping((int)Variables.UpdateInterval)]
            public int UpdateInterval;
            [InputMapping((int)Variables.StartupTime)]
            public System.DateTime StartupTime;
            /// <summary>
            /// Nullable to match the SqlInt64 procedure parameter, whose default is null.
            /// </summary>
            [InputMapping((int)Variables.UpTimeTicks)]
            public System.Nullable<long> UpTimeTicks;
            [InputMapping((int)Variables.State)]
            public AgentState State;
            [InputMapping((int)Variables.StateDescription)]
            public string StateDescription;
            [InputMapping((int)Variables.AgentType)]
            public AgentType AgentType;
            [InputMapping((int)Variables.AgentVersion)]
            public string AgentVersion;

            /// <summary>
            /// Copies each argument into the field of the same name; the field list is the same as
            /// the input members of Variables.
            /// </summary>
            public Input(byte[] agentSid, byte[] collectorSid, string auditMachineName, string ipAddress, int updateInterval,
                         System.DateTime startupTime, System.Nullable<long> upTimeTicks, AgentState state, string stateDescription,
                         AgentType agentType, string agentVersion)
            {
                AgentSid = agentSid;
                CollectorSid = collectorSid;
                AuditMachineName = auditMachineName;
                IPAddress = ipAddress;
                UpdateInterval = updateInterval;
                StartupTime = startupTime;
                UpTimeTicks = upTimeTicks;
                State = state;
                StateDescription = stateDescription;
                this.AgentType = agentType;
                AgentVersion = agentVersion;
            }
        }

        /// <summary>
        /// Output for SqlClr method
        /// </summary>
        public struct Output
        {
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Variables for SqlClr method
        /// </summary>
        public enum Variables : int
        {
            /// <summary>
            /// Member order sets the integer values used by the InputMapping and OutputMapping
            /// attributes above. Inputs come first and Count, the sole output, is last. StartupTime
            /// and UpTimeTicks are inputs here, but the command receives them as formatted text,
            /// not as SQL parameters.
            /// </summary>
            [Variable(Direction.Input)]
            AgentSid,
            [Variable(Direction.Input)]
            CollectorSid,
            [Variable(Direction.Input)]
            AuditMachineName,
            [Variable(Direction.Input)]
            IPAddress,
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
            AgentType,
            [Variable(Direction.Input)]
            AgentVersion,
            [Variable(Direction.Output)]
            Count,
        }
    }
}
