/*
 * Reports whether the caller is an administrator of the given audit store, after the client
 * version check. The answer comes from AccessRight, and Output returns it as a bit at position 1.
 */
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;
using System.Dynamic;
using System.Data.Common;
using System.Transactions;
using System.Security.Cryptography;
using System.Resources;
using System.Security.AccessControl;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Net.Sockets;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	public class IsAuditStoreAdministrator : GatewayStoredProcedure<IsAuditStoreAdministrator, IsAuditStoreAdministrator.Input, IsAuditStoreAdministrator.Output, IsAuditStoreAdministrator.Variables>
	{
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditStoreId, out bool result)
        {
    		CheckVersion(clientVersion);

            // Result stays false if the check throws. A SqlException is passed to RaiseError, and
            // other exceptions are not caught.
            result = false;
            try
            {
                AccessRight access = new AccessRight();
                result = access.IsAuditStoreAdministrator(auditStoreId);
            }
            catch (SqlException ex)
            {
                RaiseError(ex);
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public int AuditStoreId;

            /// <summary>
            /// Carries only the store ID, bound at position 0.
            /// </summary>
            public Input(int auditStoreId)
            {
                AuditStoreId = auditStoreId;
            }
        }

        public struct Output
        {
            [OutputMapping(1, SqlDbType.Bit)]
            public bool Result;
        }

        public enum Variables : int
        {
            [Variable(Direction.Input)]
            DatabaseId = 0,
            [Variable(Direction.Output)]
            Result = 1,
        }
	}
}
