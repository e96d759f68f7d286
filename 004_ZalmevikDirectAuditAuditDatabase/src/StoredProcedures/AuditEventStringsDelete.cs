namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Zalmevik.DirectAudit.AuditDatabase.Tables;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;

    /// <summary>
    /// Stored procedure to delete an EventString.
    /// </summary>
    public class AuditEventStringsDelete : AuditDatabaseStoredProcedure<AuditEventStringsDelete, AuditEventStringsDelete.Input, AuditEventStringsDelete.Output, AuditEventStringsDelete.Variables>
    {
        private const int status_Success = 0;
        private const int status_NoProductID = -1;
        private const int status_NoCategoryID = -2;
        private const int status_SqlExceptionStatus = -3;
        private const int status_NoEventDefinitionID = -4;
        private const int status_NoAuditEventID = -5;
        private const int status_NoAuditStringID = -5;

        /// <summary>
        /// Delete all Event Strings associated with a given ID
        /// </summary>
        /// <param name="clientVersion">Stored Procedure Client Version</param>
        /// <param name="eventStringID">ID of the Event to delete</param>
        [SqlProcedure(Name = "AuditEventStringsDelete")]
        [StoredProcedure(ExecuteBy = "managementdb", ExecuteAs = WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(
            string clientVersion,
            int eventStringID,
            out int status)
        {
            // Status is set to 0 before the version check, so a rejected client still has status 0
            // set when the call ends.
            status = status_Success;

            // Check the version
            CheckVersion(clientVersion);

            // If no AuditEventStrings row has this Id, nothing is deleted and status stays 0; a
            // missing row is not an error here.
            try
            {
                // Delete the event strings
                string insertCmd = Build(
                    "DELETE FROM", typeof(AuditEventStrings),
                    "WHERE", AuditEventStrings.Id, "=", Variables.ID);

                // The variable name says insert, but this command only runs the DELETE on
                // AuditEventStrings.
                using (SqlCommand attemptInsert = CreateCommand(insertCmd))
                {
                    // The parameter name @ID has to match the Variables.ID placeholder that Build
                    // wrote into the WHERE clause.
                    attemptInsert.Parameters.Add(new SqlParameter("@ID", eventStringID));

                    SqlContext.Pipe.ExecuteAndSend(attemptInsert);
                }
            }
            catch (SqlException)
            {
                // The status is set and then the exception is rethrown, so the SQL error is still
                // the main signal to the caller.
                status = status_SqlExceptionStatus;
                throw;
            }
        }
        /// <summary>
        /// Declares the stored procedure input parameters.
        /// </summary>
        public struct Input
        {
            /// <summary>Required Input. ID of Event</summary>
            [InputMapping((int)Variables.ID)]
            public int ID;

            /// <summary>
            /// Constructor for Input Parameters.
            /// </summary>
            /// <param name="id">Input Audit Event ID.</param>
            public Input(int id)
            {
                this.ID = id;
            }
        }

        /// <summary>
        /// Declares the Output parameters for this structure.
        /// </summary>
        public struct Output
        {
            /// <summary>Delete Operation Status</summary>
            [OutputMapping((int)Variables.Status, System.Data.SqlDbType.SmallInt)]
            public short Status;
        }

        /// <summary>
        /// Declares the variables names for this procedure.
        /// </summary>
        public enum Variables
        {
            /// <summary>Input Event ID</summary>
            [Variable(Direction.Input)]
            ID,

            /// <summary>Output Status</summary>
            [Variable(Direction.Output)]
            Status,
        }
    }
}
