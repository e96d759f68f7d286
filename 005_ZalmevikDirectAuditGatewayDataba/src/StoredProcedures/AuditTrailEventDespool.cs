/*
 * Moves events queued in the local spool table into the audit store database, one stored-procedure
 * call per row, and then deletes the rows that were accepted. A row count on the context
 * connection ends the call early when the spool is empty, and the call also ends early when no
 * audit store database is configured. Each spooled row is read over a second context connection
 * and passed to the remote AuditTrailEventAdd procedure. The primary keys of rows that report
 * status 0 are collected into a single DELETE statement. SQL errors during upload and delete are
 * swallowed, so rows added before a failure are still removed and the others remain in the spool
 * table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Provides the AuditTrailEventDespool stored procedure.
    /// </summary>
    public partial class AuditTrailEventDespool : GatewayStoredProcedure<AuditTrailEventDespool, AuditTrailEventDespool.Input, AuditTrailEventDespool.Output, AuditTrailEventDespool.Variables>
    {
        /// <summary>
        /// Try spooling events to the audit store database specified in <see cref="Tables.GatewayConfigSetting"/>.
        /// </summary>
        /// <remarks>
        /// Version history.
        /// 
        /// 1.1	Added EventCount to AuditTrailEventAdd stored procedure call.
        /// </remarks>
        [SqlProcedure(Name = "AuditTrailEventDespool")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion)
        {
            // Get the number of events in the audit trail event.
            int eventCount = 0;

            int auditStoreID;
            // Holds the status of the latest AuditTrailEventAdd call. It is overwritten for every
            // row, so only the current row's value decides whether that row's key is collected.
            int addStatus = -1;

            // Holds the start of the DELETE statement. Keys of successfully added rows are
            // appended, separated by commas, and the closing parenthesis is added just before the
            // statement runs. For example, keys 7 and 9 end the statement with "IN (7,9)".
            string commaSeparatedTablePrimaryKeysOfAddedEvents =
                Build(
                "DELETE FROM ", typeof(AuditTrailSpoolEvents),
                "WHERE", AuditTrailSpoolEvents.Id,
                "IN (");
            // Counts successful adds. It decides whether a comma goes before the next key and
            // whether the DELETE runs at all.
            int numberOfAddedEvents = 0;

            // The count serves only the empty check and the trace message. It does not limit how
            // many rows are read later.
            string getSpoolEvents = "SELECT COUNT(*) FROM AuditTrailSpoolEvents";

            using (SqlConnection dbConnection = new SqlConnection("context connection=true"))
            {
                dbConnection.Open();

                using (SqlCommand getSpoolEventsCommand = SqlHelper.CreateCommand(dbConnection, getSpoolEvents))
                {
                    // Here wants to use ExecuteScalar() which can cut down the time.
                    // However, it seems that user doesn't have enough privilege to execute this
                    // within the context connection.
                    using (SqlDataReader dbReader = getSpoolEventsCommand.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        // COUNT(*) returns exactly one row, so the result of Read is not checked
                        // and the value is cast straight to int.
                        dbReader.Read();
                        eventCount = (int)dbReader[0];
                    }

                    // If there aren't events to despool, just close
                    if (eventCount == 0)
                    {
                        SqlTrace.Trace(dbConnection, "AuditTrailEventDespool: Nothing to despool.");
                        return;
                    }
                    else
                    {
                        SqlTrace.Trace(dbConnection, "AuditTrailEventDespool: {0} events to despool.", eventCount);
                    }
                }
            }

            auditStoreID = AuditTrailEventUtil.GetAssociatedAuditStoreDatabase();
            // Without a configured audit store database the procedure returns silently, and all
            // spooled events stay where they are.
            if (auditStoreID == 0)
            {
                return;
            }

            // A SqlException anywhere in this block ends the upload early. The empty catch below
            // swallows it, so the delete step still runs for rows already added.
            try
            {
                using (SqlConnection connection = new SqlConnection(
                    GetAuditStoreDatabaseConnectionString(auditStoreID)))
                {
                    // Open the connection against external database.
                    // The connection is closed automatically when this block is leaved.
                    connection.Open();

                    // Create a command to invoke the procedure
                    const string procedureName = "AuditTrailEventAdd";
                    // The order must match the first ten columns of the SELECT below, because
                    // values are bound by column index. The eleventh column, Id, is read
                    // separately.
                    string[] parameterNames = new string[]
                        {
                            "@EventTime",
                            "@Machine",
                            "@Username",
                            "@UserSid",
                            "@SessionID",
                            "@Product",
                            "@Category",
                            "@EventID",
                            "@ParameterString",
                            "@ProcessSessionId"
                        };

                    using (SqlCommand procedureCommand = CreateCommand(connection, procedureName, true))
                    {
                        // This is doubled-sized connection since the ExecuteReader()
                        // in procedure requires another connection.
                        // Ref: http://msdn.microsoft.com/en-us/library/system.data.sqlclient.sqlconnection.connectionstring(VS.80).aspx
                        // See "context connection".
                        using (SqlConnection dbConnection = new SqlConnection("context connection=true"))
                        {
                            dbConnection.Open();

                            // Retrieve all of the events so far in the audit store.
                            // It's not a significant performance regresion in real-world scenarios.
                            try
                            {
                                // The column list pairs with parameterNames by position. Id comes
                                // last, at index parameterNames.Length, which is 10 here.
                                getSpoolEvents = Build(
                                    "SELECT ",
                                    List(
                                        AuditTrailSpoolEvents.EventTime,
                                        AuditTrailSpoolEvents.Machine,
                                        AuditTrailSpoolEvents.Username,
                                        AuditTrailSpoolEvents.UserSid,
                                        AuditTrailSpoolEvents.SessionID,
                                        AuditTrailSpoolEvents.Product,
                                        AuditTrailSpoolEvents.Category,
                                        AuditTrailSpoolEvents.EventID,
                                        AuditTrailSpoolEvents.Parameters,
                                        AuditTrailSpoolEvents.ProcessSessionId,
                                        AuditTrailSpoolEvents.Id),
                                    "FROM", typeof(AuditTrailSpoolEvents));

                            SqlCommand getSpoolEventsCommand = SqlHelper.CreateCommand(dbConnection, getSpoolEvents);
                            SqlDataReader reader = getSpoolEventsCommand.ExecuteReader();

                            // ProcessSessionId must have default value so that the SP call will successfully finish.
                            while (reader.Read())
                            {
                                // Parameters are cleared and rebuilt for every row, so both output
                                // parameters must also be added again each time.
                                procedureCommand.Parameters.Clear();
                                for (int index = 0; index < parameterNames.Length; index++)
                                {
                                    procedureCommand.Parameters.Add(new SqlParameter(parameterNames[index], reader[index]));
                                }
                                // Id is the column right after the ten bound values, at index 10.
                                // It is kept so the row can be deleted if the add succeeds.
                                int primaryKeyOfEvent = (int)reader[parameterNames.Length];

                                SqlParameter outputStatus = new SqlParameter("@Status", SqlDbType.Int);
                                outputStatus.Direction = ParameterDirection.Output;
                                procedureCommand.Parameters.Add(outputStatus);
                                // @Count is added as an output alongside @Status, but only @Status
                                // is read back.
                                procedureCommand.Parameters.Add(new SqlParameter("@Count", SqlDbType.Int){Direction = ParameterDirection.Output});

                                procedureCommand.ExecuteNonQuery();
                                // Only a status of 0 counts as added. Any other status leaves the
                                // row in the spool table, because its key is never appended.
                                addStatus = (int)procedureCommand.Parameters["@Status"].Value;

                                // If the procedure succeeded, add the primary key to delete.
                                if (addStatus == 0)
                                {

                                    // The post-increment compares the old count. The first success
                                    // sees 0 and adds no comma, while later successes see 1 or
                                    // more and add a comma before the key.
                                    if (numberOfAddedEvents++ != 0)
                                    {
                                        commaSeparatedTablePrimaryKeysOfAddedEvents += ",";
                                    }
                                    commaSeparatedTablePrimaryKeysOfAddedEvents += primaryKeyOfEvent.ToString();
                                }
                            }
                            }
                            catch (SqlException exception)
                            {
                                // The error is traced on the context connection and rethrown to
                                // the outer handler, which swallows it.
                                SqlTrace.Trace(dbConnection, "Database error when uploading audit trail event - {0}", exception.ToString());
                                throw;
                            }
                        }
                    }
                }
            }
            catch (SqlException)
            {
            }

            // Remove the rows we've inserted so far.
            if (numberOfAddedEvents > 0)
            {
                // The delete is best effort. A SqlException here is swallowed, leaving those rows
                // in the spool table even though they were already added to the audit store.
                try
                {
                    using (SqlConnection dbConnection = new SqlConnection("context connection=true"))
                    {
                        dbConnection.Open();

                        // The list is closed only when at least one key exists, so the statement
                        // never ends with an empty "IN ()".
                        commaSeparatedTablePrimaryKeysOfAddedEvents += ")";
                        using (SqlCommand deleteSpoolEventsCommand = SqlHelper.CreateCommand(dbConnection, commaSeparatedTablePrimaryKeysOfAddedEvents))
                        {
                            SqlTrace.Trace(dbConnection, "Deleting {0} spooled audit trail events.", numberOfAddedEvents);
                            deleteSpoolEventsCommand.ExecuteNonQuery();
                        }
                    }
                }
                catch (SqlException)
                {
                }
            }
        }
        /// <summary>
        /// The procedure takes no mapped inputs and gives the base class no outputs or variables,
        /// so these types are empty.
        /// </summary>
        public struct Input { }
        public struct Output { }
        public enum Variables { }
    }
}
