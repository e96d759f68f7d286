/*
 * Records the start of a Windows session by inserting one row into the Session table. The
 * procedure checks the client version first. It then builds a parameterized INSERT whose
 * SessionType is fixed to the numeric value of SessionType.Windows and converts the SQL-typed and
 * short arguments to the CLR types the parameters use. It passes the seven string parameters
 * through DefineReferenceTableColumn and runs the command through the SQL pipe. The Input struct
 * and the Variables enum describe the same nineteen values in the same order as the procedure's
 * arguments after clientVersion.
 */
namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Zalmevik.DirectAudit.AuditDatabase.Tables;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;

    /// <summary>
    /// Supplies itself and its Input, Output and Variables types to the generic
    /// AuditDatabaseStoredProcedure base, where CheckVersion, CreateCommand and InputParameter are
    /// inherited from.
    /// </summary>
    public class WindowsSessionAdd : AuditDatabaseStoredProcedure<WindowsSessionAdd, WindowsSessionAdd.Input, WindowsSessionAdd.Output, WindowsSessionAdd.Variables>
	{
        /// <summary>
        /// Empty, since the insert hands back no output values.
        /// </summary>
        public struct Output { }
        /// <summary>
        /// Each InputMapping index is the field's position among the procedure's arguments after
        /// clientVersion, from SessionId at 0 to IsHeadRecord at 18.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public System.Guid SessionId;
            [InputMapping(1)]
            public System.Guid Zone;
            [InputMapping(2)]
            public string MachineName;
            [InputMapping(3)]
            public long MachineAddress;
            [InputMapping(4)]
            public string MachinePrincipal;
            [InputMapping(5)]
            public byte[] AgentSid;
            [InputMapping(6)]
            public System.DateTime StartTime;
            [InputMapping(7)]
            public long TimeStampOffset;
            [InputMapping(8)]
            public string UserName;
            [InputMapping(9)]
            public string UnixName;
            [InputMapping(10)]
            public string DisplayName;
            [InputMapping(11)]
            public bool IsAdUser;
            [InputMapping(12)]
            public byte[] AdUserSid;
            [InputMapping(13)]
            public string Tty;
            [InputMapping(14)]
            public string ClientName;
            [InputMapping(15)]
            public long ClientAddress;
            /// <summary>
            /// Typed as SessionState here, while the procedure receives it as a short and casts it.
            /// </summary>
            [InputMapping(16)]
            public SessionState State;
            /// <summary>
            /// The only nullable field, matching endTime, the only argument declared with
            /// IsNullable.
            /// </summary>
            [InputMapping(17)]
            public DateTime? EndTime;
            [InputMapping(18)]
            public bool IsHeadRecord;

            public Input(
                System.Guid sessionId,
                System.Guid zone, string machineName,
                long machineAddress,
                string machinePrincipal,
                byte[] agentSid,
                System.DateTime startTime,
                long timeStampOffset,
                string userName, string unixName,
                string displayName, bool isAdUser,
                byte[] adUserSid,
                string tty,
                string clientName,
                long clientAddress,
                SessionState state,
                DateTime? endTime,
                bool isHeadRecord)
            {
                SessionId = sessionId;
                Zone = zone;
                MachineName = machineName;
                MachineAddress = machineAddress;
                MachinePrincipal = machinePrincipal;
                AgentSid = agentSid;
                StartTime = startTime;
                TimeStampOffset = timeStampOffset;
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

	    /// <summary>
	    /// Members follow the Input field order, so each member's integer value equals that field's
	    /// InputMapping index; for example UserName is 8. All nineteen are marked as inputs.
	    /// </summary>
	    public enum Variables : int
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
		    TimeStampOffset,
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
        /// Takes the client's version string first, then the nineteen session values; agentSid and
        /// adUserSid are declared as fixed-length binary of 85 bytes.
        /// </summary>
        [StoredProcedure(
            ExecuteAs=WellKnownSidType.LocalSystemSid,
            ExecuteBy = "collector"
        )]
        public static void StoredProcedure(
            string clientVersion,
            System.Guid sessionId, 
            System.Guid zone, 
            string machineName, 
            long machineAddress, 
            string machinePrincipal, 
            [SqlFacet(IsFixedLength = true, MaxSize = 85)]
            byte[] agentSid,
            System.Data.SqlTypes.SqlDateTime startTime, 
            long timeStampOffset,
            string userName,
            string unixName,
            string displayName,
            bool isAdUser,
            [SqlFacet(IsFixedLength = true, MaxSize = 85)]
            byte[] adUserSid,
            string tty,
            string clientName,
            long clientAddress,
            short state,
            [SqlFacet(IsNullable = true)]
            System.Data.SqlTypes.SqlDateTime endTime,
            bool isHeadRecord)
        {
            // Runs before the query is built or any command is created, so its handling of the
            // version happens before anything is written.
            CheckVersion(clientVersion);

            // Every value except SessionType goes in as a parameter; the format specifier D writes
            // the enum's underlying integer rather than its name, so the SessionType column always
            // receives the number for Windows.
            var query = $@" INSERT INTO [Session] ( [Session].[SessionId] , [Session].[Zone] , [Session].[MachineName] , [Session].[MachineAddress] , [Session].[MachinePrincipal] , [Session].[AgentSid] , [Session].[StartTime] , [Session].[TimeStampOffset] , [Session].[UserName] , [Session].[UnixName] , [Session].[DisplayName] , [Session].[IsAdUser] , [Session].[AdUserSid] , [Session].[Tty] , [Session].[ClientName] , [Session].[ClientAddress] , [Session].[State] , [Session].[EndTime] , [Session].[IsHeadRecord] , [Session].[SessionType] ) VALUES ( @SessionId , @Zone , @MachineName , @MachineAddress , @MachinePrincipal , @AgentSid , @StartTime , @TimeStampOffset , @UserName , @UnixName , @DisplayName , @IsAdUser , @AdUserSid , @Tty , @ClientName , @ClientAddress , @State , @EndTime , @IsHeadRecord , {SessionType.Windows:D} ); ";

            // CreateCommand gets only the query text here, whereas the data procedures in this
            // namespace open a context connection themselves and pass it in.
            using (var command = CreateCommand(query))
            {
                // Listed in the Variables order. The explicit SqlDateTime to DateTime cast throws
                // SqlNullValueException on SQL NULL, so startTime must hold a value; state is cast
                // without a range check, so 7 becomes (SessionState)7 whether or not a member has
                // that value; a NULL endTime becomes a null DateTime?. The seven string parameters
                // are then each passed with a Variables member and a length to
                // DefineReferenceTableColumn, for example UserName with 511 and UnixName with 50.
                var parameters = new SqlParameter[]
                    {
                        InputParameter("@SessionId", typeof(System.Guid), sessionId),
                        InputParameter("@Zone", typeof(System.Guid), zone),
                        InputParameter("@MachineName", typeof(string), machineName),
                        InputParameter("@MachineAddress", typeof(long), machineAddress),
                        InputParameter("@MachinePrincipal", typeof(string), machinePrincipal),
                        InputParameter("@AgentSid", typeof(byte[]), agentSid),
                        InputParameter("@StartTime", typeof(System.DateTime), (System.DateTime)startTime),
                        InputParameter("@TimeStampOffset", typeof(long), timeStampOffset),
                        InputParameter("@UserName", typeof(string), userName),
                        InputParameter("@UnixName", typeof(string), unixName),
                        InputParameter("@DisplayName", typeof(string), displayName),
                        InputParameter("@IsAdUser", typeof(bool), isAdUser),
                        InputParameter("@AdUserSid", typeof(byte[]), adUserSid),
                        InputParameter("@Tty", typeof(string), tty),
                        InputParameter("@ClientName", typeof(string), clientName),
                        InputParameter("@ClientAddress", typeof(long), clientAddress),
                        InputParameter("@State", typeof(SessionState), (SessionState)state),
                        InputParameter("@EndTime", typeof(DateTime?), endTime.IsNull ? (DateTime?) null : endTime.Value),
                        InputParameter("@IsHeadRecord", typeof(bool), isHeadRecord),
                    };

                // Define input parameters.
                command.Parameters.AddRange(parameters
                    .DefineReferenceTableColumn(Variables.MachineName, 255)
                    .DefineReferenceTableColumn(Variables.MachinePrincipal, 255)
                    .DefineReferenceTableColumn(Variables.UserName, 511)
                    .DefineReferenceTableColumn(Variables.UnixName, 50)
                    .DefineReferenceTableColumn(Variables.DisplayName, 255)
                    .DefineReferenceTableColumn(Variables.Tty, 128)
                    .DefineReferenceTableColumn(Variables.ClientName, 255));

                // ExecuteAndSend runs the INSERT and sends its results and messages to the caller;
                // with no try/catch here, a SqlException from the insert leaves this procedure
                // instead of going to HandleSessionOperationException.
                SqlContext.Pipe.ExecuteAndSend(command);
            };
        }
    }    
}
