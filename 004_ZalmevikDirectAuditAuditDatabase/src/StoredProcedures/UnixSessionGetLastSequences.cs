/*
 * Returns, through out arguments, the latest positions recorded for a Unix session. One batch runs
 * three SELECTs that each assign into output parameters. The first reads the highest-sequence
 * RawData row's sequence, captured time and timestamp, the second the highest-sequence Snapshot
 * row's sequence and terminal data, and the third the largest Command sequence. After the batch
 * runs, each out argument gets a default and is then passed with its matching variable to
 * SqlHelper.GetValue.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class UnixSessionGetLastSequences : AuditDatabaseStoredProcedure<UnixSessionGetLastSequences, UnixSessionGetLastSequences.Input, UnixSessionGetLastSequences.Output, UnixSessionGetLastSequences.Variables>
    {

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, out int sequence, out int snapshotSequence, out byte[] snapshotData, out int commandSequence, out DateTime dataCapturedTime, out long dataTimeStamp)
        {
            CheckVersion(clientVersion);

            // TOP 1 with ORDER BY Sequence DESC picks the row with the highest sequence. When the
            // session has no RawData or Snapshot rows, those assignment SELECTs return nothing and
            // their variables are not assigned. The last SELECT uses an aggregate, which always
            // yields one row: for command sequences 3 and 7 it sets 7, and with no rows MAX is
            // NULL, which ISNULL turns into 0. The three reads are separate NOLOCK statements, so
            // they need not describe one consistent moment.
            string sql = " SELECT TOP 1 " + Variables.Sequence.ArgumentName() + " = " + Tables.RawData.Sequence.ColumnName() + " , "
                                            + Variables.DataCapturedTime.ArgumentName() + " = " + Tables.RawData.CapturedTime.ColumnName() + " , " 
                                            + Variables.DataTimeStamp.ArgumentName() + " = " + Tables.RawData.TimeStamp.ColumnName() + " "
                       + " FROM " + AuditDatabaseTables.RawData + " WITH(NOLOCK)"
                       + " WHERE " + Tables.RawData.SessionId.ColumnName() + " = " + Variables.SessionId.ArgumentName() + " "
                       + " ORDER BY " + Tables.RawData.Sequence.ColumnName() + " DESC"
                       + " SELECT TOP 1 " + Variables.SnapshotSequence.ArgumentName() + " = " + Tables.Snapshot.Sequence.ColumnName() + " , "
                                          + Variables.SnapshotData.ArgumentName() + " = " + Tables.Snapshot.TerminalData.ColumnName() + " "
                       + " FROM " + AuditDatabaseTables.Snapshot + " WITH(NOLOCK)"
                       + " WHERE " + Tables.Snapshot.SessionId.ColumnName() + " = " + Variables.SessionId.ArgumentName() + " "
                       + " ORDER BY " + Tables.Snapshot.Sequence.ColumnName() + " DESC"
                       + " SELECT " + Variables.CommandSequence.ArgumentName() + " = ISNULL(MAX( " + Tables.Command.Sequence.ColumnName() + " ), 0)"
                       + " FROM " + AuditDatabaseTables.Command + " WITH(NOLOCK)"
                       + " WHERE " + Tables.Command.SessionId.ColumnName() + " = " + Variables.SessionId.ArgumentName() + " ";

            // @SnapshotData is declared with size -1, the varbinary(max) form, so terminal data of
            // any length fits.
            using (SqlCommand command = CreateCommand(sql))
            {
                // Command Parameters
                command.Parameters.AddRange(new SqlParameter[] { InputParameter("@SessionId", typeof(Guid), sessionId),
                                                                 OutputParameter("@Sequence", SqlDbType.Int),
                                                                 OutputParameter("@SnapshotSequence", SqlDbType.Int),
                                                                 OutputParameter("@SnapshotData", SqlDbType.VarBinary, -1),
                                                                 OutputParameter("@CommandSequence", SqlDbType.Int),
                                                                 OutputParameter("@DataCapturedTime", SqlDbType.DateTime),
                                                                 OutputParameter("@DataTimeStamp", SqlDbType.BigInt) });

                SqlContext.Pipe.ExecuteAndSend(command);
                // A variable must be assigned before it can be passed by ref, so each out argument
                // gets a default here. These are the values returned whenever GetValue leaves an
                // argument unchanged.
                sequence = 0;
                snapshotSequence = 0;
                snapshotData = UnixSessionProperty.DEFAULT_DATA_TERMINALDATA;
                commandSequence = 0;
                // The default captured time is SqlDateTime.MinValue, the smallest value SQL
                // Server's datetime type holds. The default timestamp is that value's Ticks, so
                // both defaults describe the same instant.
                dataCapturedTime = SqlDateTime.MinValue.Value;
                dataTimeStamp = dataCapturedTime.Ticks;

                SqlHelper.GetValue<int>(command, Variables.Sequence, ref sequence);
                SqlHelper.GetValue<int>(command, Variables.SnapshotSequence, ref snapshotSequence);
                SqlHelper.GetValue<byte[]>(command, Variables.SnapshotData, ref snapshotData);
                SqlHelper.GetValue<int>(command, Variables.CommandSequence, ref commandSequence);
                SqlHelper.GetValue<DateTime>(command, Variables.DataCapturedTime, ref dataCapturedTime);
                SqlHelper.GetValue<long>(command, Variables.DataTimeStamp, ref dataTimeStamp);
            }

        }

        public struct Input
        {
            [InputMapping(0)]
            public Guid SessionId;

            public Input(Guid sessionId)
            {
                this.SessionId = sessionId;
            }
        }

        /// <summary>
        /// The OutputMapping numbers 1 to 6 match the position of each out argument of
        /// StoredProcedure when sessionId counts as 0. The SQL types match the output parameters
        /// declared on the command.
        /// </summary>
        public struct Output
        {
            [OutputMapping(1, SqlDbType.Int)]
            public int Sequence;

            [OutputMapping(2, SqlDbType.Int)]
            public int SnapshotSequence;

            [OutputMapping(3, SqlDbType.VarBinary, -1)]
            public byte[] SnapshotData;

            [OutputMapping(4, SqlDbType.Int)]
            public int CommandSequence;

            [OutputMapping(5, SqlDbType.DateTime)]
            public DateTime DataCapturedTime;

            [OutputMapping(6, SqlDbType.BigInt)]
            public long DataTimeStamp;
        }

        public enum Variables
        {
            // Input
            [Variable(Direction.Input)]
            SessionId,

            // Output
            [Variable(Direction.Output)]
            Sequence,
            [Variable(Direction.Output)]
            SnapshotSequence,
            [Variable(Direction.Output)]
            SnapshotData,
            [Variable(Direction.Output)]
            CommandSequence,
            [Variable(Direction.Output)]
            DataCapturedTime,
            [Variable(Direction.Output)]
            DataTimeStamp,
        }
    }
}
