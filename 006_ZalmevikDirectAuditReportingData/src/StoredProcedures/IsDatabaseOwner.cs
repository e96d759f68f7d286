/*
 * Stored procedure, registered under the name IsDatabaseOwner, that checks the client version and
 * returns the inherited IsDatabaseOwner flag as a bit.
 */
using System.Data;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    public class IsDatabaseOwner : ReportingStoredProcedure<IsDatabaseOwner, IsDatabaseOwner.Input, IsDatabaseOwner.Output, IsDatabaseOwner.Variables>
    {
        public struct Input { }
        [SqlProcedure(Name="IsDatabaseOwner")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(string clientVersion, out bool result)
        {
            CheckVersion(clientVersion);
            // No query runs here; the value comes straight from the inherited member once
            // CheckVersion has returned.
            result = IsDatabaseOwner;
        }

        public struct Output
        {
            [OutputMapping((int)Variables.Result, SqlDbType.Bit)]
            public bool Result;
        }

        public enum Variables
        {
            [Variable(Direction.Output)] Result
        }
    }
}
