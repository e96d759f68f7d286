/*
 * Lists the accounts of one audit store database, which is chosen by its numeric id. The client
 * version is checked first. A connection string is then obtained for that id, and the remote
 * DatabaseAccountList procedure runs through the shared Execute helper. Only a SqlException is
 * passed to RaiseError; any other exception propagates as thrown.
 */
using Zalmevik.DirectAudit.Common.SqlClr;
using System.Data.SqlClient;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreDatabaseAccountList : GatewayStoredProcedure<AuditStoreDatabaseAccountList, AuditStoreDatabaseAccountList.Input, AuditStoreDatabaseAccountList.Output, AuditStoreDatabaseAccountList.Variables>
    {
        #region Stored procedure code

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int databaseId)
        {
            // Runs before the try block, so anything it throws is not passed to RaiseError.
            CheckVersion(clientVersion);

            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(databaseId);
                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();
                    using (SqlCommand sqlCommand = CreateCommand(sqlConnection, "DatabaseAccountList", true))
                    {
                        Execute(sqlCommand);
                    }
                }
            }
            catch (SqlException ex)
            {
                RaiseError(ex);
            }
        }

        #endregion

        #region Nested types

        public struct Input
        {
            /// <summary>
            /// Index 0 is databaseId; clientVersion is left out of the numbering.
            /// </summary>
            [InputMapping(0)]
            public int DatabaseId;

            public Input(int databaseId)
            {
                DatabaseId = databaseId;
            }
        }

        public struct Output
        {
            /// <summary>
            /// These column-mapped fields describe each returned row: an account name, its SID as
            /// raw bytes, and a type string.
            /// </summary>
            [ColumnMapping]
            public string UserName;

            [ColumnMapping]
            public byte[] Sid;

            [ColumnMapping]
            public string Type;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            DatabaseId,
        }

        #endregion
    }
}
