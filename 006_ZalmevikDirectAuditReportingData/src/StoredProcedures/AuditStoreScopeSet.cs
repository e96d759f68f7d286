/*
 * Makes the stored scope names of one audit store equal to a supplied list and returns how many
 * rows it changed. The byte buffer is deserialized into a string array, and the store's current
 * names are read through AuditStoreScopeList. The two lists are then compared: names only in the
 * stored list are removed first, then names only in the new list are added, each through its own
 * procedure over the context connection. For example, stored {A, B} and supplied {B, C} remove A,
 * add C and set count to 2.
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

    public class AuditStoreScopeSet : ReportingStoredProcedure<AuditStoreScopeSet, AuditStoreScopeSet.Input, AuditStoreScopeSet.Output, AuditStoreScopeSet.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "reportingengine")]
        public static void StoredProcedure(String clientVersion, Int32 auditStoreId, Byte[] scopeBuffer, out Int32 count)
        {
            CheckVersion(clientVersion);

            count = 0;

            var existingList = new List<String>();
            var newList      = new List<String>();

            // The cast throws InvalidCastException if the buffer deserializes to anything other
            // than a string array. A null result leaves newList empty, which removes every stored
            // scope of this store.
            var restarts = (String[])DeserializeBuffer(scopeBuffer, null);
            
            if (restarts != null)
            {
                newList.AddRange(restarts); 
            }

            // The list procedure returns scopes for all stores, so the rows are filtered by
            // auditStoreId below.
            var scopes = AuditStoreScopeList.Execute("context connection=true", default(AuditStoreScopeList.Input));

            foreach (AuditStoreScopeList.Output output in scopes)
            {
                if (output.AuditStoreId == auditStoreId)
                {
                    existingList.Add(output.Name); 
                }
            }

            foreach (var name in existingList)
            {
                // List.Contains uses ordinal string equality, so names that differ only in case
                // count as different.
                if (!newList.Contains(name))
                {
                    AuditStoreScopeRemove.ExecuteNonQuery("context connection=true", new AuditStoreScopeRemove.Input(auditStoreId, name));
                    count++;
                }
            }

            foreach (var name in newList)
            {
                if (!existingList.Contains(name))
                {
                    AuditStoreScopeAdd.ExecuteNonQuery("context connection=true", new AuditStoreScopeAdd.Input(auditStoreId, name));
                    count++;
                }
            }
        }


        public struct Input
        {
            [InputMapping(0)]
            public Int32  AuditStoreId;
            [InputMapping(1)]
            public Byte[] ScopeBuffer;
            
            public Input(Int32 auditStoreId, Byte[] scopeBuffer)
            {
                AuditStoreId = auditStoreId;
                ScopeBuffer  = scopeBuffer;
            }
        }

        public struct Output 
        {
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
            ScopeBuffer,
            [Variable(Direction.Output)]
            Count
        }
    }
}
