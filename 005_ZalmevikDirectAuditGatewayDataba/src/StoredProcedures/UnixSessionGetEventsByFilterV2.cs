/*
 * Returns the commands of one Unix session from an audit store in sequence order, optionally
 * filtered by a LIKE pattern, like the non-V2 procedure but with a sixth result column. Version
 * and replay permission are checked before the store's connection string and type are looked up.
 * The store type picks the session-id column and the timestamp expression. The query is first
 * built with a literal 0 as the sixth column, then rebuilt for WindowsAndUnix stores to read
 * Command.IsSkipped there. Parameters come from the Input struct, and the command is passed to
 * Execute.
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
  public class UnixSessionGetEventsByFilterV2 : GatewayStoredProcedure<UnixSessionGetEventsByFilterV2, UnixSessionGetEventsByFilterV2.Input, UnixSessionGetEventsV2.Output, UnixSessionGetEventsByFilterV2.Variables>
  {
    [SqlProcedure(Name = "UnixSessionGetEventsByFilterV2")]
    [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
    public static void StoredProcedure(string clientVersion, Guid sessionId, int auditDatabaseId, string strCommand)
    {
      CheckVersion(clientVersion);
      // Permission is tested per session and audit database before anything is read from the
      // store.
      if(!CanReplayAuditTrail(sessionId, auditDatabaseId))
      {
        RaiseUnauthorizedException("You have no permission to replay this Unix session");
      }
      try
      {
        string connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
        AuditStoreDatabaseType dbType = GetAuditStoreDatabaseTypeById(auditDatabaseId);
        // Both branches overwrite this. Any other store type throws, so sqlOfTimeStamp is always
        // assigned once the if chain completes.
        object column = Command.SessionId;
        string sqlOfTimeStamp;
        if(dbType == AuditStoreDatabaseType.WindowsAndUnix)
        {
          column = Command.SessionId;
          sqlOfTimeStamp = StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.Build(Command.TimeStamp);
        }
        else if(dbType == AuditStoreDatabaseType.Unix)
        {
          column = UCommand.Session_Id;
          // For Unix stores the timestamp is computed from Command.Time with DateTimeToBigInt and
          // aliased [TimeStamp], so it lines up with the stored column used for WindowsAndUnix.
          sqlOfTimeStamp = StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.Build(StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.DateTimeToBigInt(Command.Time), "AS [TimeStamp]");
        }
        else
        {
          // This is a plain Exception rather than a SqlException, so it skips RaiseError and
          // propagates as is.
          throw new Exception("Unknown Audit Store type");
        }

        string sql = null;
        // This default query is used unchanged for Unix stores. The ", 0" after the timestamp
        // fills the sixth column with a constant, giving these rows the same shape as the
        // IsSkipped variant. A null strCommand falls back to '%' through isnull.
        sql = StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.Build(
          StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.SELECT, StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.List(Command.Command, Command.Sequence, Command.Time, Command.Id), ",", sqlOfTimeStamp, ", 0",
          StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.FROM, typeof(Command), "WITH (NOLOCK)", StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.WHERE, column, "=", Variables.SessionId,
          StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.AND, Command.Command, "like", "isnull(", Variables.Command, ",'%')",
          StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.ORDER_BY, Command.Sequence);

        // WindowsAndUnix stores replace the whole query, and only the sixth select item differs.
        // Any change to FROM, WHERE or ORDER BY must therefore be made in both Build calls.
        if(dbType == AuditStoreDatabaseType.WindowsAndUnix)
        {
          sql = StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.Build(
           StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.SELECT, StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.List(Command.Command, Command.Sequence, Command.Time, Command.Id), ",", sqlOfTimeStamp, ",", Command.IsSkipped,
           StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.FROM, typeof(Command), "WITH (NOLOCK)", StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.WHERE, column, "=", Variables.SessionId,
           StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.AND, Command.Command, "like", "isnull(", Variables.Command, ",'%')",
           StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.ORDER_BY, Command.Sequence);
        }

        using(SqlConnection connection = new SqlConnection(connectionString))
        {
          connection.Open();
          using(SqlCommand command = StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.CreateCommand(connection, sql))
          {
            // Parameter values come from Input, so strCommand reaches the LIKE only as a parameter
            // and never as SQL text.
            command.Parameters.AddRange(StoredProcedure<UnixSessionGetEventsByFilterV2, Input, UnixSessionGetEventsV2.Output, Variables>.Parameters(new Input(sessionId, auditDatabaseId, strCommand)));
            Execute(command);
          }
        }
      }
      catch(SqlException e)
      {
        // Only SqlException is routed through RaiseError; other exceptions pass through unchanged.
        RaiseError(e);
      }
    }
    public struct Input
    {
      [InputMapping(0)] public Guid SessionId;
      [InputMapping(1)] public int AuditDatabaseId;
      [InputMapping(2)] public string Command;

      public Input(Guid sessionId, int auditDatabaseId, string command)
      {
        this.AuditDatabaseId = auditDatabaseId;
        this.SessionId = sessionId;
        this.Command = command;
      }
    }
    public enum Variables
    {
      [Variable(Direction.Input)] SessionId,
      [Variable(Direction.Input)] AuditDatabaseId,
      [Variable(Direction.Input)] Command
    }
  }
  #endregion
}
