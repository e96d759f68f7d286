namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    /// <summary>
    /// Test whether the server accepts SQL Server authentication (mixed authentication mode).
    /// </summary>
    public partial class IsSqlServerAuthenticationEnabled : ReportingStoredProcedure<IsSqlServerAuthenticationEnabled, IsSqlServerAuthenticationEnabled.Input, IsSqlServerAuthenticationEnabled.Output, IsSqlServerAuthenticationEnabled.Variables>
    {
        public struct Input { }
        /// <summary>
        /// On condition that the client version is correct, return whether the server accepts SQL Server authentication.
        /// </summary>
        /// <param name="clientVersion">Client version string of the PowerShell hosting this stored procedure.</param>
        /// <param name="result">To receive whether SQL Server authentication is enabled.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "reportingengine")]
        public static void StoredProcedure(string clientVersion, out bool result)
        {
            // CheckVersion runs before any SQL is built, so a client with a mismatched version
            // gets no query executed at all.
            CheckVersion(clientVersion);
            // IsIntegratedSecurityOnly is 1 when only Windows authentication is allowed, so the
            // bitwise NOT turns it into true exactly when SQL logins are also accepted.
            var sql = Build("SELECT", Variables.Result, "= ~CAST( SERVERPROPERTY('IsIntegratedSecurityOnly') AS BIT)");
            using (var command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input()));
                // Send the first result set back to the client.
                SqlContext.Pipe.ExecuteAndSend(command);
                // Preset so the out parameter has a defined value if the variable cannot be read
                // back.
                result = false;
                SqlHelper.GetValue(command, Variables.Result, ref result);
            }
        }
        #region Nested Type: Output
        /// <summary>
        /// Schema of the output table in this stored procedure.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// The output column is bound by the Result variable's ordinal, so reordering the
            /// Variables enum changes the mapping.
            /// </summary>
            [OutputMapping((int)Variables.Result, SqlDbType.Bit)]
            public bool Result;
        }
        #endregion
        #region Nested Type: Variables
        /// <summary>
        /// Parameters to this stored procedure.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// Output direction is what lets the value assigned inside the SELECT be read back
            /// after execution.
            /// </summary>
            [Variable(Direction.Output)]
            Result,
        }
        #endregion
    }
}
