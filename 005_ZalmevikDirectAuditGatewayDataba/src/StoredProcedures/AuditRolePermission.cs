/*
 * Four SQL CLR stored procedures that list, add, remove and replace an audit role's trustee
 * permissions in the AuditRolePermission table. Each one runs CheckVersion first, and the three
 * that change rows also call RaiseUnauthorizedException when CanChangeAuditRolePermission denies
 * the role. SQL text is built from table columns and members of the class's Variables enum, filled
 * from the Input struct through Parameters, and run through SqlContext.Pipe so any result set goes
 * straight to the caller. The Count output is read back afterwards. AuditRolePermissionSet reuses
 * AuditRolePermissionList to learn the current trustees before it rewrites the role.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using System.Text;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditRolePermissionList : GatewayStoredProcedure<AuditRolePermissionList, AuditRolePermissionList.Input, AuditRolePermissionList.Output, AuditRolePermissionList.Variables>
    {
        /// <summary>
        /// Get permission of a role.
        /// 
        /// Return Columns:
        /// TrusteeSid   = AuditRolePermission.TrusteeSid
        /// TrusteeType  = AuditRolePermission.TrusteeType
        /// AccessRight  = AuditRolePermission.AccessRight
        /// </summary>
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int roleId)
        {
            // The version check runs before any SQL is built or any permission is looked up.
            CheckVersion(clientVersion);

            // The filter compares RoleId with the RoleId variable, so the role id reaches the
            // server as a parameter taken from Input index 0 and is not written into the text.
            var command = Build(
                "SELECT",
                List(
                    AuditRolePermission.TrusteeSid,
                    AuditRolePermission.TrusteeType,
                    AuditRolePermission.AccessRight),
                "FROM",
                typeof(AuditRolePermission),
                "WHERE",
                AuditRolePermission.RoleId, "=", Variables.RoleId);

            using (var cmd = CreateCommand(command))
            {
                cmd.Parameters.AddRange(Parameters(new Input(roleId)));

                // ExecuteAndSend streams the rows to the calling client, so no rows are read or
                // returned in managed code.
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        }

        /// <summary>
        /// Each InputMapping index matches the value of the Variables member of the same name;
        /// Parameters pairs them by that number.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public int RoleId;

            public Input(int roleId)
            {
                RoleId = roleId;
            }
        }

        /// <summary>
        /// This shape is also what AuditRolePermissionSet reads back when it runs the list
        /// procedure to collect existing TrusteeSid values.
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(AuditRolePermission), 1)]
            public byte[] TrusteeSid;

            [ColumnMapping(typeof(AuditRolePermission), 2)]
            public int TrusteeType;

            [ColumnMapping(typeof(AuditRolePermission), 3)]
            public int AccessRight;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            RoleId = 0,
        }
    }

    public class AuditRolePermissionAdd : GatewayStoredProcedure<AuditRolePermissionAdd, AuditRolePermissionAdd.Input, AuditRolePermissionAdd.Output, AuditRolePermissionAdd.Variables>
    {
        /// <summary>
        /// Add new role permission
        /// </summary>
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int roleId, byte[] trusteeSid, int trusteeType, int accessRight, out int count)
        {
            CheckVersion(clientVersion);

            if (!CanChangeAuditRolePermission(roleId))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditRolePermissionAdd stored procedure.");
            }

            count = default(int);

            // The SID is checked against Windows before the insert, and an empty or null name
            // stops the call with ArgumentException, so no row is written for a SID that cannot be
            // resolved.
            var trustee = ResolveTrusteeName(new Input(roleId, trusteeSid, trusteeType, accessRight), Variables.TrusteeSid);

            if (string.IsNullOrEmpty(trustee))
            {
                throw new ArgumentException("Cannot resolve trusteeSid to a Windows account");
            }

            // The INSERT and SET @Count = @@ROWCOUNT go in one batch, so Count holds the rows that
            // statement added, 1 on success.
            var command = Build(
                    "INSERT INTO", typeof(AuditRolePermission),
                    "(",
                    List(
                        AuditRolePermission.RoleId,
                        AuditRolePermission.TrusteeSid,
                        AuditRolePermission.TrusteeType,
                        AuditRolePermission.AccessRight),
                    ") VALUES (",
                    List(
                        Variables.RoleId,
                        Variables.TrusteeSid,
                        Variables.TrusteeType,
                        Variables.AccessRight),
                   ");", "SET", Variables.Count, "=@@ROWCOUNT");

            using (var cmd = CreateCommand(command))
            {
                // A fresh Input holds the same four values that were used for name resolution.
                cmd.Parameters.AddRange(Parameters(new Input(roleId, trusteeSid, trusteeType, accessRight)));

                SqlContext.Pipe.ExecuteAndSend(cmd);

                count = default(int);
                // count is set to 0 first so the out value is defined before GetValue fills it by
                // reference from the Count output parameter.
                SqlHelper.GetValue<int>(cmd, Variables.Count, ref count);
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public int RoleId;

            [InputMapping(1)]
            public byte[] TrusteeSid;

            [InputMapping(2)]
            public int TrusteeType;

            [InputMapping(3)]
            public int AccessRight;

            public Input(int roleId, byte[] trusteeSid, int trusteeType, int accessRight)
            {
                RoleId = roleId;
                TrusteeSid = trusteeSid;
                TrusteeType = trusteeType;
                AccessRight = accessRight;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Index 4 is the same as Variables.Count, which ties this field to the output
            /// parameter.
            /// </summary>
            [OutputMapping(4, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            RoleId = 0,

            [Variable(Direction.Input)]
            TrusteeSid = 1,

            [Variable(Direction.Input)]
            TrusteeType = 2,

            [Variable(Direction.Input)]
            AccessRight = 3,

            [Variable(Direction.Output)]
            Count = 4,
        }
    }

    public class AuditRolePermissionRemove : GatewayStoredProcedure<AuditRolePermissionRemove, AuditRolePermissionRemove.Input, AuditRolePermissionRemove.Output, AuditRolePermissionRemove.Variables>
    {
        /// <summary>
        /// Remove role permission
        /// </summary>
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int roleId, byte[] trusteeSid, out int count)
        {
            CheckVersion(clientVersion);

            if (!CanChangeAuditRolePermission(roleId))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditRolePermissionRemove stored procedure.");
            }

            // Both RoleId and TrusteeSid must match, so only that trustee's row for that role is
            // deleted; when no such row exists, Count comes back as 0.
            var text = Build(
                "DELETE FROM", typeof(AuditRolePermission),
                "WHERE", AuditRolePermission.RoleId, "=", Variables.RoleId,
                "AND", AuditRolePermission.TrusteeSid, "=", Variables.TrusteeSid, ";",
                "SET", Variables.Count, "=@@ROWCOUNT");
            using (var command = CreateCommand(text))
            {
                command.Parameters.AddRange(Parameters(new Input(roleId, trusteeSid)));

                SqlContext.Pipe.ExecuteAndSend(command);

                count = default(int);
                SqlHelper.GetValue<int>(command, Variables.Count, ref count);
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public int RoleId;

            [InputMapping(1)]
            public byte[] TrusteeSid;

            public Input(int roleId, byte[] trusteeSid)
            {
                RoleId = roleId;
                TrusteeSid = trusteeSid;
            }
        }

        public struct Output
        {
            [OutputMapping(2, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            RoleId = 0,

            [Variable(Direction.Input)]
            TrusteeSid = 1,

            [Variable(Direction.Output)]
            Count = 2,
        }
    }

    public class AuditRolePermissionSet : GatewayStoredProcedure<AuditRolePermissionSet, AuditRolePermissionSet.Input, AuditRolePermissionSet.Output, AuditRolePermissionSet.Variables>
    {
        /// <summary>
        /// Replace the permissions of a role with the entries of the given list.
        /// User accounts of trustees that are no longer in the list are removed afterwards.
        /// </summary>
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int roleId, byte[] aceBuffer, out int count)
        {
            CheckVersion(clientVersion);

            if (!CanChangeAuditRolePermission(roleId))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditRolePermissionSet stored procedure.");
            }

            // The buffer is deserialized to an AceEntry array, with the accepted type name passed
            // alongside it.
            var entries = (AceEntry[])DeserializeBuffer(aceBuffer, new[] { "Zalmevik.DirectAudit.GatewayDatabase.AceEntry" });

            var existingTrusteeSids = new List<byte[]>();

            // Runs the list procedure over the context connection and collects the SID of each
            // permission row the role has now.
            Permission.GetExistingTrusteeSids<AuditRolePermissionList.Output>(StoredProcedure<AuditRolePermissionList, AuditRolePermissionList.Input, AuditRolePermissionList.Output, AuditRolePermissionList.Variables>.Execute("context connection=true", new AuditRolePermissionList.Input(roleId)),
                                                   o => existingTrusteeSids.Add(o.TrusteeSid));

            // This is worked out before the table is touched, because the rewrite below deletes
            // the rows that the comparison needs.
            var removedTrusteeSids = Permission.GetRemovedTrusteeSids(entries, existingTrusteeSids);

            // Every trustee in the new list is passed on to account creation before the batch
            // runs.
            UserAccountsAdd.Process(entries);	

            var textBuilder = new StringBuilder();

            // Count starts at 0 so the per-row additions below have a base even when the list is
            // empty.
            textBuilder.AppendLine(ToSql("SET", Variables.Count, "= 0"));

            textBuilder.AppendLine("BEGIN TRANSACTION");
            textBuilder.AppendLine("BEGIN TRY");

            // All of the role's rows are deleted first and then each entry is inserted; an empty
            // list leaves the role with no permissions and Count 0.
            textBuilder.AppendLine(ToSql("DELETE FROM", typeof(AuditRolePermission), "WHERE", AuditRolePermission.RoleId, "=", Variables.RoleId));

            foreach (var entry in entries)
            {
                // Each entry's values are passed straight to ToSql, with type and right turned
                // into strings; only the role id stays a variable. Count adds up the @@ROWCOUNT of
                // each insert, so three entries give 3.
                textBuilder.AppendLine(ToSql(
                    "INSERT INTO", typeof(AuditRolePermission),
                    "(",
                    List(
                        AuditRolePermission.RoleId,
                        AuditRolePermission.TrusteeSid,
                        AuditRolePermission.TrusteeType,
                        AuditRolePermission.AccessRight),
                    ") VALUES (",
                    List(
                        Variables.RoleId,
                        entry.TrusteeSid,
                        entry.TrusteeType.ToString(),
                        entry.AccessRight.ToString()),
                    ")", "SET", Variables.Count, "=", Variables.Count, "+@@ROWCOUNT"));
            }

            textBuilder.AppendLine("COMMIT TRANSACTION");
            textBuilder.AppendLine("END TRY");

            // On any error the delete and inserts are rolled back, Count is reset to 0, and
            // RethrowError raises the error again so the caller sees the failure.
            textBuilder.AppendLine("BEGIN CATCH");
            textBuilder.AppendLine("ROLLBACK TRANSACTION");

            textBuilder.AppendLine(ToSql("SET", Variables.Count, "= 0"));

            textBuilder.AppendLine("EXEC RethrowError");
            textBuilder.AppendLine("END CATCH");

            var text = textBuilder.ToString();
            
            using (var command = CreateCommand(text))
            {
                // Only RoleId and AceBuffer are sent as parameters; the entry values are already
                // in the text.
                command.Parameters.AddRange(Parameters(new Input(roleId, aceBuffer)));

                SqlContext.Pipe.ExecuteAndSend(command);

                count = default(int);
                SqlHelper.GetValue<int>(command, Variables.Count, ref count);
            }

            // Accounts of trustees that were dropped from the list are removed only after the
            // batch has run and Count has been read.
            Permission.RemoveUserAccounts(removedTrusteeSids);
            
        }

        public struct Input
        {
            [InputMapping(0)]
            public int RoleId;

            [InputMapping(1)]
            public byte[] AceBuffer;

            public Input(int roleId, byte[] aceBuffer)
            {
                RoleId = roleId;
                AceBuffer = aceBuffer;
            }
        }

        public struct Output
        {
            [OutputMapping(2, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            RoleId = 0,

            [Variable(Direction.Input)]
            AceBuffer = 1,

            [Variable(Direction.Output)]
            Count = 2,
        }
    }

}
