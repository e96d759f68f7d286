/*
 * Registers a base audit trail event definition as a SQL CLR stored procedure. It inserts a row
 * keyed by category and event ID, or updates the row that already has that key. After a client
 * version check, StoredProcedure looks up the row's Id with a SELECT into an output parameter. It
 * then runs either an UPDATE against that Id or an INSERT that returns the new identity. The Input
 * and Output structs and the Variables enum describe the procedure's parameters: each field's
 * mapping attribute names a Variables member by its integer value, and that member's attribute
 * gives its direction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using System.Security.Principal;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.AuditDatabase.StoredProcedures;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class BaseAuditTrailEventInsertUpdateV2 : AuditDatabaseStoredProcedure<BaseAuditTrailEventInsertUpdateV2, BaseAuditTrailEventInsertUpdateV2.Input, BaseAuditTrailEventInsertUpdateV2.Output, BaseAuditTrailEventInsertUpdateV2.Variables>
    {
        /// <summary>
        /// Input values for one call; each field is tied by InputMapping to the Variables member
        /// with the same name.
        /// </summary>
        public struct Input
        {
            #region Input Parameters

            [InputMapping((int)Variables.CategoryID)]
            public Int32 CategoryID;
            [InputMapping((int)Variables.EventID)]
            public Int32 EventID;
            [InputMapping((int)Variables.Level)]
            public Int16 Level;
            [InputMapping((int)Variables.ParameterCount)]
            public Int16 ParameterCount;
            [InputMapping((int)Variables.EventName)]
            public String EventName;
            [InputMapping((int)Variables.Result)]
            public Int32 Result;
            [InputMapping((int)Variables.Type)]
            public Int32 Type;
            [InputMapping((int)Variables.HasRole)]
            public Boolean HasRole;
            #endregion
            /// <summary>
            /// Copies each argument to its field; note that parametersCount goes to ParameterCount.
            /// </summary>
            public Input(Int32 categoryID,
                    Int32 eventID,
                    Int16 level,
                    Int16 parametersCount,
                    String eventName,
                    Int32 result,
                    Int32 type,
                    Boolean hasRole)
            {
                CategoryID = categoryID;
                EventID = eventID;
                Level = level;
                ParameterCount = parametersCount;
                EventName = eventName;
                Result = result;
                Type = type;
                HasRole = hasRole;
            }
        }

        /// <summary>
        /// Output values: ID is mapped as SQL int and Status as SQL smallint, matching the Int32
        /// and Int16 field types.
        /// </summary>
        public struct Output
        {
            #region Output Parameters
            [OutputMapping((int)Variables.ID, SqlDbType.Int)]
            public Int32 ID;
            [OutputMapping((int)Variables.Status, SqlDbType.SmallInt)]
            public Int16 Status;
            #endregion
        }

        /// <summary>
        /// Status codes written to the status output; success is zero and failures are negative.
        /// </summary>
        private const int status_Success = 0;
        private const int status_NoProductID = -1;
        private const int status_NoCategoryID = -2;
        private const int status_SqlExceptionStatus = -3;
        private const int status_NoEventDefinitionID = -4;

        [SqlProcedure(Name = "BaseAuditTrailEventInsertUpdateV2")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(
            String clientVersion,
            Int32 categoryID,
            Int32 eventID,
            Int32 level,
            Int32 parameterCount,
            String eventName,
            Int32 result,
            Int32 type,
            Boolean hasRole,
            out Int32 ID,
            out Int32 status)
        {
            // Both out parameters are assigned first. The compiler requires this before ID can be
            // passed by ref below, and it leaves success and 0 in place unless a later step
            // changes them.
            status = status_Success;
            ID = 0;

            // Check current version during the connection with client
            CheckVersion(clientVersion);
            try
            {
                String sql;

                #region string sql
                // Looks up the Id of the row whose CategoryID and EventID match, assigning it to
                // the @ID variable instead of returning a result set.
                sql = Build(
                "SELECT", Variables.ID, "=", BaseAuditTrailEvent.Id,
                "FROM ", typeof(BaseAuditTrailEvent),
                "WHERE", BaseAuditTrailEvent.CategoryID, "=", Variables.CategoryID,
                "AND", BaseAuditTrailEvent.EventID, "=", Variables.EventID);
                #endregion


                using (SqlCommand cmd = CreateCommand(sql))
                {
                    // These @ names must match the names Build produces from the Variables members
                    // in the SQL text; @ID is output-only so the SELECT can fill it.
                    cmd.Parameters.Add(new SqlParameter("@CategoryID", categoryID));
                    cmd.Parameters.Add(new SqlParameter("@EventID", eventID));
                    cmd.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int) { Direction = ParameterDirection.Output });

                    SqlContext.Pipe.ExecuteAndSend(cmd);
                    // Reads @ID back into ID; when no row matched, ID is expected to stay 0, which
                    // sends control to the insert branch below.
                    SqlHelper.GetValue<Int32>(cmd, Variables.ID, ref ID);

                    // A non-zero ID means the event definition already exists, so its other
                    // columns are overwritten in place and the found Id is kept as the result.
                    if (ID != 0)
                    {
                        #region string updateSql
                        String updateSql = Build(
                        "UPDATE", typeof(BaseAuditTrailEvent), "SET",
                        BaseAuditTrailEvent.Level, "=", Variables.Level, ",",
                        BaseAuditTrailEvent.ParameterCount, "=", Variables.ParameterCount, ",",
                        BaseAuditTrailEvent.EventName, "=", Variables.EventName, ",",
                        BaseAuditTrailEvent.Result, "=", Variables.Result, ",",
                        BaseAuditTrailEvent.Type, "=", Variables.Type, ",",
                        BaseAuditTrailEvent.HasRole, "=", Variables.HasRole,
                        "WHERE", BaseAuditTrailEvent.Id, "=", Variables.ID);
                        #endregion

                        using (SqlCommand updateCmd = CreateCommand(updateSql))
                        {
                            updateCmd.Parameters.Add(new SqlParameter("@Level", level));
                            updateCmd.Parameters.Add(new SqlParameter("@ParameterCount", parameterCount));
                            updateCmd.Parameters.Add(new SqlParameter("@EventName", eventName));
                            updateCmd.Parameters.Add(new SqlParameter("@Result", result));
                            updateCmd.Parameters.Add(new SqlParameter("@Type", type));
                            updateCmd.Parameters.Add(new SqlParameter("@HasRole", hasRole));
                            // Here @ID is an input holding the found Id, which limits the UPDATE
                            // to that one row.
                            updateCmd.Parameters.Add(new SqlParameter("@ID", ID));

                            SqlContext.Pipe.ExecuteAndSend(updateCmd);
                        }
                    }
                    else
                    {
                        #region string insertSql
                        // Inserts all eight columns and then sets @ID from @@IDENTITY, the last
                        // identity value generated in the session, so the same batch hands back
                        // the new row's Id.
                        String insertSql = Build(
                            "INSERT INTO", typeof(BaseAuditTrailEvent),
                            "(",
                            List(
                            BaseAuditTrailEvent.CategoryID,
                            BaseAuditTrailEvent.EventID,
                            BaseAuditTrailEvent.Level,
                            BaseAuditTrailEvent.ParameterCount,
                            BaseAuditTrailEvent.EventName,
                            BaseAuditTrailEvent.Result,
                            BaseAuditTrailEvent.Type,
                            BaseAuditTrailEvent.HasRole),
                            ") VALUES (",
                            List(
                            Variables.CategoryID,
                            Variables.EventID,
                            Variables.Level,
                            Variables.ParameterCount,
                            Variables.EventName,
                            Variables.Result,
                            Variables.Type,
                            Variables.HasRole),
                            ");", "SET", Variables.ID, "=@@IDENTITY");
                        #endregion

                        using (SqlCommand insertCmd = CreateCommand(insertSql))
                        {
                            insertCmd.Parameters.Add(new SqlParameter("@CategoryID", categoryID));
                            insertCmd.Parameters.Add(new SqlParameter("@EventID", eventID));
                            insertCmd.Parameters.Add(new SqlParameter("@Level", level));
                            insertCmd.Parameters.Add(new SqlParameter("@ParameterCount", parameterCount));
                            insertCmd.Parameters.Add(new SqlParameter("@EventName", eventName));
                            insertCmd.Parameters.Add(new SqlParameter("@Result", result));
                            insertCmd.Parameters.Add(new SqlParameter("@Type", type));
                            insertCmd.Parameters.Add(new SqlParameter("@HasRole", hasRole));
                            insertCmd.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int) { Direction = ParameterDirection.Output });

                            SqlContext.Pipe.ExecuteAndSend(insertCmd);
                            // Reads the new Id back into ID; for example, if the table assigns
                            // identity 57 to the inserted row, the ID output becomes 57.
                            SqlHelper.GetValue<Int32>(insertCmd, Variables.ID, ref ID);
                        }
                    }

                    // An Id of 0 after either branch means no row was found or created; this is
                    // reported as status -1 while ID stays 0.
                    if (ID == 0)
                    {
                        status = status_NoProductID;
                    }
                }
            }
            catch (SqlException)
            {
                status = status_SqlExceptionStatus;
                throw;
            }
        }

        /// <summary>
        /// Names the procedure's parameters. The Variable attribute gives each one's direction, and
        /// the integer values of these members are what the mapping attributes on Input and Output
        /// refer to.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            CategoryID,
            [Variable(Direction.Input)]
            EventID,
            [Variable(Direction.Input)]
            Level,
            [Variable(Direction.Input)]
            ParameterCount,
            [Variable(Direction.Input)]
            EventName,
            [Variable(Direction.Input)]
            Result,
            [Variable(Direction.Input)]
            Type,
            [Variable(Direction.Input)]
            HasRole,

            [Variable(Direction.Output)]
            ID,
            [Variable(Direction.Output)]
            Status
        }
    }
}
