/*
 * A SQL CLR stored procedure that returns the earliest terminal frame in a session whose data
 * matches any of the caller's keywords and lies after a start timestamp. It checks the client
 * version and the caller's replay permission, then deserializes the keyword array. From the
 * keywords it builds a full-text filter, plus a LIKE filter for keywords with whitespace,
 * punctuation or symbols. The audit store's type decides which query shape is built. The query
 * runs on the audit store database with parameters taken from Input, and its row is described by
 * Output.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// The generic arguments tie the procedure to its Input, Output and Variables types, which the
    /// base class uses to bind parameters and map result columns.
    /// </summary>
    public class UnixSessionSearchFramesByKeywords : GatewayStoredProcedure<UnixSessionSearchFramesByKeywords, 
        UnixSessionSearchFramesByKeywords.Input, UnixSessionSearchFramesByKeywords.Output, 
        UnixSessionSearchFramesByKeywords.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = "UnixSessionSearchFramesByKeywords")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, Int64 startTimeStamp, byte[] keywords, Int32 auditDatabaseId)
        {
            CheckVersion(clientVersion);

            // The replay permission is checked per session and audit database, before any keyword
            // data is read or any query text is built.
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId)) // only user who own the permission can get these
            {
                RaiseUnauthorizedException("You have no permission to replay this Unix session");
            }

            var keywordsStream = new MemoryStream(keywords);
            var binaryFormatter = new BinaryFormatter {Binder = new SafeDeserializationBinder()};
            // The payload must be a serialized string array, or the cast fails; a null byte array
            // already fails when the MemoryStream is created.
            var keywordList = (string[])binaryFormatter.Deserialize(keywordsStream);

            // filterCommand collects one CONTAINS term per non-empty keyword, joined by OR;
            // noFilterCommand collects LIKE terms the same way, but only for some keywords.
            string filterCommand = string.Empty;
            string noFilterCommand = string.Empty;
            for (int i = 0; i < keywordList.Length; i++)
            {
                string s = keywordList[i];
                // Empty keywords are skipped, so ["", "ls"] produces a single CONTAINS term.
                if (s.Length > 0)
                {
                    // add a filter string for full text search
                    if (filterCommand.Length > 0)
                    {
                        filterCommand += " OR ";
                    }
                    // Each keyword is searched as a quoted phrase after escaping, so "ls -la"
                    // becomes CONTAINS(column, '"ls -la"') and its words must appear together.
                    filterCommand += string.Format("CONTAINS({0}, '\"{1}\"')", ToSql(URawData.Tag), StringPredicate.EscapeContainsString(s));

                    foreach (char character in s)
                    {
                        // The first whitespace, punctuation or symbol character adds an exact
                        // substring match for the whole keyword, and the break keeps it to one
                        // LIKE term per keyword.
                        if (char.IsWhiteSpace(character) || char.IsPunctuation(character) || char.IsSymbol(character)) 
                        {
                            if (noFilterCommand.Length > 0)
                            {
                                noFilterCommand += " OR ";
                            }
                            // The LIKE group is later joined to the CONTAINS group with AND; for
                            // ["ls", "rm -rf"] the filter is (CONTAINS ls OR CONTAINS "rm -rf")
                            // AND (LIKE '%rm -rf%').
                            noFilterCommand += String.Format("{0} LIKE '%{1}%'", ToSql(URawData.Tag), StringPredicate.EscapeLikeString(s));
                            break;
                        }
                    }
                }
            }
            // A null array element would already have failed at s.Length; an empty array or
            // all-empty keywords end here, before any connection is opened.
            if (String.IsNullOrEmpty(filterCommand))
            {
                throw new ArgumentException("No search keyword is provided.");
            }
            try
            {
                // The connection string and store type are both looked up from the same audit
                // database id.
                string targetDatabase = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                AuditStoreDatabaseType auditStoreDatabaseType = GetAuditStoreDatabaseTypeById(auditDatabaseId);
                string command = string.Empty;
                Enum columnSessionId;
                string condition;
                string dateTimeDisplayedAs;

                // In this store type, a CTE ranks matching standard-output rows within each
                // LineNumber. Rows flagged IsEnterCommand come first, then lower Sequence. Only
                // rank 1 per line survives, and TOP(1) ordered by Sequence picks the earliest of
                // those lines.
                if (auditStoreDatabaseType == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    columnSessionId = RawData.SessionId;
                    // The stored bigint TimeStamp is compared directly with the bigint input; the
                    // comparison is strict, so a frame at exactly the start time is excluded.
                    condition = Build(RawData.TimeStamp, ">", UnixSessionSearchFramesByKeywords.Variables.StartTimeStamp);
                    dateTimeDisplayedAs = Build(RawData.TimeStamp);

                    command = Build("WITH", typeof(MatchSet), "AS", "(", "SELECT", List(RawData.Id,
                                    ToSql("RANK() OVER (PARTITION BY",
                                          RawData.LineNumber, 
                                          "ORDER BY",
                                          RawData.IsEnterCommand, "DESC,",
                                          RawData.Sequence, "ASC) AS",
                                          MatchSet.RankResult.ToString())),
                                "FROM", typeof (RawData), "WITH (NOLOCK)",
                                "WHERE",
                                columnSessionId, "=", UnixSessionSearchFramesByKeywords.Variables.Session_Id,
                                "AND",
                                condition,
                                "AND",
                                RawData.TerminalData, "IS NOT NULL",
                                "AND",
                                RawData.Type, "=", PacketType.StandardOut,
                                "AND (",
                                filterCommand,
                                ")",
                                (String.IsNullOrEmpty(noFilterCommand) ? string.Empty : ToSql("AND (", noFilterCommand, ")")),
                                ")",
                                "SELECT TOP(1)", List(
                                                    RawData.Sequence,
                                                    RawData.CapturedTime,
                                                    RawData.Type
                                                ),",",
                                                "ISNULL(", RawData.ScreenWidth, ",-1),",
                                                "ISNULL(", RawData.ScreenHeight,",-1),",
                                                RawData.TerminalData,",",
                                                dateTimeDisplayedAs,
                                "FROM", typeof (RawData), "WITH (NOLOCK)",
                                "INNER JOIN", typeof (MatchSet), "WITH (NOLOCK)",
                                "ON",
                                RawData.Id, "=", MatchSet.Id,
                                "WHERE", MatchSet.RankResult, "= 1",
                                "ORDER BY", RawData.Sequence);
                }
                else if (auditStoreDatabaseType == AuditStoreDatabaseType.Unix)
                {
                    // Here the session column comes from URawData, and time is held only as
                    // CapturedTime.
                    columnSessionId = URawData.Session_Id;
                    // The bigint start value is converted to a datetime so it can be compared with
                    // CapturedTime.
                    condition = Build(RawData.CapturedTime, ">", BigIntToDateTime(UnixSessionSearchFramesByKeywords.Variables.StartTimeStamp));
                    // CapturedTime is converted back to bigint and aliased TimeStamp, so the row
                    // still fills Output.TimeStamp.
                    dateTimeDisplayedAs = Build(DateTimeToBigInt(RawData.CapturedTime), "AS [TimeStamp]");

                    // Unlike the other shape, this query has no per-line ranking and no filter on
                    // packet type; it takes the first matching row by Sequence.
                    command = Build("SELECT TOP(1)", List(RawData.Sequence,
                                                            RawData.CapturedTime,
                                                            RawData.Type),
                                                        ",",
                                                        "ISNULL(", RawData.ScreenWidth, ",-1),",
                                                        "ISNULL(", RawData.ScreenHeight,",-1),",
                                                        RawData.TerminalData,",",
                                                        dateTimeDisplayedAs,
                                "FROM", typeof(RawData), "WITH (NOLOCK)",
                                "WHERE", columnSessionId, "=", UnixSessionSearchFramesByKeywords.Variables.Session_Id,
                                "AND", condition,
                                "AND", RawData.TerminalData, "IS NOT NULL",
                                "AND (", filterCommand, ")",
                                (String.IsNullOrEmpty(noFilterCommand) ? string.Empty : ToSql("AND (", noFilterCommand, ")")),
                                "ORDER BY", RawData.Sequence);
                }
                else
                {
                    // Any other store type is rejected before a connection is opened.
                    throw new Exception("Unknown Audit Store type");
                }
                // The query runs on a separate connection to the audit store, not on the
                // connection that invoked the procedure.
                using (SqlConnection connection = new SqlConnection(targetDatabase))
                {
                    connection.Open();
                    using (SqlCommand searchCommand = CreateCommand(connection, command))
                    {
                        // The parameters are built from an Input holding all four arguments,
                        // including the raw keyword bytes; the query text itself refers to
                        // Session_Id and StartTimeStamp.
                        searchCommand.Parameters.AddRange(Parameters(
                            new UnixSessionSearchFramesByKeywords.Input(sessionId, startTimeStamp, keywords, auditDatabaseId)));
                        Execute(searchCommand);
                    }                        
                }
            }
            catch (SqlException e)
            {
                // Only SqlException is passed to RaiseError; the argument and store-type
                // exceptions above propagate unchanged.
                RaiseError(e);
            }
        }

        /// <summary>
        /// The InputMapping indexes 0 to 3 follow the procedure's arguments after clientVersion, in
        /// the same order as the Variables members.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public Guid SessionId;

            [InputMapping(1)]
            public Int64 StartTimeStamp;

            [InputMapping(2)]
            public byte[] Keywords;

            [InputMapping(3)]
            public Int32 AuditDatabaseId;
        
            public Input(Guid sessionId, Int64 startTimeStamp, byte[] keywords, Int32 auditDatabaseId)
            {
                SessionId = sessionId; 
                StartTimeStamp = startTimeStamp; 
                Keywords = keywords;
                AuditDatabaseId = auditDatabaseId;
            }
        }

        /// <summary>
        /// This enum names the CTE and its two columns for the query builder. Id joins back to
        /// RawData, and RankResult is the alias given to the RANK() value.
        /// </summary>
        [Table("MatchSet", true)]
        private enum MatchSet
        {
            [Column(SqlDbType.BigInt)] Id,
            [Column(SqlDbType.BigInt)] RankResult
        }

        /// <summary>
        /// Each field maps to a RawData column in the selected row. ScreenWidth and ScreenHeight
        /// arrive as -1 when the stored value is NULL, because the query wraps them in ISNULL.
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(RawData), (int)RawData.Sequence)]
            public Int32 Sequence;

            [ColumnMapping(typeof(RawData), (int)RawData.CapturedTime)]
            public DateTime CapturedTime;

            [ColumnMapping(typeof(RawData), (int)RawData.Type)]
            public PacketType Type;

            [ColumnMapping(typeof(RawData), (int)RawData.ScreenWidth)]
            public Int32 ScreenWidth;

            [ColumnMapping(typeof(RawData), (int)RawData.ScreenHeight)]
            public Int32 ScreenHeight;

            [ColumnMapping(typeof(RawData), (int)RawData.TerminalData)]
            public byte[] Data;

            [ColumnMapping(typeof(RawData), (int)RawData.TimeStamp)]
            public Int64 TimeStamp;
        }

        /// <summary>
        /// These members name the parameters the query text refers to, and each one is an input.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)] Session_Id,
            [Variable(Direction.Input)] StartTimeStamp,            
            [Variable(Direction.Input)] Keywords,
            [Variable(Direction.Input)] AuditDatabaseId
        }
    }
}
