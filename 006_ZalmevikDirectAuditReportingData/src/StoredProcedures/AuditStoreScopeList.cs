/*
 * Returns every row of the AuditStoreScope table to the caller after checking the client version
 * string. It takes no parameters, so Input and Variables are empty. AuditStoreScopeSet calls it
 * over the context connection and reads each row as an Output value.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.ReportingDatabase.Tables;

namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    #pragma warning disable 1591

    public partial class AuditStoreScopeList : ReportingStoredProcedure<AuditStoreScopeList, AuditStoreScopeList.Input, AuditStoreScopeList.Output, AuditStoreScopeList.Variables>
    {
        public struct Input { } public enum Variables { }
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "reportingengine")]
        public static void StoredProcedure(String clientVersion)
        {
            CheckVersion(clientVersion);

            String cmdText = Build
            (
                "SELECT", AllColumns,
                "FROM", typeof(AuditStoreScope)
            );

            using (SqlCommand cmd = CreateCommand(cmdText))
            {
                SqlContext.Pipe.ExecuteAndSend(cmd); 
            }
        }


        /// <summary>
        /// ColumnMapping indexes 0 and 1 tie each field to a column position of AuditStoreScope, so
        /// the field order follows the table's column order.
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(AuditStoreScope), 0)]
            public Int32  AuditStoreId; 
            [ColumnMapping(typeof(AuditStoreScope), 1)]
            public String Name; 
        }
    }
}
