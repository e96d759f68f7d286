namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Data.SqlTypes;
    using System.Diagnostics.CodeAnalysis;
    using System.Security.Principal;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;

    /// <summary>
    /// Add a new session to the database.
    /// </summary>
    public class SessionAddOrUpdate : ReportingStoredProcedure<SessionAddOrUpdate, SessionAddOrUpdate.Input, SessionAddOrUpdate.Output, SessionAddOrUpdate.Variables>
    {
        /// <summary>
        /// Used as params in stored procedure
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// Each member names one parameter of the generated SQL, and the InputMapping and
            /// OutputMapping attributes refer to these members by their integer value. Reordering
            /// or inserting members therefore changes those mappings, so the Input and Output
            /// structs have to be kept in step with this enum.
            /// </summary>
            [Variable(Direction.Input)] Zone,
            [Variable(Direction.Input)] MachineName,
            [Variable(Direction.Input)] MachineAddress,
            [Variable(Direction.Input)] MachinePrincipal,
            [Variable(Direction.Input)] SessionId,
            [Variable(Direction.Input)] IsHeadRecord,
            [Variable(Direction.Input)] AgentSid,
            [Variable(Direction.Input)] TimeZone,
            [Variable(Direction.Input)] StartTime,
            [Variable(Direction.Input)] TimeStampOffset,
            [Variable(Direction.Input)] UserName,
            [Variable(Direction.Input)] UnixName,
            [Variable(Direction.Input)] DisplayName,
            [Variable(Direction.Input)] IsAdUser,
            [Variable(Direction.Input)] AdUserSid,
            [Variable(Direction.Input)] Tty,
            [Variable(Direction.Input)] ClientName,
            [Variable(Direction.Input)] ClientAddress,
            [Variable(Direction.Input)] State,
            [Variable(Direction.Input)] EndTime,
            [Variable(Direction.Input)] Type,
            [Variable(Direction.Input)] Comment,
            [Variable(Direction.Input)] SessionURI,
            [Variable(Direction.Input)] ReviewStatus,
            /// <summary>
            /// Id and Count are the only output parameters. The batch assigns them after the insert
            /// or update, and they are read back from the command once it has run.
            /// </summary>
            [Variable(Direction.Output)] Id,
            [Variable(Direction.Output)] Count,
        }

        /// <summary>
        /// Params for input to stored procedure
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Initializes a new instance of the Input struct.
            /// </summary>
            /// <param name="zone">zoneGuid</param>
            /// <param name="machineName">App srv name</param>
            /// <param name="machineAddress">App srv addr</param>
            /// <param name="machinePrincipal">kerb princ</param>
            /// <param name="sessionId">DA sess id</param>
            /// <param name="isHeadRecord">is head record</param>
            /// <param name="agentSid">SID of agent instance</param>
            /// <param name="timeZone">source data time zone</param>
            /// <param name="startTime">Session start time</param>
            /// <param name="timeStampOffset">src timestamp</param>
            /// <param name="userName">Standard mixed case username</param>
            /// <param name="unixName">unix name, may not be preserved in AD</param>
            /// <param name="displayName">guaranteed unique display name</param>
            /// <param name="isAdUser">Is this user defined in Active Directory</param>
            /// <param name="adUserSid">AD SID of user, if applicable</param>
            /// <param name="tty">tty</param>
            /// <param name="clientName">client display name</param>
            /// <param name="clientAddress">client ip address</param>
            /// <param name="state">State</param>
            /// <param name="endTime">session end time</param>
            /// <param name="type">session type</param>
            /// <param name="comment">comments</param>
            /// <param name="sessionURI">session URI</param>
            /// <param name="reviewStatus">review status</param>
            [SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "22#")]
            public Input(Guid zone, string machineName, string machineAddress, string machinePrincipal, Guid sessionId, bool isHeadRecord, byte[] agentSid, string timeZone, DateTime startTime, long timeStampOffset, string userName, string unixName, string displayName, bool isAdUser, byte[] adUserSid, string tty, string clientName, string clientAddress, short state, Nullable<DateTime> endTime, byte type, string comment, string sessionURI, byte reviewStatus)
            {
                // Assignment order does not matter here, since IsHeadRecord and SessionId are
                // swapped relative to the parameter list. Only the InputMapping attribute on each
                // field ties it to a parameter.
                this.Zone = zone;
                this.MachineName = machineName;
                this.MachineAddress = machineAddress;
                this.MachinePrincipal = machinePrincipal;
                this.IsHeadRecord = isHeadRecord;
                this.SessionId = sessionId;
                // The SID arrays are stored as given, so a null array reaches the parameter as
                // null. The procedure declares them as fixed-length binary of at most 85 bytes.
                this.AgentSid = agentSid;
                this.TimeZone = timeZone;
                this.StartTime = startTime;
                this.TimeStampOffset = timeStampOffset;
                this.UserName = userName;
                this.UnixName = unixName;
                this.DisplayName = displayName;
                this.IsAdUser = isAdUser;
                this.AdUserSid = adUserSid;
                this.Tty = tty;
                this.ClientName = clientName;
                this.ClientAddress = clientAddress;
                this.State = state;
                // EndTime is the only nullable value in the struct, which lets a session that is
                // still open be stored without an end time.
                this.EndTime = endTime;
                this.Type = type;
                this.Comment = comment;
                this.SessionURI = sessionURI;
                this.ReviewStatus = reviewStatus;
            }

            /// <summary>
            /// zone guid
            /// </summary>
            [InputMapping((int)Variables.Zone)]
            public Guid Zone;

            /// <summary>
            /// app serv name
            /// </summary>
            [InputMapping((int)Variables.MachineName)]
            public string MachineName;

            /// <summary>
            /// app serv addr
            /// </summary>
            [InputMapping((int)Variables.MachineAddress)]
            public string MachineAddress;

            /// <summary>
            /// kerb princ
            /// </summary>
            [InputMapping((int)Variables.MachinePrincipal)]
            public string MachinePrincipal;

            /// <summary>
            /// da sess id
            /// </summary>
            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;

            /// <summary>
            /// is head record
            /// </summary>
            [InputMapping((int)Variables.IsHeadRecord)]
            public bool IsHeadRecord;

            /// <summary>
            /// SID of agent instance
            /// </summary>
            [InputMapping((int)Variables.AgentSid)]
            public byte[] AgentSid;

            /// <summary>
            /// agent time zone
            /// </summary>
            [InputMapping((int)Variables.TimeZone)]
            public string TimeZone;

            /// <summary>
            /// session start time
            /// </summary>
            [InputMapping((int)Variables.StartTime)]
            public DateTime StartTime;

            /// <summary>
            /// src timestamp
            /// </summary>
            [InputMapping((int)Variables.TimeStampOffset)]
            public long TimeStampOffset;

            /// <summary>
            /// standard mixed case username
            /// </summary>
            [InputMapping((int)Variables.UserName)]
            public string UserName;

            /// <summary>
            /// unix name, may not be preserved in AD
            /// </summary>
            [InputMapping((int)Variables.UnixName)]
            public string UnixName;

            /// <summary>
            /// guaranteed unique display name
            /// </summary>
            [InputMapping((int)Variables.DisplayName)]
            public string DisplayName;

            /// <summary>
            /// Is this user defined in Active Directory
            /// </summary>
            [InputMapping((int)Variables.IsAdUser)]
            public bool IsAdUser;

            /// <summary>
            /// AD SID of user, if applicable
            /// </summary>
            [InputMapping((int)Variables.AdUserSid)]
            public byte[] AdUserSid;

            /// <summary>
            /// tty
            /// </summary>
            [InputMapping((int)Variables.Tty)]
            public string Tty;

            /// <summary>
            /// client display name
            /// </summary>
            [InputMapping((int)Variables.ClientName)]
            public string ClientName;

            /// <summary>
            /// client ip address
            /// </summary>
            [InputMapping((int)Variables.ClientAddress)]
            public string ClientAddress;

            /// <summary>
            /// state
            /// </summary>
            [InputMapping((int)Variables.State)]
            public short State;

            /// <summary>
            /// time when session was closed
            /// </summary>
            [InputMapping((int)Variables.EndTime)]
            public Nullable<DateTime> EndTime;

            /// <summary>
            /// session type
            /// </summary>
            [InputMapping((int)Variables.Type)]
            public byte Type;

            /// <summary>
            /// comments
            /// </summary>
            [InputMapping((int)Variables.Comment)]
            public string Comment;

            /// <summary>
            /// Session URI
            /// </summary>
            [InputMapping((int)Variables.SessionURI)]
            public string SessionURI;

            /// <summary>
            /// Session review status
            /// </summary>
            [InputMapping((int)Variables.ReviewStatus)]
            public byte ReviewStatus;
        }

        /// <summary>
        /// Params for output
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// da sess id
            /// </summary>
            [OutputMapping((int)Variables.Id, SqlDbType.Int)]
            public int Id;

            /// <summary>
            /// count
            /// </summary>
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Stored procedure body
        /// </summary>
        /// <param name="clientVersion">Version of client that is attempting to call this stored procedure</param>
        /// <param name="zone">Source zone GUID</param>
        /// <param name="machineName">App serv name</param>
        /// <param name="machineAddress">App serv addr</param>
        /// <param name="machinePrincipal">Kerb princ</param>
        /// <param name="sessionId">DA sess id</param>
        /// <param name="isHeadRecord">Is head record</param>
        /// <param name="agentSid">SID of agent instance</param>
        /// <param name="timeZone">Source data time zone</param>
        /// <param name="startTime">Session start time</param>
        /// <param name="timeStampOffset">Src timestamp</param>
        /// <param name="userName">Standard mixed case username</param>
        /// <param name="unixName">Unix name, may not be preserved in AD</param>
        /// <param name="displayName">Guaranteed unique display name</param>
        /// <param name="isAdUser">Is this user defined in active directory</param>
        /// <param name="adUserSid">AD SID of user, if applicable</param>
        /// <param name="tty">Tty</param>
        /// <param name="clientName">Client display name</param>
        /// <param name="clientAddress">Client ip address</param>
        /// <param name="state">State</param>
        /// <param name="endTime">Time when session was closed</param>
        /// <param name="type">Session type</param>
        /// <param name="comment">Comments</param>
        /// <param name="sessionURI">Session URI</param>
        /// <param name="reviewStatus">Session review status</param>
        /// <param name="id">DA sess id</param>
        /// <param name="count">Count</param>
        [SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "23#")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "reportingengine")]
        public static void StoredProcedure(string clientVersion, Guid zone, string machineName, string machineAddress, string machinePrincipal, Guid sessionId, bool isHeadRecord, [SqlFacet(MaxSize = 85, IsFixedLength = true)] byte[] agentSid, string timeZone, SqlDateTime startTime, long timeStampOffset, string userName, string unixName, string displayName, bool isAdUser, [SqlFacet(MaxSize = 85, IsFixedLength = true)] byte[] adUserSid, string tty, string clientName, string clientAddress, short state, [SqlFacet(IsNullable = true)] SqlDateTime endTime, byte type, string comment, string sessionURI, byte reviewStatus, out int id, out int count)
        {
            // This will throw if the version requested is out of range
            CheckVersion(clientVersion);

            // If our session doesn't exist yet (first time we saw a record), insert it.
            // Otherwise update it.
            // If we fail for some reason, return sessionid -1

            // Insert if not exists, update if exists
            string sql = Build(
                "IF NOT EXISTS(SELECT", Tables.Session.SessionId,
                "FROM", typeof(Tables.Session),
                "WHERE", Tables.Session.SessionId, "=", Variables.SessionId,
                ")",
                "BEGIN",
                "INSERT INTO", typeof(Tables.Session),
                "(", List(
                        Tables.Session.Zone,
                        Tables.Session.MachineName,
                        Tables.Session.MachineAddress,
                        Tables.Session.MachinePrincipal,
                        Tables.Session.SessionId,
                        Tables.Session.IsHeadRecord,
                        Tables.Session.AgentSid,
                        Tables.Session.TimeZone,
                        Tables.Session.StartTime,
                        Tables.Session.TimeStampOffset,
                        Tables.Session.UserName,
                        Tables.Session.UnixName,
                        Tables.Session.DisplayName,
                        Tables.Session.IsAdUser,
                        Tables.Session.AdUserSid,
                        Tables.Session.Tty,
                        Tables.Session.ClientName,
                        Tables.Session.ClientAddress,
                        Tables.Session.State,
                        Tables.Session.EndTime,
                        Tables.Session.Type,
                        Tables.Session.Comment,
                        Tables.Session.SessionURI,
                        Tables.Session.ReviewStatus),
                ") VALUES(",
                List(Variables.Zone,
                        Variables.MachineName,
                        Variables.MachineAddress,
                        Variables.MachinePrincipal,
                        Variables.SessionId,
                        Variables.IsHeadRecord,
                        Variables.AgentSid,
                        Variables.TimeZone,
                        Variables.StartTime,
                        Variables.TimeStampOffset,
                        Variables.UserName,
                        Variables.UnixName,
                        Variables.DisplayName,
                        Variables.IsAdUser,
                        Variables.AdUserSid,
                        Variables.Tty,
                        Variables.ClientName,
                        Variables.ClientAddress,
                        Variables.State,
                        Variables.EndTime,
                        Variables.Type,
                        Variables.Comment,
                        Variables.SessionURI,
                        Variables.ReviewStatus),
                ")",
                "END ELSE",
                "BEGIN",
                "UPDATE",
                typeof(Tables.Session),
                "SET",
                List(
                    ToSql(Tables.Session.UserName, "=", Variables.UserName),
                    ToSql(Tables.Session.ClientName, "=", Variables.ClientName),
                    ToSql(Tables.Session.State, "=", Variables.State),
                    ToSql(Tables.Session.EndTime, "=", Variables.EndTime),
                    ToSql(Tables.Session.Comment, "=", Variables.Comment),
                    ToSql(Tables.Session.SessionURI, "=", Variables.SessionURI),
                    ToSql(Tables.Session.ReviewStatus, "=", Variables.ReviewStatus)),
                "WHERE", Tables.Session.SessionId, "=", Variables.SessionId,
                "END",
                "SET", Variables.Count, "=@@ROWCOUNT",
                "SELECT", Variables.Id, "=$IDENTITY",
                "FROM", typeof(Tables.Session),
                "WHERE", Tables.Session.SessionId, "=", Variables.SessionId);

            // The batch checks for the session, then either inserts the full row or updates only
            // the user name, client name, state, end time, comment, URI and review status. Zone,
            // machine, start time, SIDs and the other identifying columns are written only on the
            // first insert. Count is set from @@ROWCOUNT before Id is set, because any later SET
            // statement resets @@ROWCOUNT. Moving the Id assignment first would leave Count
            // describing that SET rather than the insert or update.
            using (SqlCommand command = CreateCommand(sql))
            {
                // The nested DefineReferenceTableColumn calls work from the inside out. Parameters
                // builds the collection from the Input struct first, and each outer call then
                // applies one variable-to-column pairing to the result. Every input variable must
                // keep a pairing with its Session column.
                SqlParameterCollection parameters = command.Parameters;

                // Add inputs
                parameters.AddRange(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                    SqlHelper.DefineReferenceTableColumn(
                                Parameters(
                                    new Input(
                                        zone,
                                        machineName,
                                        machineAddress,
                                        machinePrincipal,
                                        sessionId,
                                        isHeadRecord,
                                        agentSid,
                                        timeZone,
                                        startTime.Value,
                                        timeStampOffset,
                                        userName,
                                        unixName,
                                        displayName,
                                        isAdUser,
                                        adUserSid,
                                        tty,
                                        clientName,
                                        clientAddress,
                                        state,
                                        (endTime.IsNull ? (Nullable<DateTime>)null : endTime.Value),
                                        type,
                                        comment,
                                        sessionURI,
                                        reviewStatus)),
                                Variables.Zone,
                                Tables.Session.Zone),
                    Variables.Zone,
                    Tables.Session.Zone),
                    Variables.MachineName,
                    Tables.Session.MachineName),
                    Variables.MachineAddress,
                    Tables.Session.MachineAddress),
                    Variables.MachinePrincipal,
                    Tables.Session.MachinePrincipal),
                    Variables.SessionId,
                    Tables.Session.SessionId),
                    Variables.IsHeadRecord,
                    Tables.Session.IsHeadRecord),
                    Variables.AgentSid,
                    Tables.Session.AgentSid),
                    Variables.TimeZone,
                    Tables.Session.TimeZone),
                    Variables.StartTime,
                    Tables.Session.StartTime),
                    Variables.TimeStampOffset,
                    Tables.Session.TimeStampOffset),
                    Variables.UserName,
                    Tables.Session.UserName),
                    Variables.UnixName,
                    Tables.Session.UnixName),
                    Variables.DisplayName,
                    Tables.Session.DisplayName),
                    Variables.IsAdUser,
                    Tables.Session.IsAdUser),
                    Variables.AdUserSid,
                    Tables.Session.AdUserSid),
                    Variables.Tty,
                    Tables.Session.Tty),
                    Variables.ClientName,
                    Tables.Session.ClientName),
                    Variables.ClientAddress,
                    Tables.Session.ClientAddress),
                    Variables.State,
                    Tables.Session.State),
                    Variables.EndTime,
                    Tables.Session.EndTime),
                    Variables.Type,
                    Tables.Session.Type),
                    Variables.Comment,
                    Tables.Session.Comment),
                    Variables.SessionURI,
                    Tables.Session.SessionURI),
                    Variables.ReviewStatus,
                    Tables.Session.ReviewStatus));

                // ExecuteAndSend runs the batch on the context connection and sends any results to
                // the caller. The output parameters only carry values after this call returns.
                SqlContext.Pipe.ExecuteAndSend(command);

                // Add outputs
                count = 0;
                // Both outputs get defaults before being read, because out parameters must be
                // assigned on every path. A caller therefore sees id as -1 whenever no row was
                // affected.
                id = -1;
                // Count is read first because it decides whether the identity is meaningful. For
                // example, an insert of a new session gives 1 and an update of an existing one
                // gives the number of rows matched by SessionId.
                SqlHelper.GetValue<int>(
                command,
                Variables.
                Count,
                ref count);

                // When count is 0, for example because the update matched no row, id stays at -1.
                // Id is looked up from the session row by SessionId, so it holds the identity of
                // the inserted or the existing session.
                if (count > 0)
                {
                    // Id is read only after a row was affected, so it reflects the identity
                    // of the session row. In every other case the -1 default is what is
                    // returned.
                    SqlHelper.GetValue<int>(
                    command,
                    Variables.
                    Id,
                    ref id);
                }
            }
        }
    }
}
