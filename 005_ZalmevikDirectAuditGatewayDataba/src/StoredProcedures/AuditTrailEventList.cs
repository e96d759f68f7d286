/*
 * Lists audit trail events by running the AuditTrailEventList procedure in the audit store
 * database with the caller's locale, product and category. After the version check it rejects a
 * category given without a product, and it rejects a missing audit store database, reporting both
 * through RaiseError. The command is run through Execute, and SQL errors are also passed to
 * RaiseError. Output describes the columns of the returned rows.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Provides the AuditTrailEventList stored procedure.
    /// </summary>
    public class AuditTrailEventList : GatewayStoredProcedure<AuditTrailEventList, AuditTrailEventList.Input, AuditTrailEventList.Output, AuditTrailEventList.Variables>
    {
        /// <summary>
        /// Provides the AuditTrailEventList stored procedure.
        /// </summary>
        [SqlProcedure(Name = "AuditTrailEventList")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            [SqlFacet(IsNullable = true)]
            int locale,
            [SqlFacet(IsNullable = true)]
            string product,
            [SqlFacet(IsNullable = true)]
            string category)
        {
            // Check the version number.
            CheckVersion(clientVersion);

            // Check if category is specified when product is missing
            if (string.IsNullOrEmpty(product) && !string.IsNullOrEmpty(category))
            {
                // Filtering by category needs a product. A product without a category, or neither
                // of them, is allowed.
                RaiseError(ErrorState.InvalidData, "Requires product specification when category is specified.");
            }

            int auditStoreID = AuditTrailEventUtil.GetAssociatedAuditStoreDatabase();
            // Zero means no audit store database is configured for this installation.
            if (auditStoreID == 0)
            {
                RaiseError(ErrorState.NoAuditStoreFound, "Cannot find any configured Audit Store database for this installation.");
            }

            try
            {
                using (SqlConnection connection = new SqlConnection(
                    GetAuditStoreDatabaseConnectionString(auditStoreID)))
                {
                    // Open the connection against external database.
                    // The connection is closed automatically when this block is leaved.
                    connection.Open();

                    // Create a command to invoke the procedure
                    using (SqlCommand command = CreateCommand(connection, "AuditTrailEventList", true))
                    {
                        command.Parameters.Add(new SqlParameter("@Locale", locale));
                        // A null product or category is sent as DBNull, so the inner procedure
                        // receives NULL rather than a parameter that was not supplied.
                        command.Parameters.Add(new SqlParameter("@Product", product ?? (object)DBNull.Value));
                        command.Parameters.Add(new SqlParameter("@Category", category ?? (object)DBNull.Value));

                        // The outer stored procedure excetute the inner stored procedure.
                        Execute(command);
                    }
                }
            }
            catch (SqlException exception)
            {
                // SqlExceptions from connecting or from the inner procedure are handed to
                // RaiseError.
                RaiseError(exception);
            }
        }

        /// <summary>
        /// The InputMapping indices match the Variables values of the three filters. This procedure
        /// has no status output, only result columns.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public int Locale;
            [InputMapping(1)]
            public string Product;
            [InputMapping(2)]
            public string Category;

            public Input(int locale, string product, string category)
            {
                Locale = locale;
                Product = product;
                Category = category;
            }
        }

        /// <summary>
        /// Maps each returned event row: the event's name, category, time, machine, user name and
        /// SID, session and format string.
        /// </summary>
        public struct Output
        {
            [ColumnMapping]
            public string Name;
            [ColumnMapping]
            public string CategoryName;
            [ColumnMapping]
            public DateTime EventTime;
            [ColumnMapping]
            public string Machine;
            [ColumnMapping]
            public string Username;
            [ColumnMapping]
            public byte[] UserSid;
            [ColumnMapping]
            public Guid SessionID;
            [ColumnMapping]
            public string FormatString;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            Locale = 0,
            [Variable(Direction.Input)]
            Product = 1,
            [Variable(Direction.Input)]
            Category = 2,
        }
    }
}
