/*
 * Sends every row of the Publication table to the client as one result set through the SQL pipe.
 * The only check is the client version, with no permission test, and it reads no parameters.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public partial class PublicationList : GatewayStoredProcedure<PublicationList, PublicationList.Input, PublicationList.Output, PublicationList.Variables>
    {
        public struct Output
        {
            /// <summary>
            /// The indexes 0 to 2 give the column order of the rows that come back: location, last
            /// publish time, then last publisher.
            /// </summary>
            [ColumnMapping(typeof(Publication), 0)]
            public string Location;

            [ColumnMapping(typeof(Publication), 1)]
            public DateTime LastPublishedTime;

            [ColumnMapping(typeof(Publication), 2)]
            public byte[] LastPublishedBy;
        }

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);
            
            string commandText = Build("SELECT", AllColumns, "FROM", typeof(Publication));
            using (SqlCommand command = CreateCommand(commandText))
            {
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
        /// <summary>
        /// Both are empty because the procedure takes no parameters and returns no output
        /// variables.
        /// </summary>
        public struct Input { }
        public enum Variables { }
    }
}
