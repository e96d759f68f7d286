/*
 * Adds a user name to a group's member list in GroupMembers, keyed by group id, without creating
 * duplicate rows. After the version check, the procedure builds one batch that tests for an
 * existing row and inserts only when none is found. It binds the id and the name as parameters
 * typed after the GroupMembers columns and runs the batch through the SQL context pipe. Nothing is
 * returned, so the Output struct is empty.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
 
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class GroupMemberAdd : GatewayStoredProcedure<GroupMemberAdd, GroupMemberAdd.Input, GroupMemberAdd.Output, GroupMemberAdd.Variables>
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

        [SqlProcedure(Name="GroupMemberAdd")]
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

            // Calling twice with the same id and name leaves a single row, because the second call
            // finds the row in the EXISTS check and skips the INSERT without raising an error.
            string sql = Build(
                "IF NOT EXISTS ( SELECT", Tables.GroupMembers.UserName,
                "FROM", typeof(Tables.GroupMembers),
                "WHERE", Tables.GroupMembers.GroupId, "=", Variables.GroupId,
                "AND", Tables.GroupMembers.UserName, "=", Variables.UserName,
                ")",
                "BEGIN",
                "INSERT INTO", typeof(Tables.GroupMembers),
                "(", List(Tables.GroupMembers.GroupId, Tables.GroupMembers.UserName), 
                ") VALUES (",  List(Variables.GroupId, Variables.UserName), ")",
                "END");

            using (SqlCommand command = CreateCommand(sql))
            {
                SqlTrace.Trace(command.Connection, "GroupMemberAdd:sql = {0}", sql);

                // Each parameter is declared against the GroupMembers column it is both compared
                // with and inserted into.
                command.Parameters.AddRange(
                    Parameters(new Input(groupId, username))
                    .DefineReferenceTableColumn(Variables.GroupId, Tables.GroupMembers.GroupId)
                    .DefineReferenceTableColumn(Variables.UserName, Tables.GroupMembers.UserName));

                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
        /// <summary>
        /// Empty because the procedure produces no output values, but the base class still takes an
        /// Output type argument.
        /// </summary>
        public struct Output { }
    }
}
