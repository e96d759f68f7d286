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
    /// This stored procedure removes a license for the specified 
    /// license key.
    /// </summary>
    public class LicenseRemove : GatewayStoredProcedure<LicenseRemove, LicenseRemove.Input, LicenseRemove.Output, LicenseRemove.Variables>
    {
        /// <summary>
        /// Required empty parameterless constructor that the compiler
        /// expects to be in place.  This is generally not necessary
        /// since there are other constructors, but it's required here
        /// as a workaround for a bug in the generics because compile.
        /// </summary>
        public LicenseRemove()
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
                // The key is stored exactly as given; no trimming or case folding happens on this
                // side, so callers must normalize it first.
                this.LicenseKey = licenseKey;
            }
        }

        /// <summary>
        /// Output results.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Holds the total number of rows that were affected by the change.
            /// </summary>
            [OutputMapping(1, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// The variables that will be used within the Transact SQL Stored
        /// Procedure that is written for this .NET stored procedure.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// Each Variable entry pairs by name with an Input or Output field; the Input field's
            /// mapping index 0 and the Output's index 1 fix the parameter order that the generated
            /// SQL expects.
            /// </summary>
            [Variable(Direction.Input)]
            LicenseKey,
            [Variable(Direction.Output)]
            Count
        };

        /// <summary>
        /// The .NET stored procedure entry for removing a license for
        /// the specified license key.
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            string licenseKey,
            out int count)
        {
            // check client version compatibility
            CheckVersion(clientVersion);

            // check required rights
            if (!CanManageLicense)
            {
                // This call is expected to stop the procedure; if it ever returned, the delete
                // below would run for a caller without license rights.
                RaiseUnauthorizedException("You have no permission to execute LicenseRemove stored procedure.");
            }

            // SQL command text for removing the license
            // note, that the license key is /not/ trimmed here because we completely rely in upper layer to do so
            String sqlText = Build(
                "DELETE FROM", typeof(License),
                "WHERE", License.LicenseKey, "=", Variables.LicenseKey,
                "SET", Variables.Count, "=@@ROWCOUNT"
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

                // The out parameter must be assigned before the read below, so it starts at zero;
                // if the output variable comes back empty, the count stays zero.
                count = default(int);

                // we want to obtain the updated values by the SQL execution
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }

            // Only update last-update time when data is changed
            if (count > 0)
            {
                // Skipping the timestamp when nothing was deleted keeps a delete of a missing or
                // mistyped key from looking like a data change. For example, a key that matches no
                // row gives @@ROWCOUNT 0 and no update.
                SetInstallationLastUpdate();
            }
        }
    }
}
