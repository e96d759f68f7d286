/*
 * Records that the calling user published a location at a given time. The caller must pass the
 * version check and hold CanUpdatePublication. One batch updates the matching Publication row if
 * one exists and inserts a row otherwise, writing the given time and the caller's UserSid in both
 * cases. The row count comes back through Count, and when it is above 0 the caller's SID is also
 * returned as lastPublishedBy.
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
    public class PublicationUpdate : GatewayStoredProcedure<PublicationUpdate, PublicationUpdate.Input, PublicationUpdate.Output, PublicationUpdate.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            Location,

            [Variable(Direction.Input)]
            LastPublishedTime,

            [Variable(Direction.Output)]
            LastPublishedBy,

            [Variable(Direction.Output)]
            Count
        }

        public struct Input
        {
            [InputMapping(0)]
            public string Location;

            [InputMapping(1)]
            public DateTime LastPublishedTime;

            public Input(string location, DateTime lastPublishedTime)
            {
                Location = location;
                LastPublishedTime = lastPublishedTime;
            }
        }

        public struct Output
        {
            /// <summary>
            /// The LastPublishedBy output is a varbinary of size 85. Its value comes from UserSid
            /// in C# once the batch returns.
            /// </summary>
            [OutputMapping(2, System.Data.SqlDbType.VarBinary, 85)]
            public byte[] LastPublishedBy;

            [OutputMapping(3, System.Data.SqlDbType.Int)]
            public Int32 Count;
        }

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string location, DateTime lastPublishedTime, out byte[] lastPublishedBy, out int count)
        {
            CheckVersion(clientVersion);

            if (!CanUpdatePublication)
            {
                RaiseUnauthorizedException("You have no permission to execute " + typeof(PublicationUpdate).Name + " stored procedure.");
            }

            // The SID stays null unless the batch reports a written row.
            lastPublishedBy = null;

            // Count is set from @@ROWCOUNT right after the IF/ELSE branch. For an existing
            // location holding one row the UPDATE gives Count = 1, and for a new location the
            // INSERT gives Count = 1. UserSid is written into the SQL text directly, not bound as
            // a variable.
            string commandText = Build("IF EXISTS (SELECT 1 FROM", typeof(Publication), "WHERE", Publication.Location, "=", Variables.Location, ")", "BEGIN", "UPDATE", typeof(Publication), "SET", List(ToSql(Publication.LastPublishedTime, "=", Variables.LastPublishedTime), ToSql(Publication.LastPublishedBy, "=", UserSid)), "WHERE", Publication.Location, "=", Variables.Location, "END", "ELSE", "BEGIN", "INSERT INTO", typeof(Publication), "(", List(Publication.Location, Publication.LastPublishedTime, Publication.LastPublishedBy), ")", "VALUES", "(", List(Variables.Location, Variables.LastPublishedTime, UserSid), ")", "END", "SET", Variables.Count, "=@@ROWCOUNT");
            using (SqlCommand command = CreateCommand(commandText))
            {
                // Only Location and LastPublishedTime are bound from Input. Location is tied to
                // the Publication.Location column through DefineReferenceTableColumn.
                command.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn(Parameters(new Input(location, lastPublishedTime)), Variables.Location, Publication.Location));
                SqlContext.Pipe.ExecuteAndSend(command);
                count = 0;
                SqlHelper.GetValue<int>(command, Variables.Count, ref count);
            }
            // Count = 0 leaves lastPublishedBy null, so callers can tell that no row was written.
            if (count > 0)
            {
                lastPublishedBy = UserSid;
            }
        }
    }
}
