using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    ///<summary>
    ///void GroupList
    ///(
    ///   @ClientVersion      nvarchar(25),       -- always required (even if empty), checked against the version of the component executing the p/stored procedure
    ///   result sets is the output from the project expression list
    ///)
    ///</summary>
    public class GroupList : GatewayStoredProcedure<GroupList, GroupList.Input, GroupList.Output, GroupList.Variables>
    {
        #region Protocol

        /// <summary>
        /// The ordinals give each field's column position in the result set. They must stay aligned
        /// with the column order AllColumns selects from Groups.
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(Groups), /* ordinal */ 0)]
            public long Id;
            [ColumnMapping(typeof(Groups), /* ordinal */ 1)]
            public string GroupName;
            [ColumnMapping(typeof(Groups), /* ordinal */ 2)]
            public byte[] GroupSid;
            [ColumnMapping(typeof(Groups), /* ordinal */ 3)]
            public string DomainController;
            [ColumnMapping(typeof(Groups), /* ordinal */ 4)]
            public long USN;
        }

        #endregion

        [Microsoft.SqlServer.Server.SqlProcedure(Name = "GroupList")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);

            // No filter: every group row is streamed straight to the client through the pipe.
            string tsql = Build("SELECT", AllColumns, "FROM", typeof(Groups));
            using (SqlCommand cmd = CreateCommand(tsql))
            {
                // we do not have to reference the stored procedure directly, just a simple SELECT statement
                // will suffice
                SqlTrace.Trace(cmd.Connection, "GroupList:sql = {0}", tsql);
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
            return;
        }
        /// <summary>
        /// Input and Variables are empty because the procedure takes nothing beyond the client
        /// version. They exist only as base class type arguments.
        /// </summary>
        public struct Input { }
        public enum Variables { }
    }
}
