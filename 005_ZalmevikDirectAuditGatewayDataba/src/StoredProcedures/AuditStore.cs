/*
 * These are SQL CLR stored procedures that read the AuditStore table in several client versions.
 * The three list procedures send every row straight back to the caller through the pipe. The two
 * get-by-id procedures copy a single row's columns into out parameters. Every procedure checks the
 * client version string first, then builds a T-SQL batch and runs it through CreateCommand and
 * SqlContext.Pipe. The versions differ only in which columns they carry: V4 adds AgentSiteAffinity
 * and V3 adds IsReportingEnabled on top of the unversioned set, so changing a column means editing
 * the query text, the Output struct and, for get-by-id, the parameter array and the Variables enum
 * together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using System.Security.Principal;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase;

using Tables = Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Stored procedure for listing information about all Audit Stores
    /// </summary>
    public partial class AuditStoreListV4 : GatewayStoredProcedure<AuditStoreListV4, AuditStoreListV4.Input, AuditStoreListV4.Output, AuditStoreListV4.Variables>
    {
        /// <summary>
        /// Implementation of the list procedure
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion)
        {
            // The client version is checked before any SQL is built, so the check comes ahead of
            // every database call in this procedure.
            CheckVersion(clientVersion);
            // V4 writes its column list out by hand instead of using Build and AllColumns as the
            // older list procedures do. The order of these names must match the ColumnMapping
            // ordinals 0 to 7 in Output. There is no WHERE clause, so every AuditStore row is
            // returned, and with no ORDER BY the row order is not guaranteed.
            string command = " SELECT "
            + " [AuditStore].[Id]"
            + ", [AuditStore].[Guid]"
            + ", [AuditStore].[Name]"
            + ", [AuditStore].[TrustedAgentEnabled]"
            + ", [AuditStore].[TrustedCollectorEnabled]"
            + ", [AuditStore].[ActiveDatabaseId]"
            + ", [AuditStore].[IsReportingEnabled]"
            + ", [AuditStore].[AgentSiteAffinity]"
            + " "
            + " FROM "
            + " [AuditStore]"
            + " ";
            // The using block disposes the command once the rows have been sent, including when
            // execution throws.
            using (SqlCommand cmd = CreateCommand(command))
            {
                // ExecuteAndSend runs the query and streams its result set directly to the calling
                // client, so nothing is read back here. An empty table yields an empty result set
                // rather than an error.
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        } // end of StoredProcedure()

        /// <summary>
        /// Implementation of Output
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Each ColumnMapping ordinal is the column's position in the SELECT list above, so Id
            /// is column 0, Guid is column 1, and so on.
            /// </summary>
            [ColumnMapping(typeof(Tables.AuditStore), 0)]
            public int Id;
            [ColumnMapping(typeof(Tables.AuditStore), 1)]
            public Guid Guid;
            [ColumnMapping(typeof(Tables.AuditStore), 2)]
            public string Name;
            [ColumnMapping(typeof(Tables.AuditStore), 3)]
            public bool TrustedAgentEnabled;
            [ColumnMapping(typeof(Tables.AuditStore), 4)]
            public bool TrustedCollectorEnabled;
            [ColumnMapping(typeof(Tables.AuditStore), 5)]
            public int ActiveDatabaseId;
            [ColumnMapping(typeof(Tables.AuditStore), 6)]
            public bool IsReportingEnabled;
            /// <summary>
            /// Ordinal 7 is the column that only V4 returns, which matches the eighth name in the
            /// hand-written SELECT.
            /// </summary>
            [ColumnMapping(typeof(Tables.AuditStore), 7)]
            public bool AgentSiteAffinity;
        } // end of Output
        /// <summary>
        /// The list procedures take nothing but the client version, so Input and Variables have no
        /// members.
        /// </summary>
        public struct Input { }
        public enum Variables { }
    }

    /// <summary>
    /// Stored procedure for listing information about all Audit Stores
    /// </summary>
    public partial class AuditStoreListV3 : GatewayStoredProcedure<AuditStoreListV3, AuditStoreListV3.Input, AuditStoreListV3.Output, AuditStoreListV3.Variables>
    {
        /// <summary>
        /// Implementation of the list procedure
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);
            // Unlike V4, the statement here is assembled by Build from AllColumns and the
            // AuditStore table type rather than written out, and Output for this version ends at
            // IsReportingEnabled.
            string command = Build("SELECT", AllColumns, "FROM", typeof(Tables.AuditStore));
            using (SqlCommand cmd = CreateCommand(command))
            {
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        } // end of StoredProcedure()

        /// <summary>
        /// Implementation of Output
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(Tables.AuditStore), 0)]
            public int Id;
            [ColumnMapping(typeof(Tables.AuditStore), 1)]
            public Guid Guid;
            [ColumnMapping(typeof(Tables.AuditStore), 2)]
            public string Name;
            [ColumnMapping(typeof(Tables.AuditStore), 3)]
            public bool TrustedAgentEnabled;
            [ColumnMapping(typeof(Tables.AuditStore), 4)]
            public bool TrustedCollectorEnabled;
            [ColumnMapping(typeof(Tables.AuditStore), 5)]
            public int ActiveDatabaseId;
            /// <summary>
            /// IsReportingEnabled at ordinal 6 is the last column in this version. V4 keeps the
            /// same ordinals 0 to 6 and appends AgentSiteAffinity at 7.
            /// </summary>
            [ColumnMapping(typeof(Tables.AuditStore), 6)]
            public bool IsReportingEnabled;
        } // end of Output
        public struct Input { }
        public enum Variables { }
    }


    /// <summary>
    /// Stored procedure for listing information about all Audit Stores
    /// </summary>
    public partial class AuditStoreList : GatewayStoredProcedure<AuditStoreList, AuditStoreList.Input, AuditStoreList.Output, AuditStoreList.Variables>
    {
        /// <summary>
        /// Implementation of the list procedure
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);
            // The statement is built exactly as in AuditStoreListV3. The two classes differ only
            // in their Output struct, which here stops at ActiveDatabaseId.
            string command = Build("SELECT", AllColumns, "FROM", typeof(Tables.AuditStore));
            using (SqlCommand cmd = CreateCommand(command))
            {
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        } // end of StoredProcedure()

        /// <summary>
        /// Implementation of Output
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(Tables.AuditStore), 0)]
            public int Id;
            [ColumnMapping(typeof(Tables.AuditStore), 1)]
            public Guid Guid;
            [ColumnMapping(typeof(Tables.AuditStore), 2)]
            public string Name;
            [ColumnMapping(typeof(Tables.AuditStore), 3)]
            public bool TrustedAgentEnabled;
            [ColumnMapping(typeof(Tables.AuditStore), 4)]
            public bool TrustedCollectorEnabled;
            /// <summary>
            /// ActiveDatabaseId at ordinal 5 is the last mapped column in this oldest version.
            /// </summary>
            [ColumnMapping(typeof(Tables.AuditStore), 5)]
            public int ActiveDatabaseId;
        } // end of Output
        public struct Input { }
        public enum Variables { }
    }

    /// <summary>
    /// Stored procedure for getting information about an Audit Store by Id
    /// </summary>
    public class AuditStoreGetByIdV4 : GatewayStoredProcedure<AuditStoreGetByIdV4, AuditStoreGetByIdV4.Input, AuditStoreGetByIdV4.Output, AuditStoreGetByIdV4.Variables>
    {
        /// <summary>
        /// Implementation of the get by id procedure
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int id,
            out Guid guid,
            out string name,
            out bool trustedAgentEnabled,
            out bool trustedCollectorEnabled,
            out int activeDatabaseId,
            out bool isReportingEnabled,
            out bool agentSiteAffinity,
            out int count)
        {
            // The version is checked before the out parameters are set or the query is run.
            CheckVersion(clientVersion);
            // C# requires every out parameter to be assigned before the method returns. These
            // defaults (Guid.Empty, an empty string, false and 0) are what the caller receives
            // when no row matches, because they are overwritten only when count is above zero.
            count = 0;
            guid = Guid.Empty;
            name = String.Empty;
            trustedAgentEnabled = false;
            trustedCollectorEnabled = false;
            activeDatabaseId = 0;
            isReportingEnabled = false;
            agentSiteAffinity = false;
            // Each SELECT @var = column assignment copies the matched row into an output parameter
            // instead of producing a result set. SET @Count = @@ROWCOUNT must come directly after
            // the SELECT, since @@ROWCOUNT reflects only the statement just before it. If no row
            // has the given Id, the variables are not assigned and Count becomes 0.
            string command = " SELECT "
            + "    @Guid  " +  " =  [AuditStore].[Guid] "
            + "  ,   @Name  " +  " =  [AuditStore].[Name] "
            + "  ,   @TrustedAgentEnabled  " +  " =  [AuditStore].[TrustedAgentEnabled] "
            + "  ,   @TrustedCollectorEnabled  " +  " =  [AuditStore].[TrustedCollectorEnabled] "
            + "  ,   @ActiveDatabaseId  " +  " =  [AuditStore].[ActiveDatabaseId] "
            + "  ,   @IsReportingEnabled  " +  " =  [AuditStore].[IsReportingEnabled] "
            + "  ,   @AgentSiteAffinity  " +  " =  [AuditStore].[AgentSiteAffinity] "
            + "  " + " "
            + " FROM "
            + " [AuditStore]"
            + " WHERE "
            + " [AuditStore].[Id]"
            + " =  @Id"
            + " SET "
            + " @Count" + " =@@ROWCOUNT" + " ";
            using (SqlCommand cmd = CreateCommand(command))
            {
                // The array holds the single input @Id first, then the outputs in column order,
                // and @Count last. That is the same order as the Variables enum members, which are
                // what GetValue is handed below. @Name is declared as nvarchar of 64 characters,
                // matching the size in Output.
                cmd.Parameters.AddRange(new SqlParameter[]
                    {
                InputParameter("@Id", typeof(int), id),
               
                OutputParameter("@Guid", SqlDbType.UniqueIdentifier),
                OutputParameter("@Name", SqlDbType.NVarChar, 64),
                OutputParameter("@TrustedAgentEnabled", SqlDbType.Bit),
                OutputParameter("@TrustedCollectorEnabled", SqlDbType.Bit),
                OutputParameter("@ActiveDatabaseId", SqlDbType.Int),
                OutputParameter("@IsReportingEnabled", SqlDbType.Bit),
                OutputParameter("@AgentSiteAffinity", SqlDbType.Bit),
                OutputParameter("@Count", SqlDbType.Int)
                    });
                // The batch only assigns variables, so the pipe receives no rows. After the call
                // the values come back through the output parameters on cmd.
                SqlContext.Pipe.ExecuteAndSend(cmd);
                // Count is read before the other outputs because it decides whether they hold a
                // row's values at all.
                SqlHelper.GetValue(cmd, Variables.Count, ref count);
                // For example, an id with no row leaves count at 0, so the method returns with
                // guid as Guid.Empty, name empty and every flag false. With one matching row,
                // count is 1 and all seven values are copied out.
                if (count > 0)
                {
                    SqlHelper.GetValue(cmd, Variables.Guid, ref guid);
                    SqlHelper.GetValue(cmd, Variables.Name, ref name);
                    SqlHelper.GetValue(cmd, Variables.TrustedAgentEnabled, ref trustedAgentEnabled);
                    SqlHelper.GetValue(cmd, Variables.TrustedCollectorEnabled, ref trustedCollectorEnabled);
                    SqlHelper.GetValue(cmd, Variables.ActiveDatabaseId, ref activeDatabaseId);
                    SqlHelper.GetValue(cmd, Variables.IsReportingEnabled, ref isReportingEnabled);
                    SqlHelper.GetValue(cmd, Variables.AgentSiteAffinity, ref agentSiteAffinity);
                }
            }
        } // end of StoredProcedure()

        /// <summary>
        /// Implemenation of Input
        /// </summary>
        public struct Input
        {
                       
            [InputMapping(0)]
            public int Id;

            /// <summary>
            /// Create the input structure
            /// </summary>
            /// <param name="id"></param>
            public Input(int id)
            {
                Id = id;
            } // end of constructor
        } // end of Input

        /// <summary>
        /// Implementation of Output
        /// </summary>
        public struct Output
        {
           
            /// <summary>
            /// Output ordinals start at 1 because 0 belongs to the input Id. Each SqlDbType and
            /// size repeats what the matching OutputParameter call declares.
            /// </summary>
            [OutputMapping(1, SqlDbType.UniqueIdentifier)]
            public Guid Guid;
            [OutputMapping(2, SqlDbType.NVarChar, 64)]
            public string Name;
            [OutputMapping(3, SqlDbType.Bit)]
            public bool TrustedAgentEnabled;
            [OutputMapping(4, SqlDbType.Bit)]
            public bool TrustedCollectorEnabled;
            [OutputMapping(5, SqlDbType.Int)]
            public int ActiveDatabaseId;
            [OutputMapping(6, SqlDbType.Bit)]
            public bool IsReportingEnabled;
            [OutputMapping(7, SqlDbType.Bit)]
            public bool AgentSiteAffinity;
            [OutputMapping(8, SqlDbType.Int)]
            public int Count;
        } // end of Output

        /// <summary>
        /// Implementation of Variables
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// Each Direction mirrors how the parameter of the same position is created: Id as
            /// input, and every column plus Count as output.
            /// </summary>
            [Variable(Direction.Input)]
            Id,
            [Variable(Direction.Output)]
            Guid,
            [Variable(Direction.Output)]
            Name,
            [Variable(Direction.Output)]
            TrustedAgentEnabled,
            [Variable(Direction.Output)]
            TrustedCollectorEnabled,
            [Variable(Direction.Output)]
            ActiveDatabaseId,
            [Variable(Direction.Output)]
            IsReportingEnabled,
            [Variable(Direction.Output)]
            AgentSiteAffinity,
            /// <summary>
            /// Count must stay the last member so the enum keeps its one-to-one order with the
            /// parameter array.
            /// </summary>
            [Variable(Direction.Output)]
            Count,
        } // end of Variables
    }

    /// <summary>
    /// Stored procedure for getting information about an Audit Store by Id
    /// </summary>
    public class AuditStoreGetByIdV3 : GatewayStoredProcedure<AuditStoreGetByIdV3, AuditStoreGetByIdV3.Input, AuditStoreGetByIdV3.Output, AuditStoreGetByIdV3.Variables>
    {
        /// <summary>
        /// Implementation of the get by id procedure
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int id,
            out Guid guid,
            out string name,
            out bool trustedAgentEnabled,
            out bool trustedCollectorEnabled,
            out int activeDatabaseId,
            out bool isReportingEnabled,
            out int count)
        {
            // This is the same flow as the V4 get-by-id procedure, minus AgentSiteAffinity. The
            // version is checked before anything else happens.
            CheckVersion(clientVersion);
            count = 0;
            guid = Guid.Empty;
            name = String.Empty;
            trustedAgentEnabled = false;
            trustedCollectorEnabled = false;
            activeDatabaseId = 0;
            isReportingEnabled = false;
            // The query matches V4's without the AgentSiteAffinity assignment. @Count must still
            // be set immediately after the SELECT so that @@ROWCOUNT refers to it.
            string command = " SELECT "
            + "    @Guid  " +  " =  [AuditStore].[Guid] "
            + "  ,   @Name  " +  " =  [AuditStore].[Name] "
            + "  ,   @TrustedAgentEnabled  " +  " =  [AuditStore].[TrustedAgentEnabled] "
            + "  ,   @TrustedCollectorEnabled  " +  " =  [AuditStore].[TrustedCollectorEnabled] "
            + "  ,   @ActiveDatabaseId  " +  " =  [AuditStore].[ActiveDatabaseId] "
            + "  ,   @IsReportingEnabled  " +  " =  [AuditStore].[IsReportingEnabled] "
            + "  " + " "
            + " FROM "
            + " [AuditStore]"
            + " WHERE "
            + " [AuditStore].[Id]"
            + " =  @Id"
            + " SET "
            + " @Count" + " =@@ROWCOUNT" + " ";
            using (SqlCommand cmd = CreateCommand(command))
            {
                // The parameter array has one entry fewer than in V4. @Count moves up to take the
                // place of @AgentSiteAffinity, and its position still matches Variables.Count.
                cmd.Parameters.AddRange(new SqlParameter[]
                    {
                InputParameter("@Id", typeof(int), id),
               
                OutputParameter("@Guid", SqlDbType.UniqueIdentifier),
                OutputParameter("@Name", SqlDbType.NVarChar, 64),
                OutputParameter("@TrustedAgentEnabled", SqlDbType.Bit),
                OutputParameter("@TrustedCollectorEnabled", SqlDbType.Bit),
                OutputParameter("@ActiveDatabaseId", SqlDbType.Int),
                OutputParameter("@IsReportingEnabled", SqlDbType.Bit),
                OutputParameter("@Count", SqlDbType.Int)
                    });
                // No result rows are sent. The values are taken from the output parameters once
                // the batch has run.
                SqlContext.Pipe.ExecuteAndSend(cmd);
                SqlHelper.GetValue(cmd, Variables.Count, ref count);
                // When no row matches, count stays 0 and the defaults assigned at the top of the
                // method are returned unchanged.
                if (count > 0)
                {
                    SqlHelper.GetValue(cmd, Variables.Guid, ref guid);
                    SqlHelper.GetValue(cmd, Variables.Name, ref name);
                    SqlHelper.GetValue(cmd, Variables.TrustedAgentEnabled, ref trustedAgentEnabled);
                    SqlHelper.GetValue(cmd, Variables.TrustedCollectorEnabled, ref trustedCollectorEnabled);
                    SqlHelper.GetValue(cmd, Variables.ActiveDatabaseId, ref activeDatabaseId);
                    SqlHelper.GetValue(cmd, Variables.IsReportingEnabled, ref isReportingEnabled);
                }
            }
        } // end of StoredProcedure()

        /// <summary>
        /// Implemenation of Input
        /// </summary>
        public struct Input
        {
                       
            [InputMapping(0)]
            public int Id;

            /// <summary>
            /// Create the input structure
            /// </summary>
            /// <param name="id"></param>
            public Input(int id)
            {
                Id = id;
            } // end of constructor
        } // end of Input

        /// <summary>
        /// Implementation of Output
        /// </summary>
        public struct Output
        {
           
            /// <summary>
            /// Ordinals 1 to 6 follow the parameter array order after the input Id, with the same
            /// SqlDbType and size as the matching OutputParameter calls.
            /// </summary>
            [OutputMapping(1, SqlDbType.UniqueIdentifier)]
            public Guid Guid;
            [OutputMapping(2, SqlDbType.NVarChar, 64)]
            public string Name;
            [OutputMapping(3, SqlDbType.Bit)]
            public bool TrustedAgentEnabled;
            [OutputMapping(4, SqlDbType.Bit)]
            public bool TrustedCollectorEnabled;
            [OutputMapping(5, SqlDbType.Int)]
            public int ActiveDatabaseId;
            [OutputMapping(6, SqlDbType.Bit)]
            public bool IsReportingEnabled;
            /// <summary>
            /// Count is at ordinal 7 here rather than 8 as in V4, because this version has one
            /// fewer column.
            /// </summary>
            [OutputMapping(7, SqlDbType.Int)]
            public int Count;
        } // end of Output

        /// <summary>
        /// Implementation of Variables
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Id,
            [Variable(Direction.Output)]
            Guid,
            [Variable(Direction.Output)]
            Name,
            [Variable(Direction.Output)]
            TrustedAgentEnabled,
            [Variable(Direction.Output)]
            TrustedCollectorEnabled,
            [Variable(Direction.Output)]
            ActiveDatabaseId,
            [Variable(Direction.Output)]
            IsReportingEnabled,
            [Variable(Direction.Output)]
            Count,
        } // end of Variables
    }
}
