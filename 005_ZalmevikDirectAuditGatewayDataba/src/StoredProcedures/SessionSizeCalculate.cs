/*
 * Asks the audit store chosen by auditDatabaseId to run its SessionSizeCalculate procedure on at
 * most maximumSessionsToProcess sessions, and returns the count that procedure reports. Unix
 * stores are skipped and report 0. Other stores are reached on a separate connection built from
 * their own connection string. Only the client version is checked before the store is contacted,
 * and SQL errors from the store go through RaiseError.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class SessionSizeCalculate : GatewayStoredProcedure<SessionSizeCalculate, SessionSizeCalculate.Input,
        SessionSizeCalculate.Output,
        SessionSizeCalculate.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)] AuditDatabaseId = 0,
            [Variable(Direction.Input)] MaximumSessionsToProcess,
            [Variable(Direction.Output)] Count
        }

        public struct Input
        {
            [InputMapping((int) Variables.AuditDatabaseId)] public int AuditDatabaseId;

            /// <summary>
            /// As a short, the limit can be at most 32767 sessions per call.
            /// </summary>
            [InputMapping((int) Variables.MaximumSessionsToProcess)] public short MaximumSessionsToProcess;

            public Input(int auditDatabaseId, short maximumSessionsToProcess)
            {
                AuditDatabaseId = auditDatabaseId;
                MaximumSessionsToProcess = maximumSessionsToProcess;
            }
        }

        public struct Output
        {
            [OutputMapping((int) Variables.Count, SqlDbType.Int)] public int Count;
        }

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditDatabaseId, short maximumSessionsToProcess,
            out int count)
        {
            CheckVersion(clientVersion);

            // Count is set before the try so that every exit, including the early return for Unix
            // stores, reports 0 unless the store procedure writes a count.
            count = 0;
            
            try
            {
                var auditStoreDatabaseConnectionString =
                    GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                
                var auditStoreDatabaseType = GetAuditStoreDatabaseTypeById(auditDatabaseId);

                // For Unix stores no connection is opened and the procedure is never called.
                if (auditStoreDatabaseType == AuditStoreDatabaseType.Unix)
                {
                    return;
                }

                using (var connection = new SqlConnection(auditStoreDatabaseConnectionString))
                {
                    connection.Open();

                    using (var command = CreateCommand(connection, @"SessionSizeCalculate", true))
                    {
                        command.Parameters.Add(new SqlParameter("@MaximumSessionsToProcess", maximumSessionsToProcess));

                        // @Count is declared as an output parameter with no value, so the store
                        // procedure fills it.
                        command.Parameters.Add(new SqlParameter("@Count", SqlDbType.Int)
                        {
                            Direction = ParameterDirection.Output,
                        });

                        command.ExecuteNonQuery();

                        // The count is read only after ExecuteNonQuery has returned.
                        SqlHelper.GetValue(command, Variables.Count, ref count);
                    }
                }
            }
            catch (SqlException exception)
            {
                // Only SQL errors are routed through RaiseError. Any other exception propagates.
                RaiseError(exception);
            }
        }
    }
}
