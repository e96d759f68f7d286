/*
 * Stores one chunk of Windows session data in WashData together with its desktop guid and a
 * computed record size. After the version check the procedure works out the size from the data
 * length and writes it into the SQL text as a number literal. It binds the other six values as
 * parameters and runs the insert with ExecuteNonQuery on a context connection it opens itself. A
 * SqlException is passed to HandleSessionOperationException with the session id and
 * SessionType.Windows.
 */
namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    using System;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Zalmevik.DirectAudit.AuditDatabase.Tables;
    using System.Security.Principal;
    using System.Data.SqlClient;

    /// <summary>
    /// Extends WindowsSessionAddData's row with a DesktopGuid and a Size, and builds its SQL text
    /// directly instead of through Build and List.
    /// </summary>
    public class WindowsSessionAddDataV2_1 : AuditDatabaseStoredProcedure<WindowsSessionAddDataV2_1, WindowsSessionAddDataV2_1.Input, WindowsSessionAddDataV2_1.Output, WindowsSessionAddDataV2_1.Variables>
    	{
        public struct Output { }
        /// <summary>
        /// InputMapping indices 0 to 5 follow the procedure's arguments after clientVersion, with
        /// DesktopGuid last.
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
            [InputMapping(5)]
            public string DesktopGuid;

            public Input(System.Guid sessionId, int sequenceNumber, long systemTime, long timeStamp, byte[] data, string desktopGuid)
            {
                SessionId = sessionId;
                SequenceNumber = sequenceNumber;
                SystemTime = systemTime;
                TimeStamp = timeStamp;
                Data = data;
                DesktopGuid = desktopGuid;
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
			[Variable(Direction.Input)]
            DesktopGuid,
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
            byte[] data, string desktopGuid)
        {
            CheckVersion(clientVersion);

            // A fixed 68 plus the payload length, for example 68 + 1000 = 1068 for a 1000-byte
            // chunk; null data gives 68.
            int recordSize = 68 + (data != null ? data.Length : 0);
            // Size is the only column not bound as a parameter; the int computed above is written
            // into the statement as its decimal text.
            var query = $"INSERT INTO [WashData] ( [WashData].[SessionId] , [WashData].[SequenceNumber] , [WashData].[SystemTime] , [WashData].[TimeStamp] , [WashData].[Data] , [WashData].[DesktopGuid] , [WashData].[Size] ) VALUES ( @SessionId , @SequenceNumber , @SystemTime , @TimeStamp , @Data , @DesktopGuid , {recordSize} ); ";

            try
            {
                using (SqlConnection connection = new SqlConnection("context connection=true"))
                {
                    connection.Open();
                    using (var command = CreateCommand(connection, query))
                    {
                        // DesktopGuid is bound as a string, not a Guid, because the procedure
                        // receives it as a string.
                        command.Parameters.AddRange(new SqlParameter[]
                            {
                                InputParameter("@SessionId", typeof(System.Guid), sessionId),
                                InputParameter("@SequenceNumber", typeof(int), sequenceNumber),
                                InputParameter("@SystemTime", typeof(long), systemTime),
                                InputParameter("@TimeStamp", typeof(long), timeStamp),
                                InputParameter("@Data", typeof(byte[]), data),
                                InputParameter("@DesktopGuid", typeof(string), desktopGuid)
                            }
                        );

                        command.ExecuteNonQuery();
                    }
                }            
            }
            catch(SqlException se)
            {
                // SqlExceptions from the insert go to the same handler with the session id and the
                // Windows type instead of propagating.
                HandleSessionOperationException(se, sessionId, SessionType.Windows);
            }
        }
    }
}
