/*
 * Returns the members of one group as a result set, looking the group up by name and SID rather
 * than by id. The query joins GroupMembers to Groups on the group id and filters on the Groups
 * name and SID. It sends the selected rows straight to the client through the SQL context pipe, so
 * nothing is copied back into C# variables. Output describes the two result columns by their
 * position in GroupMembers.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
 
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class GroupMemberList : GatewayStoredProcedure<GroupMemberList, GroupMemberList.Input, GroupMemberList.Output, GroupMemberList.Variables>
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
            /// <summary>
            /// Ordinals 1 and 2 refer to GroupMembers columns, paired here with GroupId and
            /// UserName, the two columns the SELECT lists.
            /// </summary>
            [ColumnMapping(typeof(Tables.GroupMembers), 1)]
            public Int64 GroupId;

            [ColumnMapping(typeof(Tables.GroupMembers), 2)]
            public string UserName;

        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            GroupName,
            [Variable(Direction.Input)]
            GroupSid
        }

        [SqlProcedure(Name="GroupMemberList")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure( 
            [SqlFacet(Precision=16, Scale=3)]
            string clientVersion,
            [SqlFacet(MaxSize=256)]
            string groupName,
            [SqlFacet(MaxSize=85)] 
            byte[] groupSid)
        {
            CheckVersion(clientVersion);

            // A group that doesn't exist, or that exists under a different SID, gives an empty
            // result set rather than an error, because the name and the SID must both match.
            string sql = Build(
                "SELECT", List(Tables.GroupMembers.GroupId, Tables.GroupMembers.UserName),
                "FROM", typeof(Tables.GroupMembers),
                "INNER JOIN", typeof(Tables.Groups),
                "ON", Tables.Groups.Id, "=", Tables.GroupMembers.GroupId,
                "WHERE", Tables.Groups.GroupName, "=", Variables.GroupName,
                "AND", Tables.Groups.GroupSid, "=", Variables.GroupSid);

            using (SqlCommand command = CreateCommand(sql))
            {
                SqlTrace.Trace(command.Connection, "GroupMemberList:sql = {0}", sql);

                // The parameters are typed after the Groups columns, because the WHERE clause
                // compares them there and not in GroupMembers.
                command.Parameters.AddRange(
                    Parameters(new Input(groupName, groupSid))
                    .DefineReferenceTableColumn(Variables.GroupName, Tables.Groups.GroupName)
                    .DefineReferenceTableColumn(Variables.GroupSid, Tables.Groups.GroupSid));

                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
    }
}
