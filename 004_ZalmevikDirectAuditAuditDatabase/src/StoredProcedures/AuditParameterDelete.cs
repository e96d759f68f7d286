namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Zalmevik.DirectAudit.AuditDatabase.Tables;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;

    /// <summary>
    /// Deletes the audit parameters for an event.
    /// </summary>
    public class AuditParameterDelete : AuditDatabaseStoredProcedure<AuditParameterDelete, AuditParameterDelete.Input, AuditParameterDelete.Output, AuditParameterDelete.Variables>
    {
        private const int status_Success = 0;
        private const int status_NoProductID = -1;
        private const int status_NoCategoryID = -2;
        private const int status_SqlExceptionStatus = -3;
        private const int status_NoEventDefinitionID = -4;
        private const int status_NoAuditEventID = -5;

        /// <summary>
        /// Database Audit event parameters delete.
        /// </summary>
        /// <param name="clientVersion"> Stored Procedure Client Version. </param>
        /// <param name="auditEventID">The ID of the audit event whose parameters are deleted.</param>
        /// <param name="status"> Delete Status. 0 if successful. </param>
        [SqlProcedure(Name = "AuditParameterDelete")]
        [StoredProcedure(ExecuteBy = "managementdb", ExecuteAs = WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(
            string clientVersion,
            int auditEventID,
            out int status)
        {
            // Status is set to success before the version check, so a rejected version leaves it
            // at 0.
            status = status_Success;

            // Check the version
            CheckVersion(clientVersion);

            // Deleting for an event that has no parameters changes no rows and still leaves status
            // at 0, so an empty delete is not reported as an error.
            try
            {
                // Delete the parameters of the audit event
                string insertCmd = Build(
                    "DELETE FROM", typeof(AuditParameter),
                    "WHERE", AuditParameter.AuditEventID, "=", Variables.AuditEventID);

                // The variable name says insert, but this command only runs the DELETE built
                // above.
                using (SqlCommand attemptInsert = CreateCommand(insertCmd))
                {
                    // Every AuditParameter row whose AuditEventID equals this value is removed, so
                    // one call clears all of that event's parameters.
                    attemptInsert.Parameters.Add(new SqlParameter("@AuditEventID", auditEventID));

                    SqlContext.Pipe.ExecuteAndSend(attemptInsert);
                }
            }
            catch (SqlException)
            {
                // The SQL error is rethrown after the status is set, so callers must handle the
                // exception and cannot rely on the -3 status alone.
                status = status_SqlExceptionStatus;
                throw;
            }
        }

        /// <summary>
        /// Declares the stored procedure input parameters.
        /// </summary>
        public struct Input
        {
            /// <summary>ID of the audit event</summary>
            [InputMapping((int)Variables.AuditEventID)]
            public int AuditEventID;

            /// <summary>
            /// Constructor for Input Parameters.
            /// </summary>
            /// <param name="auditEventID">ID of the audit event whose parameters are removed.</param>
            public Input(int auditEventID)
            {
                this.AuditEventID = auditEventID;
            }
        }

        /// <summary>
        /// Declares the Output parameters for this structure.
        /// </summary>
        public struct Output
        {
            /// <summary>Delete status. 0 if success</summary>
            [OutputMapping((int)Variables.Status, System.Data.SqlDbType.SmallInt)]
            public short Status;
        }

        /// <summary>
        /// Declares all the valid variable names used in this stored procedure.
        /// </summary>
        public enum Variables
        {
            /// <summary>ID of the audit event.</summary>
            [Variable(Direction.Input)]
            AuditEventID,

            /// <summary>Name of Output Status.</summary>
            [Variable(Direction.Output)]
            Status,
        }
    }
}
