using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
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
    public class AuditStoreNameUpdate : GatewayStoredProcedure<AuditStoreNameUpdate, AuditStoreNameUpdate.Input, AuditStoreNameUpdate.Output, AuditStoreNameUpdate.Variables>
    {
      //
      // Stored procedure implementation
      //
      // NOTE: Please do not change the declaration of the method attributes as they are important information to deploy the stored procedures to the SQL server correctly.
      //
      [StoredProcedure(ExecuteAs=WellKnownSidType.LocalSystemSid, ExecuteBy="user")]
      public static void StoredProcedure(String clientVersion, Int32 id, String name, out Int32 count)
      {
        CheckVersion(clientVersion);

        // Permission is checked for this particular store id before anything is read or changed.
        if ( !CanModifyAuditStoreName(id) )
        {
          RaiseUnauthorizedException("You have no permission to execute AuditStoreNameUpdate stored procedure.");
        }

        count = 0;
        
        //
        // Get old name of audit store to do an exclusive update on Audit Role.
        //

        string oldName = AuditStoreGetByIdV3.ExecuteNonQuery("context connection=true", new AuditStoreGetByIdV3.Input(id)).Name;

        // Single quotes are doubled because both names are pasted into SQL string literals below
        // rather than passed as parameters. For example, a'b becomes a''b.
        string escapedOldName = EscapeSqlLiteral(oldName);
        string escapedName = EscapeSqlLiteral(name);

        //
        // Exclusive update is based on SQL string comparation. Here we construct 
        // the raw predefined role definition strings that contain the audit store name in 
        // the auditstore collection. With this manner, we can make database level comparation.
        // 

        string oldNameDefinition = string.Format(CultureInfo.InvariantCulture, "N'{0}=\"{1}\"'", "auditstore", escapedOldName);
        // For the name Store1 this gives the literal N'auditstore="Store1"', prefix and outer quotes included.
        // A role matches only if its whole Definition equals this text.
        string newNameDefinition = string.Format(CultureInfo.InvariantCulture, "N'{0}=\"{1}\"'", "auditstore", escapedName);

        //
        // Do the update in a transaction so that both updates on AuditRole and AuditStore must be committed or rollback altogether.
        //
        using (TransactionScope txScope = new TransactionScope(TransactionScopeOption.Required))
        {
          // The connection is opened inside the scope, so the role update and the store update
          // commit or roll back together.
          using (SqlConnection sqlConnection = new SqlConnection("context connection=true"))
          {
            sqlConnection.Open();

            //
            // Cascade update Audit Roles
            //

            String sqlCommand = Build(

              "UPDATE",
              typeof(AuditRole),
              "SET",
              AuditRole.Name, "= REPLACE(", AuditRole.Name, ", ", string.Format("N'{0}', N'{1}'),", escapedOldName, escapedName),
              AuditRole.Description, "= REPLACE(", AuditRole.Description, ", ", string.Format("N'{0}', N'{1}'),", escapedOldName, escapedName),
              AuditRole.Definition, EQUALS, newNameDefinition,
              "WHERE",
              AuditRole.IsPredefined, "= 1",
              "AND",
              AuditRole.Definition, EQUALS, oldNameDefinition,


              "UPDATE",
              typeof(AuditStore),
              "SET",
              AuditStore.Name, EQUALS, Variables.Name,
              "WHERE",
              AuditStore.Id, EQUALS, Variables.Id,
              "SET",
              Variables.Count, "=@@ROWCOUNT"
            );
          
            // Roles are updated only when they are predefined and their Definition exactly matches
            // the old-name definition. REPLACE then swaps every occurrence of the old name in Name
            // and Description. @@ROWCOUNT is read right after the store UPDATE, so count covers
            // store rows only, not role rows.
            using (SqlCommand cmd = CreateCommand(sqlConnection, sqlCommand))
            {
              // The store row gets the new name through the Name parameter. Only the role updates
              // use the escaped literals.
              cmd.Parameters.AddRange(
                  Parameters(new Input(id, name)).DefineReferenceTableColumn(Variables.Name, AuditStore.Name)
                  );

              SqlContext.Pipe.ExecuteAndSend(cmd);

              SqlHelper.GetValue(cmd, Variables.Count, ref count);
            }

            // This is reached only if the batch did not throw. If the scope is disposed without
            // it, both updates roll back.
            txScope.Complete();
          }
        }
        

        // Replica refresh is flagged after the commit, and only if a store row was actually
        // renamed.
        if ( count > 0 )
        {
          //
          // If this audit store is the upstream of a replication,
          // update the timestamp of InstallationLastUpdateTime.
          //
          List<AuditStoreDatabaseList.Output> inboundDBList = new List<AuditStoreDatabaseList.Output>( AuditStoreDatabaseList.Execute("context connection=true", new AuditStoreDatabaseList.Input(id)) );
          // One replication database is enough, and SetInstallationLastUpdate is called once
          // whatever the list length.
          if ( inboundDBList.Count > 0 )
          {
            // Has at least one replication database
            SetInstallationLastUpdate();
          }
        }//check whether it's the upstream of a replication
      }

      //
      // Doubles single quotes so a value can be placed inside a SQL string literal.
      //
      private static string EscapeSqlLiteral(string value)
      {
        // A null value is returned unchanged, and string.Format renders null as empty text.
        return value == null ? value : value.Replace("'", "''");
      }

      //
      // Input Mapping
      //
      public struct Input
      {
        [InputMapping(0)]
        public Int32 Id;
        [InputMapping(1)]
        public String Name;

        public Input(Int32 id, String name)
        {
          Id = id;
          Name = name;

        }
      }
      //
      // Output Mapping
      //
      public struct Output
      {
        [OutputMapping(2, SqlDbType.Int)]
        public Int32 Count;


      }

      //
      // Variables
      //
      public enum Variables
      {
        [Variable(Direction.Input)]
        Id,
        [Variable(Direction.Input)]
        Name,
        [Variable(Direction.Output)]
        Count

      }
    }
  }
}
