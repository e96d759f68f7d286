/*
 * Forwards one audit trail event to the active audit store database and spools it into a gateway
 * table when that cannot be completed. The store database ID comes from AuditTrailEventUtil. A
 * zero ID, or a SqlException while calling the remote AuditTrailEventAdd procedure, becomes a
 * failure status that triggers spooling. A parameter mismatch reported by the remote side is
 * returned without spooling. The status and count outputs therefore describe either the remote
 * insert or the local spool insert, and the negative constants tell the outcomes apart.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Collections.Generic;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;
using System.Linq;
using System.Dynamic;
using System.Data.Common;
using System.Transactions;
using System.Security.Cryptography;
using System.Resources;
using System.Security.AccessControl;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Net.Sockets;


namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	public class AuditTrailEventAdd : GatewayStoredProcedure<AuditTrailEventAdd, AuditTrailEventAdd.Input, AuditTrailEventAdd.Output, AuditTrailEventAdd.Variables>
	{
		private const int status_Success = 0;
		private const int status_UndefinedEvent = -1;
		private const int status_ParametersMismatch = -2;
		private const int status_SqlExceptionStatus = -3;
        private const int status_NoAuditStore = -4;
		private const int status_DatabaseNotAvailable = -5;
		private const int status_EventSpooled = -6;

		/// <summary>
		/// Add an audit trail event into gateway database.
		/// </summary>
		/// <param name="clientVersion">Unique Version number of the client the caller is using</param>
		/// <param name="status">Status code for this operation.</param>
		/// <param name="count">Number of records actually added.</param>

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, DateTime eventTime, string machine,
            string username, [SqlFacet(IsFixedLength = true, MaxSize = 85, IsNullable = true)] byte[] userSid,
            [SqlFacet(IsNullable = true)] Guid sessionID, string product, string category, int eventID,
            string parameterString, string processSessionId, out int status, out int count)
        {
    		CheckVersion(clientVersion);

			status = status_Success;
			count = 0;

            // Get target AuditStoreDatabase from AuditStore list
            int auditStoreDbId = AuditTrailEventUtil.GetAssociatedAuditStoreDatabase();
            // A zero ID, meaning no matching store, only sets status -4. The lookup above sits
            // outside the try block, so an exception it throws reaches the caller and nothing is
            // spooled.
            if (auditStoreDbId == 0)
            {
                status = status_NoAuditStore;
            }

            try
            {
                if (status == status_Success)
                {
                    // Connects with the connection string for the chosen store database and calls
                    // the stored procedure of the same name there.
                    string connString = GetAuditStoreDatabaseConnectionString(auditStoreDbId);
                    string sprocName = "AuditTrailEventAdd";
                    using (SqlConnection connection = new SqlConnection(connString))
                    {
                        connection.Open();

                        using (SqlCommand command = CreateCommand(connection, sprocName, true))
                        {
                            command.Parameters.Add(new SqlParameter("@EventTime", eventTime));
                            command.Parameters.Add(new SqlParameter("@Machine", machine));
                            command.Parameters.Add(new SqlParameter("@Username", username));
                            // Only UserSid and ProcessSessionId are turned into DBNull when null.
                            // @Status and @Count are added after the ten inputs as output
                            // parameters.
                            command.Parameters.Add(new SqlParameter("@UserSid", userSid == null ? DBNull.Value : (object)userSid));
                            command.Parameters.Add(new SqlParameter("@SessionID", sessionID));
                            command.Parameters.Add(new SqlParameter("@Product", product));
                            command.Parameters.Add(new SqlParameter("@Category", category));
                            command.Parameters.Add(new SqlParameter("@EventID", eventID));
                            command.Parameters.Add(new SqlParameter("@ProcessSessionId", processSessionId == null ? DBNull.Value : (object)processSessionId));
                            command.Parameters.Add(new SqlParameter("@ParameterString", parameterString));
                            SqlParameter sqlParameter = new SqlParameter("@Status", SqlDbType.Int);
                            sqlParameter.Direction = ParameterDirection.Output;
                            SqlParameter outputStatusParam = sqlParameter;
                            command.Parameters.Add(outputStatusParam);
                            outputStatusParam = new SqlParameter("@Count", SqlDbType.Int) { Direction = ParameterDirection.Output };
                            command.Parameters.Add(outputStatusParam);
                            // Both outputs come from the remote procedure, so any status it
                            // returns, such as -1 or -2, replaces the success value set above.
                            command.ExecuteNonQuery();
                            SqlHelper.GetValue<int>(command, Variables.Status, ref status);
                            SqlHelper.GetValue<int>(command, Variables.Count, ref count);
                        }
                    }
                }
            }
            catch (SqlException)
            {
                // Any SQL failure while connecting or executing becomes status -5, which leads to
                // spooling below. Other exception types are not caught here.
                status = status_DatabaseNotAvailable;
            }

            // Every failure except a parameter mismatch is spooled. For example, -4 or -5 go to
            // the spool table, while -2 is returned unchanged and count keeps the remote value.
            if (status != status_Success && status != status_ParametersMismatch)
            {
                // Spool the stored event until connecting to database is available.
                string commandText = SqlHelper.Build(
                    "INSERT INTO ", typeof(AuditTrailSpoolEvents), "(",
                        SqlHelper.List(
                            AuditTrailSpoolEvents.EventTime, AuditTrailSpoolEvents.Machine,
                            AuditTrailSpoolEvents.Username, AuditTrailSpoolEvents.UserSid,
                            AuditTrailSpoolEvents.SessionID, AuditTrailSpoolEvents.Product,
                            AuditTrailSpoolEvents.Category, AuditTrailSpoolEvents.EventID,
                            AuditTrailSpoolEvents.Parameters, AuditTrailSpoolEvents.ProcessSessionId), ") VALUES (",
                        SqlHelper.List(
                            Variables.EventTime, Variables.Machine,
                            Variables.Username, Variables.UserSid, Variables.SessionID,
                            Variables.Product, Variables.Category, Variables.EventID, Variables.ParameterString,
                            Variables.ProcessSessionId), ")",
                    "SET", Variables.Count, "=@@ROWCOUNT");

                // The spool insert runs on the context connection. @@ROWCOUNT is copied into the
                // Count variable so that a single inserted row can be recognised.
                try
                {
                    using (SqlCommand command = CreateCommand(commandText))
                    {
                        command.Parameters.Add(new SqlParameter("@EventTime", eventTime));
                        command.Parameters.Add(new SqlParameter("@Machine", machine));
                        command.Parameters.Add(new SqlParameter("@Username", username));
                        command.Parameters.Add(new SqlParameter("@UserSid", userSid == null ? DBNull.Value : (object)userSid));
                        command.Parameters.Add(new SqlParameter("@SessionID", sessionID));
                        command.Parameters.Add(new SqlParameter("@Product", product));
                        command.Parameters.Add(new SqlParameter("@Category", category));
                        command.Parameters.Add(new SqlParameter("@EventID", eventID));
                        command.Parameters.Add(new SqlParameter("@ParameterString", parameterString));
                        command.Parameters.Add(new SqlParameter("@ProcessSessionId", processSessionId == null ? DBNull.Value : (object)processSessionId));
                        SqlParameter sqlParameter = new SqlParameter("@Count", SqlDbType.Int);
                        sqlParameter.Direction = ParameterDirection.Output;
                        SqlParameter outputCountParam = sqlParameter;
                        command.Parameters.Add(outputCountParam);
                        SqlContext.Pipe.ExecuteAndSend(command);
                        SqlHelper.GetValue<int>(command, Variables.Count, ref count);
                        // Status becomes -6 only when exactly one row was written. Otherwise the
                        // earlier failure status stays, and count holds the spool insert's row
                        // count.
                        if (count == 1)
                        {
                            status = status_EventSpooled;
                        }
                    }
                }
                catch (SqlException)
                {
                    // A failed spool insert replaces the earlier status with -3. Count keeps
                    // whatever value it last received, either 0 or the remote count.
                    status = status_SqlExceptionStatus;
                }
            }
        }

        /// <summary>
        /// Positions 0 to 9 match the procedure's inputs after clientVersion and the Variables
        /// values that name them in the spool SQL.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public DateTime EventTime;
            [InputMapping(1)]
            public string Machine;
            [InputMapping(2)]
            public string Username;
            [InputMapping(3)]
            public byte[] UserSid;
            [InputMapping(4)]
            public Guid SessionID;
            [InputMapping(5)]
            public string Product;
            [InputMapping(6)]
            public string Category;
            [InputMapping(7)]
            public int EventID;
            [InputMapping(8)]
            public string ParameterString;
            [InputMapping(9)]
            public string ProcessSessionId;
        }

        /// <summary>
        /// Status and Count take positions 10 and 11, after all inputs, matching the two out
        /// parameters.
        /// </summary>
        public struct Output
        {
            [OutputMapping(10, SqlDbType.Int)]
            public int Status;
            [OutputMapping(11, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables : int
        {
            [Variable(Direction.Input)]
            EventTime = 0,
            [Variable(Direction.Input)]
            Machine = 1,
            [Variable(Direction.Input)]
            Username = 2,
            [Variable(Direction.Input)]
            UserSid = 3,
            [Variable(Direction.Input)]
            SessionID = 4,
            [Variable(Direction.Input)]
            Product = 5,
            [Variable(Direction.Input)]
            Category = 6,
            [Variable(Direction.Input)]
            EventID = 7,
            [Variable(Direction.Input)]
            ParameterString = 8,
            [Variable(Direction.Input)]
            ProcessSessionId = 9,
            [Variable(Direction.Output)]
            Status = 10,
            [Variable(Direction.Output)]
            Count = 11,
        }
    }
}
