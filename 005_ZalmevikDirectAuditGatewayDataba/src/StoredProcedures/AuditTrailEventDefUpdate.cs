/*
 * Forwards an event-definition update from the gateway database to the audit store database and
 * reports the outcome through an integer status. It first checks the client version and whether
 * the caller can manage the associated audit store. It then looks up the audit store database and
 * calls the stored procedure of the same name there, passing every argument through. The Input,
 * Output and Variables types give the base class the positional layout of the ten inputs and the
 * status output.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Provides the AuditTrailEventDefUpdate stored procedure.
    /// </summary>
    /// <remarks>
    /// Obsolete. Replaced with AuditTrailEventDefUpdate2
    /// </remarks>
    [Obsolete]
    public class AuditTrailEventDefUpdate : GatewayStoredProcedure<AuditTrailEventDefUpdate, AuditTrailEventDefUpdate.Input, AuditTrailEventDefUpdate.Output, AuditTrailEventDefUpdate.Variables>
    {
        #region Return values

        /// <summary>
        /// Status codes written to the out parameter, where zero is success and every failure code
        /// is negative. Besides success, this procedure itself sets only -8, -9 and -10. A status
        /// read back from the remote procedure is passed through unchanged, whatever its value.
        /// </summary>
        const int status_Success = 0;
        const int status_NoProductID = -1;
        const int status_NoCategoryID = -2;
        const int status_SqlExceptionStatus = -3;
        const int status_NoEventDefinitionID = -4;
        const int status_NoAuditEventID = -5;
        const int status_NoAuditStringID = -6;
        const int status_ParameterError = -7;
        const int status_NoAuditStore = -8;
        const int status_DatabaseNotAvailable = -9;
        const int status_NoPermission = -10;

        #endregion

        #region Stored Procedure

        /// <summary>
        /// Provides the AuditTrailEventDefUpdate stored procedure.
        /// </summary>
        [SqlProcedure(Name = "AuditTrailEventDefUpdate")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string productName, string productVendor, string productVersion, string category, int eventID, string eventName, short level, short parameterCount, string eventFormatStrings, string eventParameters, out int status)
        {
            // Return value
            status = status_Success;

            // Check the version number.
            CheckVersion(clientVersion);

            // Check permission - throw exceptions if this fails
            int auditStore;
            AccessRight permission;
            bool successCheck;

            // A SqlException while resolving the audit store or checking rights sets status to -8
            // and is rethrown, so the caller still sees the original error.
            try
            {
                auditStore = AuditTrailEventUtil.GetAssociatedAuditStore();
                permission = new AccessRight();
                successCheck = permission.CanManageAuditStore(auditStore);
                // Missing rights end the call quietly with status -10 instead of an error, and
                // nothing is sent to the audit store database.
                if (!successCheck)
                {
                    status = status_NoPermission;
                    return;
                }
            }
            catch (SqlException)
            {
                status = status_NoAuditStore;
                throw;
            }

            int auditStoreID = AuditTrailEventUtil.GetAssociatedAuditStoreDatabase();
            // A zero ID means no audit store database is configured. Status becomes -9 and the
            // guarded block below is skipped, so the procedure returns normally without contacting
            // any database.
            if (auditStoreID == 0)
            {
                // The audit store database hasn't been specified yet.
                status = status_DatabaseNotAvailable;
            }

            try
            {
                // Reached with success still in status only when the permission check passed and
                // an audit store database ID was found.
                if (status == status_Success)
                {
                    // The connection string is resolved from the audit store database ID. The
                    // using blocks close the connection and the command on every exit, including
                    // the throw below.
                    string targetDatabaseConnectionString = GetAuditStoreDatabaseConnectionString(auditStoreID);

                    // This multiple nesting might look ugly but this is the best way to control
                    // multiple exit points with SQL server.
                    using (SqlConnection dbConnection = new SqlConnection(targetDatabaseConnectionString))
                    {
                        dbConnection.Open();

                        const string procedureName = "AuditTrailEventDefUpdate";

                        using (SqlCommand dbProcedure = CreateCommand(dbConnection, procedureName, true))
                        {
                            // Set the input parameters.
                            dbProcedure.Parameters.Add(new SqlParameter("@ProductName", productName));
                            dbProcedure.Parameters.Add(new SqlParameter("@ProductVendor", productVendor));
                            dbProcedure.Parameters.Add(new SqlParameter("@ProductVersion", productVersion));
                            dbProcedure.Parameters.Add(new SqlParameter("@Category", category));
                            dbProcedure.Parameters.Add(new SqlParameter("@EventID", eventID));
                            dbProcedure.Parameters.Add(new SqlParameter("@EventName", eventName));
                            dbProcedure.Parameters.Add(new SqlParameter("@Level", level));
                            dbProcedure.Parameters.Add(new SqlParameter("@ParameterCount", parameterCount));
                            // Null format strings and parameters are sent as DBNull, because a
                            // SqlParameter whose value is null is treated as not supplied. The
                            // other strings are passed as given.
                            dbProcedure.Parameters.Add(new SqlParameter("@EventFormatStrings", eventFormatStrings ?? (object) DBNull.Value));
                            dbProcedure.Parameters.Add(new SqlParameter("@EventParameters", eventParameters ?? (object) DBNull.Value));

                            // Declare and add return value parameter
                            SqlParameter outputStatus = new SqlParameter("@Status", SqlDbType.Int);
                            outputStatus.Direction = ParameterDirection.Output;
                            dbProcedure.Parameters.Add(outputStatus);

                            dbProcedure.ExecuteNonQuery();

                            // The remote procedure's status is copied into status through
                            // SqlHelper.GetValue, keyed by Variables.Status. Any nonzero value,
                            // for example -4, throws with that number in the message. That
                            // Exception is not a SqlException, so the catch below leaves the
                            // remote status in place.
                            SqlHelper.GetValue(dbProcedure, Variables.Status, ref status);
                            if (status != status_Success)
                            {
                                throw new Exception("Failed to update event definitions. Status: " + status);
                            }
                        }
                    }
                }
            }
            catch (SqlException)
            {
                // Failures to connect to, open or execute against the audit store database set
                // status to -9 before the exception is rethrown.
                status = status_DatabaseNotAvailable;
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Positional layout of the ten inputs. Each InputMapping index equals the value of the
        /// same-named member of Variables, and the two are kept in the same order.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public string ProductName;
            [InputMapping(1)]
            public string ProductVendor;
            [InputMapping(2)]
            public string ProductVersion;
            [InputMapping(3)]
            public string Category;
            [InputMapping(4)]
            public int EventID;
            /// <summary>
            /// EventName carries input position 5, following EventID at position 4.
            /// </summary>
            [InputMapping(5)]
            public string EventName;
            [InputMapping(6)]
            public short Level;
            [InputMapping(7)]
            public short ParameterCount;
            [InputMapping(8)]
            public string EventFormatStrings;
            [InputMapping(9)]
            public string EventParameters;

            public Input(string productName, string productVendor, string productVersion, string category, int eventID, string eventName, short level, short parameterCount, string eventFormatStrings, string eventParameters)
            {
                ProductName = productName;
                ProductVendor = productVendor;
                ProductVersion = productVersion;
                Category = category;
                EventID = eventID;
                EventName = eventName;
                Level = level;
                ParameterCount = parameterCount;
                EventFormatStrings = eventFormatStrings;
                EventParameters = eventParameters;
            }
        }

        /// <summary>
        /// The status output takes position 10, directly after the last input at position 9,
        /// matching Variables.Status.
        /// </summary>
        public struct Output
        {
            [OutputMapping(10, SqlDbType.SmallInt)]
            public short Status;
        }

        /// <summary>
        /// Numbers every parameter in call order together with its direction. Status is the only
        /// output.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            ProductName = 0,
            [Variable(Direction.Input)]
            ProductVendor = 1,
            [Variable(Direction.Input)]
            ProductVersion = 2,
            [Variable(Direction.Input)]
            Category = 3,
            [Variable(Direction.Input)]
            EventID = 4,
            [Variable(Direction.Input)]
            EventName = 5,
            [Variable(Direction.Input)]
            Level = 6,
            [Variable(Direction.Input)]
            ParameterCount = 7,
            [Variable(Direction.Input)]
            EventFormatStrings = 8,
            [Variable(Direction.Input)]
            EventParameters = 9,
            [Variable(Direction.Output)]
            Status = 10,
        }
    }
}
