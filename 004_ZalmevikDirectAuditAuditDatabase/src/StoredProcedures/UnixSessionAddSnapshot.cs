/*
 * Inserts one terminal snapshot for a Unix session into the Snapshot table over the in-process
 * context connection. StoredProcedure checks the client version, adds the terminal data length to
 * a fixed 52 to get a size that is written into the INSERT as a literal, and binds the remaining
 * values as parameters. A null SqlBinary is bound as a null byte array. A SqlException goes to
 * HandleSessionOperationException with the session id.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class UnixSessionAddSnapshot : AuditDatabaseStoredProcedure<UnixSessionAddSnapshot, UnixSessionAddSnapshot.Input, UnixSessionAddSnapshot.Output, UnixSessionAddSnapshot.Variables>
    {
        public struct Output { }
        /// <summary>
        /// Each field is bound to a Variables member by its int value through InputMapping.
        /// TerminalData is the only reference-type field and may be null.
        /// </summary>
        public struct Input
        {
            [InputMapping(MapValue = (int)Variables.SessionId)]
            public Guid SessionId;
            [InputMapping(MapValue = (int)Variables.Sequence)]
            public Int32 Sequence;
            [InputMapping(MapValue = (int)Variables.CapturedTime)]
            public DateTime CapturedTime;
            [InputMapping(MapValue = (int)Variables.TimeStamp)]
            public long TimeStamp;
            [InputMapping(MapValue = (int)Variables.TerminalData)]
            public byte[] TerminalData;

            public Input(Guid sessionId, Int32 sequence, DateTime capturedTime, long timeStamp, byte[] terminalData)
            {
                SessionId = sessionId;
                Sequence = sequence;
                CapturedTime = capturedTime;
                TimeStamp = timeStamp;
                TerminalData = terminalData;
            }
        }

        public enum Variables
        {
            [Variable(Direction.Input)]SessionId,
            [Variable(Direction.Input)]Sequence,
            [Variable(Direction.Input)]CapturedTime,
            [Variable(Direction.Input)]TimeStamp,
            [Variable(Direction.Input)]TerminalData,
        }

        [global::Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(
            ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int sequence, DateTime capturedTime, long timeStamp, [SqlFacet(IsNullable = true)] SqlBinary terminalData)
        {
            CheckVersion(clientVersion);
            // Fixed 52 plus the terminal data byte count. For example, 4000 bytes give 4052, and
            // null data gives 52.
            int sizeAdjust = 52 + (terminalData.IsNull ? 0 : terminalData.Value.Length);
            // Only sizeAdjust goes into the text through {0}; the column list and the VALUES list
            // must stay in the same order.
            string strSql = string.Format("INSERT INTO " +
                " [Snapshot]" +
                " (" +
                "   [Snapshot].[SessionId]" +
                " , [Snapshot].[Sequence]" +
                " , [Snapshot].[CapturedTime]" +
                " , [Snapshot].[TimeStamp]" +
                " , [Snapshot].[TerminalData]" +
                " , [Snapshot].[Size]" +
                "  ) VALUES (" +
                "   @SessionId" +
                " , @Sequence" +
                " , @CapturedTime" +
                " , @TimeStamp" +
                " , @TerminalData" +
                " , {0}" +
                " ); ", sizeAdjust);
            try
            {
                using (SqlConnection connection = new SqlConnection(@"context connection=true"))
                {
                    connection.Open();
                    using (var command = CreateCommand(connection, strSql))
                    {
                        var parameters = command.Parameters;
                        // terminalData is tested with IsNull before Value is read, because reading
                        // Value of a null SqlBinary throws; a null is bound as a null byte array
                        // instead.
                        parameters.AddRange(new[] {
			    InputParameter("@SessionId", typeof(Guid), sessionId),
			    InputParameter("@Sequence", typeof(int), sequence),
			    InputParameter("@CapturedTime", typeof(DateTime), capturedTime),
			    InputParameter("@TimeStamp", typeof(long), timeStamp),
			    InputParameter("@TerminalData", typeof(byte[]), terminalData.IsNull ? (byte[])null : terminalData.Value),
                        });

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException se)
            {
                // Only SqlException is caught and passed on with the session id and
                // SessionType.Unix; other exception types propagate to the caller.
                HandleSessionOperationException(se, sessionId, SessionType.Unix);
            }
        }
    }
}
