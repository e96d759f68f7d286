using System;
using System.Collections.Generic;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query
{
    /// <summary>
    /// A kind of audited session an AQL query searches (WindowsAudit "wingui", UnixAudit
    /// "shellui"): its columns, its condition tree and the SQL statement that reads it from an
    /// audit store database.
    /// </summary>
    public abstract class TargetType : OutputFactory
    {
        public static readonly Property User = new Property("User", PropertyType.String);
        public static readonly Property Machine = new Property("Machine", PropertyType.String);
        public static readonly Property MachineAddress = new Property("MachineAddress", PropertyType.String);
        public static readonly Property AuditStore = new Property("AuditStore", PropertyType.String);
        public static readonly Property StartTime = new Property("StartTime", PropertyType.DateTime);
        public static readonly Property EndTime = new Property("EndTime", PropertyType.DateTime);
        public static readonly Property ReviewStatus = new Property("ReviewStatus", PropertyType.Enumeration);
        public static readonly Property Comment = new Property("Comment", PropertyType.String);
        public static readonly Property State = new Property("State", PropertyType.Enumeration);
        public static readonly Property ClientName = new Property("ClientName", PropertyType.String);
        public static readonly Property StatusModifyBy = new Property("StatusModifyBy", PropertyType.String);
        public static readonly Property StatusModifyTime = new Property("StatusModifyTime", PropertyType.DateTime);
        public static readonly Property DisplayName = new Property("DisplayName", PropertyType.String);
        public static readonly Property IsADUser = new Property("IsADUser", PropertyType.Boolean);
        public static readonly Property ADUser = new Property("ADUser", PropertyType.String);
        public static readonly Property Zone = new Property("Zone", PropertyType.String);
        public static readonly Property ClientAddress = new Property("ClientAddress", PropertyType.String);
        public static readonly Property MachinePrincipal = new Property("MachinePrincipal", PropertyType.String);
        public static readonly Property Account = new Property("Account", PropertyType.String);
        public static readonly Property TTYName = new Property("TTYName", PropertyType.String);
        public static readonly Property IsHeadRecord = new Property("IsHeadRecord", PropertyType.Boolean);
        public static readonly Property AgentConnected = new Property("AgentConnected", PropertyType.Boolean);
        public static readonly Property VideoAvailable = new Property("VideoAvailable", PropertyType.Boolean);
        public static readonly Property Size = new Property("Size", PropertyType.Integer);

        private List<GroupFactory> m_groupFactories = new List<GroupFactory>();

        /// <summary>
        /// Number of the selected columns that ProcessColumns passed on as plain columns.
        /// </summary>
        protected int m_validColumnCount;

        protected TargetType()
        {
            AddProperty(User, Session.UserName);
            AddProperty(Machine, Session.MachineName);
            AddProperty(MachineAddress, Session.MachineAddress);
            AddProperty(AuditStore, Session.AuditStoreName);
            AddProperty(StartTime, Session.StartTime);
            AddProperty(EndTime, Session.EndTime);
            AddProperty(ReviewStatus, Status.State);
            AddProperty(Comment, SessionDetail.Comment);
            AddProperty(State, Session.State);
            AddProperty(ClientName, Session.ClientName);
            AddProperty(StatusModifyBy, Status.Auditor);
            AddProperty(StatusModifyTime, Status.Time);
            AddProperty(DisplayName, Session.DisplayName);
            AddProperty(Account, Session.UnixName);
            AddProperty(TTYName, Session.Tty);
            AddProperty(Size, Session.Size);
            AuditTrailsWhereClause = "1=1";
            AuditTrailsWhereClause2 = "1=1";
        }

        /// <summary>
        /// The number of the target type, as in the SessionType column.
        /// </summary>
        public int Key
        {
            get { return TargetKeyAttribute.Get(GetType()).Key; }
        }

        public string Keyword
        {
            get { return TargetKeyAttribute.Get(GetType()).Keyword; }
        }

        public abstract string Name { get; }

        public abstract bool IsSupportedType(AuditStoreDatabaseType auditStoreDatabaseType);

        protected internal abstract Enum[] AvailableFromColumns { get; }

        protected internal abstract Enum[] DbColumns { get; }

        protected internal abstract Enum SortColumn { get; }

        protected internal abstract bool IsAscending { get; }

        protected internal abstract string GetSqlStatement();

        #region Set by AqlCommand.Parse

        /// <summary>
        /// The condition tree of the query; null when the query has no condition.
        /// </summary>
        public Filter Filter { get; set; }

        /// <summary>
        /// The condition tree applied to audit events, read with the event keywords.
        /// </summary>
        public Filter EventFilter { get; set; }

        public int AuditStoreId { get; set; }

        public string AuditStoreName { get; set; }

        public int AuditStoreDatabaseId { get; set; }

        public AuditStoreDatabaseType SearchAuditStoreDatabaseType { get; set; }

        /// <summary>
        /// The columns the statement returns, in order; all available columns unless set.
        /// </summary>
        public Enum[] SelectedColumns
        {
            get { return m_selectedColumns ?? AvailableFromColumns; }
            set { m_selectedColumns = value; }
        }

        private Enum[] m_selectedColumns;

        /// <summary>
        /// The audit role conditions the caller may see, on the Session table and on its alias A.
        /// </summary>
        public string AuditTrailsWhereClause { get; set; }

        public string AuditTrailsWhereClause2 { get; set; }

        #endregion

        public IList<GroupFactory> GroupFactories
        {
            get { return m_groupFactories; }
        }

        protected Enum GroupByColumn
        {
            get { return m_groupFactories.Count > 0 ? m_groupFactories[0].GroupColumn : null; }
        }

        protected bool IsQueryWithGroupByAuditStore
        {
            get { return m_groupFactories.Count > 0 && m_groupFactories[0].Keyword == Groups.Keywords.AuditStore; }
        }

        /// <summary>
        /// The SQL condition of the query's filter; "1=1" without one.
        /// </summary>
        public virtual string WhereClause
        {
            get { return Filter == null ? "1=1" : Filter.GetWhereClause(); }
        }

        public string GetWhereClause(bool isAuditEvent)
        {
            Filter filter = isAuditEvent ? EventFilter : Filter;
            return filter == null ? "1=1" : filter.GetWhereClause();
        }

        /// <summary>
        /// Sorts on the sort column, or on the group column when grouped, since a grouped
        /// statement selects no other.
        /// </summary>
        protected string OrderByClause
        {
            get { return SqlHelper.Build(GroupByColumn ?? SortColumn, IsAscending ? "ASC" : "DESC").Trim(); }
        }

        /// <summary>
        /// The audit store's Session table has no AgentConnected column. The prefix works it out
        /// from the Agent table as AgentConnectedStatus, as ActiveUnixSessionList does, and the
        /// FROM part reads Session through a derived table of the same name that adds the column,
        /// 0 for a session whose agent has no row, so [Session].[AgentConnected] resolves.
        /// </summary>
        protected void AddAgentConnectedQuery(ref string prefix, ref string fromClause, ref string whereClause)
        {
            prefix = SqlHelper.Build("WITH", typeof(AgentConnectedStatus), "AS (",
                "SELECT", SqlHelper.List(Agent.AgentSid,
                    SqlHelper.Build("CASE WHEN DATEDIFF(SECOND,", Agent.LastUpdateTime, ", GETUTCDATE()) >", Agent.UpdateInterval, "+ 1", "THEN 0 ELSE 1 END AS", AgentConnectedStatus.AgentConnected.ToString())),
                "FROM", typeof(Agent), ")");
            string session = SqlHelper.Build(typeof(Session)).Trim();
            int at = fromClause.IndexOf(session, StringComparison.Ordinal);
            fromClause = fromClause.Substring(0, at) + SqlHelper.Build("(SELECT", session + ".*,",
                "CAST(ISNULL(", AgentConnectedStatus.AgentConnected, ", 0) AS BIT) AS", "[" + Session.AgentConnected + "]",
                "FROM", typeof(Session), "LEFT JOIN", typeof(AgentConnectedStatus), "ON", Session.AgentSid, "=", AgentConnectedStatus.AgentSid,
                ") AS", typeof(Session)) + fromClause.Substring(at + session.Length);
        }

        /// <summary>
        /// A query grouped by audit store reads statistics only; it returns its row only when a
        /// session matches.
        /// </summary>
        protected bool HasNotReturnRowWhereClause()
        {
            return IsQueryWithGroupByAuditStore;
        }

        protected string NotReturnRowWhereClause
        {
            get { return SqlHelper.Build("EXISTS (SELECT 1 FROM", typeof(Session), "WHERE", AuditTrailsWhereClause, "AND", WhereClause, ")"); }
        }

        /// <summary>
        /// Adds a column that needs an expression of its own; false when the column goes in as it is.
        /// </summary>
        protected virtual bool ProcessColumnList(List<object> columns, Enum column)
        {
            return false;
        }

        protected string Adot(Enum column)
        {
            return "A.[" + column + "]";
        }

        protected string Bdot(Enum column)
        {
            return "B.[" + column + "]";
        }

        /// <summary>
        /// The summed duration of the matching sessions of the user of the row; open sessions
        /// count up to now.
        /// </summary>
        protected string GetTotalLogonTimeQuery(string suffix)
        {
            return SqlHelper.Build("(SELECT ISNULL(CAST(SUM(CAST(ISNULL(", Bdot(Session.EndTime), ",GetUtcDate()) -", Bdot(Session.StartTime),
                " AS FLOAT)*864000000000) AS BIGINT),0) FROM", typeof(Session), "B", "WHERE", Bdot(Session.SessionId), "IN (SELECT DISTINCT", Adot(Session.SessionId),
                suffix, "AND", Adot(Session.UserName), "=", Session.UserName, ")) AS", GroupStatistic.TotalLogonTime.ToString());
        }

        protected virtual void CloneBaseMembersTo(TargetType clone)
        {
            base.CloneBaseMembersTo(clone);
            clone.Filter = Filter == null ? null : (Filter)Filter.Clone();
            clone.EventFilter = EventFilter == null ? null : (Filter)EventFilter.Clone();
            clone.AuditStoreId = AuditStoreId;
            clone.AuditStoreName = AuditStoreName;
            clone.AuditStoreDatabaseId = AuditStoreDatabaseId;
            clone.SearchAuditStoreDatabaseType = SearchAuditStoreDatabaseType;
            clone.m_selectedColumns = m_selectedColumns;
            clone.AuditTrailsWhereClause = AuditTrailsWhereClause;
            clone.AuditTrailsWhereClause2 = AuditTrailsWhereClause2;
            clone.m_groupFactories = new List<GroupFactory>(m_groupFactories);
        }
    }
}
