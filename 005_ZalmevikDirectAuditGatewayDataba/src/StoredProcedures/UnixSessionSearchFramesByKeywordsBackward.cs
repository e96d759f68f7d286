/*
 * Finds the last Unix terminal frame before a given timestamp whose tag text matches any of a set
 * of keywords, and returns it as at most one row. The keywords arrive as a binary-serialized
 * string array. That array is turned into a group of CONTAINS full-text clauses and, for keywords
 * holding whitespace, punctuation or symbols, a group of LIKE clauses, both pasted into the query
 * text. The audit store type then chooses the query: WindowsAndUnix stores rank matches per
 * terminal line through the MatchSet common table expression, while Unix stores take the row with
 * the highest Sequence. Both queries return the seven Output columns in the same order.
 */
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Microsoft.SqlServer.Server;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Principal;
using Tables = Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Backward search for Unix session terminal frames by matching any given keyword.
    /// </summary>
    public class UnixSessionSearchFramesByKeywordsBackward : GatewayStoredProcedure<UnixSessionSearchFramesByKeywordsBackward, UnixSessionSearchFramesByKeywordsBackward.Input, UnixSessionSearchFramesByKeywordsBackward.Output, UnixSessionSearchFramesByKeywordsBackward.Variables>
    {
        /// <summary>
        /// A stored procedure searches for Unix Session terminal frames by matching any given keyword.
        /// </summary>
        /// <param name="clientVersion">Version information of the calling client</param>
        /// <param name="sessionId">Id of the session to replay</param>
        /// <param name="startTimeStamp">Query terminal frames before the specified timestamp</param>
        /// <param name="keywords">Serialized string array of input keywords.</param>
        /// <param name="auditDatabaseId">Audit database ID of the audit store</param>
        [SqlProcedure(Name = "UnixSessionSearchFramesByKeywordsBackWard")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, long startTimeStamp, byte[] keywords, int auditDatabaseId)
        {
            // Check if we are calling matched version
            CheckVersion(clientVersion);

            // Check if we are authorized to replay this audit trail
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                // The refusal is raised before the keywords are read or any store is looked up.
                RaiseUnauthorizedException("You have no permission to replay this Unix session");
            }

            // Convert byte array to string list
            MemoryStream memoryStream = new MemoryStream(keywords);
            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Binder = new SafeDeserializationBinder();
            // A custom binder is set before Deserialize, so type resolution during deserialization
            // goes through it. The result is cast to string[], and a payload of any other type
            // makes the cast throw before any query is built.
            string[] stringKeywords = (string[])formatter.Deserialize(memoryStream);

            // Parse keywords
            string ftsWhereSearchText = string.Empty;
            // The two clause groups are built side by side and each is joined with OR.
            // ftsWhereSearchText gets one CONTAINS per non-empty keyword, and likeWhereSearchText
            // gets one LIKE per keyword that holds a separator character.
            string likeWhereSearchText = string.Empty;

            for (int i = 0; i < stringKeywords.Length; i++)
            {
                string keyword = stringKeywords[i];

                // Empty keywords add nothing to either group, so a list of only empty strings
                // leaves both groups empty and ends in the ArgumentException below.
                if (keyword.Length > 0)
                {
                    if (ftsWhereSearchText.Length > 0)
                    {
                        ftsWhereSearchText += " OR ";
                    }
                    // For keywords {"ls", "rm -rf"}, this yields CONTAINS(tag, '"ls"') OR
                    // CONTAINS(tag, '"rm -rf"'), where tag is the rendered Tag column. The double
                    // quotes make each keyword a quoted full-text term, and the keyword passes
                    // through EscapeContainsString before it goes inside the literal.
                    ftsWhereSearchText += string.Format("CONTAINS({0}, '\"{1}\"')", ToSql(Tables.URawData.Tag), StringPredicate.EscapeContainsString(keyword));

                    foreach (var character in keyword)
                    {
                        // A keyword with whitespace, punctuation or a symbol also gets a LIKE
                        // clause: in the example, "rm -rf" adds tag LIKE '%rm -rf%' and "ls" adds
                        // none. The query ANDs the LIKE group with the CONTAINS group, so a row
                        // must then satisfy both groups.
                        if (char.IsWhiteSpace(character) || char.IsPunctuation(character) || char.IsSymbol(character))
                        {
                            if (likeWhereSearchText.Length > 0)
                            {
                                likeWhereSearchText += " OR ";
                            }
                            likeWhereSearchText += string.Format("{0} LIKE '%{1}%'", ToSql(Tables.URawData.Tag), StringPredicate.EscapeLikeString(keyword));
                            // Stops at the first such character, so each keyword adds at most one
                            // LIKE clause.
                            break;
                        }
                    }
                }
            }

            // At least one non-empty keyword is required. This check runs outside the try, before
            // any store lookup.
            if (string.IsNullOrEmpty(ftsWhereSearchText))
            {
                throw new ArgumentException("No search keyword is provided.");
            }

            try
            {
                // Prepare T-SQL command
                string auditStoreDatabaseConnectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                AuditStoreDatabaseType databaseType = GetAuditStoreDatabaseTypeById(auditDatabaseId);
                string commandString = string.Empty;
                // These are set in each branch to fit that store's columns and are used only
                // inside that branch's query text.
                Enum sessionIdColumn;
                string timeStampCondition, timeStampColumn;

                if (databaseType == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    //
                    //  The matching rows are deduplicated per line: rows are ranked by LineNumber,
                    //  the enter command first and then by ascending Sequence. Only the top ranked
                    //  row of each line is kept, and lines are searched from the last one backward.
                    //

                    #region Build-T-SQL-command

                    sessionIdColumn = Tables.RawData.SessionId;
                    // WindowsAndUnix rows carry a numeric TimeStamp, so @StartTimeStamp is
                    // compared with it directly and the column is returned unchanged. The
                    // comparison is strict, so a frame stamped exactly at the start value is left
                    // out.
                    timeStampCondition = Build(Tables.RawData.TimeStamp, "<", Variables.StartTimeStamp);
                    timeStampColumn = Build(Tables.RawData.TimeStamp);

                    // The CTE keeps only rows that belong to the session, fall before the bound,
                    // have terminal data, are of StandardOut type and match the keyword groups.
                    // The outer query keeps rank-1 rows, and ORDER BY LineNumber DESC with TOP(1)
                    // returns the row from the highest matching line, with Sequence ordering rows
                    // within that line. ISNULL turns a missing screen width or height into -1.
                    string cmdMatchSet = Build(
                        "WITH", typeof(MatchSet), "AS",
                        "(",
                            "SELECT",
                                List(
                                    Tables.RawData.Id,
                                    ToSql("RANK() OVER (PARTITION BY", Tables.RawData.LineNumber, "ORDER BY", Tables.RawData.IsEnterCommand, "DESC,", Tables.RawData.Sequence, "ASC) AS", MatchSet.RankResult.ToString())),
                            "FROM",
                                typeof(Tables.RawData), "WITH (NOLOCK)",
                            "WHERE",
                                sessionIdColumn, "=", Variables.Session_Id,
                                "AND", timeStampCondition,
                                "AND", Tables.RawData.TerminalData, "IS NOT NULL",
                                "AND", Tables.RawData.Type, "=", PacketType.StandardOut,
                                "AND (", ftsWhereSearchText, ")",
                                string.IsNullOrEmpty(likeWhereSearchText) ? string.Empty : ToSql("AND (", likeWhereSearchText, ")"),
                        ")",
                        "SELECT TOP(1)",
                            List(Tables.RawData.Sequence, Tables.RawData.CapturedTime, Tables.RawData.Type), ",",
                            "ISNULL(", Tables.RawData.ScreenWidth, ",-1),",
                            "ISNULL(", Tables.RawData.ScreenHeight, ",-1),",
                            Tables.RawData.TerminalData, ",",
                            timeStampColumn,
                        "FROM",
                            typeof(Tables.RawData), "WITH (NOLOCK)",
                        "INNER JOIN",
                            typeof(MatchSet), "WITH (NOLOCK)",
                        "ON",
                            Tables.RawData.Id, "=", MatchSet.Id,
                        "WHERE",
                            MatchSet.RankResult, "= 1",
                        "ORDER BY",
                            Tables.RawData.LineNumber, "DESC,",
                            Tables.RawData.Sequence);
                    #endregion

                    commandString = cmdMatchSet;
                }
                else if (databaseType == AuditStoreDatabaseType.Unix)
                {
                    #region Build-T-SQL-Command

                    /*
                     * This search scheme returns the most recent frame before the
                     * start timestamp whose terminal data contains any keyword
                     * in the input keywords.
                     */
                    sessionIdColumn = Tables.URawData.Session_Id;
                    // Unix stores are compared on CapturedTime, so the numeric bound is converted
                    // with BigIntToDateTime. CapturedTime is then converted back with
                    // DateTimeToBigInt under the alias TimeStamp, so the last result column lines
                    // up with Output.TimeStamp.
                    timeStampCondition = Build(Tables.RawData.CapturedTime, "<", BigIntToDateTime(Variables.StartTimeStamp));
                    timeStampColumn = Build(DateTimeToBigInt(Tables.RawData.CapturedTime), "AS [TimeStamp]");

                    // This query has no per-line ranking and no packet type filter. Among the
                    // session's matching rows before the bound, ORDER BY Sequence DESC with TOP(1)
                    // returns the one with the highest Sequence.
                    string cmd = Build(
                        "SELECT TOP(1)",
                            List(Tables.RawData.Sequence, Tables.RawData.CapturedTime, Tables.RawData.Type), ",",
                            "ISNULL(", Tables.RawData.ScreenWidth, ",-1),",
                            "ISNULL(", Tables.RawData.ScreenHeight, ",-1),",
                            Tables.RawData.TerminalData, ",",
                            timeStampColumn,
                        "FROM",
                            typeof(Tables.RawData), "WITH (NOLOCK)",
                        "WHERE",
                            sessionIdColumn, "=", Variables.Session_Id,
                            "AND", timeStampCondition,
                            "AND", Tables.RawData.TerminalData, "IS NOT NULL",
                            "AND (", ftsWhereSearchText, ")",
                            string.IsNullOrEmpty(likeWhereSearchText) ? string.Empty : ToSql("AND (", likeWhereSearchText, ")"),
                        "ORDER BY",
                            Tables.RawData.Sequence, "DESC");
                    #endregion

                    commandString = cmd;
                }
                else
                {
                    // This is not a SqlException, so it passes the catch below unchanged.
                    throw new Exception("Unknown Audit Store type");
                }

                // The connection goes to the audit store chosen by auditDatabaseId, and the using
                // block closes it whether Execute returns or throws. The Input values feed the
                // Variables, and the query texts refer to Session_Id and StartTimeStamp.
                using (SqlConnection conn = new SqlConnection(auditStoreDatabaseConnectionString))
                {
                    conn.Open();

                    using (SqlCommand comm = CreateCommand(conn, commandString))
                    {
                        // Add command parameters
                        comm.Parameters.AddRange(Parameters(new Input(sessionId, startTimeStamp, keywords, auditDatabaseId)));

                        // Execute command
                        Execute(comm);
                    }
                }
            }
            catch (SqlException e)
            {
                RaiseError(e);
            }
        }

        /// <summary>
        /// Input parameters of the stored procedure.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// InputMapping positions 0 to 3 follow the order of the Variables members.
            /// </summary>
            [InputMapping(0)]
            public Guid SessionId;
            [InputMapping(1)]
            public Int64 StartTimeStamp;
            [InputMapping(2)]
            public byte[] Keywords;
            [InputMapping(3)]
            public int AuditDatabaseId;

            public Input(Guid sessionId, Int64 startTimeStamp, byte[] keywords, int auditDatabaseId)
            {
                SessionId = sessionId;
                StartTimeStamp = startTimeStamp;
                Keywords = keywords;
                AuditDatabaseId = auditDatabaseId;
            }
        }

        /// <summary>
        /// Intermediate matched result of audit data.
        /// </summary>
        [Table("MatchSet", true)]
        enum MatchSet
        {
            /// <summary>
            /// Int64 value
            /// </summary>
            [Column(SqlDbType.BigInt)]
            Id,
            /// <summary>
            /// Int64 value
            /// </summary>
            [Column(SqlDbType.BigInt)]
            RankResult
        }
                                
        /// <summary>
        /// Output results of the stored procedure.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Field order matches the seven SELECT columns of both queries. ScreenWidth and
            /// ScreenHeight hold -1 when the row has no size, and Data is not null because of the
            /// IS NOT NULL filter. TimeStamp is the stored value or the converted CapturedTime,
            /// depending on the store type.
            /// </summary>
            [ColumnMapping(typeof(Tables.RawData), (int)Tables.RawData.Sequence)]
            public int Sequence;
            [ColumnMapping(typeof(Tables.RawData), (int)Tables.RawData.CapturedTime)]
            public DateTime CapturedTime;
            [ColumnMapping(typeof(Tables.RawData), (int)Tables.RawData.Type)]
            public PacketType Type;
            [ColumnMapping(typeof(Tables.RawData), (int)Tables.RawData.ScreenWidth)]
            public int ScreenWidth;
            [ColumnMapping(typeof(Tables.RawData), (int)Tables.RawData.ScreenHeight)]
            public int ScreenHeight;
            [ColumnMapping(typeof(Tables.RawData), (int)Tables.RawData.TerminalData)]
            public byte[] Data;
            [ColumnMapping(typeof(Tables.RawData), (int)Tables.RawData.TimeStamp)]
            public Int64 TimeStamp;
        }

        /// <summary>
        /// All four members are input-only; the query texts refer to Session_Id and StartTimeStamp.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Session_Id,
            [Variable(Direction.Input)]
            StartTimeStamp,
            [Variable(Direction.Input)]
            Keywords,
            [Variable(Direction.Input)]
            AuditDatabaseId,
        }
    }
}
