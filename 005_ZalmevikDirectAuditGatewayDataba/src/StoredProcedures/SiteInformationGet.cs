namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;
    using System.Security.Principal;
    using Zalmevik.DirectAudit.GatewayDatabase.Tables;

    /// <summary>
    /// Stored procedure to get site name and forest name.
    /// </summary>
    public class SiteInformationGet : GatewayStoredProcedure<SiteInformationGet, SiteInformationGet.Input, SiteInformationGet.Output, SiteInformationGet.Variables>
    {
        /// <summary>
        /// This method runs the SP.
        /// </summary>
        /// <param name="clientVersion">This input parameter is the version of database to be used for database upgrade if necessary.</param>
        /// <param name="siteAndForest">This output parameter returns the site name and forest name.</param>
        /// <param name="count">This output parameter returns the number of rows found.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, out string siteAndForest, out int count)
        {
            // The version check runs before anything else, so an unsupported client fails without
            // touching the database or its outputs.
            CheckVersion(clientVersion);

            // Outputs are reset first so a caller never sees stale values when the property is
            // missing or the query fails.
            siteAndForest = string.Empty;
            count = 0;

            // @@ROWCOUNT is read straight after the SELECT, so it holds the number of matching
            // extended properties: 0 when the property was never set, 1 when it exists.
            var sql = StoredProcedure<SiteInformationGet, Input, Output, Variables>.Build(
                "SELECT", Variables.SiteAndForest, "= CONVERT(NVARCHAR(255), value) FROM sys.extended_properties WHERE name =", QuoteCharUnicode("Zalmevik.SiteAndForest"), "SET", Variables.Count, "=@@ROWCOUNT");

            try
            {
                using (var command = StoredProcedure<SiteInformationGet, Input, Output, Variables>.CreateCommand(sql))
                {
                    command.Parameters.AddRange(StoredProcedure<SiteInformationGet, Input, Output, Variables>.Parameters(new Input()));
                    SqlContext.Pipe.ExecuteAndSend(command);

                    SqlHelper.GetValue(command, Variables.Count, ref count);
                    // The name is copied out only when exactly one row matched; otherwise
                    // siteAndForest stays empty and count tells the caller why.
                    if (count == 1)
                    {
                        SqlHelper.GetValue(command, Variables.SiteAndForest, ref siteAndForest);
                    }
                }
            }
            catch (SqlException ex)
            {
                // Only SqlException is converted into a procedure error; any other exception
                // propagates unchanged.
                RaiseError(ex);
            }
        }

        /// <summary>
        /// Define the stored procedure output parameters
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Output: [SiteAndForest] of type [nvarchar](255).
            /// </summary>
            [OutputMapping(0, SqlDbType.NVarChar, 255)]
            public string SiteAndForest;

            /// <summary>
            /// Output: [Count] of type [int].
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
            /// Mapping: <c>@SiteAndForest</c> (<see cref="System.Data.SqlDbType.NVarChar"/>) of size <c>255</c>.<para/>
            /// Direction: <c>Output</c>.
            /// </summary>
            [Variable(Direction.Output)]
            SiteAndForest,

            /// <summary>
            /// Mapping: <c>@Count</c> (<see cref="System.Data.SqlDbType.Int"/>).<para/>
            /// Direction: <c>Output</c>.
            /// </summary>
            [Variable(Direction.Output)]
            Count
        }
        public struct Input { }
    }
}
