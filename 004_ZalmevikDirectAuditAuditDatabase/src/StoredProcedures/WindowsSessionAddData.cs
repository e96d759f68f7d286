/*
 * Stores one chunk of Windows session data as a row in WashData. The procedure checks the client
 * version, builds the INSERT from a WashData column list and a Variables list with Build and List,
 * and fills the parameters from an Input value through Parameters. It runs the command with
 * ExecuteNonQuery on a context connection it opens itself, so nothing is sent back through the
 * pipe.
 */
namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    using System;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Zalmevik.DirectAudit.AuditDatabase.Tables;
    using System.Security.Principal;
    using System.Data.SqlClient;

    /// <summary>
    /// Unlike WindowsSessionAddDataV2_1, it writes neither a DesktopGuid nor a Size column.
    /// </summary>
    [Obsolete("19.35.0.0")]
    public class WindowsSessionAddData : AuditDatabaseStoredProcedure<WindowsSessionAddData, WindowsSessionAddData.Input, WindowsSessionAddData.Output, WindowsSessionAddData.Variables>
    {
        public struct Output { }
        /// <summary>
        /// Built from the procedure's arguments and handed to Parameters; its InputMapping indices
        /// 0 to 4 follow the same order as the Variables members.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public System.Guid SessionId;
            [InputMapping(1)]
            public int SequenceNumber;
            [InputMapping(2)]
            public long SystemTime;
            [InputMapping(3)]
            public long TimeStamp;
            [InputMapping(4)]
            public byte[] Data;

            public Input(System.Guid sessionId, int sequenceNumber, long systemTime, long timeStamp, byte[] data)
            {
                SessionId = sessionId;
                SequenceNumber = sequenceNumber;
                SystemTime = systemTime;
                TimeStamp = timeStamp;
                Data = data;
            }
        }

        public enum Variables : int
        {
            [Variable(Direction.Input)]
            SessionId,
            [Variable(Direction.Input)]
            SequenceNumber,
            [Variable(Direction.Input)]
            SystemTime,
            [Variable(Direction.Input)]
            TimeStamp,
            [Variable(Direction.Input)]
            Data,
        }

        [StoredProcedure(
            ExecuteAs = WellKnownSidType.LocalSystemSid,
            ExecuteBy = "collector"
        )]
        public static void StoredProcedure(
            string clientVersion,
            System.Guid sessionId, 
            int sequenceNumber, 
            long systemTime, 
            long timeStamp,
            byte[] data)
        {
            CheckVersion(clientVersion);

            // The two List calls pair WashData columns with Variables members position by
            // position, from SessionId with SessionId through Data with Data.
            var query = Build(
                "INSERT INTO",
                typeof(WashData),
                "(",
                List(WashData.SessionId, WashData.SequenceNumber, WashData.SystemTime, WashData.TimeStamp, WashData.Data),
                ") VALUES (",
                List(Variables.SessionId, Variables.SequenceNumber, Variables.SystemTime, Variables.TimeStamp, Variables.Data),
                ");"
            );

            try
            {
                // The context connection is the caller's own connection, so the insert runs inside
                // the caller's session rather than a new one.
                using (SqlConnection connection = new SqlConnection("context connection=true"))
                {
                    connection.Open();
                    using (var command = CreateCommand(connection, query))
                    {
                        command.Parameters.AddRange(Parameters(new Input(sessionId, sequenceNumber, systemTime, timeStamp, data)));
                        command.ExecuteNonQuery();
                    }
                }            
            }
            catch(SqlException se)
            {
                // A SqlException is passed on with the session id and the Windows session type
                // instead of propagating.
                HandleSessionOperationException(se, sessionId, SessionType.Windows);
            }
        }
    }
}
