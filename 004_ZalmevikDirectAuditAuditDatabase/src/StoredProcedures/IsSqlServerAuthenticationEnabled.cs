/*
 * Reports whether the SQL Server instance accepts SQL Server logins as well as Windows logins. It
 * reads the IsIntegratedSecurityOnly server property and returns its inverse through an output
 * parameter. After the client version check, one statement runs, its result goes to the caller
 * through the SQL pipe, and the bit is then copied from @Result into the out argument.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.AuditDatabase.Tables;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class IsSqlServerAuthenticationEnabled :
        AuditDatabaseStoredProcedure<IsSqlServerAuthenticationEnabled, IsSqlServerAuthenticationEnabled.Input, IsSqlServerAuthenticationEnabled.Output, IsSqlServerAuthenticationEnabled.Variables>
    {
        public struct Input { }
        public struct Output
        {
            [OutputMapping(Variables.Result, System.Data.SqlDbType.Bit)]
            public bool Result;
        }

        public enum Variables
        {
            [Variable(Direction.Output)] Result,
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion, out bool result)
        {
            CheckVersion(clientVersion);

            // SELECT @Result = ~cast(serverproperty('IsIntegratedSecurityOnly') as bit)
            string sql = " SELECT  @Result  = ~CAST( SERVERPROPERTY('IsIntegratedSecurityOnly') AS BIT) ";

            using (SqlCommand command = CreateCommand(sql))
            {

                command.Parameters.AddRange(new[] {
                    OutputParameter("@Result", System.Data.SqlDbType.Bit)
                    });

                SqlContext.Pipe.ExecuteAndSend(command);

                // result must be definitely assigned before it is passed by ref to GetValue, so it
                // starts as false.
                result = default(Boolean);

                SqlHelper.GetValue(command, Variables.Result, ref result);
            }
        }
    }
}
