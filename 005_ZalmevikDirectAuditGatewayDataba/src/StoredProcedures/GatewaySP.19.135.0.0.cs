/*
 * Holds five SQL CLR stored procedures that read or change gateway-wide settings: three
 * installation audit options, the management database administrator, the database owner, and a
 * check of whether the caller is that administrator. Each procedure calls CheckVersion on the
 * client version first, and each one that writes then checks a permission and raises an
 * unauthorized error if it is missing. Input and Output struct fields are tied to Variables
 * members through the mapping attributes. Parameters turns an Input into command parameters,
 * SqlContext.Pipe runs the batch, and SqlHelper.GetValue reads output variables back into the out
 * arguments.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using Microsoft.SqlServer.Server;
    using System.Security.Principal;
    using Zalmevik.DirectAudit.Common;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using AccessRight = Zalmevik.DirectAudit.GatewayDatabase.AccessRight;
    using Zalmevik.DirectAudit.GatewayDatabase.Tables;

    /// <summary>
    /// Writes the video audit, self review and self delete options as system properties in one
    /// batch, and returns how many rows those writes touched.
    /// </summary>
    public class InstallationAuditOptionUpdateV1 : GatewayStoredProcedure<InstallationAuditOptionUpdateV1, InstallationAuditOptionUpdateV1.Input, InstallationAuditOptionUpdateV1.Output, InstallationAuditOptionUpdateV1.Variables>
    {
        public struct Input
        {
            /// <summary>
            /// Each mapping attribute keys a field to a variable by the Variables enum's integer
            /// value, so the field and its variable must name the same member.
            /// </summary>
            [InputMapping((int)Variables.DisableVideoAudit)]
            public bool DisableVideoAudit;
            [InputMapping((int)Variables.DisableSelfReview)]
            public bool DisableSelfReview;
            [InputMapping((int)Variables.DisableSelfDelete)]
            public bool DisableSelfDelete;

            public Input(bool disableVideoAudit, bool disableSelfReview, bool disableSelfDelete)
            {
                DisableVideoAudit = disableVideoAudit;
                DisableSelfReview = disableSelfReview;
                DisableSelfDelete = disableSelfDelete;
            }
        }

        public struct Output
        {
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            DisableVideoAudit,
            [Variable(Direction.Input)]
            DisableSelfReview,
            [Variable(Direction.Input)]
            DisableSelfDelete,
            [Variable(Direction.Output)]
            Count,
        }

        /// <summary>
        /// The attribute sets the identity the body runs under (local system) and how it is
        /// invoked, so permission is checked inside the body rather than left to SQL Server.
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, bool disableVideoAudit, bool disableSelfReview, bool disableSelfDelete, out int count)
        {
            // The version check comes before the permission check, so a caller with the wrong
            // version fails without any permission lookup.
            CheckVersion(clientVersion);

            // checking for permission
            if (!CanModifyInstallationAuditOption)
            {
                RaiseUnauthorizedException("You have no permission to execute InstallationAuditOptionUpdateV1 stored procedure.");
            }

            // @@ROWCOUNT is reset by every statement, so each SET must come directly after the
            // property write it counts. Count ends as the sum of the rows the three writes touch,
            // one per written option.
            var sql = Build(
                BuildSetSystemProperty(SystemPropertyItem.DisableVideoAudit, Variables.DisableVideoAudit, null),
                "SET", Variables.Count, "= @@ROWCOUNT",
                BuildSetSystemProperty(SystemPropertyItem.DisableReviewingOwnSession, Variables.DisableSelfReview, null),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(SystemPropertyItem.DisableDeletingOwnSession, Variables.DisableSelfDelete, null),
                "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT"
                );
            
            using (SqlCommand command = CreateCommand(sql))
            {
                // The three flags reach the batch only as parameters built from the Input mapping,
                // never as text inside the SQL.
                command.Parameters.AddRange(Parameters(new Input(disableVideoAudit, disableSelfReview, disableSelfDelete)));

                SqlContext.Pipe.ExecuteAndSend(command);

                // Count is reset first, so it stays 0 if GetValue leaves the reference unchanged.
                count = 0;
                // This total decides whether SetInstallationLastUpdate runs afterwards; for
                // example, three writes touching one row each give 3, while 0 skips the update.
                SqlHelper.GetValue<int>(command, Variables.Count, ref count);
            }

            // Update the Installation LastUpdate
            if (count > 0)
            SetInstallationLastUpdate();
        }
    }

    /// <summary>
    /// Reads the Administrator system property and returns its SID together with the number of rows
    /// that matched.
    /// </summary>
    public class ManagementDatabaseAdministratorGet : GatewayStoredProcedure<ManagementDatabaseAdministratorGet, ManagementDatabaseAdministratorGet.Input, ManagementDatabaseAdministratorGet.Output, ManagementDatabaseAdministratorGet.Variables>
    {
        public struct Output
        {
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;

            [OutputMapping((int)Variables.TrusteeSid, SqlDbType.VarBinary, 85)]
            public byte[] TrusteeSid;
        }

        public enum Variables
        {
            [Variable(Direction.Output)]
            Count,
            [Variable(Direction.Output)]
            TrusteeSid,
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, out int count, out byte[] trusteeSid)
        {
            CheckVersion(clientVersion);

            count = 0;
            trusteeSid = null;

            // Passing Count lets the generated query report whether the property row exists,
            // separately from the SID value.
            string sql = BuildGetSystemProperty(SystemPropertyItem.Administrator, Variables.TrusteeSid, Variables.Count);

            using (SqlCommand command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input()));

                SqlContext.Pipe.ExecuteAndSend(command);

                SqlHelper.GetValue<int>(command, Variables.Count, ref count);
                // The SID is read only when a row matched; otherwise trusteeSid keeps its initial
                // null, which tells the caller no administrator is stored.
                if (count > 0)
                {
                    SqlHelper.GetValue<byte[]>(command, Variables.TrusteeSid, ref trusteeSid);
                }
            }
        }
        /// <summary>
        /// Empty because the procedure takes no values beyond the client version; it still fills
        /// the generic type parameter.
        /// </summary>
        public struct Input { }
    }

    /// <summary>
    /// Stores a new administrator SID, after checking that it resolves to a Windows account name
    /// and passing that name to UserAccountsAdd.Process.
    /// </summary>
    public class ManagementDatabaseAdministratorSet : GatewayStoredProcedure<ManagementDatabaseAdministratorSet, ManagementDatabaseAdministratorSet.Input, ManagementDatabaseAdministratorSet.Output, ManagementDatabaseAdministratorSet.Variables>
    {
        public struct Input
        {
            [InputMapping((int)Variables.TrusteeSid)]
            public byte[] TrusteeSid;

            public Input(byte[] trusteeSid)
            {
                TrusteeSid = trusteeSid;
            }
        }

        public struct Output
        {
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            TrusteeSid,
            [Variable(Direction.Output)]
            Count,
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, byte[] trusteeSid, out int count)
        {
            CheckVersion(clientVersion);

            // checking for permission
            if (!CanChangeManageDatabaseAdministrator())
            {
                RaiseUnauthorizedException("You have no permission to execute ManagementDatabaseAdministratorSet stored procedure.");
            }

            // The name is resolved from the same Input mapping later used for the write; a null or
            // empty result throws ArgumentException before any account or property change.
            string name = ResolveTrusteeName(new Input(trusteeSid), Variables.TrusteeSid);

            if (String.IsNullOrEmpty(name))
            {
                // the given security identifier could not be resolved to an account name
                string message = "Cannot resolve trusteeSid to a Windows account";
                throw new ArgumentException(message);
            }

            // add the account if not found
            UserAccountsAdd.Process(new String[] { name });

            // This write runs only after UserAccountsAdd.Process has handled the resolved name, so
            // the account step comes first in the procedure.
            string sql = BuildSetSystemProperty(SystemPropertyItem.Administrator, Variables.TrusteeSid, Variables.Count);

            using (SqlCommand command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input(trusteeSid)));

                SqlContext.Pipe.ExecuteAndSend(command);

                count = 0;
                // Count is the number of rows the property write touched; nothing here treats 0 as
                // an error.
                SqlHelper.GetValue<int>(command, Variables.Count, ref count);
            }
        }
    }

    /// <summary>
    /// Makes the server principal whose sid is 0x01 the owner of the current database, guarded by
    /// the same permission as setting the administrator.
    /// </summary>
    public class ManagementDatabaseOwnerSet : GatewayStoredProcedure<ManagementDatabaseOwnerSet, ManagementDatabaseOwnerSet.Input, ManagementDatabaseOwnerSet.Output, ManagementDatabaseOwnerSet.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);

            // checking for permission
            if (!CanChangeManageDatabaseAdministrator())
            {
                RaiseUnauthorizedException("You have no permission to execute ManagementDatabaseOwnerSet stored procedure.");
            }

            // do not use user name parameter in change database owner statement
            // it would cause SQL injection
            const string sql = @"DECLARE @saUser nvarchar(255) 
                           DECLARE @dbName nvarchar(128) = DB_NAME()
                           SELECT @saUser = [name] FROM sys.server_principals WHERE [sid]=0x01 
                           DECLARE @statement nvarchar(max) = N'ALTER AUTHORIZATION ON DATABASE::' + QUOTENAME(@dbName) + N' TO ' + QUOTENAME(@saUser)
                           EXECUTE(@statement)";

            // No parameters are added; the database and principal names come from DB_NAME and the
            // catalog lookup inside the batch, and QUOTENAME brackets both before the dynamic
            // ALTER AUTHORIZATION runs.
            using (SqlCommand command = CreateCommand(sql))
            {
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
        /// <summary>
        /// These empty types exist only to satisfy the base class's generic parameters, since the
        /// procedure has no inputs or outputs.
        /// </summary>
        public struct Input { }
        public struct Output { }
        public enum Variables { }
    }

    /// <summary>
    /// Reports whether the caller is the management database administrator, leaving the decision to
    /// AccessRight.
    /// </summary>
    public class IsManagementDatabaseAdministrator : GatewayStoredProcedure<IsManagementDatabaseAdministrator, IsManagementDatabaseAdministrator.Input, IsManagementDatabaseAdministrator.Output, IsManagementDatabaseAdministrator.Variables>
    {
        public struct Output
        {
            [OutputMapping((int)Variables.Result, SqlDbType.Bit)]
            public bool Result;
        }

        public enum Variables
        {
            [Variable(Direction.Output)]
            Result,
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, out bool result)
        {
            CheckVersion(clientVersion);

            // Result starts false, so if the check throws a SqlException and RaiseError returns,
            // the caller still gets false rather than an unset value.
            result = false;
            try
            {
                AccessRight accessRight = new AccessRight();

                // Unlike the write procedures, this one checks no permission first; any caller who
                // passes the version check can ask.
                result = accessRight.IsManagementDatabaseAdministrator();
            }
            catch (SqlException ex)
            {
                RaiseError(ex);
            }
        }
        /// <summary>
        /// Empty because the check takes no input; it only fills the generic type parameter.
        /// </summary>
        public struct Input { }
    }
}
