/*
 * Builds the SQL query that lists Windows sessions from the audit tables, and normalizes the
 * values read back from each result row. GetSqlStatement turns the selected columns into
 * select-list items through ProcessColumns and appends per-group count subqueries from
 * AddStatisticalColumns. For a normal query it then adds the join chain, filters and ordering;
 * when grouping by audit store it keeps only the scalar count subqueries. Parse wraps each output
 * row in a WindowsSession, and GetPropertyValue converts raw column values into the types callers
 * see. GetPropertyValue keeps the last User value in an instance field, so an Account lookup
 * depends on User having been read first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes
{
    [TargetKey(1, "wingui")]
    public class WindowsAudit : TargetType
    {
        /// <summary>
        /// Last User value returned by GetPropertyValue and the fallback for an empty Account; it
        /// starts empty and Clone does not carry it over.
        /// </summary>
        private string m_userNameSave = string.Empty;

        public WindowsAudit()
        {
            // Binds each exposed property to the Session column behind it; GetPropertyValue below
            // post-processes several of these values.
            AddProperty(IsADUser, Session.IsAdUser);
            AddProperty(ADUser, Session.AdUserSid);
            AddProperty(Zone, Session.Zone);
            AddProperty(ClientAddress, Session.ClientAddress);
            AddProperty(MachinePrincipal, Session.MachinePrincipal);
            AddProperty(IsHeadRecord, Session.IsHeadRecord);
            AddProperty(AgentConnected, Session.AgentConnected);
            AddProperty(VideoAvailable, Session.VideoAvailable);
        }

        /// <summary>
        /// Names the derived table that holds each session's newest Status time; its two columns
        /// are used in the join that keeps only the latest Status row per session.
        /// </summary>
        [Table("MaxTimeTable", true)]
        private enum MaxTimeTable
        {
            [Column(SqlDbType.UniqueIdentifier)]
            SessionId,
            [Column(SqlDbType.DateTime)]
            MaxTime,
        }

        #region  TargetType member
        protected internal override Enum[] AvailableFromColumns
        {
            get
            {
                // The offered columns are every Session and WashSession value, plus
                // SessionDetail.Comment, four Status columns and AuditStoreDatabase.Id; DbColumns
                // returns this same list.
                List<Enum> enums = new List<Enum>();
                foreach (Session column in Enum.GetValues(typeof(Session)))
                {
                    enums.Add(column);
                }
                foreach (WashSession column in Enum.GetValues(typeof(WashSession)))
                {
                    enums.Add(column);
                }
                enums.Add(SessionDetail.Comment);
                enums.Add(Status.SessionId);
                enums.Add(Status.State);
                enums.Add(Status.Auditor);
                enums.Add(Status.Time);
                enums.Add(AuditStoreDatabase.Id);
                return enums.ToArray();
            }
        }

        protected internal override string GetSqlStatement()
        {
            Enum[] selectedColumns = SelectedColumns;
            object[] objectCoumns = ProcessColumns(selectedColumns);
            string selectClause = AddStatisticalColumns(SqlHelper.List(objectCoumns));
            // With group factories, ProcessColumns drops the SessionType column, and here it is
            // replaced by the constant Windows type cast to tinyint and aliased [SessionType], so
            // every row carries the same type.
            if (GroupFactories.Count > 0)
                selectClause = string.Format(CultureInfo.CurrentCulture, "{0},{1}", selectClause, SqlHelper.Build(SqlHelper.Convert(SqlDbType.TinyInt, SessionType.Windows), "AS", string.Format("[{0}]", Session.SessionType.ToString())));

            string statement = SqlHelper.Build("SELECT DISTINCT", selectClause);
            // When grouping by audit store, the select list holds only uncorrelated count
            // subqueries, so no FROM clause is added.
            if (!IsQueryWithGroupByAuditStore)
            {
                string agentConnectedFromClauseSuffix = string.Empty;
                // The inner join needs a WashSession row for each session. The other joins are
                // left joins, so sessions with no detail, events, status or reviewer still appear.
                // The Status subquery keeps only rows whose Time equals that session's MAX(Time),
                // which is its newest status.
                string statementMain = SqlHelper.Build(
                    "FROM", typeof(Session),
                    "INNER JOIN ", typeof(WashSession),
                            "ON", Session.SessionId, "=", WashSession.SessionId,
                    "LEFT JOIN", typeof(SessionDetail),
                            "ON", Session.SessionId, "=", SessionDetail.SessionId,
                    "LEFT JOIN", typeof(WashEvent),
                            "ON", Session.SessionId, "=", WashEvent.SessionId,
                    "LEFT JOIN (SELECT ", SqlHelper.List(Status.SessionId, Status.State, Status.Auditor, Status.Time), "FROM", typeof(Status),
                            "INNER JOIN (SELECT ", Status.SessionId, ", MAX(", Status.Time, ") AS MaxTime FROM", typeof(Status), "GROUP BY", Status.SessionId, ") AS", typeof(MaxTimeTable),
                                        "ON", MaxTimeTable.SessionId, "=", Status.SessionId, "AND", MaxTimeTable.MaxTime, "=", Status.Time,
                            ") AS", typeof(Status), "ON", Session.SessionId, "=", Status.SessionId, "LEFT OUTER JOIN SessionReviewer ON Session.SessionId = SessionReviewer.SessionId");
                // Always restricted to Windows sessions, with the audit-trail filter and the
                // caller's filter ANDed in.
                string whereClause = SqlHelper.Build("WHERE", Session.SessionType, "=", SessionType.Windows, "AND", AuditTrailsWhereClause, "AND", WhereClause);
                // No ORDER BY is added when none was set; otherwise FilterOrderByClause may
                // rewrite the clause when grouping by start time.
                string orderbyClause = string.IsNullOrEmpty(this.OrderByClause) ? string.Empty : SqlHelper.Build("ORDER BY", FilterOrderByClause(this.OrderByClause));
                // AddAgentConnectedQuery may rewrite all three fragments by reference, so it must
                // run after they are built and before they are joined.
                AddAgentConnectedQuery(ref agentConnectedFromClauseSuffix, ref statementMain, ref whereClause);
                // The prefix fragment goes ahead of SELECT, so anything AddAgentConnectedQuery
                // puts there comes before the whole query.
                statement = SqlHelper.Build(agentConnectedFromClauseSuffix, statement, statementMain, whereClause, orderbyClause);
            }
            else if (HasNotReturnRowWhereClause())
            {
                // For audit-store grouping, only the extra row-suppressing condition is attached,
                // directly after the select list.
                statement = SqlHelper.Build(statement, "WHERE", NotReturnRowWhereClause);
            }
            return statement;
        }

        /// <summary>
        /// Appends correlated COUNT(DISTINCT ...) subqueries to the select list. Each one reruns
        /// the full filtered join with Session aliased as A and matches A against the outer Session
        /// row on the grouped column. Nothing is appended for any other group column.
        /// </summary>
        string AddStatisticalColumns(string selectClause)
        {
            Enum groupByColumn = GroupByColumn;
            System.Text.StringBuilder select = new System.Text.StringBuilder();
            select.Append(selectClause);
            // Uses the same joins and filters as the main query, but with Session renamed A so the
            // subqueries can refer to the outer Session row without ambiguity. The filter uses
            // AuditTrailsWhereClause2 and is moved onto the alias by text replacement.
            string suffix = SqlHelper.Build("FROM", typeof(Session), "A", "INNER JOIN ", typeof(WashSession),
                            "ON", Adot(Session.SessionId), "=", WashSession.SessionId,
                    "LEFT JOIN", typeof(SessionDetail),
                            "ON", Adot(Session.SessionId), "=", SessionDetail.SessionId,
                    "LEFT JOIN", typeof(WashEvent),
                            "ON", Adot(Session.SessionId), "=", WashEvent.SessionId,
                    "LEFT JOIN (SELECT ", SqlHelper.List(Status.SessionId, Status.State, Status.Auditor, Status.Time), "FROM", typeof(Status),
                            "INNER JOIN (SELECT ", Status.SessionId, ", MAX(", Status.Time, ") AS MaxTime FROM", typeof(Status), "GROUP BY", Status.SessionId, ") AS", typeof(MaxTimeTable),
                                        "ON", MaxTimeTable.SessionId, "=", Status.SessionId, "AND", MaxTimeTable.MaxTime, "=", Status.Time,
                            ") AS", typeof(Status), "ON", Adot(Session.SessionId), "=", Status.SessionId, "LEFT OUTER JOIN SessionReviewer ON A.SessionId = SessionReviewer.SessionId",
                    "WHERE", SessionTableChangeToAliasA(SqlHelper.Build(Session.SessionType, "=", SessionType.Windows)),
                             "AND", SessionTableChangeToAliasA(AuditTrailsWhereClause2),
                             "AND", SessionTableChangeToAliasA(WhereClause));

            if (groupByColumn != null)
            {
                // Per user it adds distinct sessions, distinct machines and total logon time. The
                // condition appended after suffix compares A.UserName with the outer
                // Session.UserName, which is left unaliased.
                if (groupByColumn.Equals(Session.UserName))
                {
                    select.Append(",");
                    select.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", Adot(Session.SessionId), ")",
                            suffix, "AND", Adot(Session.UserName), "=", Session.UserName,
                        ") AS", GroupStatistic.TotalSessions.ToString()));
                    select.Append(",");
                    select.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", Adot(Session.MachineName), ")",
                           suffix, "AND", Adot(Session.UserName), "=", Session.UserName,
                        ") AS", GroupStatistic.TotalMachines.ToString()));
                    select.Append(",");
                    select.Append(GetTotalLogonTimeQuery(suffix));
                }
                else if (groupByColumn.Equals(Session.MachineName))
                {
                    // Per machine it adds distinct sessions and distinct users.
                    select.Append(",");
                    select.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", Adot(Session.SessionId), ")",
                            suffix, "AND", Adot(Session.MachineName), "=", Session.MachineName,
                        ") AS", GroupStatistic.TotalSessions.ToString()));
                    select.Append(",");
                    select.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", Adot(Session.UserName), ")",
                           suffix, "AND", Adot(Session.MachineName), "=", Session.MachineName,
                        ") AS", GroupStatistic.TotalUsers.ToString()));
                }
                else if (groupByColumn.Equals(Session.StartTime))
                {
                    select.Append(",");
                    // DATEADD(day, DATEDIFF(day,0,t),0) truncates t to midnight, and adding 86399
                    // seconds gives 23:59:59. So a start at 14:30 counts every session from
                    // 00:00:00 to 23:59:59 of the same day.
                    select.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", Adot(Session.SessionId), ")",
                            suffix, "AND", Adot(Session.StartTime), "BETWEEN DATEADD(day, DATEDIFF(day,0,", Session.StartTime, "), 0) AND DATEADD(ss,86399,DATEADD(day, DATEDIFF(day,0,", Session.StartTime, "), 0))",
                        ") AS", GroupStatistic.TotalSessions.ToString()));
                    select.Append(",");
                    select.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", Adot(Session.MachineName), ")",
                           suffix, "AND", Adot(Session.StartTime), "BETWEEN DATEADD(day, DATEDIFF(day,0,", Session.StartTime, "), 0) AND DATEADD(ss,86399,DATEADD(day, DATEDIFF(day,0,", Session.StartTime, "), 0))",
                        ") AS", GroupStatistic.TotalMachines.ToString()));
                    select.Append(",");
                    select.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", Adot(Session.UserName), ")",
                            suffix, "AND", Adot(Session.StartTime), "BETWEEN DATEADD(day, DATEDIFF(day,0,", Session.StartTime, "), 0) AND DATEADD(ss,86399,DATEADD(day, DATEDIFF(day,0,", Session.StartTime, "), 0))",
                        ") AS", GroupStatistic.TotalUsers.ToString()));
                }
            }
            else if (IsQueryWithGroupByAuditStore)
            {
                // Audit-store grouping has no correlation, so each count covers the whole filtered
                // set of Windows sessions.
                select.Append(",");
                select.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", Adot(Session.SessionId), ")",
                        suffix, ") AS", GroupStatistic.TotalSessions.ToString()));
                select.Append(",");
                select.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", Adot(Session.MachineName), ")",
                        suffix, ") AS", GroupStatistic.TotalMachines.ToString()));
                select.Append(",");
                select.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", Adot(Session.UserName), ")",
                            suffix, ") AS", GroupStatistic.TotalUsers.ToString()));
            }

            return select.ToString();
        }

        string SessionTableChangeToAliasA(string str)
        {
            // Plain text replacement of every occurrence of the rendered Session table name with
            // A, applied to whole filter strings.
            return str.Replace(SqlHelper.Build(typeof(Session)).Trim(), "A");
        }

        private object[] ProcessColumns(Enum[] selectedColumns)
        {
            // Turns each selected column into a select-list item, in input order. Audit store and
            // database identifiers become values held by this object. Statistics names are skipped
            // because AddStatisticalColumns supplies them. The rest go through ProcessColumnList
            // or are added raw.
            List<Object> columnsList = new List<object>();
            Enum groupByColumn = GroupByColumn;

            int rawColumnsCount = selectedColumns.Length;

            // Counts only the columns that are added unchanged; it is reset on every call so
            // repeated statement builds don't accumulate.
            m_validColumnCount = 0;
            foreach (Enum column in selectedColumns)
            {
                // Matched by name rather than by enum value, so any enum member named AuditStoreId
                // takes this branch; the value comes from this object, not from a table column.
                if (column.ToString().Equals(Session.AuditStoreId.ToString()))
                {
                    columnsList.Add(SqlHelper.Build(AuditStoreId, "AS", string.Format("[{0}]", Session.AuditStoreId.ToString())));
                }
                else if (column.Equals(Tables.AuditStore.Id))
                {
                    columnsList.Add(SqlHelper.Build(AuditStoreId, "AS", string.Format("[{0}]", Tables.AuditStore.Id.ToString())));
                }
                else if (column.Equals(Session.AuditStoreName))
                {
                    // Emitted as a string literal with single quotes doubled, so a name a'b
                    // becomes 'a''b' AS [AuditStoreName]; null becomes an empty literal.
                    columnsList.Add(SqlHelper.Build(string.Format("'{0}' AS [{1}]", (AuditStoreName ?? string.Empty).Replace("'", "''"), Session.AuditStoreName.ToString())));
                }
                else if (column.ToString().Equals(Session.AuditDatabaseId.ToString()))
                {
                    columnsList.Add(SqlHelper.Build(AuditStoreDatabaseId, "AS", string.Format("[{0}]", Session.AuditDatabaseId.ToString())));
                }
                else if (column.Equals(AuditStoreDatabase.Id))
                {
                    columnsList.Add(SqlHelper.Build(AuditStoreDatabaseId, "AS", string.Format("[{0}]", AuditStoreDatabase.Id.ToString())));
                }
                else if (groupByColumn != null && groupByColumn.Equals(Session.StartTime) && rawColumnsCount == 1 && column.Equals(Session.StartTime))
                {
                    columnsList.Add(SqlHelper.Build("DATEADD(day, DATEDIFF(day,0,", Session.StartTime, "), 0) AS", string.Format("[{0}]", Session.StartTime.ToString())));
                }
                else if (column.Equals(Session.VideoAvailable))
                {
                    // Computed per row: 1 when any WashData row exists for the session, otherwise
                    // 0, cast to BIT.
                    columnsList.Add("VideoAvailable = CAST (CASE WHEN EXISTS( SELECT 1 FROM WashData WHERE SessionId = Session.SessionId) THEN 1 ELSE 0 END AS BIT)");
                }
                else if (!Array.Exists(Enum.GetNames(typeof(GroupStatistic)), column.ToString().Equals))
                {
                    // SessionType is left out when group factories exist, because GetSqlStatement
                    // adds it as a constant.
                    if (!(column.Equals(Session.SessionType) && GroupFactories.Count > 0))
                    {
                        // Columns that ProcessColumnList handles are not added a second time here.
                        if (!ProcessColumnList(columnsList, column))
                        {
                            m_validColumnCount++;
                            columnsList.Add(column);
                        }
                    }
                }
            }
            return columnsList.ToArray();
        }

        private string FilterOrderByClause(string str)
        {
            string orderbyClause = str;
            Enum groupByColumn = GroupByColumn;
            // When grouping by start time and the clause mentions StartTime in any letter case,
            // the whole clause is replaced. It becomes the [StartTime] output alias in this
            // target's direction, which is DESC because IsAscending is false, and any other sort
            // keys in it are dropped.
            if (groupByColumn != null)
            {
                if (groupByColumn.Equals(Session.StartTime))
                {
                    if (str.IndexOf(SqlHelper.Build(Session.StartTime), StringComparison.InvariantCultureIgnoreCase) > -1)
                    {
                        orderbyClause = string.Format("[{0}] {1}", Session.StartTime.ToString(), IsAscending ? "ASC" : "DESC");
                    }
                }
            }

            return orderbyClause;
        }

        public override bool IsSupportedType(AuditStoreDatabaseType auditStoreDatabaseType)
        {
            // Only WindowsAndUnix audit store databases carry this target.
            return auditStoreDatabaseType.Equals(AuditStoreDatabaseType.WindowsAndUnix);
        }

        public override string Name
        {
            get { return "Windows session"; }
        }

        protected internal override Enum[] DbColumns
        {
            get { return AvailableFromColumns; }
        }

        protected internal override Enum SortColumn
        {
            // The default ordering is newest start time first.
            get { return Session.StartTime; }
        }

        protected internal override bool IsAscending
        {
            get { return false; }
        }

        public override Output Parse(QueryRun.Output queryOutput)
        {
            return WindowsSession.CreateInstance(this, queryOutput);
        }

        public override object Clone()
        {
            // Copies the base state into a fresh instance; m_userNameSave is not copied and starts
            // empty.
            WindowsAudit wingui = new WindowsAudit();
            CloneBaseMembersTo(wingui);
            return wingui;
        }
        #endregion

        public override object GetPropertyValue(Output output, Property property)
        {
            // Post-processes the base value per property. Missing or wrongly typed values become
            // null, false or -1, integer addresses become IP strings, and times are marked UTC.
            object obj = base.GetPropertyValue(output, property);
            // Remembered so that a later Account read on the same instance can fall back to it.
            if (property.Equals(User))
            {
                m_userNameSave = (string)obj;
            }

            // An empty or null Account shows the last User value instead, which is that row's user
            // only if User was read first.
            if (property.Equals(Account))
            {
                string accountValue = obj as string;
                if (String.IsNullOrEmpty(accountValue))
                {
                    obj = m_userNameSave;
                }
            }

            if (property.Equals(MachineAddress))
            {
                // Only Int64 values are converted to an address string; anything else, DBNull
                // included, yields null.
                obj = obj is Int64 ? Conversion.ConvertIPAddressToString((Int64)obj) : null;
            }
            else if (property.Equals(StartTime))
            {
                // The stored time is labeled UTC without shifting its clock value; the same
                // applies to EndTime and StatusModifyTime below.
                obj = obj is DateTime ? DateTime.SpecifyKind((DateTime)obj, DateTimeKind.Utc) : null;
            }
            else if (property.Equals(ReviewStatus))
            {
                // DBNull becomes SessionStatus.None. Either way, the result is converted to the
                // enum's underlying integer type rather than to the enum itself.
                obj = Convert.ChangeType(obj == DBNull.Value ? SessionStatus.None : obj, Enum.GetUnderlyingType(typeof(SessionStatus)));
            }
            else if (property.Equals(EndTime))
            {
                obj = obj is DateTime ? DateTime.SpecifyKind((DateTime)obj, DateTimeKind.Utc) : null;
            }
            else if (property.Equals(State))
            {
                // A missing state becomes -1.
                obj = (obj == DBNull.Value) ? -1 : obj;
            }
            else if (property.Equals(StatusModifyTime))
            {
                obj = obj is DateTime ? DateTime.SpecifyKind((DateTime)obj, DateTimeKind.Utc) : null;
            }
            else if (property.Equals(IsADUser))
            {
                // DBNull or any non-bool value reads as false.
                obj = obj is bool ? (bool)obj : false;
            }
            else if (property.Equals(IsHeadRecord))
            {
                obj = obj is bool ? (bool)obj : false;
            }
            else if (property.Equals(Zone))
            {
                // Non-Guid values, DBNull included, become null.
                obj = obj is Guid ? obj : null;
            }
            else if (property.Equals(ClientAddress))
            {
                obj = obj is long ? Conversion.ConvertIPAddressToString((long)obj) : null;
            }
            return obj;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
