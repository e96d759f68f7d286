using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using System.Text;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    /// <summary>
    /// Contains the Version1SessionUpdateComment implementation
    /// </summary>
    public class Version1SessionUpdateComment : AuditDatabaseStoredProcedure<Version1SessionUpdateComment, Version1SessionUpdateComment.Input, Version1SessionUpdateComment.Output, Version1SessionUpdateComment.Variables>
    {
        #region Types

        /// <summary>
        /// Input parameters for SessionUpdateComment
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// The SessionId to apply the comment to.
            /// </summary>
            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;
            /// <summary>
            /// The new comment for the session.
            /// </summary>
            [InputMapping((int)Variables.Comment)]
            public String Comment;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="sessionId">Session ID</param>
            /// <param name="comment">Comment of the session</param>
            public Input(Guid sessionId, String comment)
            {
                SessionId = sessionId;
                Comment = comment;
            }
        }

        /// <summary>
        /// Output result for SessionUpdateComment.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// The number of records that were changed.
            /// </summary>
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Local variables
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// The SessionId to apply the comment to.
            /// </summary>
            [Variable(Direction.Input)]
            SessionId = 0,

            /// <summary>
            /// The new comment for the session.
            /// </summary>
            [Variable(Direction.Input)]
            Comment,

            /// <summary>
            /// The number of records that were changed.
            /// </summary>
            [Variable(Direction.Output)]
            Count,
        }
        #endregion

        /// <summary>
        /// Updates the comment for a given session.
        /// </summary>
        /// <param name="clientVersion">The client's version string.</param>
        /// <param name="sessionId">The SessionId of the session to be updated.</param>
        /// <param name="comment">The new comment for the session.</param>
        /// <param name="count">The number of rows changed.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(String clientVersion, Guid sessionId, String comment, out int count)
        {
            // The version is checked before the command is built, so a call that fails the check
            // changes nothing.
            CheckVersion(clientVersion);

            // The out parameter has to be assigned before GetValue reads it by reference. It stays
            // 0 if no value is read back.
            count = 0;

            // @@rowcount must be read straight after the UPDATE. Any statement placed between the
            // two would reset the count. The count is 0 when no session has the given id.
            string innercommand = Build(new object[] { 
                        "UPDATE", typeof(USession),
                        "SET", USession.Comment, "=", Variables.Comment,
                        "WHERE", USession.Id, "=", Variables.SessionId,
                        ";",
                        "SET", Variables.Count, "=@@rowcount" });

            using (SqlCommand innercommandObject = CreateCommand(innercommand))
            {
                // The comment parameter is defined against USession.Comment, so it takes that
                // column's type.
                innercommandObject.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn(Parameters(new Input(sessionId, comment)), Variables.Comment, USession.Comment));
                SqlContext.Pipe.ExecuteAndSend(innercommandObject);
                SqlHelper.GetValue(innercommandObject, Variables.Count, ref count);
            }
        }
    }

    /// <summary>
    /// Contains the SessionSetReviewers implementation
    /// </summary>
    public partial class SessionSetReviewers : AuditDatabaseStoredProcedure<SessionSetReviewers, SessionSetReviewers.Input, SessionSetReviewers.Output, SessionSetReviewers.Variables>
    {
        public struct Output { }
        #region Types

        /// <summary>
        /// Input parameters for SessionSetReviewers
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// The SessionId to set the reviewers for.
            /// </summary>
            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;

            /// <summary>
            /// The list of reviewer SIDs for the session.
            /// </summary>
            [InputMapping((int)Variables.ReviewerSids)]
            public string ReviewerSids;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="sessionId">Session ID</param>
            /// <param name="reviewerSids">List of reviewer SIDs</param>
            public Input(Guid sessionId, String reviewerSids)
            {
                SessionId = sessionId;
                ReviewerSids = reviewerSids;
            }
        }

        /// <summary>
        /// Local variables
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// The SessionId to set the reviewers for.
            /// </summary>
            [Variable(Direction.Input)]
            SessionId = 0,

            /// <summary>
            /// The list of reviewer SIDs for the session.
            /// </summary>
            [Variable(Direction.Input)]
            ReviewerSids,
        }
        #endregion

        /// <summary>
        /// Replaces the reviewers for a given session.
        /// </summary>
        /// <param name="clientVersion">The client's version string.</param>
        /// <param name="sessionId">The SessionId of the session to be updated.</param>
        /// <param name="reviewerSids">The list of reviewer Sids for a given SessonId.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(String clientVersion, Guid sessionId, string reviewerSids)
        {
            // A session id of Guid.Empty returns before the version check, and nothing is deleted
            // or inserted.
            if (sessionId == Guid.Empty)
                return;

            CheckVersion(clientVersion);

            string[] sids;

            if (string.IsNullOrEmpty(reviewerSids))
            {
                sids = null;
            }
            else
            {
                // Entries are separated by commas, and empty entries are dropped. An input such as
                // ",," therefore yields no entries, and the call only clears the existing
                // reviewers.
                sids = reviewerSids.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            }

            string[] reviewerSidParameterNames = null;
            string[] sessionIdParameterNames = null;
            string[] trusteeTypeParameterNames = null;
            if (sids != null && sids.Length > 0)
            {
                sessionIdParameterNames = new string[sids.Length];
                reviewerSidParameterNames = new string[sids.Length];
                trusteeTypeParameterNames = new string[sids.Length];
                for (int i = 0; i < sids.Length; i++)
                {
                    reviewerSidParameterNames[i] = string.Format("@ReviewerSid{0}", i);
                    sessionIdParameterNames[i] = string.Format("@SessionId{0}", i);
                    trusteeTypeParameterNames[i] = string.Format("@TrusteeType{0}", i);
                }
            }

            // The context connection runs these commands on the calling session's own connection.
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();

                // The delete and the insert share one transaction, so a failed insert never leaves
                // a session with its old reviewers gone and no new ones added.
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        string innercommand = "DELETE FROM [SessionReviewer] WHERE [SessionReviewer].[SessionId] = @SessionId";

                        using (SqlCommand innercommandObject = CreateCommand(connection, innercommand))
                        {
                            innercommandObject.Transaction = transaction;
                            innercommandObject.Parameters.Add(InputParameter("@SessionId", typeof(Guid), sessionId));
                            // ExecuteAndSend on the DELETE reports only row counts to the caller,
                            // and it does so inside the open transaction.
                            SqlContext.Pipe.ExecuteAndSend(innercommandObject);
                        }

                        if (sids != null && sids.Length > 0)
                        {
                            System.Collections.Generic.List<string> valueClauses = new System.Collections.Generic.List<string>();
                            for (int i = 0; i < reviewerSidParameterNames.Length; i++)
                            {
                                // The names here must line up with the names built from index in
                                // the loop below, because both use the same position for each
                                // entry.
                                valueClauses.Add(string.Format("({0},{1},{2})", sessionIdParameterNames[i], reviewerSidParameterNames[i], trusteeTypeParameterNames[i]));
                            }

                            // The insert has no column list, so each value group relies on the
                            // table's column order being session id, reviewer SID, then trustee
                            // type.
                            innercommand = string.Format("INSERT INTO [SessionReviewer] VALUES {0}", string.Join(",", valueClauses.ToArray()));

                            using (SqlCommand innercommandObject = CreateCommand(connection, innercommand))
                            {
                                innercommandObject.Transaction = transaction;

                                int index = 0;
                                foreach (string sid in sids)
                                {
                                    // Each entry has the form "sid:type". If there is no second
                                    // part, if there are more than two parts, or if the second
                                    // part is not an integer, the trustee type is 0.
                                    string[] keyparts = sid.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);

                                    innercommandObject.Parameters.Add(InputParameter(string.Format("@SessionId{0}", index), typeof(Guid), sessionId));

                                    // A malformed SID throws here. The catch below then rolls
                                    // back, which also undoes the earlier delete.
                                    SecurityIdentifier sidObject = new SecurityIdentifier(keyparts[0]);

                                    byte[] rawsid = new byte[sidObject.BinaryLength];

                                    sidObject.GetBinaryForm(rawsid, 0);

                                    innercommandObject.Parameters.Add(InputParameter(string.Format("@ReviewerSid{0}", index), typeof(byte[]), rawsid));

                                    int trusteeType = 0;
                                    if (keyparts.Length == 2)
                                    {
                                        // TryParse sets trusteeType to 0 when parsing fails, which
                                        // keeps the default of 0.
                                        int.TryParse(keyparts[1], out trusteeType);
                                    }

                                    innercommandObject.Parameters.Add(InputParameter(string.Format("@TrusteeType{0}", index), typeof(int), trusteeType));

                                    index++;
                                }

                                // All value groups are sent as a single INSERT statement, so
                                // either every reviewer row is added or none are.
                                SqlContext.Pipe.ExecuteAndSend(innercommandObject);
                            }
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        try
                        {
                            transaction.Rollback();
                        }
                        catch (Exception rollbackException)
                        {
                            SqlTrace.Trace(connection, "SessionSetReviewers - Failed to rollback transaction. {0}", rollbackException.Message);
                        }

                        // The original exception is rethrown to the caller. A failed rollback is
                        // only traced, so it does not replace that exception.
                        throw;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Contains the SessionGetReviewers implementation
    /// </summary>
    public class SessionGetReviewers : AuditDatabaseStoredProcedure<SessionGetReviewers, SessionGetReviewers.Input, SessionGetReviewers.Output, SessionGetReviewers.Variables>
    {
        #region Types

        /// <summary>
        /// Input parameters for SessionGetReviewers
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// The SessionId to get the reviewers for.
            /// </summary>
            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="sessionId">Session ID</param>
            public Input(Guid sessionId)
            {
                SessionId = sessionId;
            }
        }

        /// <summary>
        /// The fields map to columns 2 and 3 of SessionReviewer, matching the order of the SELECT
        /// below.
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(SessionReviewer), 2)]
            public byte[] ReviewerSid;

            [ColumnMapping(typeof(SessionReviewer), 3)]
            public int TrusteeType;
        }

        /// <summary>
        /// Local variables
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// The SessionId to get the reviewers for.
            /// </summary>
            [Variable(Direction.Input)]
            SessionId = 0,
        }
        #endregion

        /// <summary>
        /// Returns the reviewers for a given session.
        /// </summary>
        /// <param name="clientVersion">The client's version string.</param>
        /// <param name="sessionId">The SessionId of the session.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(String clientVersion, Guid sessionId)
        {
            CheckVersion(clientVersion);

            // A session id of Guid.Empty returns no result set at all, not an empty one.
            if (sessionId == Guid.Empty)
                return;

            string innercommand = "SELECT [SessionReviewer].[ReviewerSid], [SessionReviewer].[TrusteeType] FROM [SessionReviewer] WHERE [SessionReviewer].[SessionId] = @SessionId";

            using (SqlCommand innercommandObject = CreateCommand(innercommand))
            {
                innercommandObject.Parameters.Add(InputParameter("@SessionId", typeof(Guid), sessionId));
                // The selected rows go straight back to the caller as a result set. A session with
                // no reviewers yields an empty set.
                SqlContext.Pipe.ExecuteAndSend(innercommandObject);
            }
        }
    }

    /// <summary>
    /// Contains the CalculateSessionSizeV1 implementation
    /// </summary>
    public class SessionSizeCalculate : AuditDatabaseStoredProcedure<SessionSizeCalculate, SessionSizeCalculate.Input, SessionSizeCalculate.Output, SessionSizeCalculate.Variables>
    {
        #region Types

        /// <summary>
        /// Input parameters for CalculateSessionSizeV1.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// The maximum number of sessions to process.
            /// </summary>
            [InputMapping((int)Variables.MaximumSessionsToProcess)]
            public short MaximumSessionsToProcess;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="maximumSessionsToProcess">The maximum number of sessions to process.</param>
            public Input(short maximumSessionsToProcess)
            {
                MaximumSessionsToProcess = maximumSessionsToProcess;
            }
        }

        /// <summary>
        /// Output result for CalculateSessionSizeV1.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// The number of sessions processed.
            /// </summary>
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Local variables
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// The maximum number of sessions to process.
            /// </summary>
            [Variable(Direction.Input)]
            MaximumSessionsToProcess = 0,

            /// <summary>
            /// The number of sessions processed.
            /// </summary>
            [Variable(Direction.Output)]
            Count,
        }
        #endregion

        /// <summary>
        /// Procedure logic.
        /// </summary>
        /// <param name="clientVersion">The client's version string.</param>
        /// <param name="maximumSessionsToProcess">The maximum number of sessions to process.</param>
        /// <param name="count">The number of sessions processed.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(String clientVersion, short maximumSessionsToProcess, out int count)
        {
            CheckVersion(clientVersion);

            count = 0;

            // Only sessions whose Size is still NULL are picked. Once this procedure writes a
            // non-null size, that session drops out of later batches. TOP(@BatchSize) caps the
            // batch, and a batch size of zero reads nothing and leaves count at 0.
            string innercommand = "SELECT TOP(@BatchSize) SessionType, SessionId FROM Session WHERE Size IS NULL AND ( State = 1 OR State = 3 )";

            System.Collections.Generic.Dictionary<Guid, long> sessions = new System.Collections.Generic.Dictionary<Guid, long>();

            System.Collections.Generic.List<Guid> windowsSessions = new System.Collections.Generic.List<Guid>();
            System.Collections.Generic.List<Guid> unixSessions = new System.Collections.Generic.List<Guid>();

            System.Collections.Generic.List<string> allSessionsList = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> windowsSessionsList = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> unixSessionsList = new System.Collections.Generic.List<string>();

            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();

                using (SqlCommand innercommandObject = CreateCommand(connection, innercommand))
                {
                    // The short batch size is bound as a parameter to TOP. A negative value makes
                    // the SELECT fail.
                    innercommandObject.Parameters.Add(new SqlParameter("@BatchSize", maximumSessionsToProcess));
                    using (SqlDataReader reader = innercommandObject.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The first column is cast straight to SessionType, so the SELECT
                            // column order must stay SessionType, then SessionId.
                            SessionType type = (SessionType)reader[0];

                            Guid id = (Guid)reader[1];

                            // Every session in the batch starts with a total of zero, so it is
                            // updated even when no size table has rows for it.
                            sessions[id] = 0;

                            // Every session type other than Unix is handled as Windows and summed
                            // from the Windows tables.
                            if (type == SessionType.Unix)
                            {
                                unixSessions.Add(id);
                                unixSessionsList.Add(string.Format("'{0}'", id));
                            }
                            else
                            {
                                windowsSessions.Add(id);
                                windowsSessionsList.Add(string.Format("'{0}'", id));
                            }

                            allSessionsList.Add(string.Format("'{0}'", id));
                        }
                    }

                    // The count is the number of sessions read in this batch, not the number of
                    // rows the later UPDATE changes.
                    count = windowsSessions.Count + unixSessions.Count;
                }

                if (count > 0)
                {
                    string sqlCommand = null;

                    if (unixSessions.Count > 0)
                    {
                        sqlCommand = string.Join(",", unixSessionsList.ToArray());

                        // HAVING filters the grouped rows, so only sessions in this batch are
                        // returned. The three Unix tables are added together into one total per
                        // session.
                        ComputeTableSize(connection, sessions, string.Format("SELECT SessionId, SUM(Size) FROM RawData GROUP BY SessionId HAVING SessionId IN ({0})", sqlCommand));
                        ComputeTableSize(connection, sessions, string.Format("SELECT SessionId, SUM(Size) FROM Command GROUP BY SessionId HAVING SessionId IN ({0})", sqlCommand));
                        ComputeTableSize(connection, sessions, string.Format("SELECT SessionId, SUM(Size) FROM Snapshot GROUP BY SessionId HAVING SessionId IN ({0})", sqlCommand));
                    }

                    if (windowsSessions.Count > 0)
                    {
                        sqlCommand = string.Join(",", windowsSessionsList.ToArray());
                        ComputeTableSize(connection, sessions, string.Format("SELECT SessionId, SUM(Size) FROM WashData GROUP BY SessionId HAVING SessionId IN ({0})", sqlCommand));
                        ComputeTableSize(connection, sessions, string.Format("SELECT SessionId, SUM(Size) FROM WashEvent GROUP BY SessionId HAVING SessionId IN ({0})", sqlCommand));
                    }

                    // Every session read in the batch has an entry in the dictionary, including
                    // those for which no table returned a row.
                    if (sessions.Count > 0)
                    {
                        System.Text.StringBuilder updateScript = new System.Text.StringBuilder();

                        foreach (var session in sessions)
                        {
                            // Totals are stored in units of 1024 bytes. Any total of 1024 or less,
                            // including zero, is stored as 1, so a processed session never gets 0.
                            // Larger totals are rounded with Math.Round's default
                            // round-half-to-even. For example, 1536 bytes gives 1.5 and becomes 2,
                            // while 2560 bytes gives 2.5 and also becomes 2.
                            updateScript.AppendFormat(" WHEN SessionId='{0}' THEN {1} ", session.Key, session.Value <= 1024 ? 1 : Math.Round((double)session.Value / 1024));
                        }

                        sqlCommand = string.Join(",", allSessionsList.ToArray());
                        // The CASE has no ELSE branch. Every session read in the batch has a
                        // WHEN clause, so none of them is left with a NULL size.
                        innercommand = string.Format("UPDATE Session SET size = CASE {0} END WHERE SessionID IN ({1})", updateScript, sqlCommand);

                        using (SqlCommand innercommandObject = CreateCommand(connection, innercommand))
                        {
                            innercommandObject.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs one grouped query and adds each session's summed size into the shared dictionary.
        /// It expects the session id in column 0 and the sum in column 1.
        /// </summary>
        private static void ComputeTableSize(SqlConnection connection, System.Collections.Generic.Dictionary<Guid, long> sessions, string sql)
        {
            using (SqlCommand innercommandObject = CreateCommand(connection, sql))
            {
                using (SqlDataReader reader = innercommandObject.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Guid sessionId = (Guid)reader[0];
                        // A NULL sum counts as zero, so the session still gets an entry and later
                        // receives the minimum value of 1.
                        long attachmentSize = reader[1] is DBNull ? 0 : (long)reader[1];
                        long sizeSoFar;
                        // The same session can come back from several tables, so each table's sum
                        // is added to the total built up so far rather than replacing it.
                        if (sessions.TryGetValue(sessionId, out sizeSoFar))
                        {
                            attachmentSize = attachmentSize + sizeSoFar;
                        }

                        sessions[sessionId] = attachmentSize;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Records a status change for a session as a new Status row. It does not update an existing
    /// row.
    /// </summary>
    public class SessionInsertStatus : AuditDatabaseStoredProcedure<SessionInsertStatus, SessionInsertStatus.Input, SessionInsertStatus.Output, SessionInsertStatus.Variables>
    {
        #region Types

        /// <summary>
        /// Input parameters for SessionInsertStatus
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// The SessionId 
            /// </summary>
            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;

            /// <summary>
            /// The current Status
            /// </summary>
            [InputMapping((int)Variables.Status)]
            public SessionStatus Status;

            /// <summary>
            /// The current status time
            /// </summary>
            [InputMapping((int)Variables.Time)]
            public DateTime Time;

            /// <summary>
            /// The Auditor that caused the status chagne
            /// </summary>
            [InputMapping((int)Variables.AuditorSid)]
            public String AuditorSid;

            public Input(Guid sessionId, SessionStatus status, DateTime time, string auditorSid)
            {
                SessionId = sessionId;
                Status = status;
                Time = time;
                AuditorSid = auditorSid;
            }
        }

        /// <summary>
        /// Output result for SessionInsertStatus
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// The number of records that were changed.
            /// </summary>
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Local variables
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// The SessionId 
            /// </summary>
            [Variable(Direction.Input)]
            SessionId = 0,

            /// <summary>
            /// The current Status
            /// </summary>
            [Variable(Direction.Input)]
            Status,

            /// <summary>
            /// The current status time
            /// </summary>
            [Variable(Direction.Input)]
            Time,

            /// <summary>
            /// The Auditor that caused the status change
            /// </summary>
            [Variable(Direction.Input)]
            AuditorSid,

            /// <summary>
            /// The number of records that were changed.
            /// </summary>
            [Variable(Direction.Output)]
            Count,
        }
        #endregion

        /// <summary>
        /// Updates the status for a given session
        /// </summary>
        /// <param name="clientVersion">The client's version string.</param>
        /// <param name="sessionId">The sessionId</param>
        /// <param name="status">The current status</param>
        /// <param name="time">The status time</param>
        /// <param name="auditorSid">The auditor sid</param>
        /// <param name="count">The number of rows changed.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(String clientVersion, Guid sessionId, byte status, DateTime time, string auditorSid, out int count)
        {
            CheckVersion(clientVersion);

            count = 0;

            string innercommand = " " +
                        " INSERT INTO " +
                        " [Status] " +
                        " ( " +
                        "  [Status].[SessionId] , " +
                        "  [Status].[Auditor] , " +
                        "  [Status].[State] , " +
                        "  [Status].[Time] " +
                        " ) " +
                        " VALUES " +
                        " ( " +
                        "  @SessionId , " +
                        "  @AuditorSid , " +
                        "  @Status , " +
                        "  @Time " +
                        " ); " +
                        " SET " +
                        " @Count " +
                        " =@@rowcount ";

            using (SqlCommand innercommandObject = CreateCommand(innercommand))
            {
                innercommandObject.Parameters.AddRange(new SqlParameter[] {
                        InputParameter("@SessionId",typeof(Guid),sessionId),
                        InputParameter("@Status",typeof(SessionStatus),(SessionStatus)status),
                        InputParameter("@Time",typeof(DateTime),time),
                        InputParameter("@AuditorSid",typeof(string),auditorSid),
                        OutputParameter("@Count",SqlDbType.Int)
                });

                SqlContext.Pipe.ExecuteAndSend(innercommandObject);
                // The count is read back from the @Count output parameter after the command has
                // run.
                SqlHelper.GetValue(innercommandObject, Variables.Count, ref count);
            }
        }
    }

    /// <summary>
    /// Does the same as SessionInsertStatus and also stores a comment with the status row.
    /// </summary>
    public class SessionInsertStatusV2 : AuditDatabaseStoredProcedure<SessionInsertStatusV2, SessionInsertStatusV2.Input, SessionInsertStatusV2.Output, SessionInsertStatusV2.Variables>
    {
        #region Types

        /// <summary>
        /// Input parameters for SessionInsertStatus
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// The SessionId 
            /// </summary>
            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;

            /// <summary>
            /// The current Status
            /// </summary>
            [InputMapping((int)Variables.Status)]
            public SessionStatus Status;

            /// <summary>
            /// The current status time
            /// </summary>
            [InputMapping((int)Variables.Time)]
            public DateTime Time;

            /// <summary>
            /// The Auditor that caused the status chagne
            /// </summary>
            [InputMapping((int)Variables.AuditorSid)]
            public String AuditorSid;

            /// <summary>
            /// The status comment
            /// </summary>
            [InputMapping((int)Variables.Comment)]
            public string Comment;

            /// <summary>
            /// constructor
            /// </summary>
            /// <param name="sessionId">The sessionId</param>
            /// <param name="status">The current status</param>
            /// <param name="time">The status time</param>
            /// <param name="auditorSid">The auditor sid</param>
            /// <param name="comment">The status comment</param>
            public Input(Guid sessionId, SessionStatus status, DateTime time, string auditorSid, string comment)
            {
                SessionId = sessionId;
                Status = status;
                Time = time;
                AuditorSid = auditorSid;
                Comment = comment;
            }
        }

        /// <summary>
        /// Output result for SessionInsertStatus
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// The number of records that were changed.
            /// </summary>
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Local variables
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// The SessionId 
            /// </summary>
            [Variable(Direction.Input)]
            SessionId = 0,

            /// <summary>
            /// The current Status
            /// </summary>
            [Variable(Direction.Input)]
            Status,

            /// <summary>
            /// The current status time
            /// </summary>
            [Variable(Direction.Input)]
            Time,

            /// <summary>
            /// The Auditor that caused the status change
            /// </summary>
            [Variable(Direction.Input)]
            AuditorSid,

            /// <summary>
            /// The status comment
            /// </summary>
            [Variable(Direction.Input)]
            Comment,

            /// <summary>
            /// The number of records that were changed.
            /// </summary>
            [Variable(Direction.Output)]
            Count,
        }
        #endregion

        /// <summary>
        /// Updates the status for a given session
        /// </summary>
        /// <param name="clientVersion">The client's version string.</param>
        /// <param name="sessionId">The sessionId</param>
        /// <param name="status">The current status</param>
        /// <param name="time">The status time</param>
        /// <param name="auditorSid">The auditor sid</param>
        /// <param name="comment">The status comment</param>
        /// <param name="count">The number of rows changed.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(String clientVersion, Guid sessionId, byte status, DateTime time, string auditorSid, string comment, out int count)
        {
            CheckVersion(clientVersion);

            count = 0;

            string innercommand = " " +
                        " INSERT INTO " +
                        " [Status] " +
                        " ( " +
                        "  [Status].[SessionId] , " +
                        "  [Status].[Auditor] , " +
                        "  [Status].[State] , " +
                        "  [Status].[Time] , " +
                        "  [Status].[Comment] " +
                        " ) " +
                        " VALUES " +
                        " ( " +
                        "  @SessionId , " +
                        "  @AuditorSid , " +
                        "  @Status , " +
                        "  @Time , " +
                        "  @Comment " +
                        " ); " +
                        " SET " +
                        " @Count " +
                        " =@@rowcount ";

            using (SqlCommand innercommandObject = CreateCommand(innercommand))
            {
                innercommandObject.Parameters.AddRange(new SqlParameter[] {
                        InputParameter("@SessionId",typeof(Guid),sessionId),
                        InputParameter("@Status",typeof(SessionStatus),(SessionStatus)status),
                        InputParameter("@Time",typeof(DateTime),time),
                        InputParameter("@AuditorSid",typeof(string),auditorSid),
                        InputParameter("@Comment",typeof(string),comment),
                        OutputParameter("@Count",SqlDbType.Int)
                });

                SqlContext.Pipe.ExecuteAndSend(innercommandObject);
                SqlHelper.GetValue(innercommandObject, Variables.Count, ref count);
            }
        }
    }
}
