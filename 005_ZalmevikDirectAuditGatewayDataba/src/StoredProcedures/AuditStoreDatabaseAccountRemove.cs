using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// If the specified login is only for Audit Store, remove it from the specified Discovered SQL Server
    /// </summary>
    public class AuditStoreDatabaseAccountRemove
        : GatewayStoredProcedure<
            AuditStoreDatabaseAccountRemove,
            AuditStoreDatabaseAccountRemove.Input,
            AuditStoreDatabaseAccountRemove.Output,
            AuditStoreDatabaseAccountRemove.Variables>
    {
        /// <summary>If the specified login is only for Audit Store, remove it from the specified Discovered SQL Server</summary>
        /// <param name="clientVersion">The version of the assembly invoking this stored procedure</param>
        /// <param name="databaseId">DatabaseId specifying a record in Databases table to locate Discovered SQL Server. ID is retrieved by querying the Databases table based on a combination of CollectorSid, NetworkProtocol, ListenerPortNumber, InstanceName and EndPointUrl. Both CollectorSid and NetworkProtocol are described in this topic</param>
        /// <param name="username">Username can be only one of three types: 1) SQL Login name of Windows NT account 2) SQL Login name 3) Empty string. When Username is an empty string, set IsWindowsAuthentication to true</param>
        /// <param name="count">The number of remove databases. This parameter is an OUPUT parameter:
        /// 0 = remove Audit Store login to the specified Database,
        /// 1 = delete the specified Database because it has become useless according to AuditStoreDatabaseAccountRemove stored procedure,
        /// 2 = invalid AO database ID specified or AG listener specified.
        /// For backward compatibility, the parameter is still exposed</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int databaseId,
            string username,
            out int count)
        {
            // The version check runs before the permission check and before any connection, so a
            // client refused here never reaches the audit store.
            CheckVersion(clientVersion);

            // Removing a login is gated by the same per-database right as adding one. Access to
            // one audit store does not carry over to another.
            if (!CanManageAuditStoreDatabaseSQLLogin(databaseId))
            {
                RaiseUnauthorizedException(
                    "You have no permission to execute AuditStoreDatabaseAccountRemove stored procedure.");
            }

            // Assigned before the try because the catch branch never assigns this out parameter;
            // the caller sees 0 on that path.
            count = 0;

            // Only SqlException is handed to RaiseError; other exceptions propagate unchanged.
            try
            {
                // databaseId only selects the target audit store and is not forwarded. Only the
                // user name and the output count cross to the remote procedure.
                string connectionString = GetAuditStoreDatabaseConnectionString(databaseId);
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // Forwards to DatabaseAccountRemove. Unlike the add path, no
                    // IsWindowsAuthentication flag is sent, only the name.
                    using (SqlCommand linkedCommand = CreateCommand(conn, "DatabaseAccountRemove", true))
                    {
                        // @UserName
                        linkedCommand.Parameters.Add(new SqlParameter("@UserName", username));

                        // @Count
                        SqlParameter countParameter = new SqlParameter(
                            "@Count",
                            System.Data.SqlDbType.Int);
                        // Must be marked Output, or the remote value could not be read back after
                        // ExecuteNonQuery.
                        countParameter.Direction = System.Data.ParameterDirection.Output;
                        linkedCommand.Parameters.Add(countParameter);

                        // execute
                        linkedCommand.ExecuteNonQuery();

                        // output variables
                        SqlHelper.GetValue(linkedCommand, Variables.Count, ref count);
                    }
                }
            }
            catch (SqlException sqlError)
            {
                // If RaiseError returns, count stays at the 0 assigned before the try.
                RaiseError(sqlError);
            }
        }

        /// <summary>Input arguments for the stored procedure</summary>
        public struct Input
        {
            /// <summary>DatabaseId specifying a record in Databases table to locate Discovered SQL Server. ID is retrieved by querying the Databases table based on a combination of CollectorSid, NetworkProtocol, ListenerPortNumber, InstanceName and EndPointUrl. Both CollectorSid and NetworkProtocol are described in this topic</summary>
            [InputMapping(0)]
            public int DatabaseId;

            /// <summary>Username can be only one of three types: 1) SQL Login name of Windows NT account 2) SQL Login name 3) Empty string. When Username is an empty string, set IsWindowsAuthentication to true</summary>
            [InputMapping(1)]
            public string UserName;

            /// <summary>Input arguments for the stored procedure</summary>
            /// <param name="databaseId">DatabaseId specifying a record in Databases table to locate Discovered SQL Server. ID is retrieved by querying the Databases table based on a combination of CollectorSid, NetworkProtocol, ListenerPortNumber, InstanceName and EndPointUrl. Both CollectorSid and NetworkProtocol are described in this topic</param>
            /// <param name="username">Username can be only one of three types: 1) SQL Login name of Windows NT account 2) SQL Login name 3) Empty string. When Username is an empty string, set IsWindowsAuthentication to true</param>
            public Input(int databaseId, string username)
            {
                // InputMapping 0 and 1 match databaseId and username in the StoredProcedure
                // signature, and Output.Count follows at index 2.
                this.DatabaseId = databaseId;
                this.UserName = username;
            }
        }

        /// <summary>Output arguments for the stored procedure</summary>
        public struct Output
        {
            /// <summary>(OUTPUT) The number of remove databases. This parameter is an OUPUT parameter:
            /// 0 = remove Audit Store login to the specified Database,
            /// 1 = delete the specified Database because it has become useless according to AuditStoreDatabaseAccountRemove stored procedure,
            /// 2 = invalid AO database ID specified or AG listener specified.
            /// For backward compatibility, the parameter is still exposed</summary>
            [OutputMapping(2, System.Data.SqlDbType.Int)]
            public int Count;
        }

        /// <summary>Local variable names</summary>
        public enum Variables
        {
            /// <summary>DatabaseId specifying a record in Databases table to locate Discovered SQL Server. ID is retrieved by querying the Databases table based on a combination of CollectorSid, NetworkProtocol, ListenerPortNumber, InstanceName and EndPointUrl. Both CollectorSid and NetworkProtocol are described in this topic</summary>
            [Variable(Direction.Input)]
            DatabaseId,

            /// <summary>Username can be only one of three types: 1) SQL Login name of Windows NT account 2) SQL Login name 3) Empty string. When Username is an empty string, set IsWindowsAuthentication to true</summary>
            [Variable(Direction.Input)]
            UserName,

            /// <summary>(OUTPUT) The number of remove databases</summary>
            [Variable(Direction.Output)]
            Count,
        }
    }
}
