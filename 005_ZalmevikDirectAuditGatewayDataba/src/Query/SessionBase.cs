/*
 * Base for session rows in query output that can fold another row of the same runtime type into
 * this one. Merge asks the subclass, through the abstract Get methods, whether each row is the
 * head record, has an agent connected, has video and what State it is in. It then copies the
 * subclass's head or latest column lists, combines video availability and sums the two sizes.
 * GetDisplayValue hides the review fields on rows that are not the head record and maps an empty
 * size or the unknown session date to display text before falling back to Output.
 */
using System;
using System.Collections.Generic;
using Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query
{
    public abstract class SessionBase : Output
    {
        #region Properties

        /// <summary>
        /// Set to true by a merge with a row of the same type and never reset.
        /// </summary>
        private bool m_isMerged = false;

        public bool IsMerged
        {
            get { return m_isMerged; }
        }

        /// <summary>
        /// Head columns are copied from a head record into a row that is not one, and latest
        /// columns are copied when the other row carries a newer state.
        /// </summary>
        protected abstract IList<Enum> HeadRecordMergedColumns { get; }
        protected abstract IList<Enum> LatestRecordMergedColumns { get; }
        #endregion

        #region CTOR

        protected SessionBase(OutputFactory wingui, QueryRun.Output queryOutput)
            : base(wingui, queryOutput)
        {
        }

        #endregion

        #region method
        protected abstract bool GetIsHeadRecord(SessionBase session);

        protected abstract bool GetAgentConnected(SessionBase session);

        protected abstract bool GetVideoAvailable(SessionBase session);

        protected abstract State GetState(SessionBase session);

        public void Merge(SessionBase mergeItem)
        {
            // A row of a different runtime type is ignored: nothing is copied and IsMerged stays
            // false.
            if (mergeItem.GetType() == GetType())
            {
                bool isHead = GetIsHeadRecord(this);
                bool mergeIsHead = GetIsHeadRecord(mergeItem);
                if (mergeIsHead && !isHead)
                {
                    foreach (Enum column in HeadRecordMergedColumns)
                    {
                        if (mergeItem[column] != DBNull.Value)
                            this[column] = mergeItem[column];
                    }
                }

                bool agentConnected = GetAgentConnected(this);
                bool mergeAgentConnected = GetAgentConnected(mergeItem);
                State state = GetState(this);
                State mergeState = GetState(mergeItem);
                // Example: when this row is not Completed and mergeItem is Terminated, the latest
                // columns are copied; when this row is already Completed, nothing is copied even
                // if mergeItem is Completed. A DBNull value in mergeItem never overwrites a value
                // here.
                if (state != State.Completed && ((!agentConnected && mergeAgentConnected) || mergeState == State.Completed || mergeState == State.Terminated))
                {
                    foreach (Enum column in LatestRecordMergedColumns)
                    {
                        if (mergeItem[column] != DBNull.Value)
                            this[column] = mergeItem[column];
                    }
                }

                bool videoAvailable = GetVideoAvailable(this);
                bool mergeVideoAvailable = GetVideoAvailable(mergeItem);
                if (videoAvailable || mergeVideoAvailable)
                    this[TargetType.VideoAvailable] = true;                

                // Example: sizes 100 and DBNull give 100 + 0 = 100 and are written; two DBNull
                // sizes sum to 0, and the size column is left as it was.
                long size = GetSize(this) + GetSize(mergeItem);
                if( size != 0 )
                    this[TargetType.Size] = size;

                m_isMerged = true;
            }
        }

        public override string GetDisplayValue(Property property)
        {
            // Review status and comment fields are only available on the head record
            if (property.Equals(TargetType.ReviewStatus) || property.Equals(TargetType.StatusModifyBy) || property.Equals(TargetType.StatusModifyTime) || property.Equals(TargetType.Comment))
            {
                // The cast expects IsHeadRecord to hold a bool.
                if ((Boolean)this[TargetType.IsHeadRecord] == false) return "<Unavailable>";
            }

            // Should not show "0 B" when no record
            if (property.Equals(TargetType.Size))
            {
                object result = this[property];
                // Example: a size of 2048 shows as "2048", while null, DBNull or 0 shows an empty
                // string.
                if (result != null && !(result is DBNull) && ((long)result) != 0)
                {
                    return this[property].ToString();
                }
                return string.Empty;
            }
            else if (property.Type == PropertyType.DateTime
                && this[property] is DateTime && ((DateTime)this[property]) == SessionProperty.UNKNOWN_SESSION_DATE_TIME)
            {
                return "<Unknown>";
            }

            return base.GetDisplayValue(property);
        }

        protected long GetSize(SessionBase session)
        {
            object size = session[Session.Size];
            if (size is DBNull)
                return 0;

            // Any value other than DBNull must be a boxed long, or the unboxing cast throws.
            return (long)size;
        }
        #endregion
    }
}
