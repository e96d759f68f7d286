using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Defines parameters used by stored procedure OutgoingAccountSet.
    /// </summary>
    public class OutgoingAccountSet : GatewayStoredProcedure<OutgoingAccountSet, OutgoingAccountSet.Input, OutgoingAccountSet.Output, OutgoingAccountSet.Variables>
    {
        /// <summary>
        /// Defines input parameters of stored procedure OutgoingAccountSet.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Indicates the OutgoingAccountSet by Windows authentication or SQL authentication.
            /// </summary>
            [InputMapping(0)]
            public bool IsWindowsAuthentication;

            /// <summary>
            /// Indicates the user name.
            /// </summary>
            [InputMapping(1)]
            public string UserName;

            /// <summary>
            /// Indicates the password.
            /// </summary>
            [MaskTraceValue]
            [InputMapping(2)]
            public string Password;

            /// <summary>
            /// Constructs a new instance of Input structure.
            /// </summary>
            public Input(
                bool isWindowsAuthentication, 
                string username, 
                string password)
            {
                this.IsWindowsAuthentication = isWindowsAuthentication;
                this.UserName = username;
                this.Password = password;
            }
        }

        /// <summary>
        /// Defines output parameters of stored procedure OutgoingAccountSet.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Indicates number of system properties updated or @count <> 3 if OutgoingAccountSet failed.
            /// </summary>
            [OutputMapping(3, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Defines variables used by stored procedures OutgoingAccountSet.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// Indicates the OutgoingAccountSet by Windows authentication or SQL authentication.
            /// </summary>
            [Variable(Direction.Input)]
            IsWindowsAuthentication,

            /// <summary>
            /// Indicates the user name.
            /// </summary>
            [Variable(Direction.Input)]
            UserName,

            /// <summary>
            /// Indicates the password.
            /// </summary>
            [Variable(Direction.Input)]
            Password,

            /// <summary>
            /// Indicates the count.
            /// </summary>
            [Variable(Direction.Output)]
            Count
        }

        /// <summary>
        /// Writes account information to gateway system table.
        /// </summary>
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            bool isWindowsAuthentication,
            string username,
            string password,
            out int count)
        {
            CheckVersion(clientVersion);
            using (var connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                // The trace shows an equivalent exec statement with the password replaced by
                // asterisks, so the real password never reaches the trace. The context connection
                // is opened only for this and is disposed right after.
                SqlTrace.Trace(
                    connection, 
                    "declare @p4 int\r\nset @p4=NULL\r\nexec OutgoingAccountSet @isWindowsAuthentication={0},@username=N'{1}',@password=N'{2}',@count=@p4 output\r\nselect @p4",
                    isWindowsAuthentication,
                    username,
                    "****************");
            }            

            // Writing the outgoing account requires permission to manage SQL logins.
            if (!CanManageSQLLogin)
            {
                RaiseUnauthorizedException("You have no permission to execute OutgoingAccountSet stored procedure.");
            }

            // With Windows authentication, empty strings are written over any user name and
            // password stored from an earlier SQL-authentication setting.
            if (isWindowsAuthentication)
            {
                username = String.Empty;
                password = String.Empty;
            }

            {
                // Valid is true only for SQL authentication. The password is encrypted only then,
                // and the empty Windows-authentication password is stored as given.
                bool valid = (!isWindowsAuthentication);
                // Each write adds its @@ROWCOUNT to Count, so 3 means all three properties were
                // written. Each SET must directly follow its write.
                string sql = StoredProcedure<OutgoingAccountSet, Input, Output, Variables>.Build(
                    BuildSetSystemProperty(SystemPropertyItem.IsWindowsAuthentication, Variables.IsWindowsAuthentication),
                    "SET", Variables.Count, "=@@ROWCOUNT",
                    BuildSetSystemProperty(SystemPropertyItem.UserName, Variables.UserName),
                    "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                    BuildSetSystemProperty(SystemPropertyItem.Password, Variables.Password, init: null, encrypt: valid),
                    "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT"
                    );
                using (SqlCommand command = StoredProcedure<OutgoingAccountSet, Input, Output, Variables>.CreateCommand(sql))
                {
                    command.Parameters.AddRange(StoredProcedure<OutgoingAccountSet, Input, Output, Variables>.Parameters(new Input(
                        isWindowsAuthentication, username, password
                        )));
                    SqlContext.Pipe.ExecuteAndSend(command);

                    count = 0;
                    SqlHelper.GetValue<int>(command, Variables.Count, ref count);
                    // Exactly 3 is required. A partial result such as 2 is reported as failure
                    // (0), and any other value also becomes 0.
                    if (count == 3)
                    {
                        count = 1;
                    }
                    else
                    {
                        count = 0;
                    }
                }
            }
        }
    }
}
