/*
 * Deletes one collector, identified by SID, from an audit store database through that database's
 * CollectorRemove procedure, and returns how many rows it reported. After the version check, a
 * permission test must pass before any connection is made. The method then connects using the
 * database id, passes the SID, adds one Int output for the count, executes, and reads the count
 * back. Input, Output and Variables map the database id, SID and count onto numbered slots.
 */
using System;
using System.Data;
using System.Data.Sql;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Stored procedure to remove a registered collector from database.
    /// </summary>
    public class AuditStoreDatabaseCollectorRemove :
        GatewayStoredProcedure<AuditStoreDatabaseCollectorRemove, AuditStoreDatabaseCollectorRemove.Input, AuditStoreDatabaseCollectorRemove.Output, AuditStoreDatabaseCollectorRemove.Variables>
    {
        // This procedure will delete a collector row from the audit store database
       [StoredProcedureAttribute(
           ExecuteAs = WellKnownSidType.LocalSystemSid,
           ExecuteBy = "user"   // any login with execute permission can execute this procedure
       )]
       public static void StoredProcedure(
            string clientVersion,            
            int databaseId,
            byte[] collectorSid,
            out int count
          )
       {
           CheckVersion(clientVersion);
           // Access is granted if either CanManageCollector is true or
           // CanManageAuditStoreDatabaseCollector allows this database id. The second check runs
           // only when the first is false, because of short-circuit evaluation.
           if (!CanManageCollector && !CanManageAuditStoreDatabaseCollector(databaseId))
           {
               RaiseUnauthorizedException("You have no permission to execute AuditStoreDatabaseCollectorRemove stored procedure.");
           }
           // count is assigned before the try so the out parameter is set on every return path.
           // The value stays 0 if a SqlException is handled by RaiseError.
           count = 0;
           try
           {
               string connString = GetAuditStoreDatabaseConnectionString(databaseId);

               //execute the store procedure to delete the collector
               using (SqlConnection conn = new SqlConnection(connString))
               {
                   conn.Open();
                   using (SqlCommand command = CreateCommand(conn, "CollectorRemove", true))
                   {
                       // Only the SID is sent to the inner procedure. The database id has already
                       // been used to choose the connection.
                       command.Parameters.Add(new SqlParameter("@CollectorSid", collectorSid));
                       SqlParameter parameter = new SqlParameter("@Count", SqlDbType.Int);
                       parameter.Direction = ParameterDirection.Output;
                       command.Parameters.Add(parameter);

                       //execute store procedure
                       command.ExecuteNonQuery();

                       //set return values
                       SqlHelper.GetValue<int>(command, Variables.Count, ref count);
                   }
               }
           }
           catch (SqlException e)
           {
               // Only SqlException is caught here. Any other exception from the connection or the
               // command propagates unchanged.
               RaiseError(e);
           }
       }

        public struct Input
        {
            [InputMapping((int)Variables.DatabaseId)]
            public int DatabaseId;

            [InputMapping((int)Variables.CollectorSid)]
            public byte[] CollectorSid;

            public Input(int databaseId, byte[] collectorSid)
            {
                DatabaseId = databaseId;
                CollectorSid = collectorSid;
            }
        }

        public struct Output
        {
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// The values 0, 1 and 2 come from declaration order and are cast to int by the mapping
        /// attributes, so the members must keep this order.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            DatabaseId,

            [Variable(Direction.Input)]
            CollectorSid,

            [Variable(Direction.Output)]
            Count,
        }

    }
}
