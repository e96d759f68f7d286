/*
 * Deletes every row belonging to one session across the audit tables and reports how many Session
 * rows were removed. One T-SQL batch is assembled in a StringBuilder. Five bulky tables are
 * emptied first in fixed-size chunks outside any transaction, then Session, Status and WashSession
 * are deleted together inside a transaction with TRY/CATCH. Only the Session delete feeds Count,
 * which is passed back as an output parameter.
 */
namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using System.Text;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;

    public class DeleteSession : AuditDatabaseStoredProcedure<DeleteSession, DeleteSession.Input, DeleteSession.Output, DeleteSession.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,
            [Variable(Direction.Output)]
            Count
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

        public struct Output
        {
            [OutputMapping(1, SqlDbType.Int)]
            public int Count;
        }

        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, out int count)
        {
            CheckVersion(clientVersion);

            // count is assigned up front because it is an out parameter; it is overwritten from
            // @Count after the batch runs.
            count = 0;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("DECLARE @id UNIQUEIDENTIFIER");
            sb.AppendLine("DECLARE @flag INT");
            
            //
            // delete [RawData]
            //
            sb.AppendLine(" SET @id =  @SessionId ");
            // The row count is taken WITH(NOLOCK) once and then used as a counter: each pass
            // deletes up to the batch size and subtracts it, so the loop runs once per started
            // chunk. With 12,000 RawData rows and chunks of 5000, @flag goes 12000, 7000, 2000,
            // -3000, giving three deletes; the count is not rechecked between passes.
            sb.AppendLine(" SET @flag = (SELECT COUNT(*) FROM  [RawData]  WITH(NOLOCK) WHERE  [RawData].[SessionId]  =@id) ");
            sb.AppendLine("WHILE (@flag > 0)");
            sb.AppendLine("BEGIN");
            sb.AppendLine(" DELETE TOP(5000) FROM  [RawData]  WHERE  [RawData].[SessionId]  =@id ");
            sb.AppendLine("SET @flag = @flag - 5000");
            sb.AppendLine("END");

            //
            // delete [snapshot]
            //
            sb.AppendLine(" SET @flag = (SELECT COUNT(*) FROM  [Snapshot]  WITH(NOLOCK) WHERE  [Snapshot].[SessionId]  =@id) ");
            sb.AppendLine("WHILE (@flag > 0)");
            sb.AppendLine("BEGIN");
            // Snapshot and WashData use chunks of 500 and Command uses 1000. By the same counting
            // rule, 1,200 Snapshot rows take three passes (1200, 700, 200, -300).
            sb.AppendLine(" DELETE TOP(500) FROM  [Snapshot]  WHERE  [Snapshot].[SessionId]  =@id ");
            sb.AppendLine("SET @flag = @flag - 500");
            sb.AppendLine("END");

            //
            // delete [Command]
            //
            sb.AppendLine(" SET @flag = (SELECT COUNT(*) FROM  [Command]  WITH(NOLOCK) WHERE  [Command].[SessionId]  =@id) ");
            sb.AppendLine("WHILE (@flag > 0)");
            sb.AppendLine("BEGIN");
            sb.AppendLine(" DELETE TOP(1000) FROM  [Command]  WHERE  [Command].[SessionId]  =@id ");
            sb.AppendLine("SET @flag = @flag - 1000");
            sb.AppendLine("END");

            //
            // delete [washevent]
            //
            sb.AppendLine(" SET @flag = (SELECT COUNT(*) FROM  [WashEvent]  WITH(NOLOCK) WHERE  [WashEvent].[SessionId]  =@id) ");
            sb.AppendLine("WHILE (@flag > 0)");
            sb.AppendLine("BEGIN");
            sb.AppendLine(" DELETE TOP(5000) FROM  [WashEvent]  WHERE  [WashEvent].[SessionId]  =@id ");
            sb.AppendLine("SET @flag = @flag - 5000");
            sb.AppendLine("END");

            //
            // delete [washdata]
            //
            sb.AppendLine(" SET @flag = (SELECT COUNT(*) FROM  [WashData]  WITH(NOLOCK) WHERE  [WashData].[SessionId]  =@id) ");
            sb.AppendLine("WHILE (@flag > 0)");
            sb.AppendLine("BEGIN");
            sb.AppendLine(" DELETE TOP(500) FROM  [WashData]  WHERE  [WashData].[SessionId]  =@id ");
            sb.AppendLine("SET @flag = @flag - 500");
            sb.AppendLine("END");

            //
            // delete others
            //
            sb.AppendLine(" SET  @Count  = 0 ");
            // Only these three deletes are atomic. The chunked deletes above are not part of this
            // transaction, so a failure here does not undo them.
            sb.AppendLine("BEGIN TRANSACTION");
            sb.AppendLine("BEGIN TRY");
            sb.AppendLine(" DELETE FROM  [Session]  WHERE  [Session].[SessionId]  =  @SessionId ");
            // @Count captures @@ROWCOUNT straight after the Session delete, before the next DELETE
            // resets it.
            sb.AppendLine(" SET  @Count  = @@ROWCOUNT ");
            sb.AppendLine(" DELETE FROM  [Status]  WHERE  [Status].[SessionId]  =  @SessionId ");
            sb.AppendLine(" DELETE FROM  [WashSession]  WHERE  [WashSession].[SessionId]  =  @SessionId ");
            sb.AppendLine("COMMIT TRANSACTION");            
            sb.AppendLine("END TRY");
            sb.AppendLine("BEGIN CATCH");            
            // On failure the transaction is rolled back, @Count goes back to 0 and RethrowError is
            // executed.
            sb.AppendLine("ROLLBACK TRANSACTION");
            sb.AppendLine(" SET  @Count  = 0 ");
            sb.AppendLine("EXEC RethrowError");
            sb.AppendLine("END CATCH");
            string query = sb.ToString();

            // Parameters are added by hand here, with @SessionId as input and @Count as output.
            // @id in the batch is a local copy of @SessionId used by the chunked deletes.
            using (SqlCommand command = CreateCommand(query))
            {
                //
                // Add Parameters
                //
                command.Parameters.AddRange(new SqlParameter[] {
                    InputParameter("@SessionId", typeof(Guid), sessionId),
                    OutputParameter("@Count", SqlDbType.Int, 0),
                });

                //
                // Execute command
                //
                SqlContext.Pipe.ExecuteAndSend(command);

                //
                // Get OUTPUT values
                //
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }
    }
}
