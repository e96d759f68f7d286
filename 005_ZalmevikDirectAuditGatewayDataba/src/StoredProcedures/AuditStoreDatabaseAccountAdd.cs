using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Add a new SQL Login to the specified Discovered SQL Server as Audit Store database
    /// </summary>
    public class AuditStoreDatabaseAccountAdd
        : GatewayStoredProcedure<
            AuditStoreDatabaseAccountAdd,
            AuditStoreDatabaseAccountAdd.Input,
            AuditStoreDatabaseAccountAdd.Output,
            AuditStoreDatabaseAccountAdd.Variables>
    {
        /// <summary>Add a new SQL Login to the specified Discovered SQL Server as Audit Store database</summary>
        /// <param name="clientVersion">The version of the assembly invoking this stored procedure</param>
        /// <param name="databaseId">DatabaseId specifying a record in Databases table to locate Discovered SQL Server. ID is retrieved by querying the Databases table based on a combination of CollectorSid, NetworkProtocol, ListenerPortNumber, InstanceName and EndPointUrl. Both CollectorSid and NetworkProtocol are described in this topic</param>
        /// <param name="username">Username can be only one of three types: 1) SQL Login name of Windows NT account 2) SQL Login name 3) Empty string. When Username is an empty string, set IsWindowsAuthentication to true</param>
        /// <param name="isWindowsAuthentication">Indicates whether the specified Username is a Windows NT account for Windows Authentication</param>
        /// <param name="count">The number of added databases. This parameter is an OUPUT parameter:
        /// 0 = add Audit Store login to an added Database,
        /// 1 = add a new Database,
        /// 2 = invalid AO database ID specified or AG listener specified.
        /// For backward compatibility, the parameter is still exposed</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int databaseId,
            string username,
            bool isWindowsAuthentication,
            out int count)
        {
            // The version check runs before the permission check and before any connection is
            // opened, so a client refused here never causes the audit store to be looked up or
            // contacted.
            CheckVersion(clientVersion);

            // Permission is judged per databaseId, so a caller may be allowed to manage logins on
            // one audit store and refused on another.
            if (!CanManageAuditStoreDatabaseSQLLogin(databaseId))
            {
                RaiseUnauthorizedException(
                    "You have no permission to execute AuditStoreDatabaseAccountAdd stored procedure.");
            }

            // An out parameter must be assigned on every path. Setting it before the try covers
            // the catch branch, which never assigns it, so the caller sees 0 there.
            count = 0;

            // Only SqlException is caught and handed to RaiseError; any other exception leaves the
            // procedure as it is.
            try
            {
                // databaseId only chooses which audit store to connect to. It is not sent to the
                // remote procedure, which works inside its own database.
                string connectionString = GetAuditStoreDatabaseConnectionString(databaseId);
                // The using blocks close the connection and dispose the command even when Open or
                // ExecuteNonQuery throws.
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // Forwards to DatabaseAccountAdd on the audit store. The parameter names added
                    // below must match that procedure's own names.
                    using (SqlCommand linkedCommand = CreateCommand(conn, "DatabaseAccountAdd", true))
                    {
                        // @UserName
                        linkedCommand.Parameters.Add(new SqlParameter("@UserName", username));

                        // @IsWindowsAuthentication
                        linkedCommand.Parameters.Add(new SqlParameter("@IsWindowsAuthentication", isWindowsAuthentication));

                        // @Count
                        SqlParameter countParameter = new SqlParameter(
                            "@Count",
                            System.Data.SqlDbType.Int);
                        // Without the Output direction the parameter would only be sent, and no
                        // value could be read back after the call.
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
                // If RaiseError returns rather than throwing, count keeps the 0 set above.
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

            /// <summary>Indicates whether the specified Username is a Windows NT account for Windows Authentication</summary>
            [InputMapping(2)]
            public bool IsWindowsAuthentication;

            /// <summary>Input arguments for the stored procedure</summary>
            /// <param name="databaseId">DatabaseId specifying a record in Databases table to locate Discovered SQL Server. ID is retrieved by querying the Databases table based on a combination of CollectorSid, NetworkProtocol, ListenerPortNumber, InstanceName and EndPointUrl. Both CollectorSid and NetworkProtocol are described in this topic</param>
            /// <param name="username">Username can be only one of three types: 1) SQL Login name of Windows NT account 2) SQL Login name 3) Empty string. When Username is an empty string, set IsWindowsAuthentication to true</param>
            /// <param name="isWindowsAuthentication">Indicates whether the specified Username is a Windows NT account for Windows Authentication</param>
            public Input(int databaseId, string username, bool isWindowsAuthentication)
            {
                // Field order and InputMapping indexes 0 to 2 follow the StoredProcedure
                // parameters from databaseId onward, and Output.Count takes index 3 after them.
                // Renumber them together if the parameter list changes.
                this.DatabaseId = databaseId;
                this.UserName = username;
                this.IsWindowsAuthentication = isWindowsAuthentication;
            }
        }

        /// <summary>Output arguments for the stored procedure</summary>
        public struct Output
        {
            /// <summary>(OUTPUT) The number of added databases. This parameter is an OUPUT parameter:
            /// 0 = add Audit Store login to an added Database,
            /// 1 = add a new Database,
            /// 2 = invalid AO database ID specified or AG listener specified.
            /// For backward compatibility, the parameter is still exposed</summary>
            [OutputMapping(3, System.Data.SqlDbType.Int)]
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

            /// <summary>Indicates whether the specified Username is a Windows NT account for Windows Authentication</summary>
            [Variable(Direction.Input)]
            IsWindowsAuthentication,

            /// <summary>(OUTPUT) The number of added databases</summary>
            [Variable(Direction.Output)]
            Count,
        }
    }
}
