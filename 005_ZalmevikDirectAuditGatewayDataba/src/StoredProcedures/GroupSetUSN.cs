/*
 * Stores a new USNChanged value and domain controller on one existing Groups row, found by name
 * and SID, and GroupGetUSN reads the same USNChanged column back. The procedure checks the client
 * version, builds a single UPDATE, and binds all four inputs as parameters typed after the Groups
 * columns. It then executes the UPDATE through the SQL context pipe. No values are returned, so
 * Output is empty.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
 
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class GroupSetUSN : GatewayStoredProcedure<GroupSetUSN, GroupSetUSN.Input, GroupSetUSN.Output, GroupSetUSN.Variables>
    {
        public struct Input
        {
            [InputMapping((int)Variables.GroupName)]
            public string GroupName;

            [InputMapping((int)Variables.GroupSid)]
            public byte[] GroupSid;

            [InputMapping((int)Variables.DomainController)]
            public string DomainController;
            
            [InputMapping((int)Variables.USN)]
            public Int64 USN;

            public Input(string groupName, byte[] groupSid, string dc, long usn)
            {
                GroupName = groupName;
                GroupSid = groupSid;
                DomainController = dc;
                USN = usn;
            }
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            GroupName,
            [Variable(Direction.Input)]
            GroupSid,
            [Variable(Direction.Input)]
            DomainController,
            [Variable(Direction.Input)]
            USN
        }

        [SqlProcedure(Name="GroupSetUSN")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            [SqlFacet(Precision = 16, Scale = 3)]
            string clientVersion,
            [SqlFacet(MaxSize = 256)]
            string groupName,
            [SqlFacet(MaxSize = 85)]
            byte[] groupSid,
            [SqlFacet(MaxSize = 16)]
            string domainController,
            [SqlFacet(MaxSize = 8, Scale = 0)]
            Int64 usn)
        {
            CheckVersion(clientVersion);

            // ToSql builds each column-equals-variable assignment, and List puts both into one SET
            // clause, so the domain controller and the USN are written together by one statement.
            // When no row matches both the name and the SID, nothing is updated and no row is
            // created, so the group must already exist.
            string sql = Build(
                "UPDATE", typeof(Tables.Groups),
                "SET", List(
                    ToSql(Tables.Groups.DomainController, "=", Variables.DomainController),
                    ToSql(Tables.Groups.USNChanged, "=", Variables.USN)),
                "WHERE", Tables.Groups.GroupName, "=", Variables.GroupName,
                "AND", Tables.Groups.GroupSid, "=", Variables.GroupSid);

            using (SqlCommand command = CreateCommand(sql))
            {
                SqlTrace.Trace(command.Connection, "GroupSetUSN:sql = {0}", sql);

                // DomainController and USN are typed after the columns they are written to, while
                // GroupName and GroupSid are typed after the columns they are compared with.
                command.Parameters.AddRange(
                    Parameters(new Input(groupName, groupSid, domainController, usn))
                    .DefineReferenceTableColumn(Variables.GroupName, Tables.Groups.GroupName)
                    .DefineReferenceTableColumn(Variables.GroupSid, Tables.Groups.GroupSid)
                    .DefineReferenceTableColumn(Variables.DomainController, Tables.Groups.DomainController)
                    .DefineReferenceTableColumn(Variables.USN, Tables.Groups.USNChanged));

                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
        /// <summary>
        /// Empty because the procedure returns nothing, but the base class still takes an Output
        /// type argument.
        /// </summary>
        public struct Output { }
    }
}
