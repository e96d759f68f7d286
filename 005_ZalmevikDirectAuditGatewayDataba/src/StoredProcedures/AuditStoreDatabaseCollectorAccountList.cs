/*
 * Lists the collector and monitor accounts of one audit store database by running that database's
 * own CollectorAccountList procedure. StoredProcedure checks the client version, builds a
 * connection string from the database id, opens a connection, and passes a command with no added
 * parameters to Execute. Output describes the three columns of each row: user name, SID bytes and
 * type. Input and Variables tie the single database id to its variable slot.
 */
using System;
using System.Data.Sql;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures;
using Zalmevik.DirectAudit.Common;
using System.Security;
using System.Security.Cryptography;
using System.Data.SqlClient;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	/// <summary>
	/// Stored procedure to list all local collector/monitor accounts
	/// </summary>
	public class AuditStoreDatabaseCollectorAccountList :
        GatewayStoredProcedure<AuditStoreDatabaseCollectorAccountList, AuditStoreDatabaseCollectorAccountList.Input, AuditStoreDatabaseCollectorAccountList.Output, AuditStoreDatabaseCollectorAccountList.Variables>
	{
        [StoredProcedureAttribute(
            ExecuteAs = WellKnownSidType.LocalSystemSid,
            ExecuteBy = "user"	 // any user with that can login can execute this procedure.
        )]
        public static void StoredProcedure(
            string clientVersion,
            int databaseId)
		{
			CheckVersion(clientVersion);
            try
            {
                // The database id only selects which database to connect to. It is not passed on
                // as a parameter of the inner procedure.
                string connString = GetAuditStoreDatabaseConnectionString(databaseId);

                using (SqlConnection conn = new SqlConnection(connString))
                {
                    // The connection is opened before the command is created, because a command
                    // cannot execute on a closed connection.
                    conn.Open();
                    using (SqlCommand command = CreateCommand(conn, "CollectorAccountList", true))
                    {
                        Execute(command);
                    }
                }
            }
            catch (SqlException e)
            {
                // Only SqlException is caught and passed to RaiseError. Any other exception type
                // leaves the method uncaught.
                RaiseError(e);
            }
        }

        public struct Input
        {
            [InputMapping((int)Variables.DatabaseId)]
            public int DatabaseId;

            public Input(int databaseId)
            {
                DatabaseId = databaseId;
            }
        }

        public struct Output
        {
            [ColumnMapping]
            public string UserName;

            [ColumnMapping]
            public byte[] Sid;

            [ColumnMapping]
            public string Type;
        }

        /// <summary>
        /// Members are numbered from 0 in declaration order, and InputMapping casts them to int.
        /// Reordering the members changes which slot each field maps to.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            DatabaseId,
        }
	}
}
