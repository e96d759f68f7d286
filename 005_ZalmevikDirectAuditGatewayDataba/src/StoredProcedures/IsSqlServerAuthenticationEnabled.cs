/*
 * Reports whether the server accepts SQL Server authentication as well as Windows authentication.
 * The procedure checks the client version, runs one statement through SqlContext.Pipe, and copies
 * the single output bit back into result through the Variables.Result slot that the Output struct
 * maps.
 */
using System.Data;
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public partial class IsSqlServerAuthenticationEnabled : GatewayStoredProcedure<IsSqlServerAuthenticationEnabled,
        IsSqlServerAuthenticationEnabled.Input, IsSqlServerAuthenticationEnabled.Output, IsSqlServerAuthenticationEnabled.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Output)] Result = 0
        }

        public struct Output
        {
            [OutputMapping((int) Variables.Result, SqlDbType.Bit)] public bool Result;
        }

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, out bool result)
        {
            CheckVersion(clientVersion);
            
            // SERVERPROPERTY('IsIntegratedSecurityOnly') is 1 when only Windows authentication is
            // allowed, and the bitwise NOT flips it, so a mixed-mode server gives @Result = 1 and
            // a Windows-only server gives 0.
            var statement = @" SELECT  @Result  = ~CAST( SERVERPROPERTY('IsIntegratedSecurityOnly') AS BIT) ";

            using (var command = CreateCommand(statement))
            {
                command.Parameters.AddRange(new[]
                {
                    OutputParameter(@"@Result", SqlDbType.Bit)
                });

                SqlContext.Pipe.ExecuteAndSend(command);

                // GetValue takes the value by ref, which needs it assigned first, so false is set
                // here and stays if GetValue does not overwrite it.
                result = false;

                SqlHelper.GetValue(command, Variables.Result, ref result);
            }
        }
        public struct Input { }
    }
}
