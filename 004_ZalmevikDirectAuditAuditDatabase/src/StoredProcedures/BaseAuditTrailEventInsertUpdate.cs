namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Zalmevik.DirectAudit.AuditDatabase.Tables;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;

    /// <summary>
    /// Inserts a base audit event or updates its information if it
    /// already exists.
    /// </summary>
    public class BaseAuditTrailEventInsertUpdate : AuditDatabaseStoredProcedure<BaseAuditTrailEventInsertUpdate, BaseAuditTrailEventInsertUpdate.Input, BaseAuditTrailEventInsertUpdate.Output, BaseAuditTrailEventInsertUpdate.Variables>
    {
        private const int status_Success = 0;
        private const int status_NoProductID = -1;
        private const int status_NoCategoryID = -2;
        private const int status_SqlExceptionStatus = -3;
        private const int status_NoEventDefinitionID = -4;

        /// <summary>
        /// Stored Procedure to Insert or Update single Base Event.
        /// </summary>
        /// <param name="clientVersion">Stored Procedure Client Version.</param>
        /// <param name="categoryID">Input Category ID.</param>
        /// <param name="eventID">Input Event ID.</param>
        /// <param name="level">Input Event Level.</param>
        /// <param name="parameterCount">The number of parameters for the audit event.</param>
        /// <param name="eventName">Input Event Name.</param>
        /// <param name="ID">Output Event ID.</param>
        /// <param name="status">Output Stored Procedure Status.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        [SqlProcedure(Name = "BaseAuditTrailEventInsertUpdate")]
        public static void StoredProcedure(
            string clientVersion,
            int categoryID,
            int eventID,
            int level,
            int parameterCount,
            string eventName,
            out int ID,
            out int status)
        {
            // Both outputs get a value before the version check, so a caller whose version is
            // rejected still sees status 0 and ID 0.
            status = status_Success;
            ID = 0;

            // Check the version
            CheckVersion(clientVersion);

            // Get the event if it exists
            try
            {
                // The select writes straight into the @ID output variable, so when no row matches
                // CategoryID and EventID, @ID stays NULL and ID keeps the 0 it was given above.
                string selectCmd = Build(
                    "SELECT", Variables.ID, "=", BaseAuditTrailEvent.Id,
                    "FROM ", typeof(BaseAuditTrailEvent),
                    "WHERE", BaseAuditTrailEvent.CategoryID, "=", Variables.CategoryID,
                    "AND", BaseAuditTrailEvent.EventID, "=", Variables.EventID);

                using (SqlCommand cmd = CreateCommand(selectCmd))
                {
                    cmd.Parameters.Add(new SqlParameter("@CategoryID", categoryID));
                    cmd.Parameters.Add(new SqlParameter("@EventID", eventID));
                    // @ID has to be declared as an output parameter here, or the value the SELECT
                    // assigns could not be read back after the command runs.
                    cmd.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int) { Direction = ParameterDirection.Output });

                    // Execute and send so we can read the results
                    SqlContext.Pipe.ExecuteAndSend(cmd);
                    // A zero ID after this read is taken to mean the event does not exist yet, so
                    // an existing row whose Id is 0 would be inserted again instead of updated.
                    SqlHelper.GetValue<int>(cmd, Variables.ID, ref ID);

                    // Does the event already exist?
                    if (ID != 0)
                    {
                        // Update the event if it exists
                        string updateCmd = Build(
                            "UPDATE", typeof(BaseAuditTrailEvent),
                            "SET", BaseAuditTrailEvent.Level, "=", Variables.Level, ",",
                            BaseAuditTrailEvent.ParameterCount, "=", Variables.ParameterCount, ",",
                            BaseAuditTrailEvent.EventName, "=", Variables.EventName,
                            "WHERE", BaseAuditTrailEvent.Id, "=", Variables.ID);

                        // The update only changes Level, ParameterCount and EventName; CategoryID
                        // and EventID are the lookup key and stay as they are.
                        using (SqlCommand updateCommand = CreateCommand(updateCmd))
                        {
                            updateCommand.Parameters.Add(new SqlParameter("@Level", level));
                            updateCommand.Parameters.Add(new SqlParameter("@ParameterCount", parameterCount));
                            updateCommand.Parameters.Add(new SqlParameter("@EventName", eventName));
                            // ID here is the key found by the select, so only that one row is
                            // updated.
                            updateCommand.Parameters.Add(new SqlParameter("@ID", ID));

                            SqlContext.Pipe.ExecuteAndSend(updateCommand);
                        }
                    }
                    else
                    {
                        // Attempt to insert the base event
                        string insertCmd = Build(
                            "INSERT INTO", typeof(BaseAuditTrailEvent),
                            "(", List(BaseAuditTrailEvent.CategoryID, BaseAuditTrailEvent.EventID, BaseAuditTrailEvent.Level, BaseAuditTrailEvent.ParameterCount, BaseAuditTrailEvent.EventName), ") VALUES (",
                            List(Variables.CategoryID, Variables.EventID, Variables.Level, Variables.ParameterCount, Variables.EventName), ");",
                            "SET", Variables.ID, "=@@IDENTITY");

                        // The same command runs the insert and then sets @ID from @@IDENTITY,
                        // which is how the new row's key comes back to the caller.
                        using (SqlCommand attemptInsert = CreateCommand(insertCmd))
                        {
                            attemptInsert.Parameters.Add(new SqlParameter("@CategoryID", categoryID));
                            attemptInsert.Parameters.Add(new SqlParameter("@EventID", eventID));
                            attemptInsert.Parameters.Add(new SqlParameter("@Level", level));
                            attemptInsert.Parameters.Add(new SqlParameter("@ParameterCount", parameterCount));
                            attemptInsert.Parameters.Add(new SqlParameter("@EventName", eventName));
                            attemptInsert.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int) { Direction = ParameterDirection.Output });

                            SqlContext.Pipe.ExecuteAndSend(attemptInsert);
                            // If the insert adds no row, @ID can stay NULL and ID stays 0, which
                            // the check below reports as a failure.
                            SqlHelper.GetValue<int>(attemptInsert, Variables.ID, ref ID);
                        }
                    }

                    // If we updated the table successfully then return the ID
                    if (ID == 0)
                    {
                        // This check covers both branches, but after an update ID is always
                        // nonzero, so in practice it only fires when the insert gave no identity.
                        status = status_NoProductID;
                    }
                }
            }
            catch (SqlException)
            {
                // The status is set before the exception is rethrown; because the exception still
                // propagates, the caller sees the error rather than the -3 status.
                status = status_SqlExceptionStatus;
                throw;
            }
        }

        /// <summary>
        /// Declares the stored procedure input parameters.
        /// </summary>
        public struct Input
        {
            /// <summary>Required Input. Category ID of the Event</summary>
            [InputMapping((int)Variables.CategoryID)]
            public int CategoryID;

            /// <summary>Required Input. ID of the Event</summary>
            [InputMapping((int)Variables.EventID)]
            public int EventID;

            /// <summary>Optional Input. Event Level</summary>
            [InputMapping((int)Variables.Level)]
            public short Level;

            /// <summary>Optional Input. Event Parameter count</summary>
            [InputMapping((int)Variables.ParameterCount)]
            public short ParameterCount;

            /// <summary>Optional Input. Event Name </summary>
            [InputMapping((int)Variables.EventName)]
            public string EventName;

            /// <summary>
            /// Constructor for Input Parameters.
            /// </summary>
            /// <param name="categoryID"> Input Category ID for the event. </param>
            /// <param name="eventID"> Input Event ID for the event. </param>
            /// <param name="level"> Input Event Level. </param>
            /// <param name="parametersCount"> Input ParameterCount. </param>
            /// <param name="eventName"> Input Event Name. </param>
            public Input(int categoryID, int eventID, short level, short parametersCount, string eventName)
            {
                this.CategoryID = categoryID;
                this.EventID = eventID;
                this.Level = level;
                this.ParameterCount = parametersCount;
                this.EventName = eventName;
            }
        }

        /// <summary>
        /// Declares the Output parameters for this structure.
        /// </summary>
        public struct Output
        {
            /// <summary>Output Base Event ID.</summary>
            [OutputMapping((int)Variables.ID, SqlDbType.Int)]
            public int ID;

            /// <summary>Optional Output. Status of Stored Procedure,</summary>
            [OutputMapping((int)Variables.Status, SqlDbType.SmallInt)]
            public short Status;
        }

        /// <summary>
        /// Declares all the valid variable names used in this stored procedure.
        /// </summary>
        public enum Variables
        {
            /// <summary>Name of Input Category ID for the  Event.</summary>
            [Variable(Direction.Input)]
            CategoryID,

            /// <summary>Name of Input Event ID for the Event.</summary>
            [Variable(Direction.Input)]
            EventID,

            /// <summary>Name of Input Event Level for the Event.</summary>
            [Variable(Direction.Input)]
            Level,

            /// <summary>Name of Input ParameterCount.</summary>
            [Variable(Direction.Input)]
            ParameterCount,

            /// <summary>Name of Input Event Name</summary>
            [Variable(Direction.Input)]
            EventName,

            /// <summary>Name of Output Base Event ID.</summary>
            [Variable(Direction.Output)]
            ID,

            /// <summary>Name of Output Status.</summary>
            [Variable(Direction.Output)]
            Status,
        }
    }
}
