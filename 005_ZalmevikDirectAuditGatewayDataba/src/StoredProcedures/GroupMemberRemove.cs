/*
 * Deletes rows from GroupMembers for one group id, removing either one named user or every member
 * of the group. The SQL text is picked by whether a user name was given, while the parameter list
 * is built the same way for both texts. The command is executed through the SQL context pipe, and
 * nothing is returned.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
 
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class GroupMemberRemove : GatewayStoredProcedure<GroupMemberRemove, GroupMemberRemove.Input, GroupMemberRemove.Output, GroupMemberRemove.Variables>
    {
        public struct Input
        {
            [InputMapping((int)Variables.GroupId)]
            public Int64 GroupId;

            [InputMapping((int)Variables.UserName)]
            public string UserName;

            public Input(long groupId, string username)
            {
                GroupId = groupId;
                UserName = username;
            }
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            GroupId,
            [Variable(Direction.Input)]
            UserName
        }

        [SqlProcedure(Name="GroupMemberRemove")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            [SqlFacet(Precision=16, Scale=3)]
            string clientVersion,
            [SqlFacet(MaxSize=8, Scale=0)] 
            Int64 groupId,
            [SqlFacet(MaxSize=256)]
            string username)
        {
            CheckVersion(clientVersion);

            // This is the default text, with no user filter. For example, groupId 7 with a null or
            // empty username deletes every GroupMembers row whose GroupId is 7.
            string sql = Build(
                "DELETE FROM", typeof(Tables.GroupMembers),
                "WHERE", Variables.GroupId, "=", Tables.GroupMembers.GroupId);

            // A non-empty name replaces the default text with one that also matches UserName, so
            // only that member's row is removed.
            if (!string.IsNullOrEmpty(username))
            {
                sql = Build(
                    "DELETE FROM", typeof(Tables.GroupMembers),
                    "WHERE", Variables.GroupId, "=", Tables.GroupMembers.GroupId,
                    "AND", Tables.GroupMembers.UserName, "=", Variables.UserName);
            }

            using (SqlCommand command = CreateCommand(sql))
            {
                SqlTrace.Trace(command.Connection, "GroupMemberRemove:sql = {0}", sql);

                // UserName is bound even when the chosen text never refers to it, which keeps a
                // single parameter setup for both cases.
                command.Parameters.AddRange(
                    Parameters(new Input(groupId, username))
                    .DefineReferenceTableColumn(Variables.GroupId, Tables.GroupMembers.GroupId)
                    .DefineReferenceTableColumn(Variables.UserName, Tables.GroupMembers.UserName));

                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
        public struct Output { }
    }
}
