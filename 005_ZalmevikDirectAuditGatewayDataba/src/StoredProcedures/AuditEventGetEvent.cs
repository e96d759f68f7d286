/*
 * Searches audit events stored in an audit store database and returns them as a result set shaped
 * by one fixed column list. StoredProcedure runs inside SQL Server. It checks the client version
 * and the caller's rights, then builds a dynamic SELECT DISTINCT over the joined audit trail
 * tables, adding optional filters for users, machines, time, level, category/event ids and event
 * parameters. It streams each row through SqlContext.Pipe using a record built from the same
 * column list. Execute is the client-side counterpart: it resolves the audit store id from the
 * database id, calls the procedure and maps each returned row by ordinal through
 * GetOrdinalToColumnMap. GetColumns fixes the column order that the select list, the record
 * metadata, PublishDataRecord and that map all depend on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using System.Reflection;
using System.Text;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    [ContainsStoredProcedure]
    [System.Obsolete("19.109.0.0")]
    public class AuditEventGetEvent
    {
        /// <summary>
        /// Carries the search arguments for Execute, which copies each field into the matching
        /// stored procedure parameter.
        /// </summary>
        public struct Input
        {
            public string UserName;
            public string MachineName;
            public string Datetime;
            public string EventType;
            /// <summary>
            /// A value of -1 means any level: StoredProcedure adds the level condition only for
            /// other values.
            /// </summary>
            public short EventLevel;
            public string EventRoles;
            public string EventParams;
            public int AuditDatabaseId;
            /// <summary>
            /// True compares user and machine names with equality; false makes each name a prefix
            /// match with LIKE.
            /// </summary>
            public bool ExactSearch;

            public Input(string username, string machinename, string datetime, string eventType, short eventLevel, String eventRoles, string eventParams, int auditDatabaseId, bool exactSearch)
            {
                this.UserName = username;
                this.MachineName = machinename;
                this.Datetime = datetime;
                this.EventType = eventType;
                this.EventLevel = eventLevel;
                this.EventRoles = eventRoles;
                this.EventParams = eventParams;
                this.AuditDatabaseId = auditDatabaseId;
                this.ExactSearch = exactSearch;
            }
        }

        /// <summary>
        /// Turns a ';'-separated list of values into an AND followed by a parenthesized OR of
        /// equality tests on the parameter text value column. For example, "a;;b" splits into "a"
        /// and "b" because empty entries are removed, giving two tests joined by OR. A null, empty
        /// or all-';' input returns an empty string.
        /// </summary>
        private static string BuildAuditTrailParamValuesSql(string eventGroups)
        {
            string[] groups = null;
            if (!string.IsNullOrEmpty(eventGroups))
            {
                groups = eventGroups.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }

            if (groups != null && groups.Length > 0)
            {
                StringBuilder sql = new StringBuilder();

                // append AND before OR
                sql.Append(SqlHelper.Build("AND "));

                for (int i = 0; i < groups.Length; i++)
                {
                    if (!string.IsNullOrEmpty(groups[i]))
                    {
                        // Empty entries were removed by the split, so every element passes the
                        // check above; the first element opens the parenthesis and the last closes
                        // it, keeping the pair balanced.
                        if (i == 0)
                        {
                            // first one, add parentheses
                            sql.Append("(");
                        }

                        string ptg = SqlHelper.Build("(",
                        AuditTrailEventParameterValues.TextValue,
                        "=",
                        "N'" + StringPredicate.EscapeNormalString(groups[i]) + "'",
                        ")");

                        sql.Append(ptg);
                        // not last one, add OR
                        if (i != groups.Length - 1)
                        {
                            sql.Append("OR");
                        }
                        else
                        {
                            sql.Append(")");
                        }
                    }
                }
                return sql.ToString();
            }
            return string.Empty;
        }

		/// <summary>
		/// Builds one parameter filter: the parameter name must match and its value must be one of
		/// the ';'-separated alternatives. For example, ("role", "r1;r2") gives "AND (
		/// [AuditParameter].Name = N'role' AND (... N'r1' ... OR ... N'r2' ...) )". If either
		/// argument is null or empty, no filter is produced.
		/// </summary>
		private static string BuildAuditTrailEventParameterValueSql(string paramName, string paramValues)
		{
            if (string.IsNullOrEmpty(paramName) || string.IsNullOrEmpty(paramValues))
            {
                return string.Empty;
            }
            StringBuilder sql = new StringBuilder();

            // If paramValues contains only separators, the inner value list comes back empty and
            // only the name condition remains.
            string eventGroupSql = string.Format("( [AuditParameter].Name = N'{0}' {1} )", StringPredicate.EscapeNormalString(paramName), BuildAuditTrailParamValuesSql(paramValues));
            sql.Append("AND ");
            sql.Append( eventGroupSql );
            return sql.ToString();
        }

		/// <summary>
		/// Builds an OR over event groups using the same pattern on
		/// [BaseAuditEventGroup].[EventGroup]. For "g1;g2" it returns " AND ((
		/// [BaseAuditEventGroup].[EventGroup] = N'g1' ) OR( [BaseAuditEventGroup].[EventGroup] =
		/// N'g2' ) )". A null or empty input returns an empty string.
		/// </summary>
		internal static string BuildAuditTrailEventGroupSql(string eventGroups)
		{
			string[] groups = null;
			if (!string.IsNullOrEmpty(eventGroups))
			{
				groups = eventGroups.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			}
			if (groups != null && groups.Length > 0)
			{
				StringBuilder sql = new StringBuilder();
				sql.Append(" AND ");
				for (int i = 0; i < groups.Length; i++)
				{
					if (!string.IsNullOrEmpty(groups[i]))
					{
						if (i == 0)
						{
							sql.Append("(");
						}
						string eventGroupSql = string.Format("( [BaseAuditEventGroup].[EventGroup] = N'{0}' ) ", StringPredicate.EscapeNormalString(groups[i]));
						sql.Append(eventGroupSql);
						if (i != groups.Length - 1)
						{
							sql.Append("OR");
						}
						else
						{
							sql.Append(")");
						}
					}
				}
				return sql.ToString();
			}
			return string.Empty;
		}

        /// <summary>
        /// Turns the category-to-event-ids map into " AND ( (cat = A AND ( EventID IN ( 1,2 ))) OR
        /// (cat = B AND ...) )", so an event must match both its category and one of that
        /// category's ids. An empty map returns an empty string, and then no category or event id
        /// restriction is applied. The dictionary must not be null. Each list is expected to hold
        /// at least one id, since an empty list would leave "IN ( )".
        /// </summary>
        private static string BuildCategoryEventIdSql(Dictionary<string, List<int>> dictCategoryEventIds)
        {
            string ret = string.Empty;
            if (dictCategoryEventIds.Count > 0)
            {
                int index = 0;
                StringBuilder categorySql = new StringBuilder();
                categorySql.Append(" AND ( ");
                foreach (string category in dictCategoryEventIds.Keys)
                {
                    categorySql.Append("(");
                    string categorySqlCondition = SqlHelper.Build("(",
                        AuditTrailCategory.Category,
                        "=",
                        "N'" + StringPredicate.EscapeNormalString(category) + "'",
                        ")");

                    categorySql.Append(categorySqlCondition);
                    categorySql.Append(" AND ");

                    // The closing " )))" appended after the id list ends, in order, the IN list,
                    // this parenthesis and the per-category parenthesis opened above.
                    string eventIdSqlCondition = SqlHelper.Build("( ", BaseAuditTrailEvent.EventID, " IN ( ");
                    StringBuilder eventIdSql = new StringBuilder(eventIdSqlCondition);
                    List<int> eventIds = dictCategoryEventIds[category];
                    for (int j = 0; j < eventIds.Count; j++)
                    {
                        eventIdSql.Append(eventIds[j].ToString());
                        if (j != eventIds.Count - 1)
                        {
                            eventIdSql.Append(",");
                        }
                    }
                    eventIdSql.Append(" )))");
                    categorySql.Append(eventIdSql);
                    // Iterating over Keys gives no position, so index tracks it: every category
                    // but the last is followed by OR, and the last closes the outer group.
                    if (index != dictCategoryEventIds.Count - 1)
                    {
                        categorySql.Append(" OR ");
                    }
                    else
                    {
                        categorySql.Append(" )");
                    }
                    index++;
                }
                ret = categorySql.ToString();
            }
            return ret;

        }

        /// <summary>
        /// Entry point registered as the AuditEventGetEvent procedure. It builds the query text and
        /// then streams the results. The auditStoreId argument is echoed back as a column value
        /// rather than being used to select data; the data source is chosen by auditDatabaseId.
        /// </summary>
        [SqlProcedure(Name = "AuditEventGetEvent")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            // required
            string clientVersion,
            // optional
            string username,
            string machine,
            string datetime,
            string eventType,
            short eventLevel,
            string eventRoles,
            string eventParams,
            int auditStoreId,
            int auditDatabaseId,
            bool exactSearch)
        {
            // Check that the caller is using a compatible version.
            StoredProcedureHelper.CheckVersion(clientVersion);

            // Create accessRight instance which take "context connection" as parameter
            // Context connection is a connection that is already open. 
            // You cannot close or open a context connection explicitly. It is automatically closed when the call is returned.
            // The connection is passed circumstantially and is not transported in any way.
            const string contextConnection = "context connection=true";
            // Rights are evaluated over the context connection, while the event data itself is
            // read later over a separate connection to the audit store database.
            AccessRight accessRight = new AccessRight(contextConnection);

            // A caller needs at least one of the two rights. Otherwise a severity 16 RAISERROR is
            // sent with errorNum as its state, and the procedure returns without sending any
            // result set.
            if (!accessRight.CanPerformAudit && !accessRight.CanManageAuditRole)
            {
                byte errorNum = 127;
                string errorInfo = string.Format("RAISERROR('{0}',16,{1})", "Access denied.", errorNum);
                using (SqlCommand command = SqlHelper.CreateCommand(errorInfo))
                {
                    SqlContext.Pipe.ExecuteAndSend(command);
                }
                return;
            }

            //In order to preserve the security privilege, we just return the records overlayed with 
            //audit trails whose AccessFlags has BIT_READ of current logon user.
            string windowsWhere = accessRight.GetAuditTrailsWhereClause(auditDatabaseId, AuditTrailRight.Read, typeof(WindowsAudit), true);
            string unixWhere = accessRight.GetAuditTrailsWhereClause(auditDatabaseId, AuditTrailRight.Read, typeof(UnixAudit), true);
            // A row is visible if it is readable under either the Windows or the Unix audit trail
            // rules.
            string auditTrailWhere = "(" + windowsWhere + "OR" + unixWhere + ")";

            // The select list follows GetColumns order. CreateDataRecord and PublishDataRecord
            // assume that reader ordinal i is column i of this list.
            Enum[] list = GetColumns();
            bool first = true;
            StringBuilder columns = new StringBuilder();

            foreach (Enum item in list)
            {
                string column;
                // The joins below do not include the Session table, so this column is produced as
                // the caller's auditStoreId literal, aliased to the column's name.
                if (item.ToString() == Session.AuditStoreId.ToString())
                {
                    // The audit store id column is filled with the value passed in by the caller
                    string columnValue = SqlHelper.Build(auditStoreId, "AS", string.Format("[{0}]", Session.AuditStoreId.ToString()));
                    column = columnValue;
                }
                else
                {
                    column = SqlHelper.Build(item);
                }
                // The first flag keeps a comma from being placed before the first column.
                if (first)
                {
                    columns.Append(column);
                    first = false;
                }
                else
                {
                    columns.AppendFormat(",{0}", column);
                }
            }

            string columnSql = columns.ToString();

            //'RoleInstanceName' is saved as parameter string
            //'EventRoles' are role instance splited by ';'
            //Construct the SQL of joining and filtering the role instance strings
            List<string> eventParamSqlList = new List<string>();
            string roleSql = string.Empty;
            if (!string.IsNullOrEmpty(eventRoles))
            {
                // Role filtering is expressed as a parameter filter on the parameter named "role",
                // with the ';'-separated roles as its alternative values.
                roleSql = BuildAuditTrailEventParameterValueSql("role", eventRoles);
                if (!string.IsNullOrEmpty(roleSql))
                {
                    eventParamSqlList.Add(roleSql);
                }
            }

            //'EventParams' are parameters that the event contains.
            //'AuditTrailEventParameterValues.TextValue' matches the 'EventParams'
            //Construct the SQL of joining and filtering the AuditTrailEvent parameters
            if (!string.IsNullOrEmpty(eventParams))
            {
                // eventParams is a sequence of "(name=value)" groups. For example,
                // "(user=a;b)(host=h)" splits on ')' into "(user=a;b", "(host=h" and a trailing
                // "". The loop stops before that last piece, Substring(1) drops the '(' and
                // splitting on '=' yields the name and the value. Each group becomes its own
                // filter.
                string[] paramsArr = eventParams.Split(')');
                for (int i = 0; i < paramsArr.Length - 1; i++)
                {
                    string paramTemp = paramsArr[i];
                    string[] nameValuePair = paramTemp.Substring(1).Split('=');
                    string paramSqlTemp = BuildAuditTrailEventParameterValueSql(nameValuePair[0], nameValuePair[1]);
                    if (!string.IsNullOrEmpty(paramSqlTemp))
                    {
                        eventParamSqlList.Add(paramSqlTemp);
                    }
                }
            }

            // Groups the looked-up event ids by category for BuildCategoryEventIdSql. The lookup
            // is driven by eventType, eventRoles and eventLevel.
            Dictionary<string, List<int>> dictCategoryEventIds = new Dictionary<string, List<int>>();
            List<int> eventIds = null;

            //get EventId list for specified 'eventType', 'eventRoles', 'eventLevel'
            foreach (AuditEventLookupEventCategoryAndId.Output lookup in AuditEventLookupEventCategoryAndId.RunSql(
                new AuditEventLookupEventCategoryAndId.Input(eventType, eventRoles, eventLevel, auditDatabaseId)))
            {
                // The first time a category appears, a new list is created holding its first id;
                // later rows for the same category append to that list.
                if (!dictCategoryEventIds.ContainsKey(lookup.Category))
                {
                    eventIds = new List<int>();
                    eventIds.Add(lookup.EventId);
                    dictCategoryEventIds.Add(lookup.Category, eventIds);
                }
                else
                {
                    dictCategoryEventIds[lookup.Category].Add(lookup.EventId);
                }
            }

            //construct the "category AND EventId" sql for filtering
            string categoryEventIdSql = BuildCategoryEventIdSql(dictCategoryEventIds);

            //Construct the SQL of join and filtering for AuditTrailEvent.Username,AuditTrailEvent.Machine
            string userNameFilter = string.Empty;
            // Each ';'-separated user name becomes one condition, and the conditions are ORed
            // together. For example, "alice;bob" with exactSearch false gives "AND (Username LIKE
            // N'alice%' OR Username LIKE N'bob%')", so any name starting with either prefix
            // matches.
            if (!string.IsNullOrEmpty(username))
            {
                string[] usernameArr = username.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                List<string> usernamelist = new List<string>();
                foreach (string userNameTemp in usernameArr)
                {
                    if (exactSearch)
                    {
                        usernamelist.Add(SqlHelper.Build(AuditTrailEvent.Username, "=", "N'" + StringPredicate.EscapeNormalString(userNameTemp) + "'"));
                    }
                    else
                    {
                        usernamelist.Add(SqlHelper.Build(AuditTrailEvent.Username, "LIKE", "N'" + StringPredicate.EscapeLikeString(userNameTemp) + "%'"));
                    }
                }
                userNameFilter = SqlHelper.Build("AND","(" , string.Join("OR", usernamelist.ToArray()) , ")");
            }

            string machineFilter = string.Empty;
            // Machine names are filtered in the same way as user names: equality when exactSearch
            // is true, otherwise a prefix match with LIKE.
            if (!string.IsNullOrEmpty(machine))
            {
                string[] machineArr = machine.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                List<string> machineList = new List<string>();
                foreach (string machineTemp in machineArr)
                {
                    if (exactSearch)
                    {
                        machineList.Add(SqlHelper.Build(AuditTrailEvent.Machine, "=", "N'" + StringPredicate.EscapeNormalString(machineTemp) + "'"));
                    }
                    else
                    {
                        machineList.Add(SqlHelper.Build(AuditTrailEvent.Machine, "LIKE", "N'" + StringPredicate.EscapeLikeString(machineTemp) + "%'"));
                    }
                }
                machineFilter = SqlHelper.Build("AND", "(", string.Join("OR", machineList.ToArray()), ")");
            }

            string dateTimeSql;
            // StringPredicate.GetFirstSQLString turns the datetime text into a predicate, which is
            // ANDed into the WHERE clause. An empty datetime adds no time condition.
            if (!string.IsNullOrEmpty(datetime))
            {
                dateTimeSql = SqlHelper.Build("AND",
                    StringPredicate.GetFirstSQLString(datetime));
            }
            else
            {
                dateTimeSql = string.Empty;
            }

            string eventLevelSql;
            // -1 is the sentinel for any level. Any other value adds an equality test against the
            // group's Level, with the number written inside quotes.
            if (eventLevel != -1)
            {
                eventLevelSql = SqlHelper.Build("AND (", BaseAuditEventGroup.Level, "=", string.Format("'{0}'", eventLevel), ")");
            }
            else
            {
                eventLevelSql = string.Empty;
            }

            // Builds the base query. Parameter tables are LEFT JOINed so events without parameters
            // are still returned when no parameter filter is given. Because each parameter value
            // yields its own joined row, DISTINCT collapses the duplicates. When roles or params
            // are given, matching ParameterPosition to AuditParameter.Parameter ties each value to
            // the definition of its own parameter.
            string rawSQL = SqlHelper.Build(
                     "SELECT DISTINCT",
                     columnSql,
                     "FROM",
                     typeof (AuditTrailEvent),
                     "INNER JOIN",
                     typeof (BaseAuditTrailEvent),
                     "ON", AuditTrailEvent.Id, "=", BaseAuditTrailEvent.Id,
                     "LEFT JOIN",
                     typeof (AuditTrailEventParameterValues),
                     "ON",
                     AuditTrailEventParameterValues.EventInstanceId,
                     "=",
                     AuditTrailEvent.UniqueId,
                     "LEFT JOIN",
                     typeof (AuditParameter),
                     "ON",
                     AuditParameter.AuditEventID,
                     "=",
                     AuditTrailEvent.Id,
                     "INNER JOIN",
                     typeof (AuditEventStrings),
                     "ON",
                     AuditEventStrings.Id,
                     "=",
                     BaseAuditTrailEvent.Id,
                     "INNER JOIN",
                     typeof (AuditTrailCategory),
                     "ON",
                     AuditTrailCategory.UniqueID,
                     "=",
                     BaseAuditTrailEvent.CategoryID,
                     "INNER JOIN",
                     typeof (BaseAuditEventGroup),
                     "ON (",
                     BaseAuditEventGroup.Category,
                     "=",
                     AuditTrailCategory.Category,
                     "AND",
                     BaseAuditEventGroup.EventID,
                     "=",
                     BaseAuditTrailEvent.EventID,
                     ")",
                     "WHERE",
                     auditTrailWhere,
                     (!string.IsNullOrEmpty(eventRoles) || !string.IsNullOrEmpty(eventParams)) ? SqlHelper.Build(" AND ", "(", AuditTrailEventParameterValues.ParameterPosition, "=", AuditParameter.Parameter, ")") : string.Empty,
                     categoryEventIdSql,
                     userNameFilter,
                     machineFilter,
                     dateTimeSql,
                     eventLevelSql
                 );

            //Construct complete sql text and run it
            string orderBySql = SqlHelper.Build("ORDER BY", AuditTrailEvent.EventTime, "DESC");

            // A single joined row carries only one parameter value, so requiring several
            // parameters at once cannot be expressed in one WHERE clause. Instead, each filter is
            // appended to its own copy of the base query, and the copies are INTERSECTed so only
            // events matching every filter remain. For example, with two filters the text becomes
            // "((raw AND f1) INTERSECT (raw AND f2))".
            StringBuilder filterSQlBuilder = new StringBuilder();
            if (eventParamSqlList.Count > 0)
            {
                filterSQlBuilder.Append("(");
                for (int i = 0; i < eventParamSqlList.Count; i++)
                {
                    filterSQlBuilder.Append("(");
                    filterSQlBuilder.Append(rawSQL);
                    filterSQlBuilder.Append(eventParamSqlList[i]);
                    filterSQlBuilder.Append(")");

                    if (i != eventParamSqlList.Count - 1)
                    {
                        filterSQlBuilder.Append(" INTERSECT ");
                    }
                }
                filterSQlBuilder.Append(")");
            }
            else
            {
                filterSQlBuilder.Append(rawSQL);
            }
            // ORDER BY is appended once, after the whole compound query, so it sorts the final set
            // by EventTime, newest first.
            filterSQlBuilder.Append(orderBySql);
            string FilterSql = filterSQlBuilder.ToString();

            SqlConnection conn = null;
            // Set whenever an exception is rethrown, so the finally block does not call
            // SendResultsEnd on that path.
            bool isSending = false;
            // One record is created and reused for every row. Its metadata also defines the result
            // set opened by SendResultsStart.
            SqlDataRecord record = CreateDataRecord();
            try
            {
                // Events are read from the audit store database chosen by auditDatabaseId, through
                // a connection string supplied by AccessRight.
                conn = new SqlConnection(accessRight.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId));
                conn.Open();
                SqlTrace.Trace(conn, string.Format("sql = {0}", FilterSql));
                SqlContext.Pipe.SendResultsStart(record);

                using (SqlCommand command = SqlHelper.CreateCommand(conn, FilterSql))
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        try
                        {
                            while (reader.Read())
                            {
                                PublishDataRecord(reader, record);
                                SqlContext.Pipe.SendResultsRow(record);
                            }
                        }
                        catch (Exception)
                        {
                            // The command is cancelled before the reader is disposed, so the
                            // server stops producing the remaining rows, and the error is then
                            // rethrown.
                            command.Cancel();
                            throw;
                        }
                    }
                }
            }
            catch (SqlException sqlErr)
            {
                // Once a result set has started on the pipe, no new command can be sent through
                // it, so the error is rethrown instead of raised as a message.
                if (SqlContext.Pipe.IsSendingResults)
                {
                    isSending = true;
                    throw;
                }
                // Before any results have been sent, the SQL error is reported to the caller as a
                // RAISERROR containing its number and message. Nothing is rethrown on this path.
                RaiseError(ErrorState.EmbeddedError, String.Format("{0} - {1}", sqlErr.Number, sqlErr.Message));
            }
            catch (Exception)
            {
                isSending = true;
                throw;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                }
                // On success, the open result set is closed here. After a RaiseError,
                // IsSendingResults is false, so nothing is sent.
                if (SqlContext.Pipe.IsSendingResults && !isSending)
                {
                    SqlContext.Pipe.SendResultsEnd();
                }
            }
        }

        /// <summary>
        /// Sends a severity 16 RAISERROR whose state is the byte value of error. Single quotes in
        /// msg are doubled to form a valid T-SQL literal; for example, "it's" becomes 'it''s'.
        /// </summary>
        private static void RaiseError(ErrorState error, String msg)
        {
            int state = (byte)error;
            String n = state.ToString();
            String m = String.Format("'{0}'", msg.Replace("'", "''"));
            string cmdText = SqlHelper.Build("RAISERROR (", m, ",16,", n, ")");
            using (SqlCommand command = SqlHelper.CreateCommand(cmdText))
            {
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        /// <summary>
        /// Builds the row metadata from the ColumnAttribute on each enum field in GetColumns order,
        /// using the trimmed SqlHelper.Build text as the column name. Columns without the attribute
        /// are skipped, so the record can have fewer fields than the list.
        /// </summary>
        private static SqlDataRecord CreateDataRecord()
        {
            List<SqlMetaData> metas = new List<SqlMetaData>();
            Enum[] columns = GetColumns();
            foreach (Enum column in columns)
            {
                FieldInfo info = column.GetType().GetField(column.ToString());
                ColumnAttribute att = Attribute.GetCustomAttribute(info, typeof (ColumnAttribute)) as ColumnAttribute;
                if (att != null)
                {
                    // For Decimal columns, MaxLength holds the precision, which is cast to a byte,
                    // and the scale is fixed at 0. For other types, a null MaxLength creates
                    // metadata without a length.
                    if (att.Type == SqlDbType.Decimal)
                    {
                        //For decimal type, the property MaxLength saves precision as byte
                        //and Scale should be set the value ZERO
                        metas.Add(new SqlMetaData(SqlHelper.Build(column).Trim(), att.Type, (byte)att.MaxLength.Value, 0));
                    }
                    else
                    {
                        metas.Add(att.MaxLength == null
                                      ? new SqlMetaData(SqlHelper.Build(column).Trim(), att.Type)
                                      : new SqlMetaData(SqlHelper.Build(column).Trim(), att.Type, att.MaxLength.Value));
                    }
                }
            } 
            SqlDataRecord record = new SqlDataRecord(metas.ToArray());
            return record;
        }

        /// <summary>
        /// Copies the reader's first FieldCount values, by ordinal, into the reused record. This
        /// relies on the select list order matching the metadata order.
        /// </summary>
        private static void PublishDataRecord(SqlDataReader reader, SqlDataRecord record)
        {
            int fieldCount = record.FieldCount;
            object[] values = new object[fieldCount];
            for (int i = 0; i < fieldCount; i++)
            {
                values[i] = reader[i];
            }
            record.SetValues(values);
        }
        
        private static Enum[] GetColumns()
        {
            // The fixed column order shared by the select list, the record metadata and the
            // ordinal map. A new array is returned on every call.
            Enum[] list = new Enum[]
             {
                 AuditTrailEvent.UniqueId,
                 BaseAuditTrailEvent.EventName,
                 BaseAuditTrailEvent.CategoryID,
                 BaseAuditTrailEvent.EventID,
                 AuditTrailEvent.SessionID,  
                 Session.AuditStoreId,
                 AuditTrailEvent.EventTime, 
                 AuditTrailEvent.Machine, 
                 AuditTrailEvent.Username,  
                 AuditTrailEvent.Parameters, 
                 BaseAuditEventGroup.Level,
                 BaseAuditEventGroup.AuditEventType,
                 AuditEventStrings.FormatString
             };
            return list;
        }

        //map from Ordinal to column name for better performance
        private static Dictionary<int, Enum> GetOrdinalToColumnMap()
        {
            // Maps each ordinal to the column at that position in GetColumns; for example, 0 maps
            // to AuditTrailEvent.UniqueId and 5 to Session.AuditStoreId.
            Dictionary<int, Enum> dict = new Dictionary < int, Enum>();
            Enum[] columns = GetColumns();
            int cLen = columns.Length;
            for (int i = 0; i < cLen; i++)
            {
                dict[i] = columns[i];
            }
            return dict;
        }

        /// <summary>
        /// Client-side call of the procedure. As an iterator, it does nothing until it is
        /// enumerated. The connection stays open while rows are being consumed and is closed when
        /// enumeration ends or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<QueryRun.Output> Execute(string connectionString, Input input)
        {
            int auditStoreId = -1;
            int xdbDatabaseId = input.AuditDatabaseId;
            Dictionary<int, Enum> columnMap = GetOrdinalToColumnMap();

            //Get audit store Id through audit store database Id
            AuditStoreDatabaseGetByIdV1.Output dbOut = AuditStoreDatabaseGetByIdV1.ExecuteNonQuery(connectionString, new AuditStoreDatabaseGetByIdV1.Input(xdbDatabaseId));

            // A Count of zero or less means the audit store database id was not found, and an
            // exception is thrown naming that id.
            if (dbOut.Count <= 0)
            {
                string Msg = string.Format("Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}", xdbDatabaseId);
                throw new Exception(Msg);
            }
            //Then get audit store Id from audit store
            AuditStoreGetByIdV3.Output storeOut = AuditStoreGetByIdV3.ExecuteNonQuery(connectionString, new AuditStoreGetByIdV3.Input(dbOut.AuditStoreId));
            // The store lookup is used only to confirm that the store exists. The id that is
            // passed on still comes from dbOut.
            if (storeOut.Count <= 0)
            {
                string Msg = string.Format("Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}", dbOut.AuditStoreId);
                throw new Exception(Msg);
            }

            // The id resolved here is sent as @AuditStoreId, and the procedure returns it as the
            // Session.AuditStoreId column of every row.
            auditStoreId = dbOut.AuditStoreId;

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (SqlCommand command = SqlHelper.CreateCommand(conn, "AuditEventGetEvent", true))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    // Nulls become empty strings so the procedure's IsNullOrEmpty checks skip
                    // those filters.
                    command.Parameters.AddWithValue("@username", input.UserName ?? string.Empty);
                    command.Parameters.AddWithValue("@machine", input.MachineName ?? string.Empty);
                    command.Parameters.AddWithValue("@datetime", input.Datetime ?? string.Empty);
                    command.Parameters.AddWithValue("@eventType", input.EventType ?? string.Empty);
                    // EventLevel is passed unchanged, so a value of -1 disables the level filter
                    // in the procedure.
                    command.Parameters.AddWithValue("@eventLevel", input.EventLevel);
                    command.Parameters.AddWithValue("@eventRoles", input.EventRoles ?? string.Empty);
                    command.Parameters.AddWithValue("@eventParams", input.EventParams ?? string.Empty);
                    command.Parameters.AddWithValue("@AuditStoreId", auditStoreId);
                    command.Parameters.AddWithValue("@auditDatabaseId", input.AuditDatabaseId);
                    command.Parameters.AddWithValue("@exactSearch", input.ExactSearch);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Each row is converted through the ordinal-to-column map. Rows for
                            // which no output is produced (null) are skipped rather than yielded.
                            QueryRun.Output output = QueryRun.Output.CreateFromQueryRunResult2(columnMap, reader);
                            if (output != null)
                            {
                                yield return output;
                            }
                        }
                    }
                }
            } 
        }
    }
}
