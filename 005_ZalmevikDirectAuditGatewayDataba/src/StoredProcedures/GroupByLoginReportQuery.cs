/*
 * Builds and runs a SQL Server CLR stored procedure that returns the distinct user names or
 * machine names found in audit trail events for one product. The events are filtered by category
 * and event ID lists, with optional user, machine and time conditions. StoredProcedure assembles
 * the query text with SqlHelper.Build, opens the audit store database found by id, and streams
 * rows back through SqlContext.Pipe using a one-column record whose schema CreateDataRecord takes
 * from GetColumns. Execute is the calling side: it first confirms the audit store database and its
 * store exist through two other procedures, then calls this procedure by name and converts each
 * row with the map from GetOrdinalToColumnMap.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.Reflection;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
[Obsolete("19.73.0.0")]
[ContainsStoredProcedure]
public class GroupByLoginReportQuery
{
    /// <summary>
    /// These literals are placed into the WHERE clause wrapped in single quotes. None of them
    /// contains a quote, so they are inserted without escaping.
    /// </summary>
    private const String ZALMEVIK_SUITE_PRODUCTNAME = "Zalmevik Suite";
    private const String DZWIN_CATEGORY = "DirectAuthorize - Windows";
    private const String DAWIN_CATEGORY = "DirectAudit - Windows";

    [SqlProcedure(Name = "GroupByLoginReportQuery")]
    [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = @"user")]
    public static void StoredProcedure(
        String clientVersion,
        String user,
        String machine,
        String eventIds_DZWin,
        Boolean category_DAWin,
        String eventIds_DAWin,
        String timeSql,
        String groupBy,
        Int32 auditStoreId,
        Int32 auditDatabaseId
        )
    {
        // Runs before any query text is built or any connection is opened, so a failure here sends
        // no partial result.
        StoredProcedureHelper.CheckVersion(clientVersion);
        // Built on the in-process context connection and used below only to resolve the connection
        // string for auditDatabaseId.
        AccessRight accessRight = new AccessRight("context connection=true");

        // Any groupBy other than exactly "Username" (case-sensitive, null included) selects
        // Machine, which matches the choice in GetColumns. The DAWin OR branch is added only when
        // category_DAWin is true. The outer parentheses keep that OR from mixing with the user,
        // machine and time ANDs that follow. Example: eventIds_DZWin " 4624, 4625" with
        // category_DAWin false gives Category = 'DirectAuthorize - Windows' AND EventID IN
        // (4624,4625).
        String strSql = SqlHelper.Build("(SELECT DISTINCT",
             //groupBy column
            (groupBy == "Username") ? SqlHelper.Build(AuditTrailEvent.Username) : SqlHelper.Build(AuditTrailEvent.Machine),
            "FROM",
            typeof(AuditTrailEvent),
            "INNER JOIN",
            typeof(BaseAuditTrailEvent),
            "ON",
                BaseAuditTrailEvent.Id,
                "=",
                AuditTrailEvent.Id,
            "INNER JOIN",
            typeof(AuditTrailCategory),
            "ON",
                AuditTrailCategory.UniqueID,
                "=",
                BaseAuditTrailEvent.CategoryID,
            "INNER JOIN",
            typeof(AuditTrailProduct),
            "ON",
                AuditTrailProduct.ProductID,
                "=",
                AuditTrailCategory.ProductID,
            "WHERE",
                AuditTrailProduct.Name,
                "=",
                String.Format("'{0}'", ZALMEVIK_SUITE_PRODUCTNAME), //filter based on Product = Zalmevik Suite
                "AND",
            "(",
                "(",
                    AuditTrailCategory.Category,
                    "=",
                    String.Format("'{0}'", DZWIN_CATEGORY), //filter based on Category = DirectAuthorize - Windows
                    "AND",
                    BaseAuditTrailEvent.EventID,
                    "IN",
                    "(",
                        FormatEventIdList(eventIds_DZWin), //filter based on EventID
                    ")",
                ")",
                (category_DAWin == false) ? SqlHelper.Build(String.Empty) : SqlHelper.Build(
                "OR",
                "(",
                    AuditTrailCategory.Category,
                    "=",
                    String.Format("'{0}'", DAWIN_CATEGORY),
                    "AND",
                    BaseAuditTrailEvent.EventID,
                    "IN",
                    "(",
                        FormatEventIdList(eventIds_DAWin),
                    ")",
                ")"),
            ")",
            String.IsNullOrEmpty(user) ? SqlHelper.Build(String.Empty) : SqlHelper.Build(
            "AND",
            AuditTrailEvent.Username,
            "=",      //filter based on username
            "N'" + StringPredicate.EscapeNormalString(user) + "'"
            ),
             String.IsNullOrEmpty(machine) ? SqlHelper.Build(String.Empty) : SqlHelper.Build(
            "AND",
            AuditTrailEvent.Machine,
            "=",      //filter based on machine
            "N'" + StringPredicate.EscapeNormalString(machine) + "'"
            ),
            String.IsNullOrEmpty(timeSql) ? SqlHelper.Build(String.Empty) : SqlHelper.Build(
            "AND",
            StringPredicate.GetFirstSQLString(timeSql)      //filter based on time clause
            ),
            ")"
            );

        // Set to true when the pipe must not be ended in the finally block, because the error path
        // leaves it to the framework.
        SqlConnection sqlConnection = null;
        bool isSendResultsStart = false;
        // Created once before the try and reused for every row. Its single column must line up
        // with the column the query selects.
        SqlDataRecord record = CreateDataRecord(groupBy);
        try
        {
            try
            {
                // The connection is found through auditDatabaseId only.
                sqlConnection = new SqlConnection(accessRight.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId));
                sqlConnection.Open();

                // Traces the complete generated statement, which helps when debugging the built
                // filters.
                SqlTrace.Trace(sqlConnection, "strSql = {0}", strSql);

                //Send begin results to client
                SqlContext.Pipe.SendResultsStart(record);

                using (SqlCommand select = SqlHelper.CreateCommand(sqlConnection, strSql))
                {
                    SqlDataReader reader = select.ExecuteReader();
                    try
                    {
                        // Returns rows from the sql to the client 
                        while (reader.Read())
                        {
                            // Overwrites the same record with the current row before sending it,
                            // so each row must be sent before the next Read.
                            PublishDataRecord(reader, record);
                            SqlContext.Pipe.SendResultsRow(record);
                        }
                    }
                    catch (Exception)
                    {
                        // Cancels the command before rethrowing, so closing the reader in finally
                        // does not have to read the rest of the result.
                        select.Cancel();
                        throw;
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
            }
            catch (SqlException ex)
            {
                // If results have already started, the exception is rethrown and the finally block
                // skips SendResultsEnd. Otherwise it becomes a RAISERROR that carries the SQL
                // error number and message.
                if (SqlContext.Pipe.IsSendingResults)
                {
                    // For this, pipe is closed by framework
                    isSendResultsStart = true;
                    throw;
                }

                // Raise error
                RaiseError(ErrorState.EmbeddedError, String.Format("{0} - {1}", ex.Number, ex.Message));
            }
            catch (Exception)
            {
                // Pipe is already closed, so never send more data
                isSendResultsStart = true;
                // Any non-SQL failure is rethrown after marking the pipe, so finally sends nothing
                // more.
                throw;
            }
        }
        finally
        {
            // The connection is closed before the result set is ended, on success and on error
            // alike.
            if (sqlConnection != null)
            {
                sqlConnection.Close();
            }

            // Send end results to client           
            if (SqlContext.Pipe.IsSendingResults && !isSendResultsStart) SqlContext.Pipe.SendResultsEnd();
        }
    }

    /// <summary>
    /// Null or empty input gives "NULL", and EventID IN (NULL) matches no row, so that category
    /// adds nothing. Each comma-separated part is trimmed, parsed as Int64 with the invariant
    /// culture and written back out, so " 10, 20 " becomes "10,20". A non-numeric or empty part,
    /// such as a trailing comma, throws from Int64.Parse. This happens while the query is built,
    /// before any connection is opened or result is sent.
    /// </summary>
    private static String FormatEventIdList(String eventIds)
    {
        if (String.IsNullOrEmpty(eventIds))
            return "NULL";

        String[] parts = eventIds.Split(',');
        List<String> values = new List<String>(parts.Length);
        foreach (String part in parts)
        {
            Int64 id = Int64.Parse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            values.Add(id.ToString(CultureInfo.InvariantCulture));
        }

        return String.Join(",", values);
    }

    /// <summary>
    /// Doubles the single quotes so the message stays one SQL literal. For example, "547 - can't"
    /// becomes '547 - can''t'. It is raised at severity 16, with the ErrorState byte value as the
    /// state, and sent through the pipe to the caller.
    /// </summary>
    private static void RaiseError(ErrorState error, String msg)
    {
        String errorStateCode = ((byte)error).ToString();
        String message = String.Format("'{0}'", msg.Replace("'", "''"));
        String sql = SqlHelper.Build("RAISERROR (", message, ",16,", errorStateCode, ")");

        using (SqlCommand send = SqlHelper.CreateCommand(sql))
        {
            SqlContext.Pipe.ExecuteAndSend(send);
        }
    }

    /// <summary>
    /// Reads each column enum's ColumnAttribute to build the schema, using the trimmed
    /// SqlHelper.Build text of the enum as the column name. For Decimal, MaxLength is used as the
    /// precision with scale 0. Other types use MaxLength when it is present. A column with no
    /// attribute is left out of the record.
    /// </summary>
    private static SqlDataRecord CreateDataRecord(String groupBy)
    {
        List<SqlMetaData> metaData = new List<SqlMetaData>();

        Enum[] columns = GetColumns(groupBy);
        foreach (Enum column in columns)
        {
            FieldInfo fi = column.GetType().GetField(column.ToString());
            ColumnAttribute attr = Attribute.GetCustomAttribute(fi, typeof(ColumnAttribute)) as ColumnAttribute;
            if (attr != null)
            {
                if (attr.Type == SqlDbType.Decimal)
                {
                    metaData.Add(new SqlMetaData(SqlHelper.Build(column).Trim(), attr.Type, (Byte)attr.MaxLength.Value, 0));
                } else {
                    metaData.Add(!attr.MaxLength.HasValue ? new SqlMetaData(SqlHelper.Build(column).Trim(), attr.Type) : new SqlMetaData(SqlHelper.Build(column).Trim(), attr.Type, attr.MaxLength.Value));
                }
            }
        }

        SqlDataRecord record = new SqlDataRecord(metaData.ToArray());
        return record;
    }

    /// <summary>
    /// Copies the first FieldCount values by ordinal. This relies on the query selecting columns in
    /// the same order as GetColumns.
    /// </summary>
    private static void PublishDataRecord(SqlDataReader reader, SqlDataRecord record)
    {
        Int32 count = record.FieldCount;

        Object[] values = new Object[count];

        for (Int32 i = 0; i < count; i++)
        {
            values[i] = reader[i];
        }

        record.SetValues(values);
    }

    /// <summary>
    /// Exact, case-sensitive comparison; every other value, null included, means Machine.
    /// </summary>
    private static Enum[] GetColumns(String groupBy)
    {
        if (groupBy == "Username")
            return new Enum[] { AuditTrailEvent.Username };
        else
            return new Enum[] { AuditTrailEvent.Machine };
    }

    /// <summary>
    /// Maps result ordinal to column enum, for example {0: AuditTrailEvent.Username} when grouping
    /// by user.
    /// </summary>
    private static Dictionary<Int32, Enum> GetOrdinalToColumnMap(String groupBy)
    {
        Dictionary<Int32, Enum> result = new Dictionary<Int32, Enum>();

        Enum[] columns = GetColumns(groupBy);

        Int32 size = columns.Length;
        for (Int32 i = 0; i < size; i++)
        {
            result[i] = columns[i];
        }

        return result;
    }

	/// <summary>
	/// Carries the procedure's parameters except clientVersion and auditStoreId; Execute resolves
	/// the store id itself.
	/// </summary>
	public struct Input
	{
		public Input(
            String user,
            String machine,
            String eventIds_DZWin,
            Boolean category_DAWin,
            String eventIds_DAWin,
            String timeSql,
            String groupBy,
            Int32 auditDatabaseId
			)
		{
            User = user;
            Machine = machine;

            TimeSql = timeSql;
            EventIds_DZWin = eventIds_DZWin;
            Category_DAWin = category_DAWin;
            EventIds_DAWin = eventIds_DAWin;
            GroupBy = groupBy;
            AuditDatabaseId = auditDatabaseId;
        }

        public String User;
        public String Machine;

        public String TimeSql;
        public String EventIds_DZWin;
        public Boolean Category_DAWin;
        public String EventIds_DAWin;
        public String GroupBy;
        public Int32 AuditDatabaseId;
	}

    /// <summary>
    /// An iterator, so neither lookup nor the query runs until the caller starts enumerating. The
    /// connection stays open until enumeration ends or the enumerator is disposed.
    /// </summary>
    public static IEnumerable<QueryRun.Output> Execute(string connectionString, Input input)
    {

        Int32 auditStoreId = -1;

        Int32 auditDatabaseId = input.AuditDatabaseId;

        var extraToResult = Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.GroupByLoginReportQuery.GetOrdinalToColumnMap(input.GroupBy);

        var auditStoreDatabaseGetByIdV1_output = StoredProcedure<AuditStoreDatabaseGetByIdV1, AuditStoreDatabaseGetByIdV1.Input, AuditStoreDatabaseGetByIdV1.Output, AuditStoreDatabaseGetByIdV1.Variables>.ExecuteNonQuery(connectionString, new AuditStoreDatabaseGetByIdV1.Input(auditDatabaseId));
        // A count of zero means the database id is not known, so the method stops before any query
        // is sent.
        if (auditStoreDatabaseGetByIdV1_output.Count <= 0)
        {
            var msg = string.Format("Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}", auditDatabaseId);
            throw new System.Exception(msg);
        }

        // Only the row count is used, to confirm that the store named by the database record
        // exists.
        var auditStoreGetByIdV3_output = StoredProcedure<AuditStoreGetByIdV3, AuditStoreGetByIdV3.Input, AuditStoreGetByIdV3.Output, AuditStoreGetByIdV3.Variables>.ExecuteNonQuery(connectionString, new AuditStoreGetByIdV3.Input(auditStoreDatabaseGetByIdV1_output.AuditStoreId));
        if (auditStoreGetByIdV3_output.Count <= 0)
        {
            var msg = string.Format("Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}", auditStoreDatabaseGetByIdV1_output.AuditStoreId);
            throw new System.Exception(msg);
        }

        // Replaces the -1 placeholder only after both lookups have succeeded.
        auditStoreId = auditStoreDatabaseGetByIdV1_output.AuditStoreId;

        using (var DALConn = new SqlConnection(connectionString))
        {
            DALConn.Open();
            using (var selectedDALCmd = Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.CreateCommand(DALConn, "GroupByLoginReportQuery", true))
            {
                // Runs as a stored procedure call, so the values below are bound as named
                // parameters rather than placed into the SQL text.
                selectedDALCmd.CommandType = CommandType.StoredProcedure;

                //input
                selectedDALCmd.Parameters.AddWithValue("@user", input.User);
                selectedDALCmd.Parameters.AddWithValue("@machine", input.Machine);
                selectedDALCmd.Parameters.AddWithValue("@eventIds_DZWin", input.EventIds_DZWin);
                selectedDALCmd.Parameters.AddWithValue("@category_DAWin", input.Category_DAWin);
                selectedDALCmd.Parameters.AddWithValue("@eventIds_DAWin", input.EventIds_DAWin);
                selectedDALCmd.Parameters.AddWithValue("@timeSql", input.TimeSql);
                selectedDALCmd.Parameters.AddWithValue("@groupby", input.GroupBy);

                selectedDALCmd.Parameters.AddWithValue("@AuditStoreId", auditStoreId);
                selectedDALCmd.Parameters.AddWithValue("@auditDatabaseId", input.AuditDatabaseId);

                using (var selectedDALCmdReader = selectedDALCmd.ExecuteReader())
                {
                    while (selectedDALCmdReader.Read())
                    {
                        //output
                        
                        var result = QueryRun.Output.CreateFromQueryRunResult2(extraToResult, selectedDALCmdReader);
                        // Rows the converter returns as null are dropped rather than yielded.
                        if (result != null)
                        {
                            yield return result;
                        }
                    }
                }
            }
        }



    }

}
}
