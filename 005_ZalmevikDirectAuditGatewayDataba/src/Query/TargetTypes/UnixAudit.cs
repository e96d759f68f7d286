/*
 * Builds the SQL that lists audited Unix sessions, with optional grouping statistics, from one
 * audit store database, and maps result columns back to query properties.
 * SearchAuditStoreDatabaseType selects one of two schemas: a WindowsAndUnix database, whose
 * Session, SessionDetail, Status and SessionReviewer tables are filtered to Unix sessions, or a
 * Unix-only database with USession, UStatus and UCommand tables. GetSqlStatement builds the
 * statement in order: it turns the selected columns into a select list, retargets Unix filter
 * predicates, adds correlated count subqueries for grouped views, then appends FROM, joins, WHERE
 * and ORDER BY. On the read side, GetProperty and GetPropertyValue use static two-way maps built
 * once per database type. They work out each result row's schema from which id column holds a
 * value.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Text;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
    using Zalmevik.DirectAudit.GatewayDatabase.Tables;
    using QueryRunOutput = Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.QueryRun.Output;

    /// <summary>
    /// Query target for Unix sessions. It accepts the two database types named in IsSupportedType
    /// and switches its table set on SearchAuditStoreDatabaseType throughout.
    /// </summary>
    [TargetKey(2, "shellui")]
    public class UnixAudit : TargetType
    {
        /// <summary>
        /// Property-to-column map per database type, read by GetPropertyValue to find which result
        /// column carries a property. It is filled in the static constructor and not changed
        /// afterwards, so every instance shares the same entries.
        /// </summary>
        private static readonly Dictionary<AuditStoreDatabaseType, Dictionary<Property, Enum>> s_propertyToEnumMap;
        /// <summary>
        /// Inverse of s_propertyToEnumMap for the same database type, read by GetProperty. Both Add
        /// helpers write each pair into the two maps together, which keeps the two dictionaries
        /// exact inverses of each other.
        /// </summary>
        private static readonly Dictionary<AuditStoreDatabaseType, Dictionary<Enum, Property>> s_enumToProperyMap;

        /// <summary>  
        /// Creates the Enum value of Property mapping dictionaries and the dictionary 
        /// </summary>    
        static UnixAudit()
        {
            // The four inner maps are created and registered under their database type before any
            // Add helper runs, because the helpers reach them only through the outer dictionaries.
            // Dictionary.Add throws on a repeated key, so mapping a property or a column twice
            // makes type initialization fail.
            Dictionary<Property, Enum> windowsAndUnixPropertyToEnumMap = new Dictionary<Property, Enum>();
            Dictionary<Property, Enum> unixPropertyToEnumMap = new Dictionary<Property, Enum>();
            Dictionary<Enum, Property> windowsAndUnixEnumToPropertyMap = new Dictionary<Enum, Property>();
            Dictionary<Enum, Property> unixEnumToPropertyMap = new Dictionary<Enum, Property>();

            s_propertyToEnumMap = new Dictionary<AuditStoreDatabaseType, Dictionary<Property, Enum>>();
            s_propertyToEnumMap.Add(AuditStoreDatabaseType.WindowsAndUnix, windowsAndUnixPropertyToEnumMap);
            s_propertyToEnumMap.Add(AuditStoreDatabaseType.Unix, unixPropertyToEnumMap);
            s_enumToProperyMap = new Dictionary<AuditStoreDatabaseType, Dictionary<Enum, Property>>();
            s_enumToProperyMap.Add(AuditStoreDatabaseType.WindowsAndUnix, windowsAndUnixEnumToPropertyMap);
            s_enumToProperyMap.Add(AuditStoreDatabaseType.Unix, unixEnumToPropertyMap);

            // WindowsAndUnix entries point at Session columns, except Comment (SessionDetail) and
            // ReviewStatus, StatusModifyBy and StatusModifyTime (Status). These are the tables
            // GetSqlStatement joins for that database type.
            AddWindowsAndUnixPropertyEnumMap(User, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.UserName);
            AddWindowsAndUnixPropertyEnumMap(Machine, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.MachineName);
            AddWindowsAndUnixPropertyEnumMap(MachineAddress, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.MachineAddress);
            AddWindowsAndUnixPropertyEnumMap(AuditStore, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.AuditStoreName);
            AddWindowsAndUnixPropertyEnumMap(StartTime, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.StartTime);
            AddWindowsAndUnixPropertyEnumMap(ReviewStatus, Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.State);
            AddWindowsAndUnixPropertyEnumMap(Comment, Zalmevik.DirectAudit.GatewayDatabase.Tables.SessionDetail.Comment);
            AddWindowsAndUnixPropertyEnumMap(EndTime, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.EndTime);
            AddWindowsAndUnixPropertyEnumMap(State, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.State);
            AddWindowsAndUnixPropertyEnumMap(ClientName, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.ClientName);
            AddWindowsAndUnixPropertyEnumMap(StatusModifyBy, Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.Auditor);
            AddWindowsAndUnixPropertyEnumMap(StatusModifyTime, Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.Time);

            // WASaaS - Special version [start]
            AddWindowsAndUnixPropertyEnumMap(DisplayName, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.DisplayName);
            AddWindowsAndUnixPropertyEnumMap(IsADUser, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.IsAdUser);
            AddWindowsAndUnixPropertyEnumMap(ADUser, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.AdUserSid);
            AddWindowsAndUnixPropertyEnumMap(Zone, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.Zone);
            AddWindowsAndUnixPropertyEnumMap(ClientAddress, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.ClientAddress);
            AddWindowsAndUnixPropertyEnumMap(MachinePrincipal, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.MachinePrincipal);
            // WASaaS - Special version [end]

            AddWindowsAndUnixPropertyEnumMap(Account, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.UnixName);
            AddWindowsAndUnixPropertyEnumMap(TTYName, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.Tty);
            AddWindowsAndUnixPropertyEnumMap(IsHeadRecord, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.IsHeadRecord);
            AddWindowsAndUnixPropertyEnumMap(AgentConnected, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.AgentConnected);
            AddWindowsAndUnixPropertyEnumMap(VideoAvailable, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.VideoAvailable);
            // Size appears only in this list; the Unix list below has no Size entry, so for a Unix
            // row GetPropertyValue finds no column and returns null for it. This list has 24 pairs
            // and the Unix list 23.
            AddWindowsAndUnixPropertyEnumMap(Size, Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.Size);

            // Unix entries point at USession columns, and at UStatus for the review status fields.
            // Unlike the WindowsAndUnix list, Comment comes straight from USession.
            AddUnixPropertyEnumMap(User, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.UserName);
            AddUnixPropertyEnumMap(Machine, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.MachineName);
            AddUnixPropertyEnumMap(MachineAddress, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.MachineAddress);
            AddUnixPropertyEnumMap(AuditStore, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.AuditStoreName);
            AddUnixPropertyEnumMap(StartTime, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.StartTime);
            AddUnixPropertyEnumMap(ReviewStatus, Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.State);
            AddUnixPropertyEnumMap(Comment, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Comment);
            AddUnixPropertyEnumMap(EndTime, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.EndTime);
            AddUnixPropertyEnumMap(State, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.State);
            AddUnixPropertyEnumMap(ClientName, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.ClientName);
            AddUnixPropertyEnumMap(StatusModifyBy, Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Auditor);
            AddUnixPropertyEnumMap(StatusModifyTime, Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Time);
            AddUnixPropertyEnumMap(DisplayName, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.DisplayName);
            AddUnixPropertyEnumMap(IsADUser, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.IsAdUser);
            AddUnixPropertyEnumMap(ADUser, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.AdUserSid);
            AddUnixPropertyEnumMap(Zone, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Zone);
            AddUnixPropertyEnumMap(ClientAddress, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.ClientAddress);
            AddUnixPropertyEnumMap(MachinePrincipal, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.MachinePrincipal);
            AddUnixPropertyEnumMap(Account, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.UnixName);
            AddUnixPropertyEnumMap(TTYName, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Tty);
            AddUnixPropertyEnumMap(IsHeadRecord, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.IsHeadRecord);
            AddUnixPropertyEnumMap(AgentConnected, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.AgentConnected);
            AddUnixPropertyEnumMap(VideoAvailable, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.VideoAvailable);
        }

        /// <summary>
        /// Registers one property/column pair for WindowsAndUnix databases in both directions. A
        /// column must not be mapped to two properties, because the reverse map would throw on the
        /// second Add.
        /// </summary>
        private static void AddWindowsAndUnixPropertyEnumMap(Property property, Enum column)
        {
            s_propertyToEnumMap[AuditStoreDatabaseType.WindowsAndUnix].Add(property, column);
            s_enumToProperyMap[AuditStoreDatabaseType.WindowsAndUnix].Add(column, property);
        }

        /// <summary>
        /// Same two-way registration as the WindowsAndUnix helper, but into the maps for Unix-only
        /// databases.
        /// </summary>
        private static void AddUnixPropertyEnumMap(Property property, Enum column)
        {
            s_propertyToEnumMap[AuditStoreDatabaseType.Unix].Add(property, column);
            s_enumToProperyMap[AuditStoreDatabaseType.Unix].Add(column, property);
        }

        /// <summary>
        /// Lists every column the query may draw from for the current database type: all members of
        /// that type's session enum, the columns of the latest-status subquery, and
        /// AuditStoreDatabase.Id. A new array is built on each read.
        /// </summary>
        protected internal override Enum[] AvailableFromColumns
        {
            get
            {
                List<Enum> fromColumns = new List<Enum>();

                if (this.SearchAuditStoreDatabaseType == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    Zalmevik.DirectAudit.GatewayDatabase.Tables.Session[] allSessionColumns = (Zalmevik.DirectAudit.GatewayDatabase.Tables.Session[])Enum.GetValues(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session));
                    foreach (Zalmevik.DirectAudit.GatewayDatabase.Tables.Session column in allSessionColumns)
                    {
                        fromColumns.Add(column);
                    }
                    // For this database type the comment column lives in SessionDetail, which
                    // GetSqlStatement left-joins on SessionId.
                    fromColumns.Add(Zalmevik.DirectAudit.GatewayDatabase.Tables.SessionDetail.Comment);
                    fromColumns.Add(Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.SessionId);
                    fromColumns.Add(Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.State);
                    fromColumns.Add(Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.Auditor);
                    fromColumns.Add(Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.Time);
                }
                else
                {
                    Zalmevik.DirectAudit.GatewayDatabase.Tables.USession[] allUSessionColumns = (Zalmevik.DirectAudit.GatewayDatabase.Tables.USession[])Enum.GetValues(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession));
                    foreach (Zalmevik.DirectAudit.GatewayDatabase.Tables.USession column in allUSessionColumns)
                    {
                        fromColumns.Add(column);
                    }
                    // Unix status columns use Session_Id as the session key, matching the UStatus
                    // join in GetSqlStatement.
                    fromColumns.Add(Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Session_Id);
                    fromColumns.Add(Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.State);
                    fromColumns.Add(Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Auditor);
                    fromColumns.Add(Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Time);
                }
                // Added for both database types. ProcessColumns turns it into the literal
                // AuditStoreDatabaseId, so no table has to supply it.
                fromColumns.Add(Zalmevik.DirectAudit.GatewayDatabase.Tables.AuditStoreDatabase.Id);

                return fromColumns.ToArray();
            }
        }

        /// <summary>
        /// Builds the complete statement, and the order of steps matters. ProcessColumns resets
        /// m_validColumnCount and builds the select list. ProcessFilter retargets Unix predicates
        /// before any where text is produced. AddStatisticalColumns then embeds WhereClause into
        /// its subqueries. When grouping by audit store, the result holds only constants and counts
        /// and has no FROM clause.
        /// </summary>
        protected internal override string GetSqlStatement()
        {
            Enum[] selectedColumns = this.SelectedColumns;
            object[] selectColumnList = this.ProcessColumns(selectedColumns);

            this.ProcessFilter();
            // Statistic subqueries come after the selected columns, so each result row holds the
            // selected columns first and then TotalSessions, TotalMachines, TotalUsers or
            // TotalLogonTime as the grouping requires.
            string selectClause = this.AddStatisticalColumns(SqlHelper.List(selectColumnList));

            // While grouping, ProcessColumns drops Session.SessionType and the constant Unix value
            // is appended here once. The result still carries a SessionType column, without a
            // duplicate.
            if (this.GroupFactories.Count > 0)
            {
                selectClause = String.Format(CultureInfo.CurrentCulture, "{0},{1}", selectClause, SqlHelper.Build(SqlHelper.Convert(SqlDbType.TinyInt, SessionType.Unix), "AS", string.Format("[{0}]", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.SessionType.ToString())));
            }
            // DISTINCT collapses the repeated rows that the left join to the command table yields
            // when one session has several commands.
            string sql = SqlHelper.Build("SELECT DISTINCT", selectClause);

            // The full FROM/WHERE form serves a normal listing. Grouping by audit store needs only
            // the constant and statistic columns, whose subqueries bring their own FROM clauses.
            if (!this.IsQueryWithGroupByAuditStore)
            {
                if (this.SearchAuditStoreDatabaseType == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    string isAgentConnectedQuery = string.Empty;
                    string clause1 = sql;
                    // Each session row is joined to its detail row, its commands, its latest
                    // status row and its reviewers. The inner subquery keeps, per SessionId, the
                    // Status row whose Time equals that session's greatest Time, so each session
                    // sees its most recent review state. Sessions with no status row keep NULL
                    // status columns.
                    string clause2 = SqlHelper.Build(
                                                        "FROM", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session),
                                                        "LEFT JOIN", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.SessionDetail), "ON", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.SessionId, "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.SessionDetail.SessionId,
                                                        "LEFT JOIN", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.Command), "ON", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.SessionId, "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.Command.SessionId,
                                                        "LEFT JOIN (SELECT ", SqlHelper.List(Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.SessionId, Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.State, Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.Auditor, Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.Time), "FROM", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.Status),
                                                        "INNER JOIN", "(SELECT ", Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.SessionId, ", MAX(", Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.Time, ") AS MaxTime FROM", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.Status), "GROUP BY", Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.SessionId, ") AS", typeof(MaxTimeTable),
                                                        "ON", MaxTimeTable.SessionId, "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.SessionId, "AND", MaxTimeTable.MaxTime, "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.Time,
                                                        ") AS", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.Status), "ON", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.SessionId, "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.SessionId,
                                                        "LEFT OUTER JOIN SessionReviewer ON Session.SessionId = SessionReviewer.SessionId"
                                                    );
                    // The WindowsAndUnix database holds other session types as well, so
                    // SessionType = Unix narrows the rows before the trail and user filters apply.
                    string clause3 = SqlHelper.Build("WHERE", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.SessionType, "=", SessionType.Unix, "AND", this.AuditTrailsWhereClause, "AND", this.WhereClause);
                    // An empty OrderByClause leaves clause4 empty and no ORDER BY is emitted;
                    // otherwise FilterOrderByClause may rewrite it when grouping by StartTime.
                    string clause4 = String.IsNullOrEmpty(this.OrderByClause) ? string.Empty : SqlHelper.Build("ORDER BY", this.FilterOrderByClause(this.OrderByClause));
                    // AddAgentConnectedQuery may rewrite the FROM and WHERE parts and may return
                    // text that is placed ahead of the SELECT. It has to run after clause2 and
                    // clause3 are built and before they are joined on the next line.
                    this.AddAgentConnectedQuery(ref isAgentConnectedQuery, ref clause2, ref clause3);

                    sql = SqlHelper.Build(isAgentConnectedQuery, clause1, clause2, clause3, clause4);
                }
                else
                {
                    // Unix-only database: USession is joined to its latest UStatus row by the same
                    // greatest-Time pattern, and to UCommand. No session type condition is added
                    // here, unlike the WindowsAndUnix branch.
                    sql = SqlHelper.Build(sql,
                                                    "FROM", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession),
                                                    "LEFT JOIN (SELECT ", SqlHelper.List(Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Session_Id, Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.State, Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Auditor, Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Time), "FROM", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus),
                                                    "INNER JOIN", "(SELECT ", Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Session_Id, ", MAX(", Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Time, ") AS MaxTime FROM", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.Status), "GROUP BY", Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Session_Id, ") AS", typeof(MaxTimeTable),
                                                    "ON", MaxTimeTable.Session_Id, "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Session_Id, "AND", MaxTimeTable.MaxTime, "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Time,
                                                    ") AS", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus), "ON", Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Id, "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Session_Id,
                                                    "LEFT JOIN", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.UCommand), "ON", Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Id, "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.UCommand.Session_Id,
                                                    "WHERE", this.AuditTrailsWhereClause, "AND", this.WhereClause,
                                                    String.IsNullOrEmpty(this.OrderByClause) ? string.Empty : SqlHelper.Build("ORDER BY", this.FilterOrderByClause(this.OrderByClause))
                                                  );
                }
            }
            else if (this.HasNotReturnRowWhereClause())
            {
                // Grouping by audit store leaves no FROM, so this condition applies to the single
                // constant row; when it is false the statement returns no row.
                sql = SqlHelper.Build(sql, "WHERE", this.NotReturnRowWhereClause);
            }
            return sql;
        }

        /// <summary>
        /// Runs ProcessFilter before the base class builds the where text. Every reader of
        /// WhereClause, including the statistic subqueries, therefore sees predicates already
        /// pointed at the Unix tables.
        /// </summary>
        public override string WhereClause
        {
            get
            {
                this.ProcessFilter();
                return base.WhereClause;
            }
        }

        /// <summary>
        /// On Unix-only databases, walks the filter's predicates by key and points each
        /// Unix-specific predicate factory at USession and URawData columns. Filters that are not
        /// Predicate instances, and predicates whose factory is of another type, are left
        /// unchanged. On WindowsAndUnix databases nothing is touched.
        /// </summary>
        private void ProcessFilter()
        {
            if (this.SearchAuditStoreDatabaseType == AuditStoreDatabaseType.Unix)
            {
                // The returned dictionary groups filters by key. A missing key means the filter
                // holds no predicate of that kind, which is why each block below checks
                // ContainsKey first.
                Dictionary<string, List<Filter>> listFiltersAndPredicates = Zalmevik.DirectAudit.GatewayDatabase.Query.Filter.GetNotFiltersAndPredicates(this.Filter);

                if (listFiltersAndPredicates.ContainsKey("comment"))
                {
                    foreach (Filter filter in listFiltersAndPredicates["comment"])
                    {
                        Predicate predicate = filter as Predicate;
                        if (predicate != null)
                        {
                            UnixCommentPredicateFactory unixCommentFactory = predicate.Factory as UnixCommentPredicateFactory;
                            if (unixCommentFactory != null)
                            {
                                // In the Unix schema the comment is a plain USession column, so
                                // the predicate tests that column directly instead of going
                                // through a subquery.
                                unixCommentFactory.DisableSubQuery();
                                unixCommentFactory.SetDbColumn(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Comment);
                            }
                        }
                    }
                }

                if (listFiltersAndPredicates.ContainsKey("text"))
                {
                    foreach (Filter filter in listFiltersAndPredicates["text"])
                    {
                        Predicate predicate = filter as Predicate;
                        if (predicate != null)
                        {
                            UnixTextPredicateFactory unixTxtFactory = predicate.Factory as UnixTextPredicateFactory;
                            if (unixTxtFactory != null)
                            {
                                // Text predicates keep their subquery, correlated by
                                // URawData.Session_Id = USession.Id.
                                unixTxtFactory.SetSubQueryDbColumns(Zalmevik.DirectAudit.GatewayDatabase.Tables.URawData.Session_Id, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Id);
                            }
                        }
                    }
                }

                if (listFiltersAndPredicates.ContainsKey("command"))
                {
                    foreach (Filter filter in listFiltersAndPredicates["command"])
                    {
                        Predicate predicate = filter as Predicate;
                        if (predicate != null)
                        {
                            UnixCommandPredicateFactory unixCmdFactory = predicate.Factory as UnixCommandPredicateFactory;
                            if (unixCmdFactory != null)
                            {
                                // Command predicates get the same URawData.Session_Id =
                                // USession.Id correlation as text predicates.
                                unixCmdFactory.SetSubQueryDbColumns(Zalmevik.DirectAudit.GatewayDatabase.Tables.URawData.Session_Id, Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Id);
                            }
                        }
                    }
                }

                if (listFiltersAndPredicates.ContainsKey("sessionid"))
                {
                    foreach (Filter filter in listFiltersAndPredicates["sessionid"])
                    {
                        Predicate predicate = filter as Predicate;
                        if (predicate != null)
                        {
                            UnixSessionIdPredicateFactory sessionId = predicate.Factory as UnixSessionIdPredicateFactory;
                            if (sessionId != null)
                            {
                                // Session id predicates compare against USession.Id, the session
                                // key column of the Unix schema.
                                sessionId.SetDbColumn(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Id);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends correlated count subqueries to the select list for grouped views; WindowsAndUnix
        /// databases are handed to AddStatisticalColumnsForMirage. Each subquery reuses
        /// sqlSessionCount. That text is a FROM/WHERE over the session table aliased A, with its
        /// latest status and the same trail and user filters as the main query, so the counts
        /// respect the active search.
        /// </summary>
        private string AddStatisticalColumns(string selectClause)
        {
            if (this.SearchAuditStoreDatabaseType == AuditStoreDatabaseType.WindowsAndUnix)
            {
                return AddStatisticalColumnsForMirage(selectClause);
            }

            // GroupByColumn is compared below against Session enum members only. Any other
            // non-null value adds no statistics, and a null value adds them only when grouping by
            // audit store.
            Enum sortColumn = this.GroupByColumn;
            StringBuilder additionalClause = new StringBuilder();
            additionalClause.Append(selectClause);
            // The trail and user filters go through SessionTableChangeToAliasA, so that references
            // to the session table name become A, the alias of this subquery's session table.
            string sqlSessionCount = SqlHelper.Build(
                                                        "FROM", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession), "A",
                                                        "LEFT JOIN (SELECT ", SqlHelper.List(Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Session_Id, Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.State, Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Auditor, Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Time), "FROM", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus),
                                                        "INNER JOIN", "(SELECT ", Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Session_Id, ", MAX(", Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Time, ") AS MaxTime FROM", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.Status), "GROUP BY", Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Session_Id, ") AS", typeof(MaxTimeTable),
                                                        "ON", MaxTimeTable.Session_Id, "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Session_Id, "AND", MaxTimeTable.MaxTime, "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Time,
                                                        ") AS", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus), "ON", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Id), "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.UStatus.Session_Id,
                                                        "WHERE", SessionTableChangeToAliasA(this.AuditTrailsWhereClause2), "AND", SessionTableChangeToAliasA(this.WhereClause)
                                                    );
            if (sortColumn != null)
            {
                if (sortColumn.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.UserName))
                {
                    additionalClause.Append(",");
                    // Per user: each subquery adds a condition tying Adot(UserName) to the bare
                    // UserName column, so it counts only sessions that belong to the group row's
                    // user. Sessions are counted by distinct Id and machines by distinct
                    // MachineName.
                    additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Id), ")", sqlSessionCount, "AND", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.UserName), "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.UserName, ") AS", GroupStatistic.TotalSessions.ToString()));
                    additionalClause.Append(",");
                    additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.MachineName), ")", sqlSessionCount, "AND", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.UserName), "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.UserName, ") AS", GroupStatistic.TotalMachines.ToString()));
                    additionalClause.Append(",");
                    // Total logon time per user, in 100-nanosecond ticks. Each session's span is
                    // EndTime (or the current UTC time when EndTime is null) minus StartTime; cast
                    // to float this is a number of days. At 86,400 seconds times 10,000,000 ticks,
                    // one day is 864,000,000,000 ticks, so a 1.5-hour session is 0.0625 days, or
                    // 54,000,000,000 ticks. Only sessions in progress or with an end time are
                    // summed, and ISNULL turns an empty sum into 0.
                    additionalClause.Append(SqlHelper.Build("(SELECT ISNULL(CAST(SUM(CAST(ISNULL(", this.Bdot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.EndTime), ",GetUtcDate()) -", this.Bdot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.StartTime), " AS FLOAT)*864000000000) AS BIGINT),0)  FROM ", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session), "B", "WHERE", this.Bdot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Id), "IN (SELECT DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Id), sqlSessionCount, "AND (", Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.State, "=", Zalmevik.DirectAudit.GatewayDatabase.State.InProgress, "OR NOT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.EndTime), "IS NULL)", "AND", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.UserName), "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.UserName, ")) AS", GroupStatistic.TotalLogonTime.ToString()));
                }
                else if (sortColumn.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.MachineName))
                {
                    additionalClause.Append(",");
                    // Per machine: sessions are counted by distinct Id and users by distinct
                    // UserName, each limited to the group row's MachineName.
                    additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Id), ")", sqlSessionCount, "AND", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.MachineName), "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.MachineName, ") AS", GroupStatistic.TotalSessions.ToString()));
                    additionalClause.Append(",");
                    additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.UserName), ")", sqlSessionCount, "AND", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.MachineName), "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.MachineName, ") AS", GroupStatistic.TotalUsers.ToString()));
                }
                else if (sortColumn.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.StartTime))
                {
                    additionalClause.Append(",");
                    // Per day: DATEADD(day, DATEDIFF(day,0,x),0) cuts StartTime to midnight, and
                    // adding 86,399 seconds reaches 23:59:59 of the same day. A group row whose
                    // StartTime is 14:30 thus counts sessions started from 00:00:00 through
                    // 23:59:59 that day. This pairs with ProcessColumns, which truncates the
                    // grouped StartTime to the day.
                    additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Id), ")", sqlSessionCount, "AND", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.StartTime), "BETWEEN DATEADD(day, DATEDIFF(day,0,", Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.StartTime, "), 0) AND DATEADD(ss,86399,DATEADD(day, DATEDIFF(day,0,", Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.StartTime, "), 0))", ") AS", GroupStatistic.TotalSessions.ToString()));
                    additionalClause.Append(",");
                    additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.MachineName), ")", sqlSessionCount, "AND", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.StartTime), "BETWEEN DATEADD(day, DATEDIFF(day,0,", Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.StartTime, "), 0) AND DATEADD(ss,86399,DATEADD(day, DATEDIFF(day,0,", Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.StartTime, "), 0))", ") AS", GroupStatistic.TotalMachines.ToString()));
                    additionalClause.Append(",");
                    additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.UserName), ")", sqlSessionCount, "AND", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.StartTime), "BETWEEN DATEADD(day, DATEDIFF(day,0,", Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.StartTime, "), 0) AND DATEADD(ss,86399,DATEADD(day, DATEDIFF(day,0,", Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.StartTime, "), 0))", ") AS", GroupStatistic.TotalUsers.ToString()));
                }
            }
            else if (this.IsQueryWithGroupByAuditStore)
            {
                additionalClause.Append(",");
                // Grouped by audit store: with no correlation condition, each count covers every
                // session that passes the filters.
                additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Id), ")", sqlSessionCount, ") AS", GroupStatistic.TotalSessions.ToString()));
                additionalClause.Append(",");
                additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.MachineName), ")", sqlSessionCount, ") AS", GroupStatistic.TotalMachines.ToString()));
                additionalClause.Append(",");
                additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.UserName), ")", sqlSessionCount, ") AS", GroupStatistic.TotalUsers.ToString()));
            }
            return additionalClause.ToString();
        }

        /// <summary>
        /// WindowsAndUnix counterpart of AddStatisticalColumns, working on Session tables. Its
        /// sqlSessionCount also joins SessionDetail and SessionReviewer and adds SessionType =
        /// Unix, so the counts leave out other session types in the shared database. The branches
        /// and counted columns match the Unix version, except that total logon time comes from
        /// GetTotalLogonTimeQuery.
        /// </summary>
        private string AddStatisticalColumnsForMirage(string selectClause)
        {
            Enum sortColumn = this.GroupByColumn;
            StringBuilder additionalClause = new StringBuilder();
            additionalClause.Append(selectClause);
            // SessionReviewer is joined on alias A, and the session type, trail and user filters
            // are rewritten from the table name to A, so joins and filters all work on the aliased
            // session row.
            string sqlSessionCount = SqlHelper.Build("FROM", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session), "A",
                                                        "LEFT JOIN", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.SessionDetail), "ON", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.SessionId), "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.SessionDetail.SessionId,
                                                        "LEFT JOIN (SELECT ", SqlHelper.List(Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.SessionId, Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.State, Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.Auditor, Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.Time), "FROM", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.Status),
                                                        "INNER JOIN", "(SELECT ", Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.SessionId, ", MAX(", Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.Time, ") AS MaxTime FROM", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.Status), "GROUP BY", Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.SessionId, ") AS", typeof(MaxTimeTable),
                                                        "ON", MaxTimeTable.SessionId, "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.SessionId, "AND", MaxTimeTable.MaxTime, "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.Time,
                                                        ") AS", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.Status), "ON", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.SessionId), "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.Status.SessionId,
                                                        "LEFT OUTER JOIN SessionReviewer ON A.SessionId = SessionReviewer.SessionId",
                                                        "WHERE", SessionTableChangeToAliasA(SqlHelper.Build(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.SessionType, "=", SessionType.Unix)), "AND", SessionTableChangeToAliasA(this.AuditTrailsWhereClause2), "AND", SessionTableChangeToAliasA(this.WhereClause)
                                                    );
            if (sortColumn != null)
            {
                if (sortColumn.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.UserName))
                {
                    additionalClause.Append(",");
                    // Same correlation as the Unix version, but on Session columns, with sessions
                    // counted by distinct SessionId.
                    additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.SessionId), ")", sqlSessionCount, "AND", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.UserName), "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.UserName, ") AS", GroupStatistic.TotalSessions.ToString()));
                    additionalClause.Append(",");
                    additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.MachineName), ")", sqlSessionCount, "AND", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.UserName), "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.UserName, ") AS", GroupStatistic.TotalMachines.ToString()));
                    additionalClause.Append(",");
                    // GetTotalLogonTimeQuery receives the same FROM/WHERE text, so the logon total
                    // respects the same filters as the counts.
                    additionalClause.Append(GetTotalLogonTimeQuery(sqlSessionCount));
                }
                else if (sortColumn.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.MachineName))
                {
                    additionalClause.Append(",");
                    additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.SessionId), ")", sqlSessionCount, "AND", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.MachineName), "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.MachineName, ") AS", GroupStatistic.TotalSessions.ToString()));
                    additionalClause.Append(",");
                    additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.UserName), ")", sqlSessionCount, "AND", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.MachineName), "=", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.MachineName, ") AS", GroupStatistic.TotalUsers.ToString()));
                }
                else if (sortColumn.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.StartTime))
                {
                    additionalClause.Append(",");
                    additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.SessionId), ")", sqlSessionCount, "AND", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.StartTime), "BETWEEN DATEADD(day, DATEDIFF(day,0,", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.StartTime, "), 0) AND DATEADD(ss,86399,DATEADD(day, DATEDIFF(day,0,", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.StartTime, "), 0))", ") AS", GroupStatistic.TotalSessions.ToString()));
                    additionalClause.Append(",");
                    additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.MachineName), ")", sqlSessionCount, "AND", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.StartTime), "BETWEEN DATEADD(day, DATEDIFF(day,0,", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.StartTime, "), 0) AND DATEADD(ss,86399,DATEADD(day, DATEDIFF(day,0,", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.StartTime, "), 0))", ") AS", GroupStatistic.TotalMachines.ToString()));
                    additionalClause.Append(",");
                    additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.UserName), ")", sqlSessionCount, "AND", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.StartTime), "BETWEEN DATEADD(day, DATEDIFF(day,0,", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.StartTime, "), 0) AND DATEADD(ss,86399,DATEADD(day, DATEDIFF(day,0,", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.StartTime, "), 0))", ") AS", GroupStatistic.TotalUsers.ToString()));
                }
            }
            else if (this.IsQueryWithGroupByAuditStore)
            {
                additionalClause.Append(",");
                // Uncorrelated counts over every matching Unix session in the shared database, one
                // per statistic.
                additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.SessionId), ")", sqlSessionCount, ") AS", GroupStatistic.TotalSessions.ToString()));
                additionalClause.Append(",");
                additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.MachineName), ")", sqlSessionCount, ") AS", GroupStatistic.TotalMachines.ToString()));
                additionalClause.Append(",");
                additionalClause.Append(SqlHelper.Build("(SELECT COUNT(DISTINCT", this.Adot(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.UserName), ")", sqlSessionCount, ") AS", GroupStatistic.TotalUsers.ToString()));
            }
            return additionalClause.ToString();
        }

        /// <summary>
        /// Replaces, as plain text, every occurrence of the session table name as SqlHelper renders
        /// it with A. Trim drops any surrounding whitespace from the rendered name, so only the
        /// name itself is matched.
        /// </summary>
        private string SessionTableChangeToAliasA(string str)
        {
            return str.Replace(SqlHelper.Build(typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session)).Trim(), "A");
        }

        /// <summary>
        /// Turns the selected columns into select-list items. Some columns become literals under
        /// the expected alias: the audit store ids and name, the head-record flag, the agent sid
        /// and the session type. Statistic names are skipped, since AddStatisticalColumns adds
        /// them. Every other column goes to ProcessColumnList; if it declines, the column is added
        /// as is and counted in m_validColumnCount.
        /// </summary>
        private object[] ProcessColumns(Enum[] selectedColumns)
        {
            List<object> columnsList = new List<object>();
            Enum sortColumn = this.GroupByColumn;
            int count = selectedColumns.Length;
            // Reset on each call, so the count reflects only the select list built now.
            this.m_validColumnCount = 0;

            foreach (Enum column in selectedColumns)
            {
                // Matched by member name rather than by enum type, so an AuditStoreId member of
                // either session enum takes this branch.
                if (column.ToString().Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.AuditStoreId.ToString()))
                {
                    columnsList.Add(SqlHelper.Build(this.AuditStoreId, "AS", string.Format("[{0}]", Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.AuditStoreId.ToString())));
                }
                else if (column.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.AuditStore.Id))
                {
                    columnsList.Add(SqlHelper.Build(this.AuditStoreId, "AS", string.Format("[{0}]", Zalmevik.DirectAudit.GatewayDatabase.Tables.AuditStore.Id.ToString())));
                }
                else if (column.ToString().Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.AuditStoreName.ToString()))
                {
                    // The name becomes a quoted SQL literal. Each single quote is doubled, so a
                    // name such as Store'1 is written as 'Store''1', and a null name becomes an
                    // empty string.
                    columnsList.Add(SqlHelper.Build(string.Format("'{0}' AS [{1}]", (this.AuditStoreName ?? string.Empty).Replace("'", "''"), Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.AuditStoreName.ToString())));
                }
                else if (column.ToString().Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.AuditDatabaseId.ToString()))
                {
                    columnsList.Add(SqlHelper.Build(this.AuditStoreDatabaseId, "AS", string.Format("[{0}]", Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.AuditDatabaseId.ToString())));
                }
                else if (column.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.AuditStoreDatabase.Id))
                {
                    columnsList.Add(SqlHelper.Build(this.AuditStoreDatabaseId, "AS", string.Format("[{0}]", Zalmevik.DirectAudit.GatewayDatabase.Tables.AuditStoreDatabase.Id.ToString())));
                }
                else if (column.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.IsHeadRecord))
                {
                    // Rows produced by this target are given a constant true head-record flag
                    // instead of a value read from a table.
                    columnsList.Add(SqlHelper.Build("CAST(1 AS bit) AS",
                                                    string.Format("[{0}]", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.IsHeadRecord.ToString())));
                }
                else if (column.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.AgentSid))
                {
                    // A typed NULL keeps the AgentSid column present in the result without reading
                    // any table.
                    columnsList.Add(SqlHelper.Build("CAST(NULL AS varbinary) AS",
                                                    string.Format("[{0}]", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.AgentSid.ToString())));
                }
                else if (column.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.SessionType))
                {
                    columnsList.Add(SqlHelper.Build(SqlHelper.Convert(SqlDbType.TinyInt, SessionType.Unix),
                                                    "AS", string.Format("[{0}]", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.SessionType.ToString())));
                }
                else if (sortColumn != null && sortColumn.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.StartTime) && count == 1 && column.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.StartTime))
                {
                    // When StartTime is the group column and the only selected column, it is cut
                    // to midnight under its own alias. DISTINCT then yields one row per day, and
                    // FilterOrderByClause can sort by that alias. Start times of 09:10 and 17:45
                    // on the same day both become 00:00 and collapse into one row.
                    columnsList.Add(SqlHelper.Build("DATEADD(day, DATEDIFF(day,0,",
                                                    Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.StartTime, "), 0) AS",
                                                    string.Format("[{0}]", Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.StartTime.ToString())));
                }
                else if (sortColumn != null && sortColumn.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.StartTime) && count == 1 && column.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.StartTime))
                {
                    columnsList.Add(SqlHelper.Build("DATEADD(day, DATEDIFF(day,0,",
                                                    Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.StartTime, "), 0) AS",
                                                    string.Format("[{0}]", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.StartTime.ToString())));
                }
                else if (!Array.Exists(Enum.GetNames(typeof(GroupStatistic)), column.ToString().Equals))
                {
                    // Columns whose names match a GroupStatistic member never reach this block and
                    // are left out of the select list. Outside grouping, AgentConnected is emitted
                    // as a constant true.
                    if (column.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.AgentConnected) && this.GroupFactories.Count == 0)
                    {
                        columnsList.Add(
                                       SqlHelper.Build("CAST(1 AS bit) AS",
                                       string.Format("[{0}]", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.AgentConnected.ToString())));

                    }
                    // WASaaS - Special version [start]
                    else if (column.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.VideoAvailable) || column.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.VideoAvailable))
                    {
                        // Zalmevik special version: because RawData table doesn't contain video in special version product, so should not check VideoAvailable column.
                        if (this.SearchAuditStoreDatabaseType == AuditStoreDatabaseType.Unix)
                        {
                            // On Unix-only databases VideoAvailable is a constant true. On the
                            // shared database it is computed per row by checking whether RawData
                            // holds any row for the session.
                            columnsList.Add(
                                SqlHelper.Build("CAST(1 AS bit) AS",
                                string.Format("[{0}]", Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.VideoAvailable.ToString())));
                        }
                        else
                        {
                            columnsList.Add("VideoAvailable = CAST (CASE WHEN EXISTS( SELECT 1 FROM RawData WHERE SessionId = Session.SessionId) THEN 1 ELSE 0 END AS BIT)");
                        }
                    }
                    // WASaaS - Special version [end]
                    else if (!(column.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.SessionType) && this.GroupFactories.Count > 0))
                    {
                        // ProcessColumnList gets the list first and returns true when it has
                        // handled the column itself; only otherwise is the raw column added and
                        // counted as valid. Session.SessionType is skipped while grouping, because
                        // GetSqlStatement appends that column itself.
                        if (!this.ProcessColumnList(columnsList, column))
                        {
                            this.m_validColumnCount++;
                            columnsList.Add(column);
                        }
                    }
                }
            }

            return columnsList.ToArray();
        }

        /// <summary>
        /// When grouping by StartTime of either session table, an ORDER BY that mentions the column
        /// is replaced as a whole by the day alias, because the select list then holds the
        /// truncated day under [StartTime]. Other sort terms in that clause are dropped, and any
        /// other ORDER BY text comes back unchanged.
        /// </summary>
        private string FilterOrderByClause(string str)
        {
            string currentStr = str;
            Enum sortColumn = this.GroupByColumn;

            if (sortColumn != null && (sortColumn.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.StartTime) || sortColumn.Equals(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.StartTime)))
            {
                // Case-insensitive search for the column as SqlHelper renders it anywhere in the
                // clause text.
                if (str.IndexOf(SqlHelper.Build(sortColumn), StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    // With IsAscending as defined in this class (false), this yields "[StartTime]
                    // DESC".
                    currentStr = string.Format("[{0}] {1}", sortColumn.ToString(), this.IsAscending ? "ASC" : "DESC");
                }
            }
            return currentStr;
        }
        
        /// <summary>
        /// Alias columns for the latest-status subquery used in GetSqlStatement and the statistic
        /// builders. SessionId goes with the Status table, Session_Id with UStatus, and MaxTime
        /// holds the greatest status time per session.
        /// </summary>
        [Table("MaxTimeTable", true)]
        private enum MaxTimeTable
        {
            [Column(SqlDbType.UniqueIdentifier)]
            SessionId,
            [Column(SqlDbType.UniqueIdentifier)]
            Session_Id,
            [Column(SqlDbType.DateTime)]
            MaxTime,
        }

        public override string Name
        {
            get
            {
                // Display name of the target; ToString returns the same text.
                return "UNIX session";
            }
        }

        protected internal override Enum[] DbColumns
        {
            // Same list as AvailableFromColumns, rebuilt on each read.
            get { return this.AvailableFromColumns; }
        }

        protected internal override Enum SortColumn
        {
            // Default sort column is USession.StartTime, and IsAscending is false, so by default
            // the newest sessions come first.
            get { return Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.StartTime; }
        }

        protected internal override bool IsAscending
        {
            get { return false; }
        }

        public override Output Parse(QueryRunOutput queryOutput)
        {
            // Each result row is wrapped by UnixSession.CreateInstance, which is given this target
            // along with the row data.
            return UnixSession.CreateInstance(this, queryOutput);
        }

        public override object Clone()
        {
            // A fresh instance receives the base members only; m_userNameSave is not copied, so
            // the clone starts with an empty saved user name.
            UnixAudit targetType = new UnixAudit();
            this.CloneBaseMembersTo(targetType);
            return targetType;
        }

        /// <summary>
        /// Reverse lookup from a result column to its property. Only members of the USession or
        /// Session enums are looked up, each in the map for its own database type; any other
        /// column, or one with no mapping, yields null.
        /// </summary>
        public override Property GetProperty(Enum column)
        {
            Type type = column.GetType();
            Property property = null;
            if (type == typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession) ||
                type == typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session))
            {
                AuditStoreDatabaseType auditDatabaseType = GetDatabaseTypeFromColumnEnum(column);
                s_enumToProperyMap[auditDatabaseType].TryGetValue(column, out property);
            }

            return property;
        }

        /// <summary>
        /// Holds the last User value read by GetPropertyValue so that an empty Account can fall
        /// back to it. It is per-instance state carried between calls.
        /// </summary>
        private string m_userNameSave = String.Empty;

        /// <summary>
        /// Reads one property from a result row and normalizes the value. The row decides the
        /// database type and the map gives the column; an unmapped property leaves the value null.
        /// Callers should read User before Account for the same row, because the Account fallback
        /// uses whichever user name was saved last, possibly from an earlier row.
        /// </summary>
        public override object GetPropertyValue(Output output, Property property)
        {
            AuditStoreDatabaseType auditDatabaseType = GetDatabaseTypeFromOutput(output);
            object value = null;

            Enum column;
            if (s_propertyToEnumMap[auditDatabaseType].TryGetValue(property, out column))
            {
                value = output[column];
            }

            if (property.Equals(User))
            {
                this.m_userNameSave = (string)value;
            }
            if (property.Equals(Account))
            {
                // An Account that is null, empty, DBNull or otherwise not a string falls back to
                // the saved user name.
                string accountName = value as string;
                if (String.IsNullOrEmpty(accountName))
                {
                    value = this.m_userNameSave;
                }
            }

            #region Reformat the value using query API standard [start]
            // Addresses stored as Int64 are turned into text by
            // Conversion.ConvertIPAddressToString; any other value, including DBNull, becomes
            // null.
            if (property.Equals(MachineAddress))
            {
                value = (value is Int64) ? Conversion.ConvertIPAddressToString((Int64)value) : null;
            }
            else if (property.Equals(StartTime))
            {
                // SpecifyKind only labels the value as UTC without shifting its clock time; a
                // non-DateTime value such as DBNull becomes null.
                value = value is DateTime ?
                    DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc) :
                    null;
            }
            else if (property.Equals(ReviewStatus))
            {
                // A missing status becomes SessionStatus.None, and the value is converted to the
                // enum's underlying integer type, so callers get a number rather than an enum
                // value.
                value = Convert.ChangeType(
                        value == DBNull.Value ?
                            SessionStatus.None : value,
                        Enum.GetUnderlyingType(typeof(SessionStatus)));
            }
            else if (property.Equals(EndTime))
            {
                value = value is DateTime ?
                    DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc) :
                    null;
            }
            else if (property.Equals(State))
            {
                // A missing session state becomes -1; any other value is returned as read.
                value = value == DBNull.Value ?
                    -1 :
                    value;
            }
            else if (property.Equals(StatusModifyTime))
            {
                value = value is DateTime ?
                    DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc) :
                    null;
            }
            else if (property.Equals(IsADUser))
            {
                // IsADUser, and IsHeadRecord below, default to false for any value that is not a
                // Boolean.
                value = (value is Boolean) ? (Boolean)value : false;
            }
            else if (property.Equals(IsHeadRecord))
            {
                value = (value is Boolean) ? (Boolean)value : false;
            }
            else if (property.Equals(Zone))
            {
                // Zone passes through only when it is a Guid; anything else becomes null.
                value = (value is Guid) ? value : null;
            }
            else if (property.Equals(ClientAddress))
            {
                value = (value is Int64) ? Conversion.ConvertIPAddressToString((Int64)value) : null;
            }
            #endregion

            return value;
        }

        /// <summary>
        /// Picks the schema of a result row. A value in USession.Id means a Unix-only database;
        /// otherwise the result is WindowsAndUnix, whether or not Session.SessionId holds a value.
        /// </summary>
        private static AuditStoreDatabaseType GetDatabaseTypeFromOutput(Output output)
        {
            AuditStoreDatabaseType databaseType = AuditStoreDatabaseType.WindowsAndUnix;
            if (!(output[Zalmevik.DirectAudit.GatewayDatabase.Tables.USession.Id] is DBNull))
            {
                databaseType = AuditStoreDatabaseType.Unix;
            }
            else if (!(output[Zalmevik.DirectAudit.GatewayDatabase.Tables.Session.SessionId] is DBNull))
            {
                databaseType = AuditStoreDatabaseType.WindowsAndUnix;
            }
            return databaseType;
        }

        /// <summary>
        /// Makes the same choice from a column's enum type: USession means Unix, and any other type
        /// means WindowsAndUnix.
        /// </summary>
        private static AuditStoreDatabaseType GetDatabaseTypeFromColumnEnum(Enum column)
        {
            AuditStoreDatabaseType databaseType = AuditStoreDatabaseType.WindowsAndUnix;
            if (column.GetType() == typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.USession))
            {
                databaseType = AuditStoreDatabaseType.Unix;
            }
            else if (column.GetType() == typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.Session))
            {
                databaseType = AuditStoreDatabaseType.WindowsAndUnix;
            }
            return databaseType;
        }

        public override string ToString()
        {
            return this.Name;
        }

        public override bool IsSupportedType(AuditStoreDatabaseType auditStoreDatabaseType)
        {
            // Only Unix and WindowsAndUnix audit store databases are accepted; every other type
            // returns false.
            return auditStoreDatabaseType.Equals(AuditStoreDatabaseType.Unix) || auditStoreDatabaseType.Equals(AuditStoreDatabaseType.WindowsAndUnix);
        }
    }
}
