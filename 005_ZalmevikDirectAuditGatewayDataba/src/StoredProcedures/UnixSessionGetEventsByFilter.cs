/*
 * Returns the commands of one Unix session from an audit store, in sequence order, optionally
 * narrowed by a LIKE pattern on the command text. The client version is checked, and replay
 * permission for the session and audit database is tested, before any connection to the audit
 * store is made. The store's type decides which column holds the session id and whether the
 * timestamp is read from a column or computed from Command.Time, so both store types return the
 * same five columns. Build assembles the SQL text, the Input struct supplies the parameter values,
 * and the finished command is passed to Execute.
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
  public class UnixSessionGetEventsByFilter : GatewayStoredProcedure<UnixSessionGetEventsByFilter, UnixSessionGetEventsByFilter.Input, UnixSessionGetEvents.Output, UnixSessionGetEventsByFilter.Variables>
  {
    [SqlProcedure(Name = "UnixSessionGetEventsByFilter")]
    [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
    public static void StoredProcedure(string clientVersion, Guid sessionId, int auditDatabaseId, string strCommand)
    {
      CheckVersion(clientVersion);
      if(!CanReplayAuditTrail(sessionId, auditDatabaseId))
      {
        RaiseUnauthorizedException("You have no permission to replay this Unix session");
      }
      try
      {
        // Both the connection string and the store type come from auditDatabaseId, and the query
        // runs on a new connection to that store.
        string connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
        AuditStoreDatabaseType dbType = GetAuditStoreDatabaseTypeById(auditDatabaseId);
        // Both branches below overwrite this. Any other store type throws, which is why
        // sqlOfTimeStamp counts as assigned after the if chain.
        object column = Command.SessionId;
        string sqlOfTimeStamp;
        if(dbType == AuditStoreDatabaseType.WindowsAndUnix)
        {
          column = Command.SessionId;
          sqlOfTimeStamp = StoredProcedure<UnixSessionGetEventsByFilter, Input, UnixSessionGetEvents.Output, Variables>.Build(Command.TimeStamp);
        }
        else if(dbType == AuditStoreDatabaseType.Unix)
        {
          column = UCommand.Session_Id;
          // Here the timestamp is computed from Command.Time with DateTimeToBigInt and aliased
          // [TimeStamp], so the result columns match the WindowsAndUnix branch.
          sqlOfTimeStamp = StoredProcedure<UnixSessionGetEventsByFilter, Input, UnixSessionGetEvents.Output, Variables>.Build(StoredProcedure<UnixSessionGetEventsByFilter, Input, UnixSessionGetEvents.Output, Variables>.DateTimeToBigInt(Command.Time), "AS [TimeStamp]");
        }
        else
        {
          // This is a plain Exception, not a SqlException, so the catch below does not route it
          // through RaiseError.
          throw new Exception("Unknown Audit Store type");
        }

        // The query is roughly SELECT Command, Sequence, Time, Id, <timestamp> FROM Command WITH
        // (NOLOCK) WHERE <session column> = SessionId AND Command like isnull(Command, '%') ORDER
        // BY Sequence. A null strCommand becomes '%', and 'ls%' keeps only commands starting with
        // ls.
        string sql = StoredProcedure<UnixSessionGetEventsByFilter, Input, UnixSessionGetEvents.Output, Variables>.Build(
          StoredProcedure<UnixSessionGetEventsByFilter, Input, UnixSessionGetEvents.Output, Variables>.SELECT, StoredProcedure<UnixSessionGetEventsByFilter, Input, UnixSessionGetEvents.Output, Variables>.List(Command.Command, Command.Sequence, Command.Time, Command.Id), ",", sqlOfTimeStamp,
          StoredProcedure<UnixSessionGetEventsByFilter, Input, UnixSessionGetEvents.Output, Variables>.FROM, typeof(Command), "WITH (NOLOCK)", StoredProcedure<UnixSessionGetEventsByFilter, Input, UnixSessionGetEvents.Output, Variables>.WHERE, column, "=", Variables.SessionId,
          StoredProcedure<UnixSessionGetEventsByFilter, Input, UnixSessionGetEvents.Output, Variables>.AND, Command.Command, "like", "isnull(", Variables.Command, ",'%')",
          StoredProcedure<UnixSessionGetEventsByFilter, Input, UnixSessionGetEvents.Output, Variables>.ORDER_BY, Command.Sequence);


        using(SqlConnection connection = new SqlConnection(connectionString))
        {
          connection.Open();
          using(SqlCommand command = StoredProcedure<UnixSessionGetEventsByFilter, Input, UnixSessionGetEvents.Output, Variables>.CreateCommand(connection, sql))
          {
            // The filter text reaches SQL only through these parameters, built from the
            // procedure's own arguments, and never through the Build text.
            command.Parameters.AddRange(StoredProcedure<UnixSessionGetEventsByFilter, Input, UnixSessionGetEvents.Output, Variables>.Parameters(new Input(sessionId, auditDatabaseId, strCommand)));
            Execute(command);
          }
        }
      }
      catch(SqlException e)
      {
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
