using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Defines parameters used by OutgoingAccountCredentialsGet stored procedure.
    /// </summary>
    public class OutgoingAccountCredentialsGet : GatewayStoredProcedure<OutgoingAccountCredentialsGet, OutgoingAccountCredentialsGet.Input, OutgoingAccountCredentialsGet.Output, OutgoingAccountCredentialsGet.Variables>
    {
        /// <summary>
        /// Defines output parameters of stored procedure OutgoingAccountCredentialsGet.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Indicates the value of IsWindowsAuthentication system property or @count<= 0 if OutgoingAccountCredentialsGet failed.
            /// </summary>
            [OutputMapping(0, SqlDbType.Bit)]
            public bool IsWindowsAuthentication;

            /// <summary>
            /// Indicates the value of UserName system property or @count <= 0 if OutgoingAccountCredentialsGet failed.
            /// </summary>
            [OutputMapping(1, SqlDbType.NVarChar, 1024)]
            public string UserName;

            /// <summary>
            /// Indicates the value of Password system property or @count <= 0 if OutgoingAccountCredentialsGet failed.
            /// </summary>
            [MaskTraceValue]
            [OutputMapping(2, SqlDbType.NVarChar, 1024)]
            public string Password;

            /// <summary>
            /// Indicates the value of Sid system property or @count <= 0 if OutgoingAccountCredentialsGet failed.
            /// </summary>
            [OutputMapping(3, SqlDbType.VarBinary, 85)]
            public byte[] UserSid;

            /// <summary>
            /// Indicates the number of system properties loaded.
            /// </summary>
            [OutputMapping(4, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Defines variables used by stored procedures OutgoingAccountCredentialsGet.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// Indicates OutgoingAccountCredentialsGet by Windows authentication or SQL authentication.
            /// </summary>
            [Variable(Direction.Output)]
            IsWindowsAuthentication,

            /// <summary>
            /// Indicates the user name.
            /// </summary>
            [Variable(Direction.Output)]
            UserName,

            /// <summary>
            /// Indicates the password.
            /// </summary>
            [Variable(Direction.Output)]
            Password,

            /// <summary>
            /// Indicates the user sid.
            /// </summary>
            [Variable(Direction.Output)]
            UserSid,

            /// <summary>
            /// Indicates the count.
            /// </summary>
            [Variable(Direction.Output)]
            Count
        }

        /// <summary>
        /// Reads account information from gateway system table.
        /// </summary>
        public static void StoredProcedure(
            string clientVersion,
            out bool isWindowsAuthentication,
            out string username,
            out string password,
            out byte[] userSid,
            out int count)
        {
            CheckVersion(clientVersion);
            // Count adds up @@ROWCOUNT after each of the three reads, so it is 0 to 3 when each
            // property has at most one row. Each SET must follow its read directly, because any
            // statement in between resets @@ROWCOUNT.
            var sql = StoredProcedure<OutgoingAccountCredentialsGet, Input, Output, Variables>.Build(
                BuildGetSystemProperty(SystemPropertyItem.IsWindowsAuthentication, Variables.IsWindowsAuthentication),
                "SET", Variables.Count, "= @@ROWCOUNT",
                BuildGetSystemProperty(SystemPropertyItem.UserName, Variables.UserName),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildGetSystemProperty(SystemPropertyItem.Password, Variables.Password, init: null, encrypt: true),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT"
                );
            using (SqlCommand command = StoredProcedure<OutgoingAccountCredentialsGet, Input, Output, Variables>.CreateCommand(sql))
            {
                command.Parameters.AddRange(StoredProcedure<OutgoingAccountCredentialsGet, Input, Output, Variables>.Parameters());
                SqlContext.Pipe.ExecuteAndSend(command);

                // The out parameter is given a value before being passed by ref. The branch below
                // treats 0 as nothing loaded.
                count = 0;
                SqlHelper.GetValue<int>(command, Variables.Count, ref count);
                // Finding any one property counts as success. If only the flag row exists, count
                // is 1, and the SQL-authentication branch may return empty name and password.
                if (count > 0)
                {
                    // This defaults to Windows authentication, and the stored flag overrides the
                    // default when it is read.
                    isWindowsAuthentication = true;
                    SqlHelper.GetValue(command, Variables.IsWindowsAuthentication, ref isWindowsAuthentication);
                    if (isWindowsAuthentication)
                    {
                        // Under Windows authentication the stored user name and password are
                        // ignored. The identity is the SQL Server instance's service account, and
                        // the password is always empty.
                        username = SqlInstance.Current.ServiceAccountName;
                        userSid = SqlInstance.Current.ServiceAccountSid;
                        password = string.Empty;
                    }
                    else
                    {
                        username = string.Empty;
                        password = string.Empty;
                        SqlHelper.GetValue(command, Variables.UserName, ref username);
                        // The password is read without the length validation that applies to the
                        // user name.
                        SqlHelper.GetValue(command, Variables.Password, ref password, validateLength: false);
                        // SQL authentication returns no SID.
                        userSid = null;
                    }
                    // Any success is reduced to 1, so callers only ever see 1 or 0, never the raw
                    // 1 to 3.
                    count = 1;
                }
                else
                {
                    // On failure the outputs take the Windows-authentication shape with empty
                    // values. Count 0 tells the caller to ignore them.
                    isWindowsAuthentication = true;
                    username = string.Empty;
                    password = string.Empty;
                    userSid = null;
                    count = 0;
                }
            }
        }
        public struct Input { }
    }
}
