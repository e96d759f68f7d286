/*
 * Two SQL CLR stored procedures for the reporting database, each built on the generic
 * ReportingStoredProcedure base with nested Input, Output and Variables types. Both first check
 * the caller's client version. One runs generated T-SQL that sets an output variable from whether
 * the AuditServerDatabase table has rows. The other returns the current SQL instance's service
 * account domain SID.
 */
#region

using System.Data;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.ReportingDatabase.Tables;
using Microsoft.SqlServer.Server;

#endregion

namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures {
    #region Stored Procedures

    public class ReportingDatabaseIsEmpty :
        ReportingStoredProcedure<ReportingDatabaseIsEmpty, ReportingDatabaseIsEmpty.Input, ReportingDatabaseIsEmpty.Output,
            ReportingDatabaseIsEmpty.Variables> {
        public struct Input { }

        #region Enums

        public enum Variables {
            [Variable(Direction.Output)]
            Empty
        }

        #endregion

        #region Nested type: Output

        public struct Output {
            [OutputMapping(0, SqlDbType.Bit)]
            public bool Empty;
        }

        #endregion

        #region Methods

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "reportingengine")]
        public static void StoredProcedure(string clientVersion, out bool empty) {
            CheckVersion(clientVersion);

            // The out parameter must be assigned before any return, and this value is also what
            // GetValue receives by ref below.
            empty = false;

            // The query sets Empty to 0 when at least one row exists and to 1 otherwise, so a
            // table with no rows reports true.
            var sql = Build("IF EXISTS(SELECT 1 FROM", typeof(AuditServerDatabase), ")", "SET", Variables.Empty, "=", "0",
                "ELSE", "SET", Variables.Empty, "=", "1");
            using (var command = CreateCommand(sql)) {
                command.Parameters.AddRange(Parameters(default(Input)));
                SqlContext.Pipe.ExecuteAndSend(command);
                // Copies the Empty output variable back into the out parameter once the command
                // has run.
                SqlHelper.GetValue(command, Variables.Empty, ref empty);
            }
        } 

        #endregion
    }

    public class ServiceAccountDomainSidGet :
        ReportingStoredProcedure
            <ServiceAccountDomainSidGet, ServiceAccountDomainSidGet.Input, ServiceAccountDomainSidGet.Output,
                ServiceAccountDomainSidGet.Variables> {
        public struct Input { }

        #region Enums

        public enum Variables {
            [Variable(Direction.Output)]
            Sid
        }

        #endregion

        #region Nested type: Output

        public struct Output {

            /// <summary>
            /// The SID is returned as varbinary, declared with a size of 85 bytes.
            /// </summary>
            [OutputMapping(0, SqlDbType.VarBinary, 85)]
            public byte[] Sid;
        }

        #endregion

        #region Methods

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "reportingengine")]
        public static void StoredProcedure(string clientVersion, out byte[] sid) {
            CheckVersion(clientVersion);

            // No query runs here; the value is read straight from the current instance.
            sid = SqlInstance.Current.ServiceAccountDomainSid;
        }

        #endregion
    }

    #endregion
}
