/*
 * Returns the commands of one Unix session whose timestamp is later than a given value, ordered by
 * sequence. This lets a caller fetch only events newer than the last one it already holds. Version
 * and replay permission are checked first. The audit database's type then selects both the
 * session-id column and the expression compared with the timestamp argument: the stored
 * Command.TimeStamp column for WindowsAndUnix stores, or Command.Time converted with
 * DateTimeToBigInt for Unix stores. That converted value is the same one returned as [TimeStamp].
 * The query runs on a new connection to the audit store, with parameters taken from the Input
 * struct.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
  using System;
  using System.Data.SqlClient;
  using Zalmevik.DirectAudit.Common;
  using Zalmevik.DirectAudit.Common.SqlClr;
  using Zalmevik.DirectAudit.GatewayDatabase.Tables;
  using Microsoft.SqlServer.Server;
  #region Stored Procedure
  public class UnixSessionGetEventsWithTimestamp : GatewayStoredProcedure<UnixSessionGetEventsWithTimestamp, UnixSessionGetEventsWithTimestamp.Input, UnixSessionGetEvents.Output, UnixSessionGetEventsWithTimestamp.Variables>
  {
    [SqlProcedure(Name = "UnixSessionGetEventsWithTimestamp")]
    [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
    public static void StoredProcedure(string clientVersion, Guid sessionId, int auditDatabaseId, Int64 timestamp)
    {
      CheckVersion(clientVersion);
      // Permission is tested before any audit store lookup or connection.
      if(!CanReplayAuditTrail(sessionId, auditDatabaseId))
      {
        RaiseUnauthorizedException("You have no permission to replay this Unix session");
      }
      try
      {
        string connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
        AuditStoreDatabaseType dbType = GetAuditStoreDatabaseTypeById(auditDatabaseId);
        object column = Command.SessionId;
        // This is kept apart from sqlOfTimeStamp because the WHERE clause needs the bare
        // expression, while the select list needs it with an alias. It keeps this
        // Command.TimeStamp default for WindowsAndUnix stores.
        object timeStampFilter = Command.TimeStamp;
        string sqlOfTimeStamp;
        if(dbType == AuditStoreDatabaseType.WindowsAndUnix)
        {
          column = Command.SessionId;
          sqlOfTimeStamp = StoredProcedure<UnixSessionGetEventsWithTimestamp, Input, UnixSessionGetEvents.Output, Variables>.Build(Command.TimeStamp);
        }
        else if(dbType == AuditStoreDatabaseType.Unix)
        {
          column = UCommand.Session_Id;
          // For Unix stores the filter compares the computed DateTimeToBigInt(Command.Time) value,
          // so the caller's timestamp must be on that same scale.
          timeStampFilter = StoredProcedure<UnixSessionGetEventsWithTimestamp, Input, UnixSessionGetEvents.Output, Variables>.DateTimeToBigInt(Command.Time);
          sqlOfTimeStamp = StoredProcedure<UnixSessionGetEventsWithTimestamp, Input, UnixSessionGetEvents.Output, Variables>.Build(StoredProcedure<UnixSessionGetEventsWithTimestamp, Input, UnixSessionGetEvents.Output, Variables>.DateTimeToBigInt(Command.Time), "AS [TimeStamp]");
        }
        else
        {
          // This is a plain Exception rather than a SqlException, so the catch below lets it
          // propagate.
          throw new Exception("Unknown Audit Store type");
        }

        // The comparison is strict. Passing 1000 returns rows stamped 1001 or later and leaves out
        // a row stamped exactly 1000, so handing back the last timestamp already received does not
        // return that row again.
        string sql = StoredProcedure<UnixSessionGetEventsWithTimestamp, Input, UnixSessionGetEvents.Output, Variables>.Build(
          StoredProcedure<UnixSessionGetEventsWithTimestamp, Input, UnixSessionGetEvents.Output, Variables>.SELECT, StoredProcedure<UnixSessionGetEventsWithTimestamp, Input, UnixSessionGetEvents.Output, Variables>.List(Command.Command, Command.Sequence, Command.Time, Command.Id), ",", sqlOfTimeStamp,
          StoredProcedure<UnixSessionGetEventsWithTimestamp, Input, UnixSessionGetEvents.Output, Variables>.FROM, typeof(Command), "WITH (NOLOCK)", StoredProcedure<UnixSessionGetEventsWithTimestamp, Input, UnixSessionGetEvents.Output, Variables>.WHERE, column, "=", Variables.SessionId,
          StoredProcedure<UnixSessionGetEventsWithTimestamp, Input, UnixSessionGetEvents.Output, Variables>.AND, timeStampFilter, ">", Variables.TimeStamp,
          StoredProcedure<UnixSessionGetEventsWithTimestamp, Input, UnixSessionGetEvents.Output, Variables>.ORDER_BY, Command.Sequence);

        using(SqlConnection connection = new SqlConnection(connectionString))
        {
          connection.Open();
          using(SqlCommand command = StoredProcedure<UnixSessionGetEventsWithTimestamp, Input, UnixSessionGetEvents.Output, Variables>.CreateCommand(connection, sql))
          {
            // The Int64 timestamp travels as the third Input field and is bound to the TimeStamp
            // variable in the WHERE clause.
            command.Parameters.AddRange(StoredProcedure<UnixSessionGetEventsWithTimestamp, Input, UnixSessionGetEvents.Output, Variables>.Parameters(new Input(sessionId, auditDatabaseId, timestamp)));
            Execute(command);
          }
        }
      }
      catch(SqlException e)
      {
        // Only SQL errors are routed through RaiseError.
        RaiseError(e);
      }
    }
    public struct Input
    {
      [InputMapping(0)] public Guid SessionId;
      [InputMapping(1)] public int AuditDatabaseId;
      [InputMapping(2)] public Int64 TimeStamp;

      public Input(Guid sessionId, int auditDatabaseId, Int64 timestamp)
      {
        this.AuditDatabaseId = auditDatabaseId;
        this.SessionId = sessionId;
        this.TimeStamp = timestamp;
      }
    }
    /// <summary>
    /// Each field is mapped to a Command column by its enum index, and TimeStamp maps to
    /// Command.TimeStamp.
    /// </summary>
    public struct Output
    {
      [ColumnMapping(typeof(Command), (int)Command.Command)] public string CommandString;
      [ColumnMapping(typeof(Command), (int)Command.Sequence)] public Int32 Sequence;
      [ColumnMapping(typeof(Command), (int)Command.Time)] public DateTime Time;
      [ColumnMapping(typeof(Command), (int)Command.Id)] public Int64 Id;
      [ColumnMapping(typeof(Command), (int)Command.TimeStamp)] public Int64 TimeStamp;
    }
    /// <summary>
    /// TimeStamp here is the caller's lower bound, compared with "&gt;", not the Command.TimeStamp
    /// column.
    /// </summary>
    public enum Variables
    {
      [Variable(Direction.Input)] SessionId,
      [Variable(Direction.Input)] AuditDatabaseId,
      [Variable(Direction.Input)] TimeStamp
    }
  }
  #endregion
}
