/*
 * Implements a SQL CLR stored procedure that searches audit trail events by user, machine, time,
 * category, level, role and named parameter values, plus a client-side Execute that calls it. The
 * procedure checks the caller's version and audit rights, builds one dynamic SELECT over the
 * event, base event, string and category tables, and adds joins and filters only for the inputs
 * that are set. It runs that SELECT against the audit store database chosen by id. GetColumns
 * fixes both the SELECT column order and the result record metadata, so rows are copied across by
 * ordinal and streamed back through the SqlContext pipe. Execute resolves the audit store id from
 * the database id, passes every input as a parameter and yields mapped rows lazily.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using Zalmevik.DirectAudit.Common.SqlClr;
    using AccessRight = Zalmevik.DirectAudit.GatewayDatabase.AccessRight;
    using System.Security.Principal;
    using Zalmevik.DirectAudit.GatewayDatabase.Tables;
    using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
    using Zalmevik.DirectAudit.Common;
    using System.Text;
    using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;

    /// <summary>
    /// Gets event.
    /// </summary>
    [ContainsStoredProcedure]
    public class AuditEventGetEventV3
    {
        /// <summary>
        /// Builds SQL for filter by audit trail parameter values. 
        /// </summary>
        /// <param name="eventGroups">The semi-colon separated list of event groups.</param>
        /// <returns>SQL fragment to identify a trail with matching parameters.</returns>
        private static string BuildAuditTrailParamValuesSql(string eventGroups)
        {
            // eventGroupValues stays null for null or empty input, and the check below then turns
            // that into an empty result.
            string[] eventGroupValues = null;
            if (!string.IsNullOrEmpty(eventGroups))
            {
                // RemoveEmptyEntries drops blanks from input such as "a;;b;", so every entry the
                // loop sees is non-empty and index 0 always holds a real value.
                eventGroupValues = eventGroups.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }

            // For "x;y" the result is roughly "AND ((TextValue = N'x')OR(TextValue = N'y'))": one
            // leading AND, one outer group, and one equality per value joined by OR.
            if (eventGroupValues != null && eventGroupValues.Length > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(SqlHelper.Build("AND "));

                for (int i = 0; i < eventGroupValues.Length; i++)
                {
                    if (!string.IsNullOrEmpty(eventGroupValues[i]))
                    {
                        // The outer parenthesis opens before the first value and closes after the
                        // last, so the OR chain reads as a single group inside the enclosing
                        // parameter predicate.
                        if (i == 0)
                        {
                            sb.Append("(");
                        }

                        // Each value is escaped and wrapped as an N'...' Unicode literal because
                        // it is spliced into the SQL text rather than passed as a parameter.
                        string where = SqlHelper.Build("(", AuditTrailEventParameterValues.TextValue, "=", "N'" + StringPredicate.EscapeNormalString(eventGroupValues[i]) + "'", ")");
                        sb.Append(where);

                        if (i != eventGroupValues.Length - 1)
                        {
                            sb.Append("OR");
                        }
                        else
                        {
                            sb.Append(")");
                        }
                    }
                }

                return sb.ToString();
            }

            // Null, empty or separator-only input adds no value filter.
            return string.Empty;
        }

        /// <summary>
        /// Builds SQL for audit trail parameter and value.
        /// </summary>
        /// <param name="paramName">Parameter preceding the equals (=) sign.</param>
        /// <param name="paramValues">Semi-colon separated list of possible values for paramName.</param>
        private static string BuildAuditTrailEventParameterValueSql(string paramName, string paramValues)
        {
            // If either part is missing the result is empty, which callers treat as no filter and
            // skip.
            if (string.IsNullOrEmpty(paramName) || string.IsNullOrEmpty(paramValues))
            {
                return string.Empty;
            }
            
            StringBuilder sb = new StringBuilder();
            // Puts the parameter name test and its value alternatives in one group, e.g. name
            // "role" with values "a;b" gives roughly "AND ( [AuditParameter].Name = N'role' AND
            // ((...=N'a')OR(...=N'b')) )".
            string paramSql = string.Format("( [AuditParameter].Name = N'{0}' {1} )", StringPredicate.EscapeNormalString(paramName), BuildAuditTrailParamValuesSql(paramValues));
            sb.Append("AND ");
            sb.Append(paramSql);
            return sb.ToString();
        }

        /// <summary>
        /// Builds SQL for the audit trail category and event id.
        /// </summary>
        /// <param name="dictCategoryEventIds">Dictionary of Category. Key is Category. Value is a list of Event IDs.</param>
        /// <returns>Sample SQL: " AND ((AuditTrailCategory.Category=N'Activity' AND Event.EventID IN (1)))". Param is [AuditTrailCategory][Event].</returns>
        private static string BuildCategoryEventIdSql(Dictionary<string, List<int>> dictCategoryEventIds)
        {
            string sql = string.Empty;

            // An empty dictionary yields an empty string, so if the lookup finds nothing the query
            // gets no category or event id restriction at all.
            if (dictCategoryEventIds.Count > 0)
            {
                // iCount tracks the position among the keys so the last category closes the outer
                // group instead of adding another OR.
                int iCount = 0;
                StringBuilder sb = new StringBuilder();
                
                sb.Append(" AND ( ");
                foreach (string category in dictCategoryEventIds.Keys)
                {
                    sb.Append("(");
                    string catPred = SqlHelper.Build("(", AuditTrailCategory.Category, "=", "N'" + StringPredicate.EscapeNormalString(category) + "'", ")");
                    sb.Append(catPred);
                    sb.Append(" AND ");

                    string eventIdPrefix = SqlHelper.Build("( ", BaseAuditTrailEvent.EventID, " IN ( ");
                    StringBuilder eventIdSB = new StringBuilder(eventIdPrefix);
                    // Each list holds at least one id, because the caller creates every list with
                    // its first id, so the IN list is never empty.
                    List<int> eventIds = dictCategoryEventIds[category];
                    // Ids are joined with commas, e.g. 1, 4 and 7 become "1,4,7".
                    for (int i = 0; i < eventIds.Count; i++)
                    {
                        eventIdSB.Append(eventIds[i].ToString());
                        if (i != eventIds.Count - 1)
                        {
                            eventIdSB.Append(",");
                        }
                    }
                    // The id prefix opens two parentheses; " )))" closes those two plus the
                    // per-category group, e.g. {Activity:[1]} gives roughly " AND ( ((Category =
                    // N'Activity') AND ( EventID IN ( 1 ))) )".
                    eventIdSB.Append(" )))");
                    sb.Append(eventIdSB);
                    if (iCount != dictCategoryEventIds.Count - 1)
                    {
                        sb.Append(" OR ");
                    }
                    else
                    {
                        sb.Append(" )");
                    }
                    iCount++;
                }

                sql = sb.ToString();
            }

            return sql;
        }

        /// <summary>
        /// Executes the stored procedure.
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy="user")]
        [Microsoft.SqlServer.Server.SqlProcedure(Name="AuditEventGetEventV3")]
        public static void StoredProcedure(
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
            // The client version is checked before any rights lookup or database access.
            StoredProcedureHelper.CheckVersion(clientVersion);

            // Rights are read over the in-process context connection, so they reflect the calling
            // session.
            var accessRight = new AccessRight("context connection=true");
            // Only callers lacking both the audit right and the audit role management right reach
            // this branch.
            if (!accessRight.CanPerformAudit && !accessRight.CanManageAuditRole)
            {
                // Sends a RAISERROR with severity 16 and state 127 through the pipe.
                byte error = 127;
                string sqlerror = String.Format("RAISERROR('{0}',16,{1})", "Access denied.", error);

                using (SqlCommand sqlcommand = SqlHelper.CreateCommand(sqlerror))
                {
                    SqlContext.Pipe.ExecuteAndSend(sqlcommand);
                }
            }

            // bHasCategory controls the event group join; bHasRoleOrParameter controls the
            // parameter joins, the position match in WHERE and the use of DISTINCT.
            bool bHasCategory = !string.IsNullOrEmpty(eventType);
            bool bHasRoleOrParameter = !string.IsNullOrEmpty(eventRoles) || !string.IsNullOrEmpty(eventParams);

            // Readable Windows and Unix trails are fetched as separate predicates and ORed into
            // one group, so an event passes if it belongs to a readable trail of either kind.
            string auditTrailWhereString = accessRight.GetAuditTrailsWhereClause(auditDatabaseId, AuditTrailRight.Read, typeof(WindowsAudit), true);
            string auditTrailWhereStringUnix = accessRight.GetAuditTrailsWhereClause(auditDatabaseId, AuditTrailRight.Read, typeof(UnixAudit), true);
            string allAuditTrailsWhereString = String.Concat("(", auditTrailWhereString, "OR", auditTrailWhereStringUnix, ")");

            bool isFirstColumn = true;
            StringBuilder columnsToRetrieve = new StringBuilder();
            // Column order follows GetColumns, which CreateDataRecord also uses, so result
            // ordinals line up with the record fields.
            foreach (Enum column in GetColumns())
            {
                string removewhitespace;
                // The audit store column is emitted as the literal auditStoreId aliased to that
                // column's name, since the Session table is not among this query's joins.
                if (column.ToString()==Session.AuditStoreId.ToString())
                {
                    removewhitespace = SqlHelper.Build(auditStoreId, "AS", string.Format("[{0}]", Session.AuditStoreId.ToString()));
                }
                else
                {
                    removewhitespace = SqlHelper.Build(column);
                }
                
                // The first column goes in bare and each later one gets a leading comma.
                if (isFirstColumn)
                {
                    columnsToRetrieve.Append(removewhitespace);
                    isFirstColumn = false;
                }
                else
                {
                    columnsToRetrieve.AppendFormat(",{0}", removewhitespace);
                }
            }

            string columns = columnsToRetrieve.ToString();
            List<string> parameterSQL = new List<string>();
            string onlyRoleSql = string.Empty;
            // The role filter targets a parameter named "role" whose allowed values are the
            // semicolon list in eventRoles.
            if (!string.IsNullOrEmpty(eventRoles))
            {
                onlyRoleSql = BuildAuditTrailEventParameterValueSql("role", eventRoles);
                if (!string.IsNullOrEmpty(onlyRoleSql))
                {
                    parameterSQL.Add(onlyRoleSql);
                }
            }

            if (!string.IsNullOrEmpty(eventParams))
            {
                // eventParams is expected as "(key=value)(key2=v1;v2)"; splitting on ')' gives
                // "(key=value", "(key2=v1;v2" and a trailing "", which the loop bound skips.
                string[] paramKeyValues = eventParams.Split(')');
                for (int index = 0; index < paramKeyValues.Length - 1; index++)
                {
                    // Each iteration should look like "(key=value"
                    string keyValue = paramKeyValues[index];

                    // Substring(1) drops the leading "(", then "key=value" splits into a name and
                    // a value list; any text after a second '=' is not used.
                    string[] strSplit = keyValue.Substring(1).Split('=');
                    string where = BuildAuditTrailEventParameterValueSql(strSplit[0], strSplit[1]);
                    if (!string.IsNullOrEmpty(where))
                    {
                        parameterSQL.Add(where);
                    }
                }
            }

            string categoryAndEventIdSql = string.Empty;
            // The category and event id lookup runs when a type, roles or a level is given; an
            // eventLevel of -1 means no level.
            if (!string.IsNullOrEmpty(eventType) || !string.IsNullOrEmpty(eventRoles) || eventLevel!=-1)
            {
                Dictionary<string, List<int>> dictCategoryEventIds = new Dictionary<string, List<int>>();
                List<int> eventIds = null;
                foreach (var record in AuditEventLookupEventCategoryAndId.RunSql(new AuditEventLookupEventCategoryAndId.Input(
                    eventType, eventRoles, eventLevel, auditDatabaseId)))
                {
                    // Lookup rows are grouped by category: (Activity,1), (Activity,2), (Logon,5)
                    // become {Activity:[1,2], Logon:[5]}.
                    if (!dictCategoryEventIds.ContainsKey(record.Category))
                    {
                        eventIds = new List<int>();
                        eventIds.Add(record.EventId);
                        dictCategoryEventIds.Add(record.Category, eventIds);
                    }
                    else
                    {
                        dictCategoryEventIds[record.Category].Add(record.EventId);
                    }
                }//end foreach (var record in AuditEventLookupEventCategoryAndId.RunSql

                categoryAndEventIdSql = BuildCategoryEventIdSql(dictCategoryEventIds);
            }

            string extraWhereClause = string.Empty;
            // Several names may be given separated by semicolons, and their conditions are ORed
            // inside one ANDed group.
            if (!string.IsNullOrEmpty(username))
            {
                string[] values = username.Split(new char[] { ';' },StringSplitOptions.RemoveEmptyEntries);
                List<string> list = new List<string>();
                foreach (string value in values)
                {
                    // exactSearch selects equality; otherwise a LIKE prefix match is used, so
                    // "adm" matches any username starting with "adm" once LIKE wildcards are
                    // escaped.
                    if (exactSearch)
                    {
                        list.Add(SqlHelper.Build(AuditTrailEvent.Username, "=", "N'" + StringPredicate.EscapeNormalString(value) + "'"));
                    }
                    else
                    {
                        list.Add(SqlHelper.Build(AuditTrailEvent.Username, "LIKE", "N'" + StringPredicate.EscapeLikeString(value) + "%'"));
                    }
                }

                extraWhereClause = SqlHelper.Build("AND", "(", string.Join("OR", list.ToArray()), ")");
            }

            // The machine filter is built the same way as the username filter.
            string extraWhereClauseMachine = string.Empty;
            if (!string.IsNullOrEmpty(machine))
            {
                string[] values = machine.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                List<string> list = new List<string>();
                foreach (string value in values)
                {
                    if (exactSearch)
                    {
                        list.Add(SqlHelper.Build(AuditTrailEvent.Machine, "=", "N'" + StringPredicate.EscapeNormalString(value) + "'"));
                    }
                    else
                    {
                        list.Add(SqlHelper.Build(AuditTrailEvent.Machine, "LIKE", "N'" + StringPredicate.EscapeLikeString(value) + "%'"));
                    }                    
                }

                extraWhereClauseMachine = SqlHelper.Build("AND", "(", string.Join("OR", list.ToArray()), ")");
            }

            string categoryFromClause = string.Empty;
            if (bHasCategory)
            {
                // The inner join to event groups keeps only events whose category and event id
                // appear in an event group row.
                categoryFromClause = SqlHelper.Build("INNER JOIN", typeof(BaseAuditEventGroup),
                    "ON (", BaseAuditEventGroup.Category, "=", AuditTrailCategory.Category, "AND", BaseAuditEventGroup.EventID, "=", BaseAuditTrailEvent.EventID, ")");
            }

            string parameterFromClause = string.Empty;
            if (bHasRoleOrParameter)
            {
                // The left joins attach each event instance's parameter values and the event's
                // parameter definitions; the position match in WHERE pairs each value with its
                // definition.
                parameterFromClause = SqlHelper.Build("LEFT JOIN", typeof(AuditTrailEventParameterValues),
                    "ON", AuditTrailEventParameterValues.EventInstanceId, "=", AuditTrailEvent.UniqueId,
                    "LEFT JOIN", typeof(AuditParameter), "ON", AuditParameter.AuditEventID, "=", AuditTrailEvent.Id);
            }

            // Parameter and group joins can repeat an event row, so DISTINCT is used when either
            // is present; both forms cap the result at 65536 rows.
            string selectClause = (!bHasCategory && !bHasRoleOrParameter) ? "SELECT TOP (65536)" : "SELECT DISTINCT TOP (65536)";
            
            // Unused optional fragments are empty strings, so the statement always keeps the base
            // joins and the trail access predicate, with any set filters ANDed after it.
            string commandString = SqlHelper.Build(
                selectClause,
                columns,
                "FROM",
                typeof (AuditTrailEvent),
                "INNER JOIN",
                typeof(BaseAuditTrailEvent),
                "ON",
                AuditTrailEvent.Id,
                "=",
                BaseAuditTrailEvent.Id,
                  parameterFromClause, 
                "INNER JOIN",
                typeof(AuditEventStrings),
                "ON",
                AuditEventStrings.Id,
                "=",
                BaseAuditTrailEvent.Id,
                "INNER JOIN",
                typeof(AuditTrailCategory),
                "ON",
                AuditTrailCategory.UniqueID,
                "=",
                BaseAuditTrailEvent.CategoryID,
                categoryFromClause,
                "WHERE",
                allAuditTrailsWhereString,
                bHasRoleOrParameter ? SqlHelper.Build(" AND ", "(", AuditTrailEventParameterValues.ParameterPosition, "=", AuditParameter.Parameter, ")") : string.Empty,
                categoryAndEventIdSql,
                extraWhereClause,
                extraWhereClauseMachine);

            if (!string.IsNullOrEmpty(datetime))
            {
                // StringPredicate turns the datetime text into a SQL condition, which is ANDed
                // onto the query.
                commandString = SqlHelper.Build(commandString, "AND", StringPredicate.GetFirstSQLString(datetime));
            }

            if (eventLevel != -1)
            {
                // The level is compared with Result as a quoted literal, e.g. level 2 adds "AND (
                // Result = '2' )".
                commandString = SqlHelper.Build(
                  commandString,
                  "AND (",
                  BaseAuditTrailEvent.Result,
                  "=",
                  String.Format("'{0}'", eventLevel),
                  ")");
            }

            string orderByClause = SqlHelper.Build(
              "ORDER BY", 
              AuditTrailEvent.EventTime, 
              "DESC");

            StringBuilder sb = new StringBuilder();
            // Each parameter filter is appended to its own full copy of the query and the copies
            // are joined with INTERSECT, so only events matching every filter remain; each copy
            // carries its own TOP cap.
            if (parameterSQL.Count > 0)
            {
                // Check for matching parameters
                sb.Append("(");
                for (int i = 0; i < parameterSQL.Count; i++)
                {
                    sb.Append("(");
                    sb.Append(commandString);
                    sb.Append(parameterSQL[i]);
                    sb.Append(")");
                    if (i != parameterSQL.Count - 1)
                    {
                        sb.Append(" INTERSECT ");
                    }
                }

                sb.Append(")");
            }
            else
            {
                sb.Append(commandString);
            }

            // ORDER BY is appended last, so it sorts the combined result newest first.
            sb.Append(orderByClause);
            commandString = sb.ToString();

            SqlConnection dbConnection = null;
            bool disposeRecord = false;
            // The record is built before the try so the same metadata drives SendResultsStart and
            // every row sent.
            SqlDataRecord dataRecord = CreateDataRecord();
            try
            {
                // The query runs on a separate connection to the audit store database chosen by
                // auditDatabaseId, not on the context connection.
                dbConnection = new SqlConnection(accessRight.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId));
                dbConnection.Open();
                SqlTrace.Trace(dbConnection, string.Format("sql = {0}", commandString));
                // Results start before reading, so IsSendingResults is true for any failure during
                // the row loop.
                SqlContext.Pipe.SendResultsStart(dataRecord);
                using (SqlCommand command = SqlHelper.CreateCommand(dbConnection, commandString))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    try
                    {
                        while (reader.Read())
                        {
                            // Each reader row is copied into the shared record and sent straight
                            // away, so rows stream rather than being buffered.
                            PublishDataRecord(reader, dataRecord);
                            SqlContext.Pipe.SendResultsRow(dataRecord);
                        }
                    }
                    catch (Exception)
                    {
                        // Cancelling before rethrowing keeps the reader's close from first reading
                        // the remaining results.
                        command.Cancel();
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
                // After results have started the error is rethrown and SendResultsEnd is skipped;
                // before that point the SQL error number and message are raised as a normal error
                // instead.
                if (SqlContext.Pipe.IsSendingResults)
                {
                    // retrieved rows while exception, which would cause the transaction to rollback
                    // so we throw out to avoid silent failure. 
                    disposeRecord = true;
                    throw;
                }
                else
                {
                    RaiseError(ErrorState.EmbeddedError, string.Format("{0} - {1}", ex.Number, ex.Message));
                }
            }
            catch (Exception)
            {
                // Any other failure is rethrown, and disposeRecord stops the finally block from
                // ending the result set.
                disposeRecord = true;
                throw;
            }
            finally
            {
                // The audit store connection is closed on every path, including rethrown errors.
                if (dbConnection != null)
                {
                    dbConnection.Close();
                }

                if (SqlContext.Pipe.IsSendingResults && !disposeRecord)
                {      
                    SqlContext.Pipe.SendResultsEnd();
                }
            }
        }

        private static void RaiseError(ErrorState error, string msg)
        {
            // The state is the enum's integer value, and single quotes are doubled so the message
            // stays a valid literal, e.g. "it's" becomes 'it''s'.
            string state = ((int)error).ToString();
            string err = String.Format("'{0}'", msg.Replace("'", "''"));
            string raiseError = SqlHelper.Build("RAISERROR (", err, ",16,", state, ")");

            using (SqlCommand errorCommand = SqlHelper.CreateCommand(raiseError))
            {
                SqlContext.Pipe.ExecuteAndSend(errorCommand);
            }
        }

        private static SqlDataRecord CreateDataRecord()
        {
            List<SqlMetaData> metaData = new List<SqlMetaData>();

            Enum[] columns = GetColumns();
            foreach (Enum col in columns)
            {
                // Column metadata is read by reflection from the enum field whose name matches the
                // value.
                System.Reflection.FieldInfo info = col.GetType().GetField(col.ToString());

                ColumnAttribute a = System.Attribute.GetCustomAttribute(info, typeof(ColumnAttribute)) as ColumnAttribute;
                // Enum values without a ColumnAttribute add no field to the record.
                if (a != null)
                {
                    // For Decimal, MaxLength is used as the precision with scale 0; for other
                    // types a length is given only when MaxLength is set.
                    if (a.Type == SqlDbType.Decimal)
                    {
                        metaData.Add(new SqlMetaData(SqlHelper.Build(col).Trim(), a.Type, (byte)a.MaxLength, (byte)0));
                    }
                    else
                    {
                        metaData.Add(a.MaxLength == null ? new SqlMetaData(SqlHelper.Build(col).Trim(), a.Type) : new SqlMetaData(SqlHelper.Build(col).Trim(), a.Type, (long)a.MaxLength));
                    }
                }
            }

            return new SqlDataRecord(metaData.ToArray());
        }

        private static void PublishDataRecord(SqlDataReader reader, SqlDataRecord record)
        {
            // Copies the first FieldCount reader columns by ordinal, which depends on the SELECT
            // list and the metadata both following GetColumns order.
            int fieldCount = record.FieldCount;
            object[] values = new object[fieldCount];

            for (int i = 0; i < fieldCount; i++)
            {
                values[i] = reader[i];
            }

            record.SetValues(values);
        }

        /// <summary>
        /// Single source of column order for the SELECT list, the result record metadata and the
        /// ordinal map; the audit store id sits at index 5.
        /// </summary>
        private static Enum[] GetColumns()
        {
            return new Enum[]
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
                BaseAuditTrailEvent.Result,
                BaseAuditTrailEvent.Type,
                AuditEventStrings.FormatString
            };
        }

        /// <summary>
        /// Maps each ordinal to its column, e.g. 0 to UniqueId and 12 to FormatString, so Execute
        /// can decode reader rows.
        /// </summary>
        private static Dictionary<int, Enum> GetOrdinalToColumnMap()
        {
            Dictionary<int, Enum> dictionary = new Dictionary<int, Enum>();
            Enum[] values = GetColumns();

            for (int i = 0, n = values.Length; i < n; i++)
            {
                dictionary[i] = values[i];
            }

            return dictionary;
        }

        /// <summary>
        /// Executes the stored procedure.
        /// </summary>
        /// <param name="connectionString">The SQL connection string to the database the stored procedure will be executed on.</param>
        /// <param name="input">The input parameters consumed by the stored procedure.</param>
        /// <returns>An enumerator of QueryRun.Output objects.</returns>
        public static IEnumerable<QueryRun.Output> Execute(string connectionString, Input input)
        {
            // Because the method uses yield return, none of this body, including the lookups and
            // their exceptions, runs until enumeration starts; the connection and reader stay open
            // until enumeration ends or the enumerator is disposed.
            int auditStoreId = -1;
            int auditDatabaseId = input.AuditDatabaseId;
            var mapOrdinalToColumn = GetOrdinalToColumnMap();
            // Resolves the audit store database to find its owning audit store; an empty result
            // throws before any event query runs.
            var auditStoreDatabaseResult = StoredProcedure<AuditStoreDatabaseGetByIdV1, AuditStoreDatabaseGetByIdV1.Input, AuditStoreDatabaseGetByIdV1.Output, AuditStoreDatabaseGetByIdV1.Variables>.ExecuteNonQuery(connectionString, new AuditStoreDatabaseGetByIdV1.Input(auditDatabaseId));
            if (auditStoreDatabaseResult.Count <= 0)
            {
                string error = string.Format("Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}", auditDatabaseId);
                throw new Exception(error);
            }

            // The store lookup only has to return a row; the id passed on comes from the database
            // lookup.
            var auditStoreResult = StoredProcedure<AuditStoreGetByIdV3, AuditStoreGetByIdV3.Input, AuditStoreGetByIdV3.Output, AuditStoreGetByIdV3.Variables>.ExecuteNonQuery(connectionString, new AuditStoreGetByIdV3.Input(auditStoreDatabaseResult.AuditStoreId));         
            if (auditStoreResult.Count <= 0)
            {
                string error = string.Format("Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}", auditStoreDatabaseResult.AuditStoreId);
                throw new Exception(error);
            }
            
            auditStoreId = auditStoreDatabaseResult.AuditStoreId;
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (var command = SqlHelper.CreateCommand(
                    connection,
                    "AuditEventGetEventV3",
                    true))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    // Null strings are sent as empty strings, which the procedure treats as
                    // filters that are not set.
                    command.Parameters.AddWithValue("@username", input.UserName ?? String.Empty);
                    command.Parameters.AddWithValue("@machine", input.MachineName ?? String.Empty);
                    command.Parameters.AddWithValue("@datetime", input.Datetime ?? String.Empty);
                    command.Parameters.AddWithValue("@eventType", input.EventType ?? String.Empty);
                    // EventLevel is sent as given; -1 turns off the level filter.
                    command.Parameters.AddWithValue("@eventLevel", input.EventLevel);
                    command.Parameters.AddWithValue("@eventRoles", input.EventRoles ?? String.Empty);
                    command.Parameters.AddWithValue("@eventParams", input.EventParams ?? String.Empty);
                    command.Parameters.AddWithValue("@AuditStoreId", auditStoreId);
                    command.Parameters.AddWithValue("@auditDatabaseId", input.AuditDatabaseId);
                    command.Parameters.AddWithValue("@exactSearch", input.ExactSearch);

                    using (var reader = command.ExecuteReader())
                    {
                        QueryRun.Output row;

                        while (reader.Read())
                        {
                            row = QueryRun.Output.CreateFromQueryRunResult2(
                                mapOrdinalToColumn,
                                reader);

                            // Rows for which the mapper returns null are skipped.
                            if (row != null)
                            {
                                yield return row;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The input parameters consumed by the stored procedure.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Semicolon-separated names, matched exactly or by prefix depending on ExactSearch.
            /// </summary>
            public string UserName;
            /// <summary>
            /// Semicolon-separated machine names, matched like UserName.
            /// </summary>
            public string MachineName;
            public string Datetime;
            public string EventType;
            /// <summary>
            /// -1 means no level filter and no level-based event id lookup.
            /// </summary>
            public short EventLevel;
            public string EventRoles;
            /// <summary>
            /// Expected as "(name=v1;v2)(name2=v3)"; each group becomes one INTERSECTed filter.
            /// </summary>
            public string EventParams;
            /// <summary>
            /// Selects the audit store database to query and, through it, the audit store id.
            /// </summary>
            public int AuditDatabaseId;
            public bool ExactSearch;

            public Input(string username, string machinename, string datetime, string eventType, short eventLevel, string eventRoles, string eventParams, int auditDatabaseId, bool exactSearch)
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
