/*
 * Inserts one audit store row from the caller's settings and returns the new row's identity and
 * the affected row count through out parameters. The client version check and the audit-store-list
 * permission test both run before any SQL is built. Build assembles the INSERT text from
 * AuditStore columns and Variables members. Input supplies the values of the input variables, and
 * Output describes the two integer results read back after the command runs. Each InputMapping and
 * OutputMapping index equals the position of the same-named member in Variables.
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
    public class AuditStoreAddV4 : GatewayStoredProcedure<AuditStoreAddV4, AuditStoreAddV4.Input, AuditStoreAddV4.Output, AuditStoreAddV4.Variables>
    {
      //
      // Stored procedure implementation
      //
      // NOTE: Please do not change the declaration of the method attributes as they are important information to deploy the stored procedures to the SQL server correctly.
      //
      [StoredProcedure(ExecuteAs=WellKnownSidType.LocalSystemSid, ExecuteBy="user")]
      public static void StoredProcedure(String clientVersion, Guid guid, String name, Boolean trustedAgentEnabled, Boolean trustedCollectorEnabled, Boolean isReportingEnabled, Boolean agentSiteAffinity, out Int32 id, out Int32 count)
      {
        // The version check runs ahead of the permission test and before any SQL is assembled.
        CheckVersion(clientVersion);


        if ( !CanManageAuditStoreList )
        {
          RaiseUnauthorizedException("You have no permission to execute AuditStoreAddV4 stored procedure.");
        }

        // Both outs start at zero, and zero is what the caller gets back when the insert reports
        // no rows; C# also requires out parameters to be assigned before a normal return.
        id = 0;
        count = 0;

        // @@ROWCOUNT is captured in the statement straight after the INSERT and before
        // SCOPE_IDENTITY(), because any later SET statement would reset it. ActiveDatabaseId is
        // written as the literal 0 rather than taken from a variable.
        String sql = Build(
          "INSERT INTO", typeof(AuditStore),
          "(",
          List(
            AuditStore.Guid,
            AuditStore.Name,
            AuditStore.TrustedAgentEnabled,
            AuditStore.TrustedCollectorEnabled,
            AuditStore.ActiveDatabaseId,
            AuditStore.IsReportingEnabled,
            AuditStore.AgentSiteAffinity
          ),
          ")",
          "VALUES",
          "(",
          List(
            Variables.Guid,
            Variables.Name,
            Variables.TrustedAgentEnabled,
            Variables.TrustedCollectorEnabled,
            0, //Cannot set active database id yet.
            Variables.IsReportingEnabled,
            Variables.AgentSiteAffinity
          ),
          ")",
          "SET", Variables.Count, "=@@ROWCOUNT",
          "SET", Variables.Id, "=SCOPE_IDENTITY()"
        );

        using (SqlCommand cmd = CreateCommand(sql))
        {
          // Name is linked to the AuditStore.Name column through DefineReferenceTableColumn, while
          // the other input variables take their values from the Input struct.
          cmd.Parameters.AddRange(
            Parameters(new Input(guid, name, trustedAgentEnabled, trustedCollectorEnabled, isReportingEnabled, agentSiteAffinity)).DefineReferenceTableColumn(Variables.Name, AuditStore.Name)
            );

          SqlContext.Pipe.ExecuteAndSend(cmd);

          SqlHelper.GetValue(cmd, Variables.Count, ref count);
          // Id is read only when at least one row was inserted; with a count of 0 it keeps the 0
          // assigned above.
          if ( count > 0 )
          {
            SqlHelper.GetValue(cmd, Variables.Id, ref id);
          }
        }
      }

      //
      // Input Mapping
      //
      public struct Input
      {
        [InputMapping(0)]
        public Guid Guid;
        [InputMapping(1)]
        public String Name;
        [InputMapping(2)]
        public Boolean TrustedAgentEnabled;
        [InputMapping(3)]
        public Boolean TrustedCollectorEnabled;
        [InputMapping(5)]
        public Boolean IsReportingEnabled;
        [InputMapping(6)]
        public Boolean AgentSiteAffinity;

        public Input(Guid guid, String name, Boolean trustedAgentEnabled, Boolean trustedCollectorEnabled, Boolean isReportingEnabled, Boolean agentSiteAffinity)
        {
          Guid = guid;
          Name = name;
          TrustedAgentEnabled = trustedAgentEnabled;
          TrustedCollectorEnabled = trustedCollectorEnabled;
          IsReportingEnabled = isReportingEnabled;
          AgentSiteAffinity = agentSiteAffinity;

        }
      }
      //
      // Output Mapping
      //
      public struct Output
      {
        /// <summary>
        /// Index 4 lies between the input indexes because Id is the fifth member of Variables, and
        /// Count is the eighth.
        /// </summary>
        [OutputMapping(4, SqlDbType.Int)]
        public Int32 Id;
        [OutputMapping(7, SqlDbType.Int)]
        public Int32 Count;


      }

      //
      // Variables
      //
      public enum Variables
      {
        /// <summary>
        /// Direction marks which members carry values in from Input and which carry results out
        /// through Output.
        /// </summary>
        [Variable(Direction.Input)]
        Guid,
        [Variable(Direction.Input)]
        Name,
        [Variable(Direction.Input)]
        TrustedAgentEnabled,
        [Variable(Direction.Input)]
        TrustedCollectorEnabled,
        [Variable(Direction.Output)]
        Id,
        [Variable(Direction.Input)]
        IsReportingEnabled,
        [Variable(Direction.Input)]
        AgentSiteAffinity,
        [Variable(Direction.Output)]
        Count

      }
    }
  }
}
