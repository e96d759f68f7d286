/*
 * Looks up one audit store by its integer id and returns its guid, name, two trusted flags and
 * active database id through out parameters, along with the number of matching rows. After the
 * client version check, every out parameter gets a default. A single SELECT then assigns the row's
 * columns into output variables and stores @@ROWCOUNT. The columns are copied into the outs only
 * when that count is above zero, so an unknown id yields Guid.Empty, an empty name, false flags
 * and zero ids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Transactions;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
  namespace StoredProcedures
  {
    //
    // Stored procedure class
    //
    public class AuditStoreGetById : GatewayStoredProcedure<AuditStoreGetById, AuditStoreGetById.Input, AuditStoreGetById.Output, AuditStoreGetById.Variables>
    {
      //
      // Stored procedure implementation
      //
      // NOTE: Please do not change the declaration of the method attributes as they are important information to deploy the stored procedures to the SQL server correctly.
      //
      [StoredProcedure(ExecuteAs=WellKnownSidType.LocalSystemSid, ExecuteBy="user")]
      public static void StoredProcedure(String clientVersion, Int32 id, out Guid guid, out String name, out Boolean trustedAgentEnabled, out Boolean trustedCollectorEnabled, out Int32 activeDatabaseId, out Int32 count)
      {
        CheckVersion(clientVersion);

        // These defaults are what the caller receives when no row matches, because the reads
        // further down are skipped in that case.
        count = 0;
        guid  = Guid.Empty;
        name = "";
        trustedAgentEnabled = false;
        trustedCollectorEnabled = false;
        activeDatabaseId = 0;

        // A SELECT that assigns to variables sends no result set to the client; it only fills the
        // variables, and @@ROWCOUNT taken directly after it gives the number of rows it processed.
        String sql = Build(
          "SELECT",
          
          List(
          ToSql(Variables.Guid, EQUALS, AuditStore.Guid),
          ToSql(Variables.Name, EQUALS, AuditStore.Name),
          ToSql(Variables.TrustedAgentEnabled, EQUALS, AuditStore.TrustedAgentEnabled),
          ToSql(Variables.TrustedCollectorEnabled, EQUALS, AuditStore.TrustedCollectorEnabled),
          ToSql(Variables.ActiveDatabaseId, EQUALS, AuditStore.ActiveDatabaseId)
          ),
          
          "FROM", typeof(AuditStore), "WHERE", AuditStore.Id, EQUALS, Variables.Id,
          "SET", Variables.Count, "=@@ROWCOUNT"
        );

        using (SqlCommand cmd = CreateCommand(sql))
        {
          cmd.Parameters.AddRange(
            Parameters(new Input(id))
            );

          SqlContext.Pipe.ExecuteAndSend(cmd);

          SqlHelper.GetValue(cmd, Variables.Count, ref count);
          
          // When the count is 0 the SELECT never assigned the variables, so reading them is
          // skipped and the defaults set above remain.
          if (count > 0)
          {
            SqlHelper.GetValue(cmd, Variables.Guid, ref guid);
            SqlHelper.GetValue(cmd, Variables.Name, ref name);
            SqlHelper.GetValue(cmd, Variables.TrustedAgentEnabled, ref trustedAgentEnabled);
            SqlHelper.GetValue(cmd, Variables.TrustedCollectorEnabled, ref trustedCollectorEnabled);
            SqlHelper.GetValue(cmd, Variables.ActiveDatabaseId, ref activeDatabaseId);
          }
        }
      }

      //
      // Input Mapping
      //
      public struct Input
      {
        /// <summary>
        /// Index 0 matches Id's position as the first member of Variables; the output indexes 1 to
        /// 6 follow the remaining members in order.
        /// </summary>
        [InputMapping(0)]
        public Int32 Id;

        public Input(Int32 id)
        {
          Id = id;

        }
      }
      //
      // Output Mapping
      //
      public struct Output
      {
        [OutputMapping(1, SqlDbType.UniqueIdentifier)]
        public Guid Guid;
        [OutputMapping(2, SqlDbType.NVarChar, 64)]
        public String Name;
        [OutputMapping(3, SqlDbType.Bit)]
        public Boolean TrustedAgentEnabled;
        [OutputMapping(4, SqlDbType.Bit)]
        public Boolean TrustedCollectorEnabled;
        [OutputMapping(5, SqlDbType.Int)]
        public Int32 ActiveDatabaseId;
        [OutputMapping(6, SqlDbType.Int)]
        public Int32 Count;


      }

      //
      // Variables
      //
      public enum Variables
      {
        [Variable(Direction.Input)]
        Id,
        [Variable(Direction.Output)]
        Guid,
        [Variable(Direction.Output)]
        Name,
        [Variable(Direction.Output)]
        TrustedAgentEnabled,
        [Variable(Direction.Output)]
        TrustedCollectorEnabled,
        [Variable(Direction.Output)]
        ActiveDatabaseId,
        [Variable(Direction.Output)]
        Count

      }
    }
  }
}
