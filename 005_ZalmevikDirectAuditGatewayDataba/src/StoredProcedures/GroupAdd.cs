/*
 * Finds or creates a row in Groups for a group identified by name and SID, and returns its Id. One
 * T-SQL batch inserts the name, SID, domain controller and USN only when no row with the same name
 * and SID exists. It then selects the Id of the matching row into the GroupId output. The
 * parameters come from the Input struct, and each is tied to the Groups column it is compared with
 * or stored in before the batch runs through the SQL pipe.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    ///<summary>
    ///void GroupAdd
    ///(
    ///   @ClientVersion      nvarchar(25),       -- always required (even if empty), checked against the version of the component executing the p/stored procedure
    ///   @GroupName          nvarchar(250),   
    ///   @GroupSid           varbinary(85),
    ///   @DomainController   nvarchar(250),     
    ///   @USN                integer,            
    ///   @GroupId            bigint OUT          -- added to or retrieved from [Groups]
    ///)
    ///</summary>
    public class GroupAdd : GatewayStoredProcedure<GroupAdd, GroupAdd.Input, GroupAdd.Output, GroupAdd.Variables>
    {
        #region Protocol

        public enum Variables
        {
            [Variable(Direction.Input)]
            GroupName,
            [Variable(Direction.Input)]
            GroupSid,
            [Variable(Direction.Input)]
            USN,
            [Variable(Direction.Input)]
            DomainController,
            [Variable(Direction.Output)]
            GroupId
        }


        public struct Input
        {
            [InputMapping((int)Variables.GroupName)]
            public string GroupName;
            [InputMapping((int)Variables.GroupSid)]
            public byte[] GroupSid;
            [InputMapping((int)Variables.DomainController)]
            public string DomainController;
            [InputMapping((int)Variables.USN)]
            public long USN;

            public Input( string groupName, byte[] groupSid, string domainController, long usn)
            {
                GroupName = groupName;
                GroupSid = groupSid;
                DomainController = domainController;
                USN = usn;
            }
        }


        public struct Output
        {
            [OutputMapping((int)Variables.GroupId, SqlDbType.BigInt)]
            public long GroupId;
        }

        #endregion

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "GroupAdd")]
        public static void StoredProcedure(string clientVersion, string groupName, byte[] groupSid, string domainController, long usn, out long groupId)
        {
            CheckVersion(clientVersion);

            // A row is reused only when both name and SID match. Calling twice with the same pair
            // inserts once and returns the same Id, while the same SID under a different name
            // creates a new row. An existing row keeps its stored domain controller and USN. If
            // several rows share the pair, the SELECT assignment leaves @GroupId holding the value
            // from the last row read.
            string tsql = Build("IF NOT EXISTS(SELECT", Groups.GroupName, "FROM", typeof(Groups),
                            "WHERE", Groups.GroupName, "=", Variables.GroupName, "AND",
                            Groups.GroupSid, "=", Variables.GroupSid, ")", "BEGIN",
                            "INSERT INTO", typeof(Groups), "(",
                            List(Groups.GroupName, Groups.GroupSid, Groups.DomainController, Groups.USNChanged),
                            ") VALUES (",
                            List(Variables.GroupName, Variables.GroupSid, Variables.DomainController, Variables.USN),
                            ")", "END", "SELECT", Variables.GroupId, "=", Groups.Id, "FROM",
                            typeof(Groups), "WHERE", Groups.GroupName, "=", Variables.GroupName, "AND",
                            Groups.GroupSid, "=", Variables.GroupSid
                        );

            using (SqlCommand cmd = CreateCommand(tsql))
            {
                SqlTrace.Trace(cmd.Connection, "GroupAdd:sql = {0}", tsql);
                // The nested calls apply innermost first, pairing GroupName, GroupSid,
                // DomainController and USN in turn with their Groups columns. USN is paired with
                // USNChanged.
                cmd.Parameters.AddRange(
                                        SqlHelper.DefineReferenceTableColumn(
                                            SqlHelper.DefineReferenceTableColumn(
                                                SqlHelper.DefineReferenceTableColumn(
                                                    SqlHelper.DefineReferenceTableColumn(
                                                        Parameters(new Input(groupName, groupSid, domainController, usn)
                                    ), Variables.GroupName, Groups.GroupName), Variables.GroupSid, Groups.GroupSid),
                                    Variables.DomainController, Groups.DomainController), Variables.USN, Groups.USNChanged)
                                );
                SqlContext.Pipe.ExecuteAndSend(cmd);
                // groupId must be definitely assigned before it can be passed by ref, so GetValue
                // starts from 0.
                groupId = 0;
                SqlHelper.GetValue(cmd, Variables.GroupId, ref groupId);
            }
        }
    }
}
