/*
 * Wraps one WindowsAudit result row as a session object for the SessionBase logic. It builds a key
 * from the audit store id and the session id. It hands SessionBase two fixed column lists through
 * HeadRecordMergedColumns and LatestRecordMergedColumns. It reads the head-record,
 * agent-connected, state and video values from a given session row. Instances are created only
 * through CreateInstance, which WindowsAudit.Parse calls.
 */
using System;
using System.Collections.Generic;
using Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes
{
    public class WindowsSession : SessionBase
    {
        /// <summary>
        /// Built once in the static constructor and shared by all instances; the overrides return
        /// these same list objects directly.
        /// </summary>
        private static readonly IList<Enum> WindowsSessionHeadRecordMergedColumns;
        private static readonly IList<Enum> WindowsSessionLatestRecordMergedColumns;

        static WindowsSession()
        {
            WindowsSessionHeadRecordMergedColumns = new Enum[]{
                AuditStoreDatabase.Id,
                Session.AuditDatabaseId,
                SessionDetail.Comment,
                Session.IsHeadRecord,
                WashSession.ColorMap,
                WashSession.PixelFormat,
                Status.Auditor,
                Status.State,
                Status.Time
            };

            WindowsSessionLatestRecordMergedColumns = new Enum[]{
                Session.AgentConnected,
                Session.EndTime,
                Session.State,
                Session.VideoAvailable
            };
        }

        /// <summary>
        /// The only way to construct an instance from outside, since the constructor is protected.
        /// </summary>
        internal static WindowsSession CreateInstance(WindowsAudit wingui, QueryRun.Output queryOutput)
        {
            WindowsSession wingui_session = new WindowsSession(wingui, queryOutput);
            return wingui_session;
        }

        protected WindowsSession(WindowsAudit wingui, QueryRun.Output queryOutput)
            : base(wingui, queryOutput)
        {
        }

        /// <summary>
        /// Narrows the base factory to WindowsAudit; the cast throws if the base holds any other
        /// type.
        /// </summary>
        public new WindowsAudit OutputFactory
        {
            get
            {
                return (WindowsAudit)base.OutputFactory;
            }
        }

        protected override string InternalKey
        {
            get
            {
                // A DBNull audit store id or session id throws ApplicationException rather than
                // producing a partial key.
                Object value = this[Session.AuditStoreId];
                if (value is DBNull)
                {
                    throw new ApplicationException("Missing AuditStoreName in QueryRun.Output");
                }
                int auditStoreId = (int)value;

                value = this[Session.SessionId];
                if (value is DBNull)
                {
                    throw new ApplicationException("Missing SessionId in QueryRun.Output");
                }
                Guid sessionId = (Guid)value;

                // -------------------------------------------------------------------------------
                // Use short string format for the sessionId instead of call sessionId.ToString()
                //
                string sessionIdAsShortString = sessionId.ToString("N");

                // For example, audit store 3 and a session GUID give "3:" followed by the GUID's
                // 32 hex digits without hyphens.
                return string.Join(":", new string[]{ auditStoreId.ToString(), sessionIdAsShortString });
            }
        }

        protected override IList<Enum> HeadRecordMergedColumns
        {
            get { return WindowsSessionHeadRecordMergedColumns; }
        }

        protected override IList<Enum> LatestRecordMergedColumns
        {
            get { return WindowsSessionLatestRecordMergedColumns; }
        }

        protected override bool GetIsHeadRecord( SessionBase session )
        {
            return (bool)session[Session.IsHeadRecord];
        }

        protected override bool GetAgentConnected( SessionBase session )
        {
            return (bool)session[Session.AgentConnected];
        }

        protected override State GetState( SessionBase session )
        {
            return (State)session[Session.State];
        }

        protected override bool GetVideoAvailable( SessionBase session )
        {
            // Unlike the other getters, this one reads DBNull as false instead of casting it.
            Object value = session[Session.VideoAvailable];
            if (value is DBNull)
            {
                return false;
            }
            return (bool)value;
        }
    }
}
