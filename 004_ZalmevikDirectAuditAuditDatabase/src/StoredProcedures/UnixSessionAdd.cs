/*
 * Inserts one row into the Session table for a Unix session and sends the command's result back to
 * the calling client through SqlContext.Pipe. The static StoredProcedure takes its values as
 * separate SQL-facing parameters, not as an Input. It converts a few of them before binding: the
 * two SqlDateTime values become DateTime or null, and the Int16 state becomes a SessionState.
 * Variables and Input describe the same eighteen inputs in the same order, and each Input field is
 * tied to its Variables member through InputMapping. TimeStampOffset and SessionType are written
 * as literals in the SQL text, not as parameters.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public partial class UnixSessionAdd : AuditDatabaseStoredProcedure<UnixSessionAdd, UnixSessionAdd.Input, UnixSessionAdd.Output, UnixSessionAdd.Variables>
    {
        /// <summary>
        /// Output declares no fields, so the procedure describes no typed result columns.
        /// </summary>
        public struct Output { }
        #region Input and output schema declarations
        /// <summary>
        /// The integer value of each member comes from its position, and InputMapping on Input and
        /// DefineReferenceTableColumn below both refer to these members, so reordering or inserting
        /// members changes the numbers those mappings carry.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,

            [Variable(Direction.Input)]
            Zone,

            [Variable(Direction.Input)]
            MachineName,

            [Variable(Direction.Input)]
            MachineAddress,

            [Variable(Direction.Input)]
            MachinePrincipal,

            [Variable(Direction.Input)]
            AgentSid,

            [Variable(Direction.Input)]
            StartTime,

            [Variable(Direction.Input)]
            UserName,

            [Variable(Direction.Input)]
            UnixName,

            [Variable(Direction.Input)]
            DisplayName,

            [Variable(Direction.Input)]
            IsAdUser,

            [Variable(Direction.Input)]
            AdUserSid,

            [Variable(Direction.Input)]
            Tty,

            [Variable(Direction.Input)]
            ClientName,

            [Variable(Direction.Input)]
            ClientAddress,

            [Variable(Direction.Input)]
            State,

            [Variable(Direction.Input)]
            EndTime,

            [Variable(Direction.Input)]
            IsHeadRecord,
        }

        /// <summary>
        /// Input gives the entry point's parameters their CLR shapes: State is a SessionState
        /// rather than the Int16 the procedure receives, and EndTime is a nullable DateTime rather
        /// than a SqlDateTime.
        /// </summary>
        public struct Input
        {
            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;

            [InputMapping((int)Variables.Zone)]
            public Guid Zone;

            [InputMapping((int)Variables.MachineName)]
            public String MachineName;

            [InputMapping((int)Variables.MachineAddress)]
            public Int64 MachineAddress;

            [InputMapping((int)Variables.MachinePrincipal)]
            public String MachinePrincipal;

            [InputMapping((int)Variables.AgentSid)]
            public Byte[] AgentSid;

            [InputMapping((int)Variables.StartTime)]
            public DateTime StartTime;

            [InputMapping((int)Variables.UserName)]
            public String UserName;

            [InputMapping((int)Variables.UnixName)]
            public String UnixName;

            [InputMapping((int)Variables.DisplayName)]
            public String DisplayName;

            [InputMapping((int)Variables.IsAdUser)]
            public Boolean IsAdUser;

            [InputMapping((int)Variables.AdUserSid)]
            public Byte[] AdUserSid;

            [InputMapping((int)Variables.Tty)]
            public String Tty;

            [InputMapping((int)Variables.ClientName)]
            public String ClientName;

            [InputMapping((int)Variables.ClientAddress)]
            public Int64 ClientAddress;

            [InputMapping((int)Variables.State)]
            public SessionState State;

            [InputMapping((int)Variables.EndTime)]
            public DateTime? EndTime;

            [InputMapping((int)Variables.IsHeadRecord)]
            public Boolean IsHeadRecord;

            /// <summary>
            /// Copies each argument into its field one for one; the two byte arrays are stored by
            /// reference, so the caller's array and the Input field point at the same data.
            /// </summary>
            public Input(Guid sessionId, Guid zone, String machineName, Int64 machineAddress, String machinePrincipal, Byte[] agentSid, DateTime startTime, String userName, String unixName, String displayName, Boolean isAdUser, Byte[] adUserSid, String tty, String clientName, Int64 clientAddress, SessionState state, DateTime? endTime, Boolean isHeadRecord)
            {
                SessionId = sessionId;
                Zone = zone;
                MachineName = machineName;
                MachineAddress = machineAddress;
                MachinePrincipal = machinePrincipal;
                AgentSid = agentSid;
                StartTime = startTime;
                UserName = userName;
                UnixName = unixName;
                DisplayName = displayName;
                IsAdUser = isAdUser;
                AdUserSid = adUserSid;
                Tty = tty;
                ClientName = clientName;
                ClientAddress = clientAddress;
                State = state;
                EndTime = endTime;
                IsHeadRecord = isHeadRecord;
            }
        }
        #endregion Input and output schema declarations

        /// <summary>
        /// The SqlFacet attributes declare agentSid and adUserSid as fixed-length binaries of at
        /// most 85 bytes and mark endTime as nullable; parameters bind by position after
        /// clientVersion, matching the order of Variables.
        /// </summary>
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(
                string clientVersion,
                Guid sessionId,
                Guid zone,
                String machineName,
                Int64 machineAddress,
                String machinePrincipal,
                [SqlFacet(IsFixedLength = true, MaxSize = 85)]Byte[] agentSid,
                SqlDateTime startTime,
                String userName,
                String unixName,
                String displayName,
                Boolean isAdUser,
                [SqlFacet(IsFixedLength = true, MaxSize = 85)]Byte[] adUserSid,
                String tty,
                String clientName,
                Int64 clientAddress,
                Int16 state,
                [SqlFacet(IsNullable = true)]SqlDateTime endTime,
                Boolean isHeadRecord)
        {
            // clientVersion goes to CheckVersion before any SQL is built or executed.
            CheckVersion(clientVersion);

            //Mark as unix session
            string sqlCommand = String.Format("INSERT INTO  [Session]  (   [Session].[SessionId] ,  [Session].[Zone] ,  [Session].[MachineName] ,  [Session].[MachineAddress] ,  [Session].[MachinePrincipal] ,  [Session].[AgentSid] ,  [Session].[StartTime] ,  [Session].[TimeStampOffset] ,  [Session].[UserName] ,  [Session].[UnixName] ,  [Session].[DisplayName] ,  [Session].[IsAdUser] ,  [Session].[AdUserSid] ,  [Session].[Tty] ,  [Session].[ClientName] ,  [Session].[ClientAddress] ,  [Session].[State] ,  [Session].[EndTime] ,  [Session].[IsHeadRecord] ,  [Session].[SessionType]   ) VALUES (   @SessionId ,  @Zone ,  @MachineName ,  @MachineAddress ,  @MachinePrincipal ,  @AgentSid ,  @StartTime ,  0 ,  @UserName ,  @UnixName ,  @DisplayName ,  @IsAdUser ,  @AdUserSid ,  @Tty ,  @ClientName ,  @ClientAddress ,  @State ,  @EndTime ,  @IsHeadRecord , {0}  ); ", SessionType.Unix.ToString("D"));

            // The SessionType value is formatted with ToString("D"), which writes its numeric
            // value, not its name; for example, a member whose value is 2 becomes the literal 2 in
            // VALUES. That value and the 0 for TimeStampOffset are the only values placed in the
            // text, and neither comes from the caller. Every caller-supplied value goes through a
            // parameter.
            using (SqlCommand command = CreateCommand(sqlCommand))
            {
                // startTime.Value throws SqlNullValueException when startTime is NULL, so a NULL
                // start time stops the insert here, while a NULL endTime is bound as a null
                // DateTime?. The cast (SessionState)state does no range check, so an Int16 such as
                // 99 passes through even if SessionState defines no such member. The chained
                // DefineReferenceTableColumn calls pair seven string variables with numbers, such
                // as UserName with 511 and UnixName with 50, and whatever that chain returns is
                // what AddRange receives.
                command.Parameters.AddRange(new SqlParameter[] {
                        InputParameter("@SessionId", typeof(Guid), sessionId),
                        InputParameter("@Zone", typeof(Guid), zone),
                        InputParameter("@MachineName", typeof(String), machineName),
                        InputParameter("@MachineAddress", typeof(Int64), machineAddress),
                        InputParameter("@MachinePrincipal", typeof(String), machinePrincipal),
                        InputParameter("@AgentSid", typeof(Byte[]), agentSid),
                        InputParameter("@StartTime", typeof(DateTime), startTime.Value),
                        InputParameter("@UserName", typeof(String), userName),
                        InputParameter("@UnixName", typeof(String), unixName),
                        InputParameter("@DisplayName", typeof(String), displayName),
                        InputParameter("@IsAdUser", typeof(Boolean), isAdUser),
                        InputParameter("@AdUserSid", typeof(Byte[]), adUserSid),
                        InputParameter("@Tty", typeof(String), tty),
                        InputParameter("@ClientName", typeof(String), clientName),
                        InputParameter("@ClientAddress", typeof(Int64), clientAddress),
                        InputParameter("@State", typeof(SessionState), (SessionState)state),
                        InputParameter("@EndTime", typeof(DateTime?), endTime.IsNull ? default(DateTime?) : endTime.Value),
                        InputParameter("@IsHeadRecord", typeof(Boolean), isHeadRecord),
                        }.DefineReferenceTableColumn(Variables.MachineName, 255)
                            .DefineReferenceTableColumn(Variables.MachinePrincipal, 255)
                            .DefineReferenceTableColumn(Variables.UserName, 511)
                            .DefineReferenceTableColumn(Variables.UnixName, 50)
                            .DefineReferenceTableColumn(Variables.DisplayName, 255)
                            .DefineReferenceTableColumn(Variables.Tty, 128)
                            .DefineReferenceTableColumn(Variables.ClientName, 255));

                // ExecuteAndSend runs the command on the context connection and forwards its
                // results and messages to the client; an INSERT produces no result set.
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
    }
}
