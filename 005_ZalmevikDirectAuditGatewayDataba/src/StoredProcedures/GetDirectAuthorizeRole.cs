/*
 * Returns the distinct values of the parameter named Role on audit events filed under the
 * "DirectAuthorize - Windows" category of the "Zalmevik Suite" product. StoredProcedure runs
 * inside SQL Server on the audit database chosen by auditDatabaseId and streams each value through
 * SqlContext.Pipe as a one-column result set. Any SqlException raised before streaming starts is
 * turned into a RAISERROR, and other errors are rethrown. Execute is the client side: it looks up
 * the audit store that owns the database through two other procedures, calls this procedure and
 * turns each row into a QueryRun.Output.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    [ContainsStoredProcedure]
    [Obsolete("19.73.0.0")]
    public class GetDirectAuthorizeRole
    {
        private const string ZALMEVIK_SUITE_PRODUCTNAME = "Zalmevik Suite";
        private const string DZWIN_CATEGORY = "DirectAuthorize - Windows";
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = "GetDirectAuthorizeRole")]
        public static void StoredProcedure(
            string clientVersion,
            int auditStoreId,
            int auditDatabaseId)
        {
            var qr = new AccessRight("context connection=true");
            // The joins run from a parameter value through its event, base event and event strings
            // to the parameter definition, category and product. Matching ParameterPosition to
            // AuditParameter.Parameter keeps only the value in the Role slot, and DISTINCT returns
            // each role once however many events carry it.
            string sql = SqlHelper.Build(
            "SELECT", "DISTINCT", AuditTrailEventParameterValues.TextValue,
            "FROM", typeof(AuditTrailEvent),
            "INNER JOIN", typeof(BaseAuditTrailEvent),
            "ON", AuditTrailEvent.Id, "=", BaseAuditTrailEvent.Id,
            "INNER JOIN", typeof(AuditEventStrings),
            "ON", AuditEventStrings.Id, "=", BaseAuditTrailEvent.Id,
            "INNER JOIN", typeof(AuditTrailEventParameterValues),
            "ON", AuditTrailEventParameterValues.EventInstanceId, "=", AuditTrailEvent.UniqueId,
            "INNER JOIN", typeof(AuditParameter),
            "ON", AuditParameter.AuditEventID, "=", AuditTrailEvent.Id,
            "INNER JOIN", typeof(AuditTrailCategory),
            "ON", AuditTrailCategory.UniqueID, "=", BaseAuditTrailEvent.CategoryID,
            "INNER JOIN", typeof(AuditTrailProduct),
            "ON", AuditTrailProduct.ProductID, "=", AuditTrailCategory.ProductID,
            "WHERE",
            AuditTrailProduct.Name, "=", string.Format("'{0}'", ZALMEVIK_SUITE_PRODUCTNAME), "AND",
            AuditTrailCategory.Category, "=", string.Format("'{0}'", DZWIN_CATEGORY), "AND",
            AuditTrailEventParameterValues.ParameterPosition, "=", AuditParameter.Parameter, "AND",
            AuditParameter.Name, "=", "N'Role'");
            SqlConnection connection = null;
            bool raiserrorSent = false;
            // The record is built before anything is sent, because SendResultsStart takes its
            // metadata as the column layout of the result set. The same instance is then filled
            // and sent again for every row.
            SqlDataRecord record = CreateDataRecord();
            try
            {
                // The query runs on a connection opened from the connection string that qr returns
                // for auditDatabaseId, not on the context connection created above.
                connection = new SqlConnection(qr.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId));
                connection.Open();
                // Note: can't have an active DataReader when invoking SendResultsStart/SendResultsRow
                // SendResultsStart
                SqlContext.Pipe.SendResultsStart(record);
                using (SqlCommand command = SqlHelper.CreateCommand(connection, sql))
                {
                    SqlDataReader reader = command.ExecuteReader();
                    try
                    {
                        // then read the resulting rows
                        while (reader.Read())
                        {
                            PublishDataRecord(reader, record);
                            // SendResultsRow
                            SqlContext.Pipe.SendResultsRow(record);

                        }
                    }
                    catch (Exception)
                    {
                        // If a row fails, the command is cancelled so that reader.Close in the
                        // finally block does not first read through the rows that remain.
                        command.Cancel();
                        throw;
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
            }
            catch (SqlException sex)
            {
                // Once SendResultsStart has run, a RAISERROR would be sent into an open result
                // set, so the exception is rethrown instead. Setting the flag stops the finally
                // block from calling SendResultsEnd.
                if (SqlContext.Pipe.IsSendingResults)
                {
                    // let the caller handle this
                    raiserrorSent = true;
                    throw;
                }
                // Errors before streaming begins, such as a failed Open, reach the caller as a
                // severity-16 error whose text carries the SQL error number, for example "208 -
                // Invalid object name ...".
                RaiseError(ErrorState.EmbeddedError, string.Format("{0} - {1}", sex.Number, sex.Message));
            }
            catch (Exception)
            {
                // let the caller handle this
                raiserrorSent = true;
                throw;
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
                // SendResultsEnd runs only when a result set was started and no error is being
                // passed up, so a successful call always closes the result set it opened.
                if (SqlContext.Pipe.IsSendingResults && !raiserrorSent)
                {
                    // SendResultsEnd
                    SqlContext.Pipe.SendResultsEnd();
                }
            }
        }

        /// <summary>
        /// The state is the numeric value of the ErrorState member. Single quotes are doubled so
        /// the message stays a single T-SQL string literal: it's becomes 'it''s'.
        /// </summary>
        private static void RaiseError(ErrorState error, string msg)
        {
            string state = ((byte) error).ToString();
            string message = string.Format("'{0}'", msg.Replace("'", "''"));

            string sql = SqlHelper.Build("RAISERROR (", message, ",16,", state, ")");

            using (SqlCommand cmd = SqlHelper.CreateCommand(sql))
            {
                // ExecuteAndSend runs the RAISERROR on the context connection, so the error goes
                // straight back to the calling session.
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        }

        /// <summary>
        /// Builds one SqlMetaData for each column from GetColumns that carries a ColumnAttribute,
        /// using its name, SQL type and optional MaxLength. Columns without the attribute are left
        /// out.
        /// </summary>
        private static SqlDataRecord CreateDataRecord()
        {
            // apply custom attributes
            var definition = new List<SqlMetaData>();

            Enum[] columns = GetColumns();
            foreach (Enum column in columns)
            {
                FieldInfo fieldDetail = column.GetType().GetField(column.ToString());
                var attr = Attribute.GetCustomAttribute(fieldDetail, typeof(ColumnAttribute)) as ColumnAttribute;
                if (attr != null)
                {
                    if (attr.Type == SqlDbType.Decimal)
                    {
                        // For Decimal, MaxLength is used as the precision and the scale is fixed
                        // at 0, so a MaxLength of 18 gives decimal(18,0). MaxLength must be set
                        // here, because .Value is read without a check.
                        definition.Add(new SqlMetaData(SqlHelper.Build(column).Trim(), attr.Type, (byte)attr.MaxLength.Value, (byte)0));
                    }
                    else
                    {
                        definition.Add(attr.MaxLength == null
                                           ? new SqlMetaData(SqlHelper.Build(column).Trim(), attr.Type)
                                           : new SqlMetaData(SqlHelper.Build(column).Trim(), attr.Type,
                                                             attr.MaxLength.Value));

                    }
                }
            }
            return new SqlDataRecord(definition.ToArray());
        }

        /// <summary>
        /// Values are copied by ordinal, so the reader must return at least as many columns as the
        /// record defines, in the same order. The query selects one column, which lines up with the
        /// one column from GetColumns.
        /// </summary>
        private static void PublishDataRecord(SqlDataReader reader, SqlDataRecord record)
        {
            int count = record.FieldCount;
            var data = new object[count];
            for (int i = 0; i < count; i++)
            {
                data[i] = reader[i];
            }
            record.SetValues(data);
        }

        /// <summary>
        /// This single column decides the layout of the streamed result set, so it must match the
        /// SELECT list in StoredProcedure.
        /// </summary>
        private static Enum[] GetColumns()
        {
            var result =                
                new Enum[]
                    {
                        AuditTrailEventParameterValues.TextValue
                    };
            return result;
        }

        /// <summary>
        /// Each non-null value is stored under TextValue, so with more than one column the last
        /// non-null value wins. An all-null row gives an empty Output rather than null.
        /// </summary>
        private static QueryRun.Output GetOutputFromResult(SqlDataReader reader)
        {
            var result = new QueryRun.Output();
            int columnCount = reader.FieldCount;
            var columns = new object[columnCount];
            reader.GetValues(columns);
            for (int i = 0; i < columnCount; ++i)
            {
                if (!(columns[i] is DBNull))
                {
                    result.SetValue(AuditTrailEventParameterValues.TextValue, columns[i]);
                }
            }
            return result;
        }

        /// <summary>
        /// Carries only the database id. The store id is looked up from it by Execute.
        /// </summary>
        public struct Input
        {
            public int AuditDatabaseId;

            public Input(int auditDatabaseId)
            {
                AuditDatabaseId = auditDatabaseId;
            }
        }

        /// <summary>
        /// An iterator, so no lookup or query runs until the caller starts to enumerate, and errors
        /// surface at that point. The connection and reader stay open until enumeration ends or the
        /// enumerator is disposed.
        /// </summary>
        public static IEnumerable<QueryRun.Output> Execute(string connectionString, Input input)
        {
            const int DATABASE_NOT_ASSIGNED_ID = -1;
            int auditStoreId = DATABASE_NOT_ASSIGNED_ID;
            int auditDatabaseId = input.AuditDatabaseId;

            // Get the audit store database detail.
            var databaseDetail = StoredProcedure<AuditStoreDatabaseGetByIdV1, AuditStoreDatabaseGetByIdV1.Input, AuditStoreDatabaseGetByIdV1.Output, AuditStoreDatabaseGetByIdV1.Variables>.ExecuteNonQuery(
                    connectionString, new AuditStoreDatabaseGetByIdV1.Input(auditDatabaseId));
            // A Count of zero or less means the database id was not found, and enumeration stops
            // with an exception before the procedure is called.
            if (databaseDetail.Count <= 0)
            {
                string errorMsg = string.Format("Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}", auditDatabaseId);
                throw new Exception(errorMsg);
            }

            // Get the audit store detail which the database belong to.
            var auditStoreResult = StoredProcedure<AuditStoreGetByIdV3, AuditStoreGetByIdV3.Input, AuditStoreGetByIdV3.Output, AuditStoreGetByIdV3.Variables>.ExecuteNonQuery(
                    connectionString, new AuditStoreGetByIdV3.Input(databaseDetail.AuditStoreId));
            if (auditStoreResult.Count <= 0)
            {
                string errorMsg = string.Format("Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}", databaseDetail.AuditStoreId);
                throw new Exception(errorMsg);
            }
            // The initial -1 is always replaced here, because each failed lookup above throws
            // first.
            auditStoreId = databaseDetail.AuditStoreId;

            using (var sqlConnection = new SqlConnection(connectionString))
            {
                sqlConnection.Open();
                using (SqlCommand command = SqlHelper.CreateCommand(sqlConnection, "GetDirectAuthorizeRole", true))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@AuditStoreId", auditStoreId);
                    // The procedure is called with only the store and database ids. Each row it
                    // streams becomes one Output through GetOutputFromResult.
                    command.Parameters.AddWithValue("@auditDatabaseId", input.AuditDatabaseId);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            QueryRun.Output output = GetOutputFromResult(reader);
                            if (output == null) continue;
                            yield return output;
                        }
                    }
                }
            }
        }
    }
}
