/*
 * Returns a distinct list of user names, or of machine names, taken from audit trail events in the
 * "Zalmevik Configuration" category of the "Zalmevik Suite" product. Execute runs on the client
 * side: it confirms that the audit database and its audit store exist, calls the stored procedure
 * by name, and turns each row into an output object through an ordinal-to-column map.
 * StoredProcedure runs inside SQL Server: it builds a SELECT DISTINCT text, runs it against the
 * audit store database and streams the rows back through SqlContext.Pipe. GetColumns is shared by
 * both sides, so the result schema and the client's column map always describe the same single
 * column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Query used to group Zone Administrative report.
    /// </summary>
    [Obsolete("19.73.0.0")]
    [ContainsStoredProcedure]
    public class GroupByZoneAdminReportQuery
    {
        /// <summary>
        /// The name of Zalmevik Suite product.
        /// </summary>
        private const string ZALMEVIK_SUITE_PRODUCTNAME = "Zalmevik Suite";

        /// <summary>
        /// The category of events of GetZoneInfoError, GetZoneListError, GetSysInfoError, GetLicenseError
        /// </summary>
        private const string ZalmevikConfig_CATEGORY = "Zalmevik Configuration";

        /// <summary>
        /// The comparison is exact and case-sensitive, so only "User" selects Username, while null,
        /// "user" or any other text selects Machine; both branches return one column, which
        /// therefore sits at ordinal 0.
        /// </summary>
        private static Enum[] GetColumns(string groupBy)
        {
            if (groupBy == "User")
            {
                return new Enum[] { AuditTrailEvent.Username };
            }

            return new Enum[] { AuditTrailEvent.Machine };
        }

        [SqlProcedure(Name = "GroupByZoneAdminReportQuery")]
        [StoredProcedure(
            ExecuteBy = "user",
            ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(
            string clientVersion, string user, string machine, string timeSql, string groupBy, int auditStoreId,
            int auditDatabaseId)
        {
            // The version check runs before any query text is built or connection opened, so a
            // rejected client causes no database work.
            StoredProcedureHelper.CheckVersion(clientVersion);

            // Built on the context connection and used only to look up the connection string for
            // auditDatabaseId.
            var accessRight = new AccessRight("context connection=true");

            // The text is wrapped in parentheses, and each optional filter is added only when its
            // argument is non-empty, otherwise an empty fragment is added; for example user "u1"
            // with empty machine and timeSql adds just AND Username = N'u1', with the value
            // escaped by EscapeNormalString and sent as a Unicode literal. The selected column
            // follows the same "User" test as GetColumns, so it matches the record's schema.
            string query = SqlHelper.Build(
                // Select clause
                "(SELECT", "DISTINCT",
                groupBy == "User"
                    ? SqlHelper.Build(AuditTrailEvent.Username)
                    : SqlHelper.Build(AuditTrailEvent.Machine),

                // Source
                "FROM", typeof (AuditTrailEvent),
                "INNER JOIN", typeof (BaseAuditTrailEvent),
                "ON", BaseAuditTrailEvent.Id, "=", AuditTrailEvent.Id,
                "INNER JOIN", typeof (AuditEventStrings),
                "ON", AuditEventStrings.Id, "=", BaseAuditTrailEvent.Id,

                "INNER JOIN", typeof (AuditTrailCategory),
                "ON", AuditTrailCategory.UniqueID, "=", BaseAuditTrailEvent.CategoryID,
                "INNER JOIN", typeof (AuditTrailProduct),
                "ON", AuditTrailProduct.ProductID, "=", AuditTrailCategory.ProductID,

                "WHERE",
                AuditTrailProduct.Name, "=", string.Format("'{0}'", ZALMEVIK_SUITE_PRODUCTNAME),
                "AND",
                AuditTrailCategory.Category, "=", string.Format("'{0}'", ZalmevikConfig_CATEGORY),
                string.IsNullOrEmpty(user)
                    ? SqlHelper.Build(string.Empty)
                    : SqlHelper.Build("AND", AuditTrailEvent.Username, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'"),
                string.IsNullOrEmpty(machine)
                    ? SqlHelper.Build(string.Empty)
                    : SqlHelper.Build("AND", AuditTrailEvent.Machine, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'"),
                string.IsNullOrEmpty(timeSql)
                    ? SqlHelper.Build(string.Empty)
                    : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSql)),
                ")");

            // errorMarked records that an exception is being rethrown after results started, so
            // the finally block does not close a result set that failed part way.
            SqlConnection conn = null;
            bool errorMarked = false;
            // One record instance defines the result schema and is reused as the buffer for every
            // row.
            SqlDataRecord record = CreateDataRecord(groupBy);
            try
            {
                // Rows are read over this separate connection to the audit store database and then
                // re-sent over the context pipe.
                conn = new SqlConnection(
                    accessRight.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId));
                
                conn.Open();

                SqlTrace.Trace(conn, "strSql = {0}", query);

                // The result set is started before the command runs, so a SqlException from
                // ExecuteReader or Read finds IsSendingResults true and is rethrown rather than
                // turned into RAISERROR.
                SqlContext.Pipe.SendResultsStart(record);
                using (SqlCommand cmd = SqlHelper.CreateCommand(conn, query))
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    try
                    {
                        while (reader.Read())
                        {
                            // PublishDataRecord overwrites the shared record's values before each
                            // send, so no row data is carried over from the previous row.
                            PublishDataRecord(reader, record, conn);
                            SqlContext.Pipe.SendResultsRow(record);
                        }
                    }
                    catch (Exception)
                    {
                        // Cancelling before the reader is disposed stops the server producing
                        // further rows, so disposal need not read the rest of the result.
                        cmd.Cancel();
                        throw;
                    }
                }
            }
            catch (SqlException e)
            {
                // Once results have started the error cannot go out as a separate message, so it
                // is rethrown; before that point it is reported through RaiseError as "number -
                // message" and swallowed, so the procedure returns normally.
                if (SqlContext.Pipe.IsSendingResults)
                {
                    errorMarked = true;
                    throw;
                }
                RaiseError(ErrorState.EmbeddedError, string.Format("{0} - {1}", e.Number, e.Message));
            }
            catch
            {
                // Any non-SQL exception is rethrown unchanged, and marked so that SendResultsEnd
                // is skipped.
                errorMarked = true;
                throw;
            }
            finally
            {
                // The audit store connection is closed on every path, including failures before
                // Open completed.
                if (conn != null)
                {
                    conn.Close();
                }

                // Ends the result set only when it was started and no exception was rethrown; when
                // a SqlException was raised before SendResultsStart, IsSendingResults is false and
                // nothing is sent.
                if (SqlContext.Pipe.IsSendingResults && !errorMarked)
                {
                    SqlContext.Pipe.SendResultsEnd();
                }
            }
        }

        /// <summary>
        /// Reports a database error by raising an error with RAISERROR.
        /// Error severity should always be between 11 and 16, but we'll raise it as 16, which is the most general type of user-correctable error. 
        /// </summary>
        /// <param name="error">type of error</param>
        /// <param name="msg">error message</param>
        private static void RaiseError(ErrorState error, string msg)
        {
            // The ErrorState value becomes the RAISERROR state argument, written with invariant
            // digits.
            string errorNumber = ((byte) error).ToString(CultureInfo.InvariantCulture);
            // Doubling single quotes keeps the message a single literal, so "it's" becomes
            // 'it''s'.
            string msgSql = string.Format("'{0}'", msg.Replace(@"'", @"''"));
            string sql = SqlHelper.Build("RAISERROR (", msgSql, ",16,", errorNumber, ")");
            using (SqlCommand cmd = SqlHelper.CreateCommand(sql))
            {
                // ExecuteAndSend runs the RAISERROR on the context connection, so the error
                // reaches the caller of the stored procedure.
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        }

        /// <summary>
        /// Each column is an enum value whose field carries a ColumnAttribute, read by reflection;
        /// the SQL type, and MaxLength where present, give the SqlMetaData, and the column name
        /// comes from SqlHelper.Build, trimmed.
        /// </summary>
        private static SqlDataRecord CreateDataRecord(string groupBy)
        {
            var metaDataList = new List<SqlMetaData>();
            Enum[] columns = GetColumns(groupBy);
            foreach (var column in columns)
            {
                FieldInfo field = column.GetType().GetField(column.ToString());
                var colAttr = Attribute.GetCustomAttribute(field, typeof (ColumnAttribute)) as ColumnAttribute;
                // A column without a ColumnAttribute is skipped silently, which would leave the
                // record with fewer fields than the query selects.
                if (colAttr != null)
                {
                    // For Decimal, MaxLength is used as the precision (cast to byte) with scale 0,
                    // and it must have a value here.
                    if (colAttr.Type == SqlDbType.Decimal) // The decimal type need precision and scale when create Metadata
                    {
                        metaDataList.Add(new SqlMetaData(SqlHelper.Build(column).Trim(),
                            colAttr.Type, (byte)(colAttr.MaxLength.Value), 0));
                    }
                    else
                    {
                        metaDataList.Add(!colAttr.MaxLength.HasValue
                            ? new SqlMetaData(SqlHelper.Build(column).Trim(), colAttr.Type)
                            : new SqlMetaData(SqlHelper.Build(column).Trim(), colAttr.Type, colAttr.MaxLength.Value));
                    }
                }
            }
            var record = new SqlDataRecord(metaDataList.ToArray());
            return record;
        }

        private static void PublishDataRecord(SqlDataReader reader, SqlDataRecord record, SqlConnection conn)
        {
            // FieldCount decides how many reader columns are copied by ordinal, so the query's
            // column order must match the record's.
            int numRecordField = record.FieldCount;
            SqlTrace.Trace(conn, "numRecordField = {0}", numRecordField);
            object[] values = new object[numRecordField];
            for (int iRecord = 0; iRecord < numRecordField; iRecord++)
            {
                values[iRecord] = reader[iRecord];
                // A SQL NULL arrives as DBNull.Value rather than null, so GetType does not fail on
                // empty values.
                SqlTrace.Trace(conn, "iRecord={0} value={1} type={2}", iRecord, values[iRecord], values[iRecord].GetType());
            }
            record.SetValues(values);
        }

        /// <summary>
        /// Keys are ordinals in result order; for either groupBy the map has one entry, 0 to
        /// Username or 0 to Machine.
        /// </summary>
        private static Dictionary<int, Enum> GetOrdinalToColumnMap(string groupBy)
        {
            var map = new Dictionary<int, Enum>();
            Enum[] columns = GetColumns(groupBy);
            for (int ordinal = 0, numColumns = columns.Length; ordinal < numColumns; ++ordinal)
            {
                map[ordinal] = columns[ordinal];
            }
            return map;
        }

        /// <summary>
        /// Input parameters for GroupByZoneAdminReportQuery, which aren't known up front.
        /// </summary>
        public struct Input
        {
            public string User;

            public string Machine;

            public string TimeSql;

            /// <summary>
            /// Compared with "User" exactly; any other value groups by machine.
            /// </summary>
            public string GroupBy;

            public int AuditDatabaseId;

            public Input(string user, string machine, string timeSql, string groupBy, int auditDatabaseId)
            {
                User = user;
                Machine = machine;
                TimeSql = timeSql;
                GroupBy = groupBy;
                AuditDatabaseId = auditDatabaseId;
            }
        }

        /// <summary>
        /// As an iterator, this method does nothing, not even the lookups or the exceptions below,
        /// until the caller starts enumerating.
        /// </summary>
        public static IEnumerable<QueryRun.Output> Execute(string connectionString, Input input)
        {
            // Stays -1 until the audit store lookup confirms the store exists.
            int auditStoreId = -1;
            int auditDatabaseId = input.AuditDatabaseId;
            var ordinalToColumn = GetOrdinalToColumnMap(input.GroupBy);
            // A Count above zero means the audit database row was found; its AuditStoreId then
            // drives the store lookup.
            var outputDb = StoredProcedure<AuditStoreDatabaseGetByIdV1, AuditStoreDatabaseGetByIdV1.Input,
                AuditStoreDatabaseGetByIdV1.Output, AuditStoreDatabaseGetByIdV1.Variables>.ExecuteNonQuery(connectionString,
                                                                                                           new AuditStoreDatabaseGetByIdV1.Input(auditDatabaseId));
            if (outputDb.Count > 0)
            {
                var outputStore = StoredProcedure<AuditStoreGetByIdV3, AuditStoreGetByIdV3.Input,
                    AuditStoreGetByIdV3.Output, AuditStoreGetByIdV3.Variables>.ExecuteNonQuery(connectionString,
                                                                                                               new AuditStoreGetByIdV3.Input(outputDb.AuditStoreId));
                if (outputStore.Count > 0)
                {
                    auditStoreId = outputDb.AuditStoreId;
                    using (SqlConnection connection = new SqlConnection(connectionString))
                    {
                        connection.Open();

                        // The procedure is called by name, so the parameter set here must match
                        // the procedure's signature.
                        using (SqlCommand cmd = SqlHelper.CreateCommand(connection, "GroupByZoneAdminReportQuery", true))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@user", input.User);
                            cmd.Parameters.AddWithValue("@machine", input.Machine);
                            cmd.Parameters.AddWithValue("@timeSql", input.TimeSql);
                            cmd.Parameters.AddWithValue("@groupby", input.GroupBy);
                            cmd.Parameters.AddWithValue("@AuditStoreId", auditStoreId);
                            cmd.Parameters.AddWithValue("@auditDatabaseId", input.AuditDatabaseId);
                            using (SqlDataReader dataReader = cmd.ExecuteReader())
                            {
                                while (dataReader.Read())
                                {
                                    QueryRun.Output output = QueryRun.Output.CreateFromQueryRunResult2(ordinalToColumn, dataReader);
                                    // Rows for which CreateFromQueryRunResult2 returns null are
                                    // skipped rather than yielded, so the output may have fewer
                                    // items than the reader has rows.
                                    if (output != null)
                                    {
                                        yield return output;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Thrown during enumeration when the database row exists but its audit store
                    // does not.
                    string exceptionString = string.Format("Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}",
                                                   outputDb.AuditStoreId);
                    throw new Exception(exceptionString);
                }
            }
            else
            {
                // Thrown during enumeration when no audit database row matches the given id.
                string exceptionString = string.Format("Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}",
                                                         auditDatabaseId);
                throw new Exception(exceptionString);
            }
        }
    }
}
