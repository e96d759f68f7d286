/*
 * Inserts one Publication row for the given location and returns how many rows were inserted. The
 * caller must pass the version check and hold CanManagePublication. The new row's
 * LastPublishedTime comes from the server's GETDATE(), and LastPublishedBy starts as the empty
 * binary 0x.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class PublicationAdd : GatewayStoredProcedure<PublicationAdd, PublicationAdd.Input, PublicationAdd.Output, PublicationAdd.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            Location,

            [Variable(Direction.Output)]
            Count
        }

        public struct Input
        {
            [InputMapping(0)]
            public string Location;
            public Input(string location)
            {
                Location = location;
            }
        }

        public struct Output
        {
            [OutputMapping(1, System.Data.SqlDbType.Int)]
            public Int32 Count;
        }

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string location, out int count)
        {
            CheckVersion(clientVersion);

            if (!CanManagePublication)
            {
                RaiseUnauthorizedException("You have no permission to execute " + typeof(PublicationAdd).Name + " stored procedure.");
            }

            // The location is bound as a variable, while the time and the publisher are literal
            // SQL. A successful insert of location "X" leaves Count = 1.
            string commandText = Build("INSERT INTO", typeof(Publication), "(", List(Publication.Location, Publication.LastPublishedTime, Publication.LastPublishedBy), ")", "VALUES", "(", List(Variables.Location, "GETDATE()", "0x"), ")", "SET", Variables.Count, "=@@ROWCOUNT");
            using (SqlCommand command = CreateCommand(commandText))
            {
                // The Location parameter is passed through DefineReferenceTableColumn together
                // with Publication.Location, which ties it to that column.
                command.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn(Parameters(new Input(location)), Variables.Location, Publication.Location));
                SqlContext.Pipe.ExecuteAndSend(command);
                // A ref argument must be definitely assigned, so count gets 0 before GetValue
                // reads the Count output into it.
                count = 0;
                SqlHelper.GetValue<int>(command, Variables.Count, ref count);
            }
        }
    }
}
