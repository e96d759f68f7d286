/*
 * Inserts one scope name for an audit store and reports how many rows the insert affected. After
 * the version check, the stored procedure composes an INSERT followed by a SET that copies
 * @@ROWCOUNT into the Count variable. It binds the Input values as parameters, runs the command
 * through the SQL CLR pipe and then reads Count back from the command. Input, Output and Variables
 * line up by index: AuditStoreId is 0, Name is 1 and Count is 2.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.ReportingDatabase.Tables;

namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    #pragma warning disable 1591

    public class AuditStoreScopeAdd : ReportingStoredProcedure<AuditStoreScopeAdd, AuditStoreScopeAdd.Input, AuditStoreScopeAdd.Output, AuditStoreScopeAdd.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "reportingengine")]
        public static void StoredProcedure(String clientVersion, Int32 auditStoreId, String name, out Int32 count)
        {
            CheckVersion(clientVersion);

            // @@ROWCOUNT is read straight after the INSERT; any statement placed between them
            // would change the value stored in Count.
            String cmdText = Build
            (
                "INSERT INTO", typeof(AuditStoreScope), "(", 
                List
                (
                    AuditStoreScope.AuditStoreId,
                    AuditStoreScope.Name
                ),
                ")",
                "VALUES", "(", 
                List
                (
                    Variables.AuditStoreId,
                    Variables.Name
                ),
                ")",
                "SET", Variables.Count, "=@@ROWCOUNT"
            );

            using (SqlCommand cmd = CreateCommand(cmdText))
            {
                cmd.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn
                (
                    SqlHelper.DefineReferenceTableColumn
                    (
                        Parameters(new Input(auditStoreId, name)), 
                        Variables.AuditStoreId, AuditStoreScope.AuditStoreId), 
                        Variables.Name, AuditStoreScope.Name
                    )
                );

                SqlContext.Pipe.ExecuteAndSend(cmd);

                // An out parameter must be assigned before it can be passed by ref, so zero is the
                // value count keeps if GetValue leaves it unchanged.
                count = 0;

                SqlHelper.GetValue(cmd, Variables.Count, ref count); 
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public Int32  AuditStoreId; 
            [InputMapping(1)]
            public String Name;
            
            public Input(Int32 auditStoreId, String name)
            {
                AuditStoreId = auditStoreId;
                Name         = name;
            }
        }

        public struct Output 
        {
            /// <summary>
            /// Index 2 matches Variables.Count, the third enum member, which follows the two input
            /// mappings 0 and 1.
            /// </summary>
            [OutputMapping(2, SqlDbType.Int)]
            public Int32  Count; 
        }

        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly",
            MessageId = "Variables", Justification = "Variables must match internal names of parameters")]
        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditStoreId = 0,
            [Variable(Direction.Input)]
            Name,
            [Variable(Direction.Output)]
            Count
        }
    }
}
