/*
 * Looks up one row of the AuditStoreDatabase table by its Id and returns its columns through
 * output parameters rather than a result set. The SQL assigns each column to an output variable,
 * then copies @@ROWCOUNT into @Count, so the caller can tell a miss from a hit. The Variables
 * enum, the Output fields and the parameter array list the same items in the same order, because
 * values are read back by enum member. When nothing matches, every out value keeps the empty
 * default set before the query runs.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Collections.Generic;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Input, Output and Variables are passed to the GatewayStoredProcedure base as type arguments,
    /// which ties the mapping attributes below to this procedure.
    /// </summary>
    public class AuditStoreDatabaseGetByIdV1:
        GatewayStoredProcedure<AuditStoreDatabaseGetByIdV1, AuditStoreDatabaseGetByIdV1.Input, AuditStoreDatabaseGetByIdV1.Output, AuditStoreDatabaseGetByIdV1.Variables>
    {

        public struct Input
        {
            [InputMapping((int)Variables.Id)]
            public int Id;

            public Input(int id)
            {
                Id = id;
            }
        }

        /// <summary>
        /// Each OutputMapping repeats the SQL type and size of the matching output parameter built
        /// in StoredProcedure, so a size change must be made in both places.
        /// </summary>
        public struct Output
        {
            [OutputMapping((int)Variables.AuditStoreId, SqlDbType.Int)]
            public int AuditStoreId;

            [OutputMapping((int)Variables.Guid, SqlDbType.UniqueIdentifier)]
            public Guid Guid;

            [OutputMapping((int)Variables.Server, SqlDbType.NVarChar, 255)]
            public string Server;

            [OutputMapping((int)Variables.Database, SqlDbType.NVarChar, 255)]
            public string Database;

            [OutputMapping((int)Variables.Name, SqlDbType.NVarChar, 64)]
            public string Name;

            [OutputMapping((int)Variables.Type, SqlDbType.Int)]
            public int Type;

            [OutputMapping((int)Variables.AdditionalConnectionParameters, SqlDbType.NVarChar, 1024)]
            public string AdditionalConnectionParameters;

            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;

        }

        /// <summary>
        /// Ordinals here equal positions in the parameter array: Id is 0, AuditStoreId is 1, and
        /// Count is 8.
        /// </summary>
        public enum Variables
        {
            [Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            Id,
            [Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            AuditStoreId,
            [Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Guid,
            [Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Server,
            [Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Database,
            [Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Name,
            [Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Type,
            [Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            AdditionalConnectionParameters,
            [Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Count,
        }

        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy="user")]
        public static void StoredProcedure(string clientVersion, int id, out int auditStoreId, out Guid guid, out string server, out string database, out string name, out int type, out string additionalConnectionParameters, out int count)
        {
            // Runs before any SQL is built or executed.
            CheckVersion(clientVersion);

            count = 0; // changed to 1 if matched otherwise zero
            // Defaults are needed because out parameters must be assigned on every path, and a
            // miss leaves the SQL output parameters unassigned, so they are never read back.
            auditStoreId = 0;
            guid = Guid.Empty;
            server = String.Empty;
            database = String.Empty;
            name = String.Empty;
            type = 0;
            additionalConnectionParameters = String.Empty;

            string commandText;

            // A SELECT that assigns variables returns no result set, so @@ROWCOUNT in the
            // following SET gives the matched row count: 0 when the Id is absent, 1 for a single
            // match. The SET must come directly after the SELECT, since any statement between them
            // would reset @@ROWCOUNT.
            commandText = 
                " SELECT " +
                "   @AuditStoreId = [AuditStoreDatabase].[AuditStoreId] " +
                "   , " +
                "   @Guid = [AuditStoreDatabase].[Guid] " +
                "   , " +
                "   @Server = [AuditStoreDatabase].[Server] " +
                "   , " +
                "   @Database = [AuditStoreDatabase].[Database] " +
                "   , " +
                "   @Name = [AuditStoreDatabase].[Name] " +
                "   , " +
                "   @Type = [AuditStoreDatabase].[Type] " +
                "   , " +
                "   @AdditionalConnectionParameters = [AuditStoreDatabase].[AdditionalConnectionParameters] " +
                "   " +
                " FROM " +
                "  [AuditStoreDatabase] " +
                " WHERE " +
                "  [AuditStoreDatabase].[Id] " +
                "  = " +
                "  @Id " +

                // count var follows this
                " SET " +
                " @Count " +

                // count value follows this op
                " =" +
                // count value stuff gets plugged here.
                "@@ROWCOUNT ";

            // No connection is opened in this method, unlike the InstallationGet and
            // InstallationSet procedures, which connect to the audit store database themselves.
            using (SqlCommand cmd = CreateCommand(commandText))
            {
                // Important : change in order requires change in Output fields arrangements only due to SqlContext issue

                cmd.Parameters.AddRange(
                    new SqlParameter[] {
                        InputParameter("@Id", typeof(int), id),
                        OutputParameter("@AuditStoreId", SqlDbType.Int),
                        OutputParameter("@Guid", SqlDbType.UniqueIdentifier),
                        OutputParameter("@Server", SqlDbType.NVarChar, 255),
                        OutputParameter("@Database", SqlDbType.NVarChar, 255),
                        OutputParameter("@Name", SqlDbType.NVarChar, 64),
                        OutputParameter("@Type", SqlDbType.Int),
                        OutputParameter("@AdditionalConnectionParameters", SqlDbType.NVarChar, 1024),
                        OutputParameter("@Count", SqlDbType.Int)
                        }
                    );
                // Output parameter values can be read from cmd once this call returns.
                SqlContext.Pipe.ExecuteAndSend(cmd);

                // Count is read first because it decides whether the other output parameters hold
                // row data.
                SqlHelper.GetValue<int>(cmd, Variables.Count, ref count);
                // With count 0 the SELECT assigned nothing, so the remaining reads are skipped and
                // the empty defaults stand.
                if (count > 0)
                {
                    SqlHelper.GetValue<int>(cmd, Variables.AuditStoreId, ref auditStoreId);
                    SqlHelper.GetValue<Guid>(cmd, Variables.Guid, ref guid);
                    SqlHelper.GetValue<string>(cmd, Variables.Server, ref server);
                    SqlHelper.GetValue<string>(cmd, Variables.Database, ref database);
                    SqlHelper.GetValue<string>(cmd, Variables.Name, ref name);
                    SqlHelper.GetValue<int>(cmd, Variables.Type, ref type);
                    SqlHelper.GetValue<string>(cmd, Variables.AdditionalConnectionParameters, ref additionalConnectionParameters);
                }
            }
        }

    }
}
