/*
 * Ranks the most frequent text values found in one audit store database. The procedure looks up
 * that database's connection string by id over the context connection and opens a separate
 * connection to it. It then runs a query that counts each distinct command, module, event text,
 * user name, machine name and session comment, and sums the counts per text. Rows are copied one
 * at a time into a single SqlDataRecord and sent through the pipe, so the result set must be
 * started before the first row and ended only when no error occurred. Execute is the client-side
 * counterpart that calls the procedure by name and yields typed rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Transactions;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Return all command records whose priority is great than 0
    /// </summary>
    [ContainsStoredProcedure]
    public class AuditStoreQuickList
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            DatabaseId,

            [Variable(Direction.Input)]
            Priority
        }

        public struct Input
        {
            [InputMapping(0)]
            public int DatabaseId;
        }

        /// <summary>
        /// Each row from the procedure has two columns, Text and priority, which Execute reads at
        /// ordinals 0 and 1.
        /// </summary>
        public struct Output
        {
            [ColumnMapping]
            public string Text;

            [OutputMapping(1, SqlDbType.Int)]
            public int Priority;
        }

        /// <summary>
        /// Caps the number of rows returned, because it is written into the TOP clause of the final
        /// SELECT.
        /// </summary>
        public const int MaxLength = 1000;

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = "AuditStoreQuickList")]
        public static void StoredProcedure(string clientVersion, int databaseId)
        {
            StoredProcedureHelper.CheckVersion(clientVersion);
            // The connection string lookup runs over the context connection, while the query
            // itself needs its own connection to the database found for databaseId.
            AccessRight accessRight = new AccessRight("context connection=true");
            SqlConnection connection = null;
            // Every catch path sets this flag, and the finally block sends the end of the result
            // set only while it is still false.
            bool isNoRecord = false;
            try
            {
                connection = new SqlConnection(accessRight.GetAuditStoreDatabaseConnectionStringById(databaseId));
                connection.Open();
                // Each branch of the union groups one column and counts its values, and the outer
                // SELECT adds up the counts per text. For example, a value seen 5 times as a
                // command and 3 times as event text ends up as one row with priority 8. COUNT on a
                // column skips nulls, so a null group adds 0.
                string sql = SqlHelper.Build("WITH [QuickText]  AS (",
                                    "SELECT",
                                    Command.Command,
                                    "Text, Count(",
                                    Command.Command,
                                    ") priority FROM",
                                    typeof(Command),
                                    "group by",
                                    Command.Command,
                                    "UNION ALL SELECT",
                                    WashEvent.Module,
                                    "text, Count(",
                                    WashEvent.Module,
                                    ") priority  FROM",
                                    typeof(WashEvent),
                                    "group by",
                                    WashEvent.Module,
                                    "UNION ALL SELECT",
                                    WashEvent.Text,
                                    "text, Count(",
                                    WashEvent.Text,
                                    ") priority  FROM",
                                    typeof(WashEvent),
                                    "group by",
                                    WashEvent.Text,
                                    "UNION ALL SELECT",
                                    Session.UserName,
                                    "text, Count(",
                                    Session.UserName,
                                    ") priority  FROM",
                                    typeof(Session),
                                    "group by",
                                    Session.UserName,
                                    "UNION ALL SELECT",
                                    Session.MachineName,
                                    "text, Count(",
                                    Session.MachineName,
                                    ") priority  FROM",
                                    typeof(Session),
                                    "group by",
                                    Session.MachineName,
                                    "UNION ALL SELECT",
                                    SessionDetail.Comment,
                                    "text, Count(",
                                    SessionDetail.Comment,
                                    ") priority  FROM",
                                    typeof(SessionDetail),
                                    "group by",
                                    SessionDetail.Comment,
                                    ")SELECT top",
                                    MaxLength,
                                    "Text, sum(priority) priority from [QuickText] group by Text order by priority desc");
                SqlCommand cmd = null;
                SqlDataReader reader = null;
                try
                {
                    cmd = SqlHelper.CreateCommand(connection, sql);
                    reader = cmd.ExecuteReader();
                    // Create the record and specify the metadata for the columns.
                    SqlDataRecord record = new SqlDataRecord(
                        new SqlMetaData("Text", SqlDbType.NVarChar, -1),
                        new SqlMetaData("priority", SqlDbType.Int));
                    // Mark the beginning of the result-set.
                    SqlContext.Pipe.SendResultsStart(record);
                    // Set values for each column in the row
                    while (reader.Read())
                    {
                        // A null Text is passed on as DBNull, because GetString would throw on a
                        // null value.
                        record.SetValue(0, reader.IsDBNull(0) ? (object)DBNull.Value : reader.GetString(0));
                        record.SetValue(1, reader.GetInt32(1));
                        // Send the row down the pipe.
                        SqlContext.Pipe.SendResultsRow(record);
                    }
                }
                catch (Exception)
                {
                    // Cancel is issued before the finally block closes the reader, so closing does
                    // not wait for the remaining rows.
                    if (cmd != null)
                    {
                        cmd.Cancel();
                    }
                    throw;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                }
            }
            catch (SqlException ex)
            {
                isNoRecord = true;
                //SqlDataRecord is sent to client
                if (SqlContext.Pipe.IsSendingResults)
                {
                    isNoRecord = true;
                    throw;
                }

                // The value 2 ends up as the third RAISERROR argument, which is the state. The
                // severity is the fixed 16 written in the text.
                int SqlBuilderError = 2;
                string errSevrity = SqlBuilderError.ToString();
                // Single quotes are doubled and the whole text is wrapped in quotes to form a
                // T-SQL literal. Number 1234 with the message can't open gives '1234 - can''t
                // open'.
                string errMessage = string.Format("'{0}'", string.Format("{0} - {1}", ex.Number, ex.Message).Replace("'", "''"));
                string sql = SqlHelper.Build("RAISERROR (", errMessage, ",16,", errSevrity, ")");
                // The error is raised through the context connection, so it reaches the client
                // that called the procedure.
                using (SqlCommand cmd = SqlHelper.CreateCommand(sql))
                {
                    SqlContext.Pipe.ExecuteAndSend(cmd);
                }
            }
            catch (Exception)
            {
                isNoRecord = true;
                throw;
            }
            finally
            {
                // The audit store connection is disposed on every path, whether the query
                // succeeded or failed.
                if (connection != null)
                {
                    connection.Dispose();
                }
                if (!isNoRecord)
                {
                    // Mark the end of the result-set.
                    SqlContext.Pipe.SendResultsEnd();
                }
            }
        }

        // START MANUALLY ADDED SECTION
        public static IEnumerable<Output> Execute(string connectionString, Input input)
        {
            // Because this method is an iterator, nothing here runs until the caller starts
            // enumerating. The connection stays open until enumeration ends or the enumerator is
            // disposed.
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                SqlTrace.Trace(connection, "AuditStoreQuickList");

                SqlTrace.Trace(connection, "@DatabaseId = {0}", input.DatabaseId);

                using (SqlCommand command = SqlHelper.CreateCommand(connection, "AuditStoreQuickList", true))
                {
                    command.Parameters.Add(new SqlParameter("@DatabaseId", input.DatabaseId));

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A null Text becomes an empty string. Priority is read through Value,
                            // which throws if the count comes back null.
                            yield return new Output { Text = reader.GetSqlString(0).IsNull ? string.Empty : reader.GetSqlString(0).Value,  Priority = reader.GetSqlInt32(1).Value }; 
                        }
                    }
                }
            }    
        }
        // END MANUALLY ADDED SECTION
        
    }
}
