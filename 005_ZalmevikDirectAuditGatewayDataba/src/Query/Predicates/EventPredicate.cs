/*
 * Declares the string search predicates for session queries, with one factory class per keyword
 * and audit type. Each class is tagged through PredicateKeyword with a keyword, such as "text",
 * "comment" or "sessionid", and with either WindowsAudit or UnixAudit, so most keywords appear
 * once for each audit type. A factory mostly answers fixed questions: which column the search
 * value is matched against (DbColumn), whether it is a full-text search, and for some factories
 * whether a sub query is built and which key columns tie it back to Session.SessionId. Where a
 * keyword has no column for one audit type, DbColumn returns null. Clone creates a fresh instance
 * and copies the base members through CloneBaseMembersTo, and UnixCommentPredicateFactory and
 * UnixSessionIdPredicateFactory also copy their own column fields.
 */
using System;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    /// <summary>
    /// The Windows and Unix "auditstore" factories differ only in the target type given to the
    /// attribute; both match the value against Session.AuditStoreId without full-text search and
    /// leave BuildSubQuery to the base class.
    /// </summary>
    [PredicateKeyword("auditstore", typeof(WindowsAudit), "Auditstore", "auditstore", "")]
    class WindowsAuditStorePredicateFactory : StringPredicateFactory
    {
        internal override Enum DbColumn
        {
            get
            {
                return Session.AuditStoreId;
            }
        }

        public override bool IsFullTextSearch
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Clone builds a fresh instance and lets CloneBaseMembersTo carry over the state held by
        /// StringPredicateFactory; this class keeps no state of its own, so nothing else needs
        /// copying.
        /// </summary>
        public override object Clone()
        {
            WindowsAuditStorePredicateFactory ret = new WindowsAuditStorePredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }

    /// <summary>
    /// Same column and settings as WindowsAuditStorePredicateFactory; only the audit type in the
    /// attribute differs, so a change to one usually belongs in both.
    /// </summary>
    [PredicateKeyword("auditstore", typeof(UnixAudit), "Auditstore", "auditstore", "")]
    class UnixAuditStorePredicateFactory : StringPredicateFactory
    {
        internal override Enum DbColumn
        {
            get
            {
                return Session.AuditStoreId;
            }
        }

        public override bool IsFullTextSearch
        {
            get
            {
                return false;
            }
        }

        public override object Clone()
        {
            UnixAuditStorePredicateFactory ret = new UnixAuditStorePredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }

    /// <summary>
    /// The help text is identical to the Unix "text" factory's, which is why it mentions both a
    /// Word document and a UNIX parameter even though this class is registered for WindowsAudit
    /// only.
    /// </summary>
    [PredicateKeyword("text", typeof(WindowsAudit), "Parameters of Commands and Applications", "parameter", "For Example:\r\n"
        + "Type \"file1.docx\" to search for sessions where Microsoft Word was used to edit a document named \"file1.docx\";\r\n"
        + "or type \"--verbose\" to search for sessions where the UNIX command included the \"--verbose\" parameter.")]
    class WindowsTextPredicateFactory : StringPredicateFactory
    {
        internal override Enum DbColumn
        {
            get
            {
                // Full-text search on the event text column; a match there is not a session row
                // itself, so the sub query settings below say how an event row leads back to its
                // session.
                return WashEvent.Text;
            }
        }

        /// <summary>
        /// Returning true marks this predicate as one that needs a sub query, and
        /// SubQueryKeyDbColumn and SubQueryExternalKeyDbColumn then name the pair of columns that
        /// link the two tables.
        /// </summary>
        internal override bool BuildSubQuery
        {
            get
            {
                return true;
            }
        }

        internal override Enum SubQueryKeyDbColumn
        {
            get { return m_subQueryKeyDbColumn; }
        }

        /// <summary>
        /// Event-side key, WashEvent.SessionId, paired with Session.SessionId below, so an event
        /// whose text matches selects the session with the same id.
        /// </summary>
        private Enum m_subQueryKeyDbColumn = WashEvent.SessionId;

        internal override Enum SubQueryExternalKeyDbColumn
        {
            get
            {
                return m_subQueryExternalKeyDbColumn;
            }
        }

        private Enum m_subQueryExternalKeyDbColumn = Session.SessionId;

        public override bool IsFullTextSearch
        {
            get
            {
                return true;
            }
        }

        public override object Clone()
        {
            WindowsTextPredicateFactory ret = new WindowsTextPredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }

    [PredicateKeyword("text", typeof(UnixAudit), "Parameters of Commands and Applications", "parameter", "For Example:\r\n"
        + "Type \"file1.docx\" to search for sessions where Microsoft Word was used to edit a document named \"file1.docx\";\r\n"
        + "or type \"--verbose\" to search for sessions where the UNIX command included the \"--verbose\" parameter.")]
    class UnixTextPredicateFactory : StringPredicateFactory
    {
        /// <summary>
        /// Unix text searches the URawData.Tag column, while the sub query key comes from
        /// RawData.SessionId, a different table enum; both key defaults can be replaced through
        /// SetSubQueryDbColumns.
        /// </summary>
        internal override Enum DbColumn
        {
            get
            {
                return URawData.Tag;
            }
        }

        internal override bool BuildSubQuery
        {
            get
            {
                return true;
            }
        }

        internal override Enum SubQueryKeyDbColumn
        {
            get { return m_subQueryKeyDbColumn; }
        }

        private Enum m_subQueryKeyDbColumn = RawData.SessionId;

        internal override Enum SubQueryExternalKeyDbColumn
        {
            get
            {
                return m_subQueryExternalKeyDbColumn;
            }
        }

        private Enum m_subQueryExternalKeyDbColumn = Session.SessionId;

        public override bool IsFullTextSearch
        {
            get
            {
                return true;
            }
        }

        public override object Clone()
        {
            UnixTextPredicateFactory ret = new UnixTextPredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }

        /// <summary>
        /// Replaces both sub query key columns at once, and SubQueryKeyDbColumn and
        /// SubQueryExternalKeyDbColumn return these values unchanged. There is no setter for one
        /// key alone, so both must be passed together.
        /// </summary>
        public void SetSubQueryDbColumns(Enum subQueryKeyDbColumn, Enum subQueryExternalKeyDbColumn)
        {
            m_subQueryKeyDbColumn = subQueryKeyDbColumn;
            m_subQueryExternalKeyDbColumn = subQueryExternalKeyDbColumn;
        }
    }

    /// <summary>
    /// The Unix "command" factory matches the same URawData.Tag column with the same
    /// RawData.SessionId to Session.SessionId keys as the Unix "text" factory; the two classes
    /// differ in keyword and help text.
    /// </summary>
    [PredicateKeyword("command", typeof(UnixAudit), "Unix Outputs and Commands", "command", ""
        + "For Example:\r\n"
        + "Type a search phrase (dacontrol --enable) to search for sessions where the string \"dacontrol --enable\" was returned as output.\n" 
        + "To search multiple phrases, enter each one on separate line.\n\r\n")]
    class UnixCommandPredicateFactory : StringPredicateFactory
    {
        internal override Enum DbColumn
        {
            get
            {
                // This predicate uses both fulltext and sub query.
                return URawData.Tag;
            }
        }

        internal override bool BuildSubQuery
        {
            get
            {
                return true;
            }
        }

        internal override Enum SubQueryKeyDbColumn
        {
            get { return m_subQueryKeyDbColumn; }
        }

        private Enum m_subQueryKeyDbColumn = RawData.SessionId;

        internal override Enum SubQueryExternalKeyDbColumn
        {
            get
            {
                return m_subQueryExternalKeyDbColumn;
            }
        }

        private Enum m_subQueryExternalKeyDbColumn = Session.SessionId;

        public override bool IsFullTextSearch
        {
            get
            {
                return true;
            }
        }

        public override object Clone()
        {
            UnixCommandPredicateFactory ret = new UnixCommandPredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }

        /// <summary>
        /// Same contract as UnixTextPredicateFactory.SetSubQueryDbColumns: both key columns are
        /// replaced together and read back unchanged by the two key properties.
        /// </summary>
        public void SetSubQueryDbColumns(Enum subQueryKeyDbColumn, Enum subQueryExternalKeyDbColumn)
        {
            m_subQueryKeyDbColumn = subQueryKeyDbColumn;
            m_subQueryExternalKeyDbColumn = subQueryExternalKeyDbColumn;
        }
    }

    /// <summary>
    /// Unix "inputcommand" matches UCommand.Command directly, without full-text search, and leaves
    /// BuildSubQuery to the base class.
    /// </summary>
    [PredicateKeyword("inputcommand", typeof(UnixAudit), "Unix Command Name", "inputcommand", ""
        + "For Example:\r\n"
        + "Type a search phrase (dacontrol) to search for sessions where the UNIX command \"dacontrol\" was used.\n\r\n")]
    class UnixCommandNamePredicateFactory : StringPredicateFactory
    {
        internal override Enum DbColumn
        {
            get
            {
                return UCommand.Command;
            }
        }

        public override bool IsFullTextSearch
        {
            get
            {
                return false; 
            }
        }

        public override object Clone()
        {
            UnixCommandNamePredicateFactory ret = new UnixCommandNamePredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }

    [PredicateKeyword("inputcommand", typeof(WindowsAudit), "Unix Command Name", "inputcommand", ""
        + "For Example:\r\n"
        + "Type a search phrase (dacontrol) to search for sessions where the UNIX command \"dacontrol\" was used.\n\r\n")]
    class WindowsCommandNamePredicateFactory : StringPredicateFactory
    {
        /// <summary>
        /// Returns null: no Windows column is named for "inputcommand", unlike the Unix factory,
        /// which uses UCommand.Command.
        /// </summary>
        internal override Enum DbColumn
        {
            get
            {
                return null;
            }
        }

        public override bool IsFullTextSearch
        {
            get
            {
                return false;
            }
        }

        public override object Clone()
        {
            WindowsCommandNamePredicateFactory ret = new WindowsCommandNamePredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }


    [PredicateKeyword("command", typeof(WindowsAudit), "Unix Outputs and Commands", "command", ""
        + "For Example:\r\n"
        + "Type a search phrase (dacontrol --enable) to search for sessions where the string \"dacontrol --enable\" was returned as output.\n"
        + "To search multiple phrases, enter each one on separate line.\n\r\n")]
    class WindowsCommandPredicateFactory : StringPredicateFactory
    {
        /// <summary>
        /// Null column as for Windows "inputcommand", yet IsFullTextSearch still reports true for
        /// this keyword.
        /// </summary>
        internal override Enum DbColumn
        {
            get
            {
                return null;
            }
        }

        public override bool IsFullTextSearch
        {
            get
            {
                return true;
            }
        }

        public override object Clone()
        {
            WindowsCommandPredicateFactory ret = new WindowsCommandPredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }

    [PredicateKeyword("module", typeof(WindowsAudit), "Windows Applications", "application", ""
        + "For Example:\r\n"
        + "Type \"Microsoft Word\" or \"Winword\" to search for sessions where the Microsoft Word was used.\r\n\r\n\r\n\r\n")]
    class WindowsModulePredicateFactory : StringPredicateFactory
    {
        internal override Enum DbColumn
        {
            get
            {
                // Windows application search is full-text on WashEvent.Module and uses the same
                // WashEvent.SessionId to Session.SessionId sub query keys as the Windows "text"
                // keyword.
                return WashEvent.Module;
            }
        }

        internal override bool BuildSubQuery
        {
            get
            {
                return true;
            }
        }

        internal override Enum SubQueryKeyDbColumn
        {
            get { return m_subQueryKeyDbColumn; }
        }

        private Enum m_subQueryKeyDbColumn = WashEvent.SessionId;

        internal override Enum SubQueryExternalKeyDbColumn
        {
            get
            {
                return m_subQueryExternalKeyDbColumn;
            }
        }

        private Enum m_subQueryExternalKeyDbColumn = Session.SessionId;

        public override bool IsFullTextSearch
        {
            get
            {
                return true;
            }
        }

        public override object Clone()
        {
            WindowsModulePredicateFactory ret = new WindowsModulePredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }

    [PredicateKeyword("module", typeof(UnixAudit), "Windows Applications", "application", ""
        + "For Example:\r\n"
        + "Type \"Microsoft Word\" or \"Winword\" to search for sessions where the Microsoft Word was used.\r\n\r\n\r\n\r\n")]
    class UnixModulePredicateFactory : StringPredicateFactory
    {
        /// <summary>
        /// Returns null: no Unix column is named for the "module" keyword, while IsFullTextSearch
        /// below still reports true.
        /// </summary>
        internal override Enum DbColumn
        {
            get
            {
                return null;
            }
        }

        public override bool IsFullTextSearch
        {
            get
            {
                return true;
            }
        }

        public override object Clone()
        {
            UnixModulePredicateFactory ret = new UnixModulePredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }

    [PredicateKeyword("comment", typeof(WindowsAudit), "Comment", "comment", "")]
    class WindowsCommentPredicateFactory : StringPredicateFactory
    {
        internal override Enum DbColumn
        {
            get
            {
                // Comments are held in SessionDetail rather than Session, so the sub query pairs
                // SessionDetail.SessionId with Session.SessionId to find the commented session.
                return SessionDetail.Comment;
            }
        }

        internal override bool BuildSubQuery
        {
            get
            {
                return true;
            }
        }

        internal override Enum SubQueryKeyDbColumn
        {
            get { return m_subQueryKeyDbColumn; }
        }

        private Enum m_subQueryKeyDbColumn = SessionDetail.SessionId;

        internal override Enum SubQueryExternalKeyDbColumn
        {
            get
            {
                return m_subQueryExternalKeyDbColumn;
            }
        }

        private Enum m_subQueryExternalKeyDbColumn = Session.SessionId;

        public override bool IsFullTextSearch
        {
            get
            {
                return true;
            }
        }

        public override object Clone()
        {
            WindowsCommentPredicateFactory ret = new WindowsCommentPredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }

    [PredicateKeyword("comment", typeof(UnixAudit), "Comment", "comment", "")]
    class UnixCommentPredicateFactory : StringPredicateFactory
    {
        /// <summary>
        /// Default column for the Unix comment search; SetDbColumn can point it elsewhere, and
        /// Clone copies whatever value it holds.
        /// </summary>
        private Enum m_dbColumn = SessionDetail.Comment;

        internal override Enum DbColumn
        {
            get { return m_dbColumn; }
        }

        public override bool IsFullTextSearch
        {
            get { return true; }
        }

        /// <summary>
        /// These key fields have no setter, so every instance, cloned or new, uses
        /// SessionDetail.SessionId paired with Session.SessionId.
        /// </summary>
        private Enum m_subQueryKeyDbColumn = SessionDetail.SessionId;
        private Enum m_subQueryExternalKeyDbColumn = Session.SessionId;

        /// <summary>
        /// This starts false, so a new instance always builds the sub query; Clone copies it.
        /// </summary>
        private bool m_disableSubQuery = false;

        /// <summary>
        /// Example: a fresh instance returns true; after DisableSubQuery it returns false, and a
        /// clone taken after that call also returns false.
        /// </summary>
        internal override bool BuildSubQuery
        {
            get
            {
                if (m_disableSubQuery)
                    return false;

                return true;
            }
        }

        internal override Enum SubQueryKeyDbColumn
        {
            get { return m_subQueryKeyDbColumn; }
        }

        internal override Enum SubQueryExternalKeyDbColumn
        {
            get
            {
                return m_subQueryExternalKeyDbColumn;
            }
        }

        /// <summary>
        /// Unlike most factories here, this Clone also copies m_dbColumn and m_disableSubQuery, so
        /// a SetDbColumn or DisableSubQuery made before cloning carries over to the copy.
        /// </summary>
        public override object Clone()
        {
            UnixCommentPredicateFactory ret = new UnixCommentPredicateFactory();
            CloneBaseMembersTo(ret);
            ret.m_dbColumn = m_dbColumn;
            ret.m_disableSubQuery = m_disableSubQuery;
            return ret;
        }

        public void SetDbColumn(Enum dbColumn)
        {
            m_dbColumn = dbColumn;
        }

        /// <summary>
        /// One-way switch: no member sets the flag back to false, so getting the sub query back
        /// needs a new instance.
        /// </summary>
        public void DisableSubQuery()
        {
            m_disableSubQuery = true;
        }
    }

    /// <summary>
    /// The "eventuser" and "eventmachine" factories compare directly against
    /// AuditTrailEvent.Username and AuditTrailEvent.Machine without full-text search; the Windows
    /// and Unix classes are identical apart from the audit type.
    /// </summary>
    [PredicateKeyword("eventuser", typeof(WindowsAudit), "User", "user", "")]
    class WindowsAuditEventUserPredicateFactory : StringPredicateFactory
    {
        internal override Enum DbColumn
        {
            get
            {
                return AuditTrailEvent.Username;
            }
        }

        public override bool IsFullTextSearch
        {
            get
            {
                return false;
            }
        }

        public override object Clone()
        {
            WindowsAuditEventUserPredicateFactory ret = new WindowsAuditEventUserPredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }

    [PredicateKeyword("eventmachine", typeof(WindowsAudit), "Machine", "machine", "")]
    class WindowsAuditEventMachinePredicateFactory : StringPredicateFactory
    {
        internal override Enum DbColumn
        {
            get
            {
                return AuditTrailEvent.Machine;
            }
        }

        public override bool IsFullTextSearch
        {
            get
            {
                return false;
            }
        }

        public override object Clone()
        {
            WindowsAuditEventMachinePredicateFactory ret = new WindowsAuditEventMachinePredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }

    [PredicateKeyword("eventauditstore", typeof(WindowsAudit), "Machine", "machine", "")]
    class WindowsAuditEventAuditStorePredicateFactory : StringPredicateFactory
    {
        /// <summary>
        /// Despite the event prefix in the keyword, the value is matched against
        /// Session.AuditStoreId, the same column the "auditstore" keyword uses.
        /// </summary>
        internal override Enum DbColumn
        {
            get
            {
                return Session.AuditStoreId;
            }
        }

        public override bool IsFullTextSearch
        {
            get
            {
                return false;
            }
        }

        public override object Clone()
        {
            WindowsAuditEventAuditStorePredicateFactory ret = new WindowsAuditEventAuditStorePredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }

    [PredicateKeyword("eventuser", typeof(UnixAudit), "User", "user", "")]
    class UnixAuditEventUserPredicateFactory : StringPredicateFactory
    {
        internal override Enum DbColumn
        {
            get
            {
                return AuditTrailEvent.Username;
            }
        }

        public override bool IsFullTextSearch
        {
            get
            {
                return false;
            }
        }

        public override object Clone()
        {
            UnixAuditEventUserPredicateFactory ret = new UnixAuditEventUserPredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }

    [PredicateKeyword("eventmachine", typeof(UnixAudit), "Machine", "machine", "")]
    class UnixAuditEventMachinePredicateFactory : StringPredicateFactory
    {
        internal override Enum DbColumn
        {
            get
            {
                return AuditTrailEvent.Machine;
            }
        }

        public override bool IsFullTextSearch
        {
            get
            {
                return false;
            }
        }

        public override object Clone()
        {
            UnixAuditEventMachinePredicateFactory ret = new UnixAuditEventMachinePredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }

    [PredicateKeyword("eventauditstore", typeof(UnixAudit), "Machine", "machine", "")]
    class UnixAuditEventAuditStorePredicateFactory : StringPredicateFactory
    {
        internal override Enum DbColumn
        {
            get
            {
                return Session.AuditStoreId;
            }
        }

        public override bool IsFullTextSearch
        {
            get
            {
                return false;
            }
        }

        public override object Clone()
        {
            UnixAuditEventAuditStorePredicateFactory ret = new UnixAuditEventAuditStorePredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }

    /// <summary>
    /// Session id search reports IsExactMatchOnly as true and no full-text search, and its help
    /// text asks for the id in GUID string format.
    /// </summary>
    [PredicateKeyword("sessionid", typeof(WindowsAudit), "Session Id", "Session Id", "Search by Session Id (GUID string format).")]
    public class WindowsSessionIdPredicateFactory : StringPredicateFactory
    {
        internal override Enum DbColumn
        {
            get
            {
                return Session.SessionId;
            }
        }

        public override bool IsFullTextSearch
        {
            get
            {
                return false;
            }
        }

        public override bool IsExactMatchOnly
        {
            get
            {
                return true;
            }
        }

        public override object Clone()
        {
            WindowsSessionIdPredicateFactory ret = new WindowsSessionIdPredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }

    [PredicateKeyword("sessionid", typeof(UnixAudit), "Session Id", "Session Id", "Search by Session Id (GUID string format).")]
    class UnixSessionIdPredicateFactory : StringPredicateFactory
    {
        /// <summary>
        /// Default column for the Unix session id search; SetDbColumn can replace it per instance.
        /// </summary>
        private Enum m_dbColumn = Session.SessionId;

        internal override Enum DbColumn
        {
            get
            {
                return m_dbColumn;
            }
        }

        public override bool IsFullTextSearch
        {
            get
            {
                return false;
            }
        }

        public override bool IsExactMatchOnly
        {
            get
            {
                return true;
            }
        }

        public override object Clone()
        {
            UnixSessionIdPredicateFactory ret = new UnixSessionIdPredicateFactory();
            CloneBaseMembersTo(ret);
            ret.m_dbColumn = m_dbColumn;
            return ret;
        }

        /// <summary>
        /// Clone copies this override, so the copy filters on the same column.
        /// </summary>
        public void SetDbColumn(Enum dbColumn)
        {
            m_dbColumn = dbColumn;
        }
    }

    /// <summary>
    /// The Windows factories for sessionid, clientname and displayname are public, while their Unix
    /// counterparts keep the default internal access; both match Session columns directly.
    /// </summary>
    [PredicateKeyword("clientname", typeof(WindowsAudit), "Client Name", "Client Name", "")]
    public class WindowsClientNamePredicateFactory : StringPredicateFactory
    {
        internal override Enum DbColumn
        {
            get
            {
                return Session.ClientName;
            }
        }

        public override bool IsFullTextSearch
        {
            get
            {
                return false;
            }
        }

        public override object Clone()
        {
            WindowsClientNamePredicateFactory ret = new WindowsClientNamePredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }

    [PredicateKeyword("clientname", typeof(UnixAudit), "Client Name", "Client Name", "")]
    class UnixClientNamePredicateFactory : StringPredicateFactory
    {
        internal override Enum DbColumn
        {
            get
            {
                return Session.ClientName;
            }
        }

        public override bool IsFullTextSearch
        {
            get
            {
                return false;
            }
        }

        public override object Clone()
        {
            UnixClientNamePredicateFactory ret = new UnixClientNamePredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }

    /// <summary>
    /// Display name search matches Session.DisplayName directly, without full-text search, for
    /// Windows and Unix alike.
    /// </summary>
    [PredicateKeyword("displayname", typeof(WindowsAudit), "User Display Name", "displayname", "")]
    public class WindowsUserDisplayNamePredicateFactory : StringPredicateFactory
    {
        internal override Enum DbColumn
        {
            get
            {
                return Session.DisplayName;
            }
        }

        public override bool IsFullTextSearch
        {
            get
            {
                return false;
            }
        }

        public override object Clone()
        {
            WindowsUserDisplayNamePredicateFactory ret = new WindowsUserDisplayNamePredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }

    [PredicateKeyword("displayname", typeof(UnixAudit), "User Display Name", "displayname", "")]
    class UnixUserDisplayNamePredicateFactory : StringPredicateFactory
    {
        internal override Enum DbColumn
        {
            get
            {
                return Session.DisplayName;
            }
        }

        public override bool IsFullTextSearch
        {
            get
            {
                return false;
            }
        }

        public override object Clone()
        {
            UnixUserDisplayNamePredicateFactory ret = new UnixUserDisplayNamePredicateFactory();
            CloneBaseMembersTo(ret);
            return ret;
        }
    }
}
