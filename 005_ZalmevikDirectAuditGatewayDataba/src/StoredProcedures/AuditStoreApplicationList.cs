/*
 * Lists the most frequent values of one audit-store column with how often each occurs. It has two
 * halves that work together. StoredProcedure runs inside SQL Server: it checks the caller's
 * version, gets the audit store's connection string for databaseId from AccessRight over the
 * context connection, runs a grouped TOP query there and streams each row back through
 * SqlContext.Pipe. Execute is the client half: it calls that procedure by name with @DatabaseId
 * and turns each returned row into an Output. Input, Output and Variables hold the attribute
 * mappings between the procedure's parameter, its result columns and these fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Principal;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Data;

using System.Text;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.Common;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    [ContainsStoredProcedure]
    public class AuditStoreApplicationList
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = "AuditStoreApplicationList")]
        public static void StoredProcedure(
            String clientVersion,
            Int32 databaseId)
        {
            // Runs before any connection is opened, so a rejected version opens nothing and starts
            // no result set.
            StoredProcedureHelper.CheckVersion(clientVersion);
            
            AccessRight accessRight = new AccessRight("context connection=true");
            SqlConnection sqlConnection = null;
            // Every catch sets this. It stays false only when the try body finishes normally, the
            // one case in which the finally block ends the result set begun by SendResultsStart.
            Boolean sentResultEnd = false;
            try
            {
                // This second connection is separate from the context connection and points at the
                // audit store that databaseId selects, so the query runs there.
                sqlConnection = new SqlConnection(accessRight.GetAuditStoreDatabaseConnectionStringById(databaseId));
                sqlConnection.Open();

                // Counts each distinct value and keeps the first MaxLength groups, highest count
                // first, with ties ordered by value. Example: A×5, B×5, C×2 gives (A,5), (B,5),
                // (C,2). COUNT(column) skips NULLs, so a NULL group counts 0 and sorts last.
                String sql = SqlHelper.Build(
                    "SELECT top",
                    MaxLength,
                    Tables.WashEvent.Module,
                    ",Count(", Tables.WashEvent.Module, ") priority",
                    "FROM", typeof(Tables.WashEvent),
                    "GROUP  BY", Tables.WashEvent.Module,
                    "ORDER  BY priority DESC,", Tables.WashEvent.Module);
                SqlCommand sqlCommand = null;
                SqlDataReader sqlDataReader = null;

                try
                {
                    sqlCommand = SqlHelper.CreateCommand(sqlConnection, sql);
                    sqlDataReader = sqlCommand.ExecuteReader();

                    // Result shape is nvarchar(512) plus an int count. One record is reused for
                    // all rows, and SendResultsRow sends whatever values it holds at that moment.
                    SqlDataRecord sqlDataRecord = new SqlDataRecord(
                        new SqlMetaData("module",
                            SqlDbType.NVarChar, 512),
                        new SqlMetaData("priority",
                            SqlDbType.Int)
                        );
                    SqlContext.Pipe.SendResultsStart(sqlDataRecord);

                    while (sqlDataReader.Read())
                    {
                        // SetSqlString passes a NULL group through as SQL NULL rather than as an
                        // empty string.
                        sqlDataRecord.SetSqlString(0, sqlDataReader.GetSqlString(0));
                        sqlDataRecord.SetValue(1, sqlDataReader.GetInt32(1));
                        SqlContext.Pipe.SendResultsRow(sqlDataRecord);
                    }
                }
                catch (Exception)
                {
                    // Asks the server to stop the query before the exception propagates; the
                    // finally block below still closes the reader.
                    sqlCommand.Cancel();
                    throw;
                }
                finally
                {
                    if (sqlDataReader != null)
                    {
                        sqlDataReader.Close();
                    }
                }
            }
            catch (SqlException sqlException)
            {
                sentResultEnd = true;

                // If rows are already streaming, the exception is rethrown unchanged instead of
                // being turned into a RAISERROR.
                if (SqlContext.Pipe.IsSendingResults == true)
                {
                    sentResultEnd = true;
                    throw;
                }
                else
                {
                    Int32 errorState = 2;
                    // Despite its name, this holds the message text: the error number and message
                    // quoted as a T-SQL literal with single quotes doubled. Example: 1234 and
                    // "can't open" give '1234 - can''t open'.
                    String severity = String.Format("'{0}'",
                        String.Format("{0} - {1}", sqlException.Number, sqlException.Message)
                        .Replace("'", "''"));
                    // Raises that text at severity 16, state 2, so the caller receives a SQL error
                    // rather than a CLR exception.
                    String sql = SqlHelper.Build(
                        "RAISERROR (",
                        severity,
                        ",16,",
                        errorState.ToString(),
                        ")");
                    using (SqlCommand sqlCommand = SqlHelper.CreateCommand(sql))
                    {
                        SqlContext.Pipe.ExecuteAndSend(sqlCommand);
                    }
                }
            }
            catch (Exception)
            {
                sentResultEnd = true;
                throw;
            }
            finally
            {
                if (sqlConnection != null)
                {
                    sqlConnection.Dispose();
                }
                if (!sentResultEnd)
                {
                    SqlContext.Pipe.SendResultsEnd();
                }
            }
        }

        public enum Variables
	    {
	        [Variable(Direction.Input)]
            DatabaseId,
	        [Variable(Direction.Input)]
            Priority,
	    }

        public struct Input
        {
            [InputMapping((Int32)Variables.DatabaseId)]
            public Int32 DatabaseId;
        }

        public struct Output
        {
            [ColumnMapping(typeof(Tables.WashEvent), Tables.WashEvent.Module)]
            public String ApplicationName;
            [OutputMapping((Int32)Variables.Priority, SqlDbType.Int)]
            public Int32 Priority;
        }
        public const Int32 MaxLength = 1000;

        /// <summary>
        /// Iterator method: the connection opens only when enumeration begins and is disposed when
        /// it ends or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<Output> Execute(String connectionString,
            Input input)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                SqlTrace.Trace(connection, "AuditStoreApplicationList");
                SqlTrace.Trace(connection, "@DatabaseId = {0}", input.DatabaseId);
                using (SqlCommand command = SqlHelper.CreateCommand(
                    connection, "AuditStoreApplicationList", true))
                {
                    command.Parameters.Add(
                        new SqlParameter(
                            "@DatabaseId",
                            input.DatabaseId));
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Output output = new Output();
                            // A NULL value becomes an empty string and a NULL count becomes 0, so
                            // neither field is ever null.
                            output.ApplicationName = reader.GetSqlString(0).IsNull
                                ? String.Empty
                                : reader.GetSqlString(0).Value;
                            output.Priority = reader.GetSqlInt32(1).IsNull ? 0 : reader.GetSqlInt32(1).Value;
                            yield return output;
                        }
                    }
                }
            }
        }
	}
}
