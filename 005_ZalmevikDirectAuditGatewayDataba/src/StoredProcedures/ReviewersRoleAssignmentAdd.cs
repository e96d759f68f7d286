/*
 * Adds a trustee to the hidden, predefined Reviewers role on behalf of a caller who holds rights
 * over one session. It runs CheckVersion, then requires replay, status-update and delete rights on
 * that session in the given audit database, and calls RaiseUnauthorizedException otherwise. The
 * trustee SID must resolve to a Windows account name, which is added as a user account before a
 * fixed SQL batch looks up the role id and inserts the assignment only when none exists. The rows
 * that insert adds come back in count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using System.Data.SqlClient;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class ReviewersRoleAssignmentAdd : GatewayStoredProcedure<ReviewersRoleAssignmentAdd, ReviewersRoleAssignmentAdd.Input, ReviewersRoleAssignmentAdd.Output, ReviewersRoleAssignmentAdd.Variables>
    {
        /// <summary>
        /// Add the trustee to the predefined Reviewers role. The caller needs permission to
        /// replay, update the status of and delete the audit trail of the session.
        /// </summary>
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditDatabaseId, Guid sessionId, byte[] trusteeSid, int trusteeType, out int count)
        {
            CheckVersion(clientVersion);

            // CanDeleteAuditTrail returns a nullable result, and the check below counts null the
            // same as false, so the caller must get an explicit true.
            var canDelete = CanDeleteAuditTrail(sessionId, auditDatabaseId);

            if (!CanReplayAuditTrail(sessionId, auditDatabaseId) || !CanUpdateAuditTrailStatus(sessionId, auditDatabaseId) || !canDelete.HasValue || !canDelete.Value)
            {
                RaiseUnauthorizedException("You have no permission to execute ReviewersRoleAssignmentAdd stored procedure.");
            }

            // The SID is resolved through the Input struct, where TrusteeSid is index 2, which
            // matches Variables.TrusteeSid.
            var trustee = ResolveTrusteeName(new Input(auditDatabaseId, sessionId, trusteeSid, trusteeType), Variables.TrusteeSid);

            if (string.IsNullOrEmpty(trustee))
            {
                throw new ArgumentException("Cannot resolve trusteeSid to a Windows account");
            }

            // The account is added before the batch, so this also happens when the trustee already
            // holds the assignment.
            UserAccountsAdd.Process(new[] { trustee });


            // The role id is looked up by name and flags inside the batch, and the NOT EXISTS test
            // keeps a second call for the same SID from adding a duplicate row.
            const string text = @"DECLARE @RoleId INT

SELECT @RoleId = Id FROM [AuditRole] WHERE [IsPredefined] = 1 AND [IsHidden] = 1 AND [Name] = 'Reviewers'

IF NOT EXISTS (SELECT 1 FROM [AuditRoleAssignment] WHERE [AuditRoleAssignment].[RoleId] = @RoleId 
AND [AuditRoleAssignment].[TrusteeSid] = @TrusteeSid)
INSERT INTO 
 [AuditRoleAssignment] 
  (
  [AuditRoleAssignment].[RoleId] ,
  [AuditRoleAssignment].[TrusteeSid] ,
  [AuditRoleAssignment].[TrusteeType] 
  )
VALUES
  (
  @RoleId ,
  @TrusteeSid ,
  @TrusteeType 
  );

SET 
 @Count 
=@@ROWCOUNT 
";

            using (var command = CreateCommand(text))
            {
                // Parameters are built by hand here, and only the three names the batch uses are
                // sent; the database id and session id serve the permission checks alone. @Count
                // starts at 0.
                command.Parameters.AddRange(new[]
                                                    {
                                                        InputParameter("@TrusteeSid", typeof(byte[]), trusteeSid),
                                                        InputParameter("@TrusteeType", typeof(int), trusteeType),
                                                        OutputParameter("@Count", SqlDbType.Int, 0)
                                                    }
                    );
                SqlContext.Pipe.ExecuteAndSend(command);
                count = default(int);
                // Variables.Count is used to read back the parameter that the batch sets as
                // @Count.
                SqlHelper.GetValue<int>(command, Variables.Count, ref count);

            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public int AuditDatabaseId;

            [InputMapping(1)]
            public Guid SessionId;

            [InputMapping(2)]
            public byte[] TrusteeSid;

            [InputMapping(3)]
            public int TrusteeType;

            public Input(int auditDatabaseId, Guid sessionId, byte[] trusteeSid, int trusteeType)
            {
                AuditDatabaseId = auditDatabaseId;
                SessionId = sessionId;
                TrusteeSid = trusteeSid;
                TrusteeType = trusteeType;
            }
        }

        public struct Output
        {
            [OutputMapping(4, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditDatabaseId = 0,

            [Variable(Direction.Input)]
            SessionId = 1,

            [Variable(Direction.Input)]
            TrusteeSid = 2,

            [Variable(Direction.Input)]
            TrusteeType = 3,

            [Variable(Direction.Output)]
            Count = 4,
        }
    }
}
