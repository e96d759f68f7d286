namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;
    using Tables;

    /// <summary>
    /// Read-only check for a stored license key; unlike LicenseRemove, it has no rights check, so
    /// any caller that passes the version check can use it.
    /// </summary>
    public class LicenseExists : GatewayStoredProcedure<LicenseExists, LicenseExists.Input, LicenseExists.Output, LicenseExists.Variables>
    {
        /// <summary>
        /// Required empty parameterless constructor that the compiler
        /// expects to be in place.  This is generally not necessary
        /// since there are other constructors, but it's required here
        /// as a workaround for a bug in the generics because compile.
        /// </summary>
        public LicenseExists()
        {
            // nothing to do
        }

        /// <summary>
        /// Input parameters. 
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// The License Key that holds unique license information.
            /// </summary>
            [InputMapping(0)]
            public string LicenseKey;

            /// <summary>
            /// Input parameter constructor.
            /// </summary>
            /// <param name="licenseKey">
            /// The License Key that holds unique license information
            /// </param>
            public Input(string licenseKey)
            {
                // The key is compared exactly as passed; callers must trim or normalize it the
                // same way they did when it was stored.
                this.LicenseKey = licenseKey;
            }
        }

        /// <summary>
        /// Output results.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Indicates whether a license exists for the license key.
            /// </summary>
            [OutputMapping(1, SqlDbType.Bit)]
            public Boolean Exists;
        }

        /// <summary>
        /// The variables that will be used within the Transact SQL Stored
        /// Procedure that is written for this .NET stored procedure.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// Input and output variables map by name to the Input field at index 0 and the Output
            /// field at index 1; keep the names and indexes in step.
            /// </summary>
            [Variable(Direction.Input)]
            LicenseKey,
            [Variable(Direction.Output)]
            Exists,
        }

        /// <summary>
        /// The .NET stored procedure entry for checking whether a license
        /// exists for the specified license key.
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            string licenseKey,
            out Boolean exists)
        {
            // check client version compatibility
            CheckVersion(clientVersion);

            // SQL command text for checking the license
            // note, that the license key is /not/ trimmed here because we completely rely in upper layer to do so
            String sqlText = Build(
                    "IF EXISTS(SELECT", License.LicenseKey,
                    "FROM", typeof(License),
                    "WHERE", License.LicenseKey, "=", Variables.LicenseKey, ")",
                    "SET", Variables.Exists, "=", "1",
                    "ELSE",
                    "SET", Variables.Exists, "=", "0"
                    );

            // return the SqlCommand object containing the T-SQL text
            // for the stored procedure and the database connection
            // and we can extend this later to support detecting
            // whether or not we're operating in unit testing
            using (SqlCommand command = CreateCommand(sqlText))
            {
                // instantiate the input structure with the command
                // parameters we'll want to send the T-SQL
                Input input = new Input(licenseKey);

                // populate the parameters for the SqlCommand object which
                // specifically manages the SQL execution
                command.Parameters.AddRange(Parameters(input));

                // execute the SQL query
                SqlContext.Pipe.ExecuteAndSend(command);

                // The default is false, and that value is kept if the output variable is not read
                // back.
                exists = default(Boolean);

                // we want to obtain the updated values by the SQL execution
                SqlHelper.GetValue(command, Variables.Exists, ref exists);
            }
        }
    }
}
