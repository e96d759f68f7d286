/*
 * Inserts or updates one collector row keyed by its SID and reports how many rows the write
 * affected. After the version check it composes one T-SQL batch that looks for a row with the
 * given CollectorSid, inserts all ten columns if none exists, otherwise updates every column but
 * the key, and then copies @@ROWCOUNT into Count. The batch runs through the SQL CLR pipe with
 * parameters built from Input, each paired with its table column, and Count is read back into the
 * out parameter. Input, Variables and Output share one index order, CollectorSid at 0 through
 * Count at 10.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.ReportingDatabase.Tables;

namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    #pragma warning disable 1591

    public class CollectorAddOrUpdate : ReportingStoredProcedure<CollectorAddOrUpdate, CollectorAddOrUpdate.Input, CollectorAddOrUpdate.Output, CollectorAddOrUpdate.Variables>
    {
        /// <summary>
        /// After clientVersion, the parameters appear in the same order as the Input fields and
        /// Variables members, collectorSid first and count last as the one output.
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "reportingengine")]
        public static void StoredProcedure(String clientVersion, Byte[] collectorSid, String collectorName, String ipAddress, 
                                           Int32 portNumber, Int32 updateInterval, DateTime startupTime, DateTime lastUpdateTime, 
                                           Byte state, String stateDescription, Int32 auditStoreDatabaseId, out Int32 count)
        {
            CheckVersion(clientVersion);

            // The batch tests for a row whose CollectorSid equals the parameter. When none exists
            // it inserts all ten columns; otherwise it updates the nine non-key columns of the
            // rows carrying that SID and leaves the key unchanged. @@ROWCOUNT is read right after
            // the IF block, so it reflects whichever write ran: a new SID gives Count 1, and a
            // known SID gives the number of rows the UPDATE matched. The INSERT column list and
            // the VALUES list pair up by position, so their order must stay the same.
            String cmdText = Build

                (
                    "IF NOT EXISTS(SELECT", Collector.CollectorSid,
                    "FROM", typeof(Collector),
                    "WHERE", Collector.CollectorSid, "=", Variables.CollectorSid, ")",
                    "BEGIN",
                        "INSERT INTO", typeof(Collector), "(", 
                        
                        List
                        (
                            Collector.CollectorSid,
                            Collector.CollectorName,
                            Collector.IPAddress, 
                            Collector.PortNumber,
                            Collector.UpdateInterval,
                            Collector.StartupTime,
                            Collector.LastUpdateTime,
                            Collector.State,
                            Collector.StateDescription,
                            Collector.AuditStoreDatabaseId 
                        ),
                            
                        ") VALUES(", 

                        List
                        (
                            Variables.CollectorSid,
                            Variables.CollectorName,
                            Variables.IPAddress, 
                            Variables.PortNumber,
                            Variables.UpdateInterval,
                            Variables.StartupTime,
                            Variables.LastUpdateTime,
                            Variables.State,
                            Variables.StateDescription,
                            Variables.AuditStoreDatabaseId 
                        ),

                        ")",

                    "END ELSE",

                    "BEGIN", 
                        "UPDATE", typeof(Collector), 
                        "SET", 
                        
                        List
                        (
                            ToSql(Collector.CollectorName, "=", Variables.CollectorName),
                            ToSql(Collector.IPAddress, "=", Variables.IPAddress), 
                            ToSql(Collector.PortNumber, "=", Variables.PortNumber),
                            ToSql(Collector.UpdateInterval, "=", Variables.UpdateInterval),
                            ToSql(Collector.StartupTime, "=", Variables.StartupTime),
                            ToSql(Collector.LastUpdateTime, "=", Variables.LastUpdateTime),
                            ToSql(Collector.State, "=", Variables.State),
                            ToSql(Collector.StateDescription, "=", Variables.StateDescription),
                            ToSql(Collector.AuditStoreDatabaseId, "=", Variables.AuditStoreDatabaseId)
                        ),

                        "WHERE", Collector.CollectorSid, "=", Variables.CollectorSid,

                    "END",

                    "SET", Variables.Count, "=@@ROWCOUNT"

                );

            using (SqlCommand cmd = CreateCommand(cmdText))
            {
                // The ten nested calls, read from the innermost outward, pair each Variables
                // member from CollectorSid to AuditStoreDatabaseId with its Collector column,
                // wrapping the array returned by Parameters. Count is the only variable left
                // unpaired, so adding a column means adding a layer here as well as entries in
                // Build, Input and Variables.
                cmd.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn
                (
                    SqlHelper.DefineReferenceTableColumn
                    (
                        SqlHelper.DefineReferenceTableColumn
                        (
                            SqlHelper.DefineReferenceTableColumn
                            (
                                SqlHelper.DefineReferenceTableColumn
                                (
                                    SqlHelper.DefineReferenceTableColumn
                                    (
                                        SqlHelper.DefineReferenceTableColumn
                                        (
                                            SqlHelper.DefineReferenceTableColumn
                                            (
                                                SqlHelper.DefineReferenceTableColumn
                                                (
                                                    SqlHelper.DefineReferenceTableColumn
                                                    (
                                                        Parameters(new Input(collectorSid, collectorName, 
                                                                             ipAddress, portNumber, updateInterval, 
                                                                             startupTime, lastUpdateTime, state, 
                                                                             stateDescription, auditStoreDatabaseId)), 
                                                        Variables.CollectorSid, Collector.CollectorSid),  
                                                    Variables.CollectorName, Collector.CollectorName), 
                                                Variables.IPAddress, Collector.IPAddress), 
                                            Variables.PortNumber, Collector.PortNumber), 
                                        Variables.UpdateInterval, Collector.UpdateInterval), 
                                    Variables.StartupTime, Collector.StartupTime),
                                Variables.LastUpdateTime, Collector.LastUpdateTime), 
                            Variables.State, Collector.State), 
                        Variables.StateDescription, Collector.StateDescription), 
                    Variables.AuditStoreDatabaseId, Collector.AuditStoreDatabaseId)
                );
                
                // ExecuteAndSend runs the batch on the context connection and sends any results to
                // the caller. Count is read from the command only after this call returns.
                SqlContext.Pipe.ExecuteAndSend(cmd);

                // An out parameter must be assigned before it can be passed by ref, so zero
                // remains if GetValue does not set it.
                count = 0;

                SqlHelper.GetValue(cmd, Variables.Count, ref count); 
            }
        }

        /// <summary>
        /// Holds the ten input values in the index order given by InputMapping, 0 to 9, which is
        /// the same numbering the Variables members use; the constructor copies each argument as
        /// given.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// This byte array is the key that both the EXISTS test and the UPDATE's WHERE clause
            /// match on.
            /// </summary>
            [InputMapping(0)]
            public Byte[] CollectorSid;
            [InputMapping(1)]
            public String CollectorName;
            [InputMapping(2)]
            public String IPAddress;
            [InputMapping(3)]
            public Int32  PortNumber; 
            [InputMapping(4)]
            public Int32  UpdateInterval;
            [InputMapping(5)]
            public DateTime StartupTime;
            [InputMapping(6)]
            public DateTime LastUpdateTime; 
            [InputMapping(7)]
            public Byte   State; 
            [InputMapping(8)]
            public String StateDescription; 
            [InputMapping(9)]
            public Int32  AuditStoreDatabaseId; 
            
            public Input(Byte[] collectorSid, String collectorName, String ipAddress, 
                         Int32 portNumber, Int32 updateInterval, DateTime startupTime,
                         DateTime lastUpdateTime, Byte state, String stateDescription, 
                         Int32 auditStoreDatabaseId)
            {
                CollectorSid         = collectorSid;
                CollectorName        = collectorName;
                IPAddress            = ipAddress;
                PortNumber           = portNumber;
                UpdateInterval       = updateInterval;
                StartupTime          = startupTime;
                LastUpdateTime       = lastUpdateTime;
                State                = state;
                StateDescription     = stateDescription;
                AuditStoreDatabaseId = auditStoreDatabaseId;
            }
        }

        public struct Output 
        {
            /// <summary>
            /// Index 10 comes after the ten inputs and equals Variables.Count, the eleventh enum
            /// member.
            /// </summary>
            [OutputMapping(10, SqlDbType.Int)]
            public Int32  Count; 
        }

        /// <summary>
        /// The members count up from CollectorSid = 0 without explicit values, so their order fixes
        /// each index. Inserting a member shifts every later index, including the 10 that
        /// OutputMapping uses for Count.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly",
            MessageId = "Variables", Justification = "Variables must match internal names of parameters")]
        public enum Variables
        {
            [Variable(Direction.Input)]
            CollectorSid = 0,
            [Variable(Direction.Input)]
            CollectorName,
            [Variable(Direction.Input)]
            IPAddress,
            [Variable(Direction.Input)]
            PortNumber,
            [Variable(Direction.Input)]
            UpdateInterval,
            [Variable(Direction.Input)]
            StartupTime,
            [Variable(Direction.Input)]
            LastUpdateTime,
            [Variable(Direction.Input)]
            State,
            [Variable(Direction.Input)]
            StateDescription,
            [Variable(Direction.Input)]
            AuditStoreDatabaseId,
            [Variable(Direction.Output)]
            Count
        }
    }
}
