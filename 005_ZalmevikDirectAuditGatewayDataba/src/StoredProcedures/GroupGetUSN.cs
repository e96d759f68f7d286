/*
 * Reads the USNChanged value stored for one group, found by both its name and SID, and hands it to
 * the caller through an out parameter. The Variables enum names the SQL variables, Input feeds the
 * two lookup values into parameters through its InputMapping attributes, and Output describes the
 * single BigInt output variable. The procedure checks the client version, builds the SELECT text,
 * attaches parameters typed after the Groups columns, executes, and then copies the output
 * variable back into the out parameter.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
 
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class GroupGetUSN : GatewayStoredProcedure<GroupGetUSN, GroupGetUSN.Input, GroupGetUSN.Output, GroupGetUSN.Variables>
    {
        public struct Input
        {
            [InputMapping((int)Variables.GroupName)]
            public string GroupName;

            [InputMapping((int)Variables.GroupSid)]
            public byte[] GroupSid;

            public Input(string groupName, byte[] groupSid)
            {
                GroupName = groupName;
                GroupSid = groupSid;
            }
        }

        public struct Output
        {
            [OutputMapping((int)Variables.USN, SqlDbType.BigInt)]
            public Int64 USN;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            GroupName,
            [Variable(Direction.Input)]
            GroupSid,
            [Variable(Direction.Output)]
            USN
        }

        [SqlProcedure(Name="GroupGetUSN")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            [SqlFacet(Precision = 16, Scale = 3)]
            string clientVersion,
            [SqlFacet(MaxSize = 256)]
            string groupName,
            [SqlFacet(MaxSize = 85)]
            byte[] groupSid,
            [SqlFacet(MaxSize = 8, Scale = 0)]
            out Int64 usn)
        {
            CheckVersion(clientVersion);

            // The out parameter must be definitely assigned before it is passed by ref to
            // GetValue, and 0 is what the caller gets unless GetValue overwrites it.
            usn = 0;

            // The SELECT assigns into the output variable instead of returning rows, and it
            // assigns nothing if no group matches both the name and the SID.
            string sql = Build(
                "SELECT", Variables.USN, "=", Tables.Groups.USNChanged,
                "FROM", typeof(Tables.Groups),
                "WHERE", Tables.Groups.GroupName, "=", Variables.GroupName,
                "AND", Tables.Groups.GroupSid, "=", Variables.GroupSid);

            using (SqlCommand command = CreateCommand(sql))
            {
                SqlTrace.Trace(command.Connection, "GroupGetUSN:sql = {0}", sql);

                // DefineReferenceTableColumn declares each parameter against the Groups column it
                // is compared with in the WHERE clause.
                command.Parameters.AddRange(
                    Parameters(new Input(groupName, groupSid))
                    .DefineReferenceTableColumn(Variables.GroupName, Tables.Groups.GroupName)
                    .DefineReferenceTableColumn(Variables.GroupSid, Tables.Groups.GroupSid));

                SqlContext.Pipe.ExecuteAndSend(command);
                command.GetValue(Variables.USN, ref usn);
            }
        }
    }
}
