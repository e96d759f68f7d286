namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System.Data;
    using System.Data.SqlClient;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;
    using System.Security.Principal;

    /// <summary>
    /// Stored procedure to add external database user accounts.
    /// </summary>
    public class UserAccountAdd : GatewayStoredProcedure<UserAccountAdd, UserAccountAdd.Input, UserAccountAdd.Output, UserAccountAdd.Variables>
    {
        /// <summary>
        /// This method runs the SP.
        /// </summary>
        /// <param name="clientVersion">This input parameter is the version of database to be used for database upgrade if necessary.</param>
        /// <param name="username">Name of the SQL login or Windows domain login to be granted database user access.</param>
        /// <param name="count">This output parameter returns the number of rows added.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string username, out int count)
        {
            // Adding accounts requires the SQL-login management permission, checked after the
            // version.
            CheckVersion(clientVersion);

            if (!CanManageSQLLogin)
            {
                RaiseUnauthorizedException("You have no permission to execute UserAccountAdd stored procedure.");
            }

            // The single name is wrapped in an array for the batch routine, and count is whatever
            // that routine reports.
            count = UserAccountsAdd.Process(new[] { username });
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
                // UserName is the only input, at mapping position 0.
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
