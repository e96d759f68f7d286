using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.ReportingDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    /// <summary>
    /// Stored procedure to query available audit stores
    /// </summary>
    public class AuditStoreIdGet : ReportingStoredProcedure<AuditStoreIdGet, AuditStoreIdGet.Input, AuditStoreIdGet.Output, AuditStoreIdGet.Variables>
    {
        /// <summary>
        /// Encapsulated input variables of the stored procedure
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// GUID of audit store
            /// </summary>
            [InputMappingAttribute(0)]
            public Guid Guid;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="guid">GUID of audit store</param>
            public Input(Guid guid)
            {
                Guid = guid;
            }
        }

        /// <summary>
        /// Encapsulated output variables of the stored procedure
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// ID of audit store
            /// </summary>
            [OutputMapping(1, SqlDbType.Int)]
            public int Id;
        }

        /// <summary>
        /// Variables of the stored procedure
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// GUID of audit store
            /// </summary>
            [Variable(Direction.Input)]
            Guid,

            /// <summary>
            /// ID of audit store
            /// </summary>
            [Variable(Direction.Output)]
            Id
        }

        /// <summary>
        /// Entry point of the stored procedure
        /// </summary>
        /// <param name="clientVersion">Client version</param>
        /// <param name="guid">GUID of audit store</param>
        /// <param name="id">ID of audit store</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "reportingengine")]
        public static void StoredProcedure(String clientVersion, Guid guid, out Int32 id)
        {
            // Require the versions to match exactly. Don't allow reporting 2.0 and 2.5 to use the same stored procedures.
            CheckVersion(clientVersion);

            // The out parameter must be assigned on every path. -1 is what the caller sees if no
            // id is read back.
            id = -1;

            // Maps an audit store GUID to its integer id. With no matching row, the variable is
            // never assigned.
            string selectCommand = Build(
                "SELECT", Variables.Id, "=", AuditStore.Id,
                "FROM", typeof(AuditStore),
                "WHERE", AuditStore.Guid, "=", Variables.Guid);

            using (SqlCommand selectDatabaseCommand = CreateCommand(selectCommand))
            {
                selectDatabaseCommand.Parameters.AddRange(Parameters(new Input(guid)));

                SqlContext.Pipe.ExecuteAndSend(selectDatabaseCommand);
                // The output variable is read only after the command has executed.
                selectDatabaseCommand.GetValue(Variables.Id, ref id);
            }
        }
    }
}
