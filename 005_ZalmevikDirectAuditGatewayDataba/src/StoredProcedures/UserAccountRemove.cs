namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System.Data;
    using System.Data.SqlClient;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;
    using System.Security.Principal;

    /// <summary>
    /// Stored procedure to remove external database user accounts.
    /// </summary>
    public class UserAccountRemove : GatewayStoredProcedure<UserAccountRemove, UserAccountRemove.Input, UserAccountRemove.Output, UserAccountRemove.Variables>
    {
        /// <summary>
        /// This method runs the SP.
        /// </summary>
        /// <param name="clientVersion">This input parameter is the version of database to be used for database upgrade if necessary.</param>
        /// <param name="username">Name of the SQL login or Windows domain login to be removed from database users.</param>
        /// <param name="count">This output parameter returns the number of rows removed.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string username, out int count)
        {
            // Removal needs the same SQL-login permission as adding.
            CheckVersion(clientVersion);

            if (!CanManageSQLLogin)
            {
                RaiseUnauthorizedException("You have no permission to execute UserAccountRemove stored procedure.");
            }

            // raiseError is true here, so failures surface to the caller and removing the database
            // owner raises an error.
            count = Process(username, true);
        }

        /// <summary>
        /// Resolves a SID to a login name and removes that user, with errors suppressed; it returns
        /// 0 when the SID cannot be resolved.
        /// </summary>
        internal static int Process(byte[] trusteeSid)
        {
            int result = 0;
            string username = null;

            // The SID is formatted once for trace messages.
            var list = StoredProcedure<UserAccountRemove, Input, Output, Variables>.List(trusteeSid);

            var sql = StoredProcedure<UserAccountRemove, Input, Output, Variables>.Build("SET @username = CAST(SUSER_SNAME(", trusteeSid, ") AS sysname)");
            using (var command = StoredProcedure<UserAccountRemove, Input, Output, Variables>.CreateCommand(sql))
            {
                SqlParameter param = new SqlParameter("@username", SqlDbType.NVarChar, 128);
                param.Direction = ParameterDirection.Output;
                command.Parameters.Add(param);

                // SUSER_SNAME returns NULL for an unknown SID, and that arrives here as a null
                // username.
                SqlContext.Pipe.ExecuteAndSend(command);
                username = command.Parameters["@username"].Value as string;
                SqlTrace.Trace(command.Connection, "User name of {0}: {1}", list, username);
            }

            if (!string.IsNullOrEmpty(username))
            {
                result = Process(username, false);
            }
            else
            {
                // The SID stays in the trace output, so an unresolved removal leaves a record.
                SqlTrace.Trace(new SqlConnection(), "Failure in remove user account with SID {0} because the username cannot be resolved.", list);
            }

            return result;
        }

        internal static int Process(string username, bool raiseError)
        {
            int result = 0;

            // Count and @dbOwner are set to 0 before the owner test, so the outputs stay defined
            // whatever branch runs.
            string sql = StoredProcedure<UserAccountRemove, Input, Output, Variables>.Build(
                "SET", Variables.Count, "= 0",
                "SET @dbOwner = 0",
                "IF NOT EXISTS(SELECT owner_sid FROM sys.databases WHERE name = DB_NAME() AND owner_sid = suser_sid(", Variables.UserName, "))",
                "BEGIN",
                raiseError ? "" : "BEGIN TRY",
                "EXEC sp_droprolemember 'user',", Variables.UserName,
                "SET", Variables.Count, "= @@ROWCOUNT",
                string.Format("DROP USER [{0}]", (username ?? string.Empty).Replace("]", "]]")),
                raiseError ? "" : "END TRY BEGIN CATCH END CATCH",
                "END",
                "ELSE",
                "BEGIN",
                "SET @dbOwner = 1",
                "END"
            );

            using (var command = StoredProcedure<UserAccountRemove, Input, Output, Variables>.CreateCommand(sql))
            {
                SqlParameter param = new SqlParameter("@dbOwner", SqlDbType.Int);
                param.Direction = ParameterDirection.Output;
                command.Parameters.Add(param);

                command.Parameters.AddRange(StoredProcedure<UserAccountRemove, Input, Output, Variables>.Parameters(new Input(username)));

                SqlContext.Pipe.ExecuteAndSend(command);
                
                // @dbOwner is 1 only when the named login owns the database, in which case nothing
                // was dropped.
                int dbOwner = (int)command.Parameters["@dbOwner"].Value;
                // The owner error is raised only in raiseError mode; the SID path reports an owner
                // as 0 rows removed.
                if (raiseError && dbOwner == 1)
                {
                    RaiseInvalidDatabaseOwnerRemoveException();
                }
                SqlHelper.GetValue(command, Variables.Count, ref result);
            }

            return result;
        }

        /// <summary>
        /// Define the stored procedure input parameters.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Input: [UserName] of type [nvarchar](128).
            /// </summary>
            [InputMapping(0)]
            public string UserName;

            /// <summary>
            /// Initializes a new instance of the <see cref="Input"/> structure.
            /// </summary>
            public Input(string username)
            {
                this.UserName = username;
            }
        }

        /// <summary>
        /// Define the stored procedure output parameters
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Output: [count] of type [int].
            /// </summary>
            [OutputMapping(1, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Identifies the variables that are used by the stored procedure.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// Mapping: <c>@UserName</c> (<see cref="System.Data.SqlDbType.NVarChar"/>) of size <c>128</c>.<para/>
            /// Direction: <c>Input</c>.
            /// </summary>
            [Variable(Direction.Input)]
            UserName,

            /// <summary>
            /// Mapping: <c>@Count</c> (<see cref="System.Data.SqlDbType.Int"/>).<para/>
            /// Direction: <c>Output</c>.
            /// </summary>
            [Variable(Direction.Output)]
            Count
        }
    }
}
