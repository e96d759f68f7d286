/*
 * Reports whether any audit store row already has the given name and returns the answer as a
 * single boolean out parameter. After the client version check, one IF EXISTS batch sets the
 * Exists output variable to 1 or 0, and the method reads that value back after the command runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Transactions;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
  namespace StoredProcedures
  {
    //
    // Stored procedure class
    //
    public class AuditStoreNameExists : GatewayStoredProcedure<AuditStoreNameExists, AuditStoreNameExists.Input, AuditStoreNameExists.Output, AuditStoreNameExists.Variables>
    {
      //
      // Stored procedure implementation
      //
      // NOTE: Please do not change the declaration of the method attributes as they are important information to deploy the stored procedures to the SQL server correctly.
      //
      [StoredProcedure(ExecuteAs=WellKnownSidType.LocalSystemSid, ExecuteBy="user")]
      public static void StoredProcedure(String clientVersion, String name, out Boolean exists)
      {
        CheckVersion(clientVersion);

        // Both branches assign Exists, so once the batch completes the variable holds either 1 or
        // 0 and is never left NULL.
        String sql = Build(
          "IF EXISTS(SELECT", AuditStore.Name,
            "FROM", typeof(AuditStore),
            "WHERE", AuditStore.Name, EQUALS, Variables.Name,
            ")",
            "SET", Variables.Exists, EQUALS, "1",
            "ELSE",
            "SET", Variables.Exists, EQUALS, "0"
        );

        using (SqlCommand cmd = CreateCommand(sql))
        {
          cmd.Parameters.AddRange(
            Parameters(new Input(name))
            );

          SqlContext.Pipe.ExecuteAndSend(cmd);

          // exists must be assigned before the method returns because it is an out parameter; the
          // following read then takes its value from the output variable.
          exists = false;
          SqlHelper.GetValue(cmd, Variables.Exists, ref exists);

        }
      }


      //
      // Input Mapping
      //
      public struct Input
      {
        [InputMapping(0)]
        public String Name;

        public Input(String name)
        {
          Name = name;

        }
      }
      //
      // Output Mapping
      //
      public struct Output
      {
        /// <summary>
        /// The Bit output maps onto the boolean out parameter, with 1 meaning a row with that name
        /// was found.
        /// </summary>
        [OutputMapping(1, SqlDbType.Bit)]
        public Boolean Exists;


      }

      //
      // Variables
      //
      public enum Variables
      {
        [Variable(Direction.Input)]
        Name,
        [Variable(Direction.Output)]
        Exists

      }
    }
  }
}
