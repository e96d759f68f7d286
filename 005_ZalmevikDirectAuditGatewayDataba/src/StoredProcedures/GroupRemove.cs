/*
 * Deletes one group from Groups, found by name and SID, and returns the id the row had. A single
 * batch first selects the id into an output variable and then deletes by that id. After execution,
 * the variable is copied into the out parameter. Input carries the lookup values, Output declares
 * the BigInt id variable, and the Variables enum lists both directions.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
 
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class GroupRemove : GatewayStoredProcedure<GroupRemove, GroupRemove.Input, GroupRemove.Output, GroupRemove.Variables>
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
            [OutputMapping((int)Variables.GroupId, SqlDbType.BigInt)]
            public Int64 GroupId;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            GroupName,
            [Variable(Direction.Input)]
            GroupSid,
            [Variable(Direction.Output)]
            GroupId
        }

        [SqlProcedure(Name="GroupRemove")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure( 
            [SqlFacet(Precision=16, Scale=3)]
            string clientVersion,
            [SqlFacet(MaxSize=256)]
            string groupName,
            [SqlFacet(MaxSize=85)] 
            byte[] groupSid,
            [SqlFacet(MaxSize=8, Scale=0)]
            out Int64 groupId)
        {
            CheckVersion(clientVersion);

            // The two statements run in order in one command, and the SELECT must come first
            // because the DELETE matches on the id it assigned. If no group matches both name and
            // SID, the SELECT assigns nothing, so the DELETE has no id taken from Groups to match.
            string sql = Build(
                "SELECT", Variables.GroupId, "=", Tables.Groups.Id,
                "FROM", typeof(Tables.Groups),
                "WHERE", Variables.GroupName, "=", Tables.Groups.GroupName,
                "AND", Variables.GroupSid, "=", Tables.Groups.GroupSid,
                "DELETE FROM", typeof(Tables.Groups),
                "WHERE", Tables.Groups.Id, "=", Variables.GroupId);

            using (SqlCommand command = CreateCommand(sql))
            {
                SqlTrace.Trace(command.Connection, "GroupRemove:sql = {0}", sql);

                // Only the lookup values are passed in through Input, while GroupId is an output
                // variable filled by the SELECT inside the batch.
                command.Parameters.AddRange(
                    Parameters(new Input(groupName, groupSid))
                    .DefineReferenceTableColumn(Variables.GroupName, Tables.Groups.GroupName)
                    .DefineReferenceTableColumn(Variables.GroupSid, Tables.Groups.GroupSid));

                SqlContext.Pipe.ExecuteAndSend(command);
                // The value is assigned before the ref call because an out parameter must be
                // definitely assigned first, and 0 is returned unless GetValue overwrites it.
                groupId = 0;
                command.GetValue(Variables.GroupId, ref groupId);
            }
        }
    }
}
