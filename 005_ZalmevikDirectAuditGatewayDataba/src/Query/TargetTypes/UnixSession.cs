using System;
using System.Collections.Generic;
using Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes
{
    /// <summary>
    /// A UNIX session read by a query, the counterpart of WindowsSession. Rows come from the
    /// combined Session view or, in a UNIX-only audit store, from USession.
    /// </summary>
    public class UnixSession : SessionBase
    {
        private static readonly IList<Enum> UnixSessionHeadRecordMergedColumns = new Enum[]
        {
            AuditStoreDatabase.Id,
            Session.AuditDatabaseId,
            SessionDetail.Comment,
            Session.IsHeadRecord,
            Status.Auditor,
            Status.State,
            Status.Time
        };

        private static readonly IList<Enum> UnixSessionLatestRecordMergedColumns = new Enum[]
        {
            Session.AgentConnected,
            Session.EndTime,
            Session.State,
            Session.VideoAvailable
        };

        internal static UnixSession CreateInstance(UnixAudit shellui, QueryRun.Output queryOutput)
        {
            return new UnixSession(shellui, queryOutput);
        }

        protected UnixSession(UnixAudit shellui, QueryRun.Output queryOutput)
            : base(shellui, queryOutput)
        {
        }

        public new UnixAudit OutputFactory
        {
            get { return (UnixAudit)base.OutputFactory; }
        }

        /// <summary>
        /// The layout is decided per row. A non-NULL USession.Id means the row came from USession;
        /// otherwise the Session view columns are read.
        /// </summary>
        private bool IsUnixLayout
        {
            get { return !(this[USession.Id] is DBNull); }
        }

        private object Read(Enum sessionColumn, Enum unixColumn)
        {
            // Every column read goes through here, so the row's layout picks the column on each
            // access.
            return IsUnixLayout ? this[unixColumn] : this[sessionColumn];
        }

        /// <summary>
        /// The audit store and the session id, as for Windows sessions.
        /// </summary>
        protected override string InternalKey
        {
            get
            {
                object store = Read(Session.AuditStoreId, USession.AuditStoreId);
                object session = Read(Session.SessionId, USession.Id);
                // Both parts are required; a row missing either one throws ApplicationException
                // instead of producing a partial key.
                if (store is DBNull || session is DBNull)
                {
                    throw new ApplicationException("Missing AuditStoreId or SessionId in QueryRun.Output");
                }
                // A Guid session id is written in "N" form, 32 hex digits without hyphens; other
                // ids use ToString. Store 5 gives "5:" followed by 32 hex digits.
                return string.Join(":", new string[] { store.ToString(), session is Guid ? ((Guid)session).ToString("N") : session.ToString() });
            }
        }

        protected override IList<Enum> HeadRecordMergedColumns
        {
            get { return UnixSessionHeadRecordMergedColumns; }
        }

        protected override IList<Enum> LatestRecordMergedColumns
        {
            get { return UnixSessionLatestRecordMergedColumns; }
        }

        /// <summary>
        /// These read the session passed in, not this one; a session that is not a UnixSession
        /// throws InvalidCastException.
        /// </summary>
        protected override bool GetIsHeadRecord(SessionBase session)
        {
            // A NULL, or a value that is not a bool, counts as false.
            return ((UnixSession)session).Read(Session.IsHeadRecord, USession.IsHeadRecord) as bool? ?? false;
        }

        protected override bool GetAgentConnected(SessionBase session)
        {
            return ((UnixSession)session).Read(Session.AgentConnected, USession.AgentConnected) as bool? ?? false;
        }

        protected override bool GetVideoAvailable(SessionBase session)
        {
            return ((UnixSession)session).Read(Session.VideoAvailable, USession.VideoAvailable) as bool? ?? false;
        }

        protected override State GetState(SessionBase session)
        {
            object state = ((UnixSession)session).Read(Session.State, USession.State);
            // A NULL state gives State.Unknown. Any other number is cast without a check, so a
            // number outside State still becomes a State value.
            return state is DBNull ? State.Unknown : (State)Convert.ToInt32(state);
        }
    }
}
