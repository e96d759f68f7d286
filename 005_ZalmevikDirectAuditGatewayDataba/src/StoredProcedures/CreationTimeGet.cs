namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;
    using Tables;

    /// <summary>
    /// Reports when this database's CLR assembly was installed, read from sys.assemblies; it takes
    /// no input and has no rights check.
    /// </summary>
    public class CreationTimeGet : GatewayStoredProcedure<CreationTimeGet, CreationTimeGet.Input, CreationTimeGet.Output, CreationTimeGet.Variables>
    {
        /// <summary>
        /// Output results.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Holds the .NET assembly compiled CLR creation time from the vault in UTC time.
            /// </summary>
            [OutputMapping(0, SqlDbType.DateTime)]
            public System.DateTime CreationTime;
        }

        /// <summary>
        /// The variables that will be used within the Transact SQL Stored
        /// Procedure that is written for this .NET stored procedure.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Output)]
            CreationTime
        };

        /// <summary>
        /// The .NET stored procedure entry point for getting creation time of Gateway Database CLR assembly in UTC time.
        /// </summary>
        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure (
            string clientVersion,
            out System.DateTime creationTime)
        {
            // check client version compatibility
            CheckVersion(clientVersion);

            // The LIKE prefix can match more than one assembly; a SELECT that assigns to a
            // variable keeps the value from the last row it reads, and no order is given.
            string sqlText =
                " SELECT  @CreationTime  =  sys.assemblies.create_date"
                + " FROM sys.assemblies"
                + " WHERE sys.assemblies.name LIKE 'Zalmevik.DirectAudit.GatewayDatabase%' "
                ;

            // return the SqlCommand object containing the T-SQL text
            // for the stored procedure and the database connection
            // and we can extend this later to support detecting
            // whether or not we're operating in unit testing
            using (SqlCommand command = CreateCommand(sqlText))
            {

                // populate the parameters for the SqlCommand object which
                // specifically manages the SQL execution
                command.Parameters.AddRange(
                    new SqlParameter[] {
                        OutputParameter(
                            "@CreationTime",                            // Name
                            SqlDbType.DateTime,                         // Type
                            0                                           // Length - not needed for non-string data types
                        ),
                    }
                );

                // execute the SQL query
                SqlContext.Pipe.ExecuteAndSend(command);

                // SqlDateTime.MinValue, 1753-01-01, is the fallback when no assembly matches the
                // name; it is also the smallest value a SQL datetime can hold.
                creationTime = System.Data.SqlTypes.SqlDateTime.MinValue.Value;
                // we want to obtain the updated values by the SQL execution
                SqlHelper.GetValue(command, Variables.CreationTime, ref creationTime);
                // SQL Server reports create_date in server local time; ToUniversalTime treats the
                // value as local time of the machine running this code and converts it to UTC. An
                // unmatched MinValue is shifted by the same offset.
                creationTime = creationTime.ToUniversalTime();
            }
        }
        public struct Input { }
    }
}
