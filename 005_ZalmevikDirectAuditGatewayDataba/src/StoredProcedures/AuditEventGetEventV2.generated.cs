/*
 * Searches audit trail events with a SQL CLR stored procedure and also calls that procedure from
 * the client side. On the server, StoredProcedure checks the client version and caller rights,
 * then builds one SELECT text from access predicates, the GetColumns list, optional parameter,
 * category/event-id, user, machine, datetime and level filters. It runs that SELECT on the audit
 * store database and streams each row through the SqlContext pipe, in a record shaped by
 * CreateDataRecord. Execute resolves the audit store id, calls the procedure by name, and lazily
 * yields mapped rows. The GetColumns order is shared by the SELECT list, the record metadata and
 * the client's ordinal map, so all three must stay aligned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;
using Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Every method except the Input constructor is static, so nothing is shared between calls
    /// beyond what each call passes along.
    /// </summary>
    [ContainsStoredProcedure()]
    public class AuditEventGetEventV2
    {
        /// <summary>
        /// Returns the sql to query the Audit Event parameters.  
        /// It combines the string values with and OR.
        /// </summary>
        /// <param name="eventGroups">The array of events to search on.</param>
        /// <returns>The sql to query the Audit Event parameters.</returns>
        private static string BuildAuditTrailParamValuesSql(string eventGroups)
        {
            // Stays null when eventGroups is null or empty, which sends the method to the
            // empty-string branch below.
            string[] arrStrEventGps = null;
            if (!string.IsNullOrEmpty(eventGroups))
            {
                // RemoveEmptyEntries drops the blanks from inputs like "a;;b;" so that only "a"
                // and "b" remain; an input of only semicolons gives a zero-length array and so an
                // empty result.
                arrStrEventGps = eventGroups.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }

            if (arrStrEventGps != null && arrStrEventGps.Length > 0)
            {
                StringBuilder sbAuditTrailStringValueCls = new StringBuilder();
                // The leading AND lets the caller append this text straight after its name
                // predicate.
                string sql = SqlHelper.Build(new object[] { "AND " });
                sbAuditTrailStringValueCls.Append(sql);

                for (int iEvtGp = 0; iEvtGp < arrStrEventGps.Length; iEvtGp++)
                {
                    // Split already removed empty entries, so this test always passes for array
                    // elements; the parentheses stay balanced because the first element opens the
                    // group and the last one closes it.
                    if (!string.IsNullOrEmpty(arrStrEventGps[iEvtGp]))
                    {
                        if (iEvtGp == 0)
                        {
                            sbAuditTrailStringValueCls.Append("(");
                        }

                        // Each value becomes an exact, escaped Unicode literal match on the text
                        // value column. For "a;b" the whole result is AND, then "(", then the
                        // match for 'a', "OR", the match for 'b', and ")".
                        string s = SqlHelper.Build(new object[] { "(", AuditTrailEventParameterValues.TextValue, "=",
                            "N'" + StringPredicate.EscapeNormalString(arrStrEventGps[iEvtGp]) + "'", ")" });
                        sbAuditTrailStringValueCls.Append(s);

                        if (iEvtGp != arrStrEventGps.Length - 1)
                        {
                            sbAuditTrailStringValueCls.Append("OR");
                        }
                        else
                        {
                            sbAuditTrailStringValueCls.Append(")");
                        }
                    }
                }
                return sbAuditTrailStringValueCls.ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds sql to query for audit trail event params.
        /// </summary>
        /// <param name="paramName">The name of the parameter to query for.</param>
        /// <param name="paramValues">The list of values to search for. The string value representation.</param>
        /// <returns>An and clause to query for the parameters.</returns>
        private static string BuildAuditTrailEventParameterValueSql(string paramName, string paramValues)
        {
            // Either input null or empty yields no clause at all, so the caller adds nothing for
            // that parameter.
            if (string.IsNullOrEmpty(paramName) || string.IsNullOrEmpty(paramValues))
            {
                return string.Empty;
            }

            StringBuilder sbParamValues = new StringBuilder();

            // For name "role" and values "admin;user" this gives ( [AuditParameter].Name = N'role'
            // AND ((value = N'admin')OR(value = N'user')) ). If the values hold only semicolons,
            // the inner text is empty and the clause matches on the name alone.
            string currParameterEvents = string.Format(
                "( [AuditParameter].Name = N'{0}' {1} )",
                StringPredicate.EscapeNormalString(paramName), BuildAuditTrailParamValuesSql(paramValues));

            sbParamValues.Append("AND ");
            sbParamValues.Append(currParameterEvents);

            return sbParamValues.ToString();
        }

        /// <summary>
        /// Turns a category-to-event-id map into one AND-prefixed group of ORed (category AND id
        /// list) terms. For {"A": [1, 2]} the output is " AND ( ((Category = N'A') AND ( EventID IN
        /// ( 1,2 ))) )". An empty map returns an empty string. The caller creates each list with
        /// one id already in it, so every IN list has at least one member.
        /// </summary>
        private static string BuildCategoryEventIdSql(Dictionary<string, List<int>> dictCategoryEventIds)
        {
            string sql = string.Empty;
            if (dictCategoryEventIds.Count > 0)
            {
                #region first get the event category/id collection.
                // Counts finished categories so the last one can close the outer group instead of
                // adding OR.
                int iLoopCount = 0;
                StringBuilder sbCategoryEventIdPredicates = new StringBuilder();
                sbCategoryEventIdPredicates.Append(" AND ( ");
                foreach (string category in dictCategoryEventIds.Keys)
                {
                    sbCategoryEventIdPredicates.Append("(");
                    string s = SqlHelper.Build(new object[] { "(", AuditTrailCategory.Category, "=", "N'" + StringPredicate.EscapeNormalString(category) + "'", ")" });
                    sbCategoryEventIdPredicates.Append(s);

                    sbCategoryEventIdPredicates.Append(" AND ");
                    string s0 = SqlHelper.Build(new object[] { "( ", BaseAuditTrailEvent.EventID, " IN ( " });
                    StringBuilder sbEventIds = new StringBuilder(s0);
                    List<int> listEventIds = dictCategoryEventIds[category];
                    for (int iloop3 = 0; iloop3 < listEventIds.Count; iloop3++)
                    {
                        sbEventIds.Append(listEventIds[iloop3].ToString());
                        if (iloop3 != listEventIds.Count - 1)
                        {
                            sbEventIds.Append(",");
                        }
                    }
                    // Closes three groups: the IN list, the EventID group, and the per-category
                    // group opened before the category match.
                    sbEventIds.Append(" )))");
                    sbCategoryEventIdPredicates.Append(sbEventIds);
                    if (iLoopCount != dictCategoryEventIds.Count - 1)
                    {
                        sbCategoryEventIdPredicates.Append(" OR ");
                    }
                    else
                    {
                        sbCategoryEventIdPredicates.Append(" )");
                    }
                    iLoopCount++;
                }
                sql = sbCategoryEventIdPredicates.ToString();
                #endregion
            }
            return sql;
        }

        /// <summary>
        /// Entry point run inside SQL Server. eventLevel -1 means no level filter. eventParams
        /// holds "(name=value)" groups, each value being a semicolon list. Username, machine and
        /// role values are semicolon lists. exactSearch picks = over prefix LIKE.
        /// </summary>
        [SqlProcedure(Name = "AuditEventGetEventV2")]
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void
            StoredProcedure(
                string clientVersion,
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
            // The version check runs before any rights lookup or query building.
            StoredProcedureHelper.CheckVersion(clientVersion);

            // Reads the caller's rights over the in-process context connection.
            var auditAccessRight = new AccessRight("context connection=true");
            // A caller needs either the audit right or the manage-audit-role right. Without either
            // one, a severity 16 RAISERROR with state 127 is executed and sent to the client
            // through the pipe.
            if (!auditAccessRight.CanPerformAudit && !auditAccessRight.CanManageAuditRole)
            {
                byte error = 127;
                const string sErrorMsg = "Access denied.";
                string errorSql = string.Format("RAISERROR('{0}',16,{1})", sErrorMsg, error);
                using (SqlCommand accessDeniedCmd = SqlHelper.CreateCommand(errorSql))
                {
                    SqlContext.Pipe.ExecuteAndSend(accessDeniedCmd);
                }
            }

            // Build access predicates.
            string winAccessPredicate = auditAccessRight.GetAuditTrailsWhereClause(
                auditDatabaseId, AuditTrailRight.Read, typeof(WindowsAudit), true);
            // The same read-rights predicate as the Windows one above, but for Unix audit trails.
            // Both cover only the given audit database.
            string unixAccessPredicate = auditAccessRight.GetAuditTrailsWhereClause(
                auditDatabaseId, AuditTrailRight.Read, typeof(UnixAudit), true);
            // The parentheses make the filters ANDed on later apply to both the Windows and the
            // Unix predicates.
            string whereClause = '(' + winAccessPredicate + "OR" + unixAccessPredicate + ')';


            // Parse the columns into a single query string
            Enum[] columns = GetColumns();
            // Builds the comma-separated SELECT list in GetColumns order, which CreateDataRecord
            // and PublishDataRecord depend on.
            bool isFirst = true;
            StringBuilder sb0 = new StringBuilder();
            foreach (Enum e in columns)
            {
                string columnString;
                // Compares by enum member name only, so any column enum member named AuditStoreId
                // takes the literal path.
                if (e.ToString() != ((System.Enum)Tables.Session.AuditStoreId).ToString())
                {
                    columnString = SqlHelper.Build(e);
                }
                else
                {
                    // The store id is not read from a table. It is emitted as a constant and
                    // aliased with the member name, so auditStoreId 5 yields roughly 5 AS
                    // [AuditStoreId].
                    columnString = SqlHelper.Build(auditStoreId, "AS", string.Format("[{0}]",
                        ((System.Enum)Tables.Session.AuditStoreId).ToString()));
                }

                if (isFirst)
                {
                    sb0.Append(columnString);
                    isFirst = false;
                }
                else
                {
                    sb0.AppendFormat(",{0}", columnString);
                }
            }
            string columnsToQuery = sb0.ToString();

            // Each entry becomes its own copy of the base query, and the copies are intersected
            // when the final query is built.
            List<string> auditTrailEventParameterValuesSqls = new List<string>();
            string currAuditTrailEventParameterValuesSql;

            #region Build role params
            // Roles are matched as values of the event parameter named "role".
            if (!string.IsNullOrEmpty(eventRoles))
            {
                currAuditTrailEventParameterValuesSql = BuildAuditTrailEventParameterValueSql("role", eventRoles);
                if (!string.IsNullOrEmpty(currAuditTrailEventParameterValuesSql))
                {
                    auditTrailEventParameterValuesSqls.Add(currAuditTrailEventParameterValuesSql);
                }
            }
            #endregion


            #region Build generic params
            if (!string.IsNullOrEmpty(eventParams))
            {
                // For "(user=bob;ann)(host=x)", Split gives "(user=bob;ann", "(host=x" and a
                // trailing empty string. The loop skips that last element.
                string[] genericParams = eventParams.Split(')');
                for (int iParam = 0; iParam < genericParams.Length - 1; iParam++)
                {
                    string sParam = genericParams[iParam];
                    // Substring(1) drops the leading "(" and Split('=') separates name from
                    // values. Only the text between the first and second '=' is used as the value
                    // list. A segment without '=' makes nameValue[1] throw
                    // IndexOutOfRangeException.
                    string[] nameValue = sParam.Substring(1).Split('=');
                    string nextAuditTrailEventParameterValuesSql =
                        BuildAuditTrailEventParameterValueSql(nameValue[0], nameValue[1]);
                    if (!string.IsNullOrEmpty(nextAuditTrailEventParameterValuesSql))
                    {
                        auditTrailEventParameterValuesSqls.Add(nextAuditTrailEventParameterValuesSql);
                    }
                }
            }
            #endregion


            #region Build event type predicates
            // Constructs the event categories to be used in the where clause. sbCategoryEventIdSql will have the
            // following:
            // (    ([Event_creator].[Category] = N'Maintenance')
            //
            //      AND
            //
            //      ([Event_creator].[Event_ID] IN (100th, 1008580076, ...))
            // )
            // OR
            // (
            //      ([Event_creator].[Category] = N'Real-Time')
            //
            //      AND
            //
            //      ([Event_creator].[Event_ID] IN (1103, 1256931050, ...))
            // )
            Dictionary<string, List<int>> categoryEventIds = new Dictionary<string, List<int>>();
            // Declared outside the loop but replaced for every new category, so each list belongs
            // to exactly one dictionary key.
            List<int> eventGpIds = null;
            // The lookup filters by eventType, eventRoles, eventLevel and auditDatabaseId. Its
            // (Category, EventId) rows are grouped by category, and a repeated id is added again,
            // not merged.
            foreach (AuditEventLookupEventCategoryAndId.Output result in AuditEventLookupEventCategoryAndId.RunSql(
                new AuditEventLookupEventCategoryAndId.Input(
                    eventType, eventRoles, eventLevel, auditDatabaseId)))
            {
                // A new category starts a one-element list, which is why no IN list built from
                // this map is ever empty.
                if (!categoryEventIds.ContainsKey(result.Category))
                {
                    eventGpIds = new List<int>();
                    eventGpIds.Add(result.EventId);
                    categoryEventIds.Add(result.Category, eventGpIds);
                }
                else
                {
                    categoryEventIds[result.Category].Add(result.EventId);
                }
            }
            // When the lookup returns no rows, this is empty and the query gets no
            // category/event-id condition.
            string sbCategoryEventIdSql = BuildCategoryEventIdSql(categoryEventIds);
            #endregion


            #region Build user name and machine name predicates
            // Build the is user predicates
            string sbUserNameSql = string.Empty;
            // Each semicolon-separated name becomes one term, and the terms are ORed inside an AND
            // group.
            if (!string.IsNullOrEmpty(username))
            {
                // Empty entries are dropped, so "adm;;root" gives two names.
                string[] userNames = username.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                List<string> usersList = new List<string>();
                foreach (string eachUser in userNames)
                {
                    // Exact search uses an escaped equality. Otherwise the name is escaped for
                    // LIKE and '%' is appended, so "adm" matches any user name starting with adm.
                    if (exactSearch)
                    {
                        usersList.Add(SqlHelper.Build(
                            AuditTrailEvent.Username, "=",
                            "N'" + StringPredicate.EscapeNormalString(eachUser) + "'"));
                    }
                    else
                    {
                        usersList.Add(SqlHelper.Build(
                            AuditTrailEvent.Username, "LIKE",
                            "N'" + StringPredicate.EscapeLikeString(eachUser) + "%'"));
                    }
                }
                // For "adm;root" without exactSearch this yields roughly AND ( Username LIKE
                // N'adm%' OR Username LIKE N'root%' ).
                sbUserNameSql = SqlHelper.Build("AND", "(", string.Join("OR", usersList.ToArray()), ")");
            }

            // Build the in machine predicate
            string sbMachineNameSql = string.Empty;
            // Machines follow the same split, escape and exact-or-prefix rules as user names
            // above.
            if (!string.IsNullOrEmpty(machine))
            {
                string[] machineNames = machine.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                List<string> machinesList = new List<string>();
                foreach (string eachMachine in machineNames)
                {
                    if (exactSearch)
                    {
                        machinesList.Add(SqlHelper.Build(
                            AuditTrailEvent.Machine, "=",
                            "N'" + StringPredicate.EscapeNormalString(eachMachine) + "'"));
                    }
                    else
                    {
                        machinesList.Add(SqlHelper.Build(
                            AuditTrailEvent.Machine, "LIKE",
                            "N'" + StringPredicate.EscapeLikeString(eachMachine) + "%'"));
                    }

                }
                // Ands the ORed machine terms onto the query in the same shape as the user name
                // clause.
                sbMachineNameSql = SqlHelper.Build("AND", "(", string.Join("OR", machinesList.ToArray()), ")");
            }
            #endregion


            // Create the where clause to query. It contains a distinct top(65536) on the event time, the username,
            // machine, and the level. The distinct top protects against the fact that the joined table has multiples for
            // the same event instance id as there are event parameters for the given instance id.
            string sbSql = SqlHelper.Build(
                "SELECT DISTINCT TOP (65536)",
                columnsToQuery,                                                             // The select expression
                "FROM",
                typeof(AuditTrailEvent),                                                    // The from expression
                "INNER JOIN",
                typeof(BaseAuditTrailEvent),                                                // The join expression
                "ON",
                AuditTrailEvent.Id,
                "=",
                BaseAuditTrailEvent.Id,
                "LEFT JOIN",
                typeof(AuditTrailEventParameterValues),                                     // The second join expression
                "ON",
                AuditTrailEventParameterValues.EventInstanceId,
                "=",
                AuditTrailEvent.UniqueId,
                "LEFT JOIN",
                typeof(AuditParameter),                                                     // The third join expression
                "ON",
                AuditParameter.AuditEventID,
                "=",
                AuditTrailEvent.Id,
                "INNER JOIN",
                typeof(AuditEventStrings),                                                  // The 4th join expression
                "ON",
                AuditEventStrings.Id,
                "=",
                BaseAuditTrailEvent.Id,
                "INNER JOIN",
                typeof(AuditTrailCategory),                                                 // The 5th join expression
                "ON",
                AuditTrailCategory.UniqueID,
                "=",
                BaseAuditTrailEvent.CategoryID,
                "INNER JOIN",
                typeof(BaseAuditEventGroup),                                                // The 6th join expression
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
                whereClause,                                                                // The access predicate
                (!string.IsNullOrEmpty(eventRoles) || !string.IsNullOrEmpty(eventParams)) ?
                        SqlHelper.Build(" AND ", "(",
                            AuditTrailEventParameterValues.ParameterPosition, "=",
                            AuditParameter.Parameter, ")") : string.Empty,
                sbCategoryEventIdSql,                                                       // The event id/category predicate
                sbUserNameSql,                                                              // The username predicate
                sbMachineNameSql,                                                           // The machine name predicate
                (string.IsNullOrEmpty(datetime) == false) ?                                 // The datetime predicate
                    SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(datetime)) :
                    string.Empty,
                (eventLevel != -1) ?
                    SqlHelper.Build("AND (", BaseAuditEventGroup.Level, "=",
                        string.Format("'{0}'", eventLevel), ")") : string.Empty);
            // ORDER BY is kept apart from the base query so it can be appended once, after any
            // INTERSECT grouping. When roles or params are given, the base query also requires the
            // parameter position to equal the audit parameter's position.
            string sql = SqlHelper.Build("ORDER BY", AuditTrailEvent.EventTime, "DESC");

            #region Build the final query.
            StringBuilder fullQuery = new StringBuilder();
            // Each parameter clause gets its own copy of the base query, because each joined row
            // holds only one parameter value. INTERSECT then keeps only rows that match every
            // clause. With clauses P1 and P2 the text is ((base P1) INTERSECT (base P2)) followed
            // by ORDER BY. Each copy carries its own TOP (65536), so the limit applies per branch.
            if (auditTrailEventParameterValuesSqls.Count > 0)
            {
                fullQuery.Append("(");
                for (int iParamValue = 0; iParamValue < auditTrailEventParameterValuesSqls.Count; iParamValue++)
                {
                    fullQuery.Append("(");
                    fullQuery.Append(sbSql);
                    fullQuery.Append(auditTrailEventParameterValuesSqls[iParamValue]);
                    fullQuery.Append(")");

                    if (iParamValue != auditTrailEventParameterValuesSqls.Count - 1)
                    {
                        fullQuery.Append(" INTERSECT ");
                    }
                }
                fullQuery.Append(")");
            }
            else
            {
                // With no role or parameter filters the single base query is used unchanged.
                fullQuery.Append(sbSql);
            }
            fullQuery.Append(sql);
            #endregion Build the final query.

            sql = fullQuery.ToString();

            SqlConnection connection = null;
            // Marks an exception that is being rethrown, so the finally block does not close a
            // result set that is already failing.
            bool rethrown = false;
            // The record metadata must exist before SendResultsStart, and the same record instance
            // is reused for every row.
            SqlDataRecord record = CreateDataRecord();
            try
            {
                // The search runs on the audit store database for auditDatabaseId through a
                // separate connection, not over the context connection.
                string connectionString =
                    auditAccessRight.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId);
                connection = new SqlConnection(connectionString);
                connection.Open();
                SqlTrace.Trace(connection, string.Format("sql = {0}", sql));

                // Announces the result columns to the client before any row is read, so
                // PublishDataRecord's values must follow this record's layout.
                SqlContext.Pipe.SendResultsStart(record);
                using (SqlCommand command = SqlHelper.CreateCommand(connection, sql))
                {
                    SqlDataReader reader = command.ExecuteReader();
                    try
                    {
                        while (reader.Read())
                        {
                            // Copies by ordinal, which only lines up because the SELECT list and
                            // the record metadata both come from GetColumns.
                            PublishDataRecord(reader, record);
                            SqlContext.Pipe.SendResultsRow(record);
                        }
                    }
                    catch
                    {
                        // Cancels the running command before rethrowing so the server stops
                        // producing rows, and the finally block still closes the reader.
                        command.Cancel();
                        throw;
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
            }
            catch (SqlException e)
            {
                // Once a result set is open, the pipe cannot execute another command such as
                // RAISERROR, so the exception propagates instead.
                if (SqlContext.Pipe.IsSendingResults)
                {
                    rethrown = true;
                    throw;
                }
                // Before any results are sent, the SQL error is turned into a RAISERROR whose text
                // is the error number, " - ", and the message.
                RaiseError(ErrorState.EmbeddedError, string.Format("{0} - {1}", e.Number, e.Message));
            }
            catch
            {
                // Any non-SQL exception propagates unchanged and leaves the result set open.
                rethrown = true;
                throw;
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }

                // Ends the result set only on normal completion; a path that already rethrew
                // leaves it to the exception.
                if (SqlContext.Pipe.IsSendingResults && !rethrown)
                {
                    SqlContext.Pipe.SendResultsEnd();
                }
            }
        }

        /// <summary>
        /// Sends a severity 16 RAISERROR through the pipe, using the ErrorState value cast to byte
        /// as the state.
        /// </summary>
        private static void RaiseError(ErrorState error, string msg)
        {
            string sError = ((byte)error).ToString();
            // Doubling single quotes keeps the message a valid literal, so "can't" becomes
            // 'can''t'.
            string errString = string.Format("'{0}'", msg.Replace("'", "''"));
            string sqlString = SqlHelper.Build("RAISERROR (", errString, ",16,", sError, ")");
            using (SqlCommand cmd = SqlHelper.CreateCommand(sqlString))
            {
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        }

        /// <summary>
        /// Builds result metadata from the ColumnAttribute on each GetColumns enum field, read by
        /// reflection. A member without the attribute is skipped, which would shift ordinals
        /// against the SELECT list, so every column needs one.
        /// </summary>
        private static SqlDataRecord CreateDataRecord()
        {
            List<SqlMetaData> rowData = new List<SqlMetaData>();
            Enum[] columns = GetColumns();
            foreach (Enum e in columns)
            {
                FieldInfo fi = e.GetType().GetField(e.ToString());
                ColumnAttribute dataRecordAttribData = Attribute.GetCustomAttribute(fi, typeof(ColumnAttribute)) as
                    ColumnAttribute;

                if (dataRecordAttribData != null)
                {
                    // Decimal columns use MaxLength as precision with scale 0, so MaxLength 18
                    // gives decimal(18,0). A null MaxLength here makes the byte cast throw
                    // InvalidOperationException.
                    if (dataRecordAttribData.Type == SqlDbType.Decimal)
                    {
                        rowData.Add(new SqlMetaData(SqlHelper.Build(e).Trim(), dataRecordAttribData.Type,
                            (byte)dataRecordAttribData.MaxLength, (byte)0));
                    }
                    else
                    {
                        // Other types take a length only when MaxLength is set, for example
                        // variable-length strings, and use the type alone otherwise.
                        rowData.Add((dataRecordAttribData.MaxLength == null) ?
                            new SqlMetaData(SqlHelper.Build(e).Trim(), dataRecordAttribData.Type) :
                            new SqlMetaData(SqlHelper.Build(e).Trim(), dataRecordAttribData.Type,
                                dataRecordAttribData.MaxLength.Value));
                    }
                }
            }

            SqlDataRecord record = new SqlDataRecord(rowData.ToArray());
            return record;
        }

        /// <summary>
        /// Copies the first FieldCount reader values by position into one array and sets them on
        /// the record in a single call, passing DBNull through unchanged.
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

        /// <summary>
        /// This order is the contract for the SELECT list, the record metadata and the client
        /// ordinal map. Moving, adding or removing an entry changes all three.
        /// </summary>
        private static Enum[] GetColumns()
        {
            return new Enum[]
            {
                Tables.AuditTrailEvent.UniqueId,                       // The unique ID of the audit trail
                Tables.BaseAuditTrailEvent.EventName,                  // Then the event name
                Tables.BaseAuditTrailEvent.CategoryID,                 // Then the category id
                Tables.BaseAuditTrailEvent.EventID,                    // Then event ID
                AuditTrailEvent.SessionID,                             // Audit trail Session ID
                Tables.Session.AuditStoreId,                           // Audit store ID
                Tables.AuditTrailEvent.EventTime,                      // The date time
                Tables.AuditTrailEvent.Machine,                        // The machine name
                Tables.AuditTrailEvent.Username,                       // The user name
                Tables.AuditTrailEvent.Parameters,                     // The serialized parameters
                BaseAuditEventGroup.Level,                             // The level of the event group
                BaseAuditEventGroup.AuditEventType,                    // The event type
                AuditEventStrings.FormatString                         // Format string.
            };
        }

        /// <summary>
        /// Maps each result ordinal to its column enum, so 0 maps to UniqueId and 5 maps to
        /// Session.AuditStoreId, for the client-side row factory.
        /// </summary>
        private static Dictionary<int, Enum> GetOrdinalToColumnMap()
        {
            Dictionary<int, Enum> map = new Dictionary<int, Enum>();
            Enum[] columns = GetColumns();
            for (int i = 0; i < columns.Length; i++)
            {
                map[i] = columns[i];
            }
            return map;
        }

        /// <summary>
        /// Enumerable function with deferred execution.
        /// </summary>
        public static IEnumerable<QueryRun.Output> Execute(
            string connectionString,
            Input input
            )
        {
            // Replaced further down by the audit store id that the database lookup returns.
            int auditStoreId = -1;
            int auditDatabaseId;

            Dictionary<int, Enum> ordinalToColumnMap = GetOrdinalToColumnMap();

            // get audit store database from database id 
            AuditStoreDatabaseGetByIdV1.Output auditStoreDatabaseResults;

            // get audit store to get audit store id
            AuditStoreGetByIdV3.Output auditStoreResults;

            // auditDatabaseId is assigned inside the constructor argument, so the error message
            // below can report it.
            AuditStoreDatabaseGetByIdV1.Input

            auditStoreDatabaseInput = new AuditStoreDatabaseGetByIdV1.Input(

            auditDatabaseId = input.AuditDatabaseId);

            // An unknown audit database id throws before the procedure is called. This iterator
            // only runs, and throws, once enumeration begins.
            if ((auditStoreDatabaseResults =
            AuditStoreDatabaseGetByIdV1.ExecuteNonQuery(connectionString, auditStoreDatabaseInput)).Count > 0)
            {
                AuditStoreGetByIdV3.Input

                auditStoreInput = new AuditStoreGetByIdV3.Input(

                auditStoreDatabaseResults.AuditStoreId);

                // Confirms the audit store record exists, and throws with the store id if the
                // lookup returns no rows.
                if ((auditStoreResults = AuditStoreGetByIdV3.ExecuteNonQuery(connectionString, auditStoreInput)).Count
                <= 0)
                {
                    throw new Exception(string.Format(
                    "Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}",
                    auditStoreDatabaseResults.AuditStoreId));
                }
            }
            else
            {
                throw new Exception(string.Format(
                "Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}",
                auditDatabaseId));
            }

            // This id is passed as @AuditStoreId, and the procedure echoes it back as a constant
            // column.
            auditStoreId = auditStoreDatabaseResults.AuditStoreId;

            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // The connection and command live inside the iterator, so they stay open while the
                // caller enumerates and close when the enumerator is disposed.
                using (SqlCommand command = SqlHelper.CreateCommand(connection, @"AuditEventGetEventV2", true))
                {
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    // Null strings are sent as empty strings, which the procedure treats as no
                    // filter through its IsNullOrEmpty checks.
                    command.Parameters.AddWithValue("@username", input.UserName ?? string.Empty);
                    command.Parameters.AddWithValue("@machine", input.MachineName ?? string.Empty);
                    command.Parameters.AddWithValue("@datetime", input.Datetime ?? string.Empty);
                    command.Parameters.AddWithValue("@eventType", input.EventType ?? string.Empty);
                    // Passing -1 skips the level filter in the procedure.
                    command.Parameters.AddWithValue("@eventLevel", input.EventLevel);
                    command.Parameters.AddWithValue("@eventRoles", input.EventRoles ?? string.Empty);
                    command.Parameters.AddWithValue("@eventParams", input.EventParams ?? string.Empty);
                    command.Parameters.AddWithValue("@AuditStoreId", auditStoreId);
                    command.Parameters.AddWithValue("@auditDatabaseId", input.AuditDatabaseId);
                    command.Parameters.AddWithValue("@exactSearch", input.ExactSearch);
                    using (SqlDataReader r = command.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Rows are mapped through the ordinal map, and a null result from the
                            // factory is skipped instead of yielded.
                            var item = QueryRun.Output.CreateFromQueryRunResult2(ordinalToColumnMap, r);
                            if (item != null)
                                yield return item;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds the search criteria for Execute. A default instance has null strings, EventLevel 0
        /// and AuditDatabaseId 0, so callers who want no level filter must set EventLevel to -1.
        /// </summary>
        public struct Input
        {
            public string UserName;
            public string MachineName;
            public string Datetime;
            public string EventType;
            public short EventLevel;

            public string EventRoles;
            public string EventParams;

            public int AuditDatabaseId;
            public bool ExactSearch;

            /// <summary>
            /// Copies each argument into the field of the same meaning, in declaration order.
            /// </summary>
            public Input(
                string username,
                string machinename,
                string datetime,
                string eventType,
                short eventLevel,
                string eventRoles,
                string eventParams,
                int auditDatabaseId,
                bool exactSearch)
            {
                UserName = username;
                MachineName = machinename;
                Datetime = datetime;
                EventType = eventType;
                EventLevel = eventLevel;
                EventRoles = eventRoles;
                EventParams = eventParams;

                AuditDatabaseId = auditDatabaseId;
                ExactSearch = exactSearch;
            }
        }
    }
}
