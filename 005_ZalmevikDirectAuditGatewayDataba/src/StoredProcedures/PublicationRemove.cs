/*
 * Deletes the Publication rows whose Location equals the given location and returns how many rows
 * went. The caller must pass the version check and hold CanManagePublication.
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
    public class PublicationRemove : GatewayStoredProcedure<PublicationRemove, PublicationRemove.Input, PublicationRemove.Output, PublicationRemove.Variables>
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
                RaiseUnauthorizedException("You have no permission to execute " + typeof(PublicationRemove).Name + " stored procedure.");
            }

            // An unknown location deletes nothing and leaves Count = 0 without raising an error.
            // The equality test removes every matching row, so Count is not capped at 1.
            string commandText = Build("DELETE FROM", typeof(Publication), "WHERE", Publication.Location, "=", Variables.Location, "SET", Variables.Count, "=@@ROWCOUNT");
            using (SqlCommand command = CreateCommand(commandText))
            {
                // Unlike PublicationAdd and PublicationUpdate, the Location parameter here is not
                // passed through DefineReferenceTableColumn.
                command.Parameters.AddRange(Parameters(new Input(location)));
                SqlContext.Pipe.ExecuteAndSend(command);
                // Count must be assigned before it can be passed by ref, so it holds 0 unless the
                // Count output is read.
                count = 0;
                SqlHelper.GetValue<int>(command, Variables.Count, ref count);
            }
        }
    }
}
