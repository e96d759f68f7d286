using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    ///<summary>
    ///void ConnectionValidate
    ///(
    ///   @ClientVersion            nvarchar(25),       -- always required (even if empty), checked against the version of the component executing the p/stored procedure
    ///   @Result                    bit is out          -- always return true
    ///)
    ///</summary>
    public class ConnectionValidate : GatewayStoredProcedure<ConnectionValidate, ConnectionValidate.Input, ConnectionValidate.Output, ConnectionValidate.Variables>
    {
        #region Protocol

        public enum Variables
        {
            [Variable(Direction.Output)]
            Result
        }


        public struct Output
        {
            [OutputMapping((int)Variables.Result, SqlDbType.Bit)]
            public bool Result;
        }

        #endregion


        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, out bool result)
        {
            // The version check is the only way this procedure fails. On success result is always
            // true, so a caller learns it reached the gateway with an accepted version.
            CheckVersion(clientVersion);
            result = true;
            return;
        }
        /// <summary>
        /// Empty, present only to fill the base class type arguments.
        /// </summary>
        public struct Input { }
    }
}
