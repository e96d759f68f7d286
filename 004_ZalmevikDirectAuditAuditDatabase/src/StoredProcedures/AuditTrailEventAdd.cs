/*
 * Records one audit trail event inside SQL Server over the in-process context connection. The
 * stored procedure first looks up the base event definition by product, category and event ID. It
 * rejects the call if there is no definition, or if the comma-separated parameter string does not
 * match the definition's parameter count. It then inserts the event row, reads back its new
 * identity, and writes rows into the parameter-values table keyed by that identity, the parameter
 * position and a sequence number. Results reach the caller through the status and count out
 * parameters.
 */
using System;
using System.Data;
using Microsoft.SqlServer.Server;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Zalmevik.DirectAudit.Common.SqlClr;
using System.Security.Principal;
using System.Data.SqlClient;
using Zalmevik.DirectAudit.AuditDatabase.Tables;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class AuditTrailEventAdd : AuditDatabaseStoredProcedure<
        AuditTrailEventAdd, AuditTrailEventAdd.Input, AuditTrailEventAdd.Output, AuditTrailEventAdd.Variables>
    {
        /// <summary>
        /// Status codes returned through the status out parameter; Success stays in place only when
        /// no check failed and no SqlException was caught.
        /// </summary>
        private const int Success = 0;
        private const int UndefinedEvent = -1;
        private const int ParametersMismatch = -2;
        private const int SqlExceptionStatus = -3;

        /// <summary>
        ///Adds an event into the auditing database for a client.
        /// </summary>
        [SqlProcedure(Name = "AuditTrailEventAdd")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid,
            ExecuteBy = "managementdb,collector")]
        public static void StoredProcedure(string clientVersion, DateTime eventTime, string machine, string username, [SqlFacet(
            IsFixedLength = true, MaxSize = 85, IsNullable = true)] 
        byte[] userSid, [SqlFacet(IsNullable = true)] Guid sessionID, string product, string category, 
        int eventID, string parameterString, string processSessionId, out int status, out int count)
        {
            // The client version is checked before any lookup or write is attempted.
            CheckVersion(clientVersion);

            // Both outputs start at success and zero, so every early return below leaves count at
            // 0, because those returns also skip the final count update.
            status = Success;
            count = 0;

            var baseEventInput = new AuditTrailBaseEventGet.Input(product, category, eventID);
            
            try
            {
                // The definition lookup runs on the context connection; Found == 0 means no base
                // event matches this product, category and event ID, so nothing is written.
                AuditTrailBaseEventGet.Output baseEvent = AuditTrailBaseEventGet.ExecuteNonQuery("context connection=true", baseEventInput);
                if (baseEvent.Found == 0)
                {
                    status = UndefinedEvent;
                    return;
                }

                // Check the number of parameters to catch this early
                int numParams = AuditTrailUtils.NumberOfParameters(parameterString);
                // The split pieces are compared too, so the call is refused unless the helper's
                // count, the split length and the definition's ParametersCount all agree; with
                // ParametersCount 2, "a,b" passes only if both helpers yield 2.
                string[] timmed = AuditTrailUtils.splitString(parameterString, ',');
                if ((numParams != baseEvent.ParametersCount) || (numParams != timmed.Length))
                {
                    status = ParametersMismatch;
                    return;
                }

                // Build a SQL query which will insert the event's data and retrieve the unique id for the event that we
                // just signed so that we can track it.
                string insertQuery = string.Format(
                    @" INSERT INTO " + AuditDatabaseTables.AuditTrailEvent +
                    @" (" +
                    @"   " + AuditTrailEvent.Id +
                    @" , " + AuditTrailEvent.EventTime +
                    @" , " + AuditTrailEvent.Machine +
                    @" , " + AuditTrailEvent.Username +
                    @" , " + AuditTrailEvent.UserSid +
                    @" , " + AuditTrailEvent.SessionID +
                    @" , " + AuditTrailEvent.Parameters +
                    @" , " + AuditTrailEvent.ProcessSessionId +
                    @" ) VALUES (" +
                    @"   {0}" +
                    @" , @EventTime" +
                    @" , @Machine" +
                    @" , @Username" +
                    @" , @UserSid" +
                    @" , @SessionID" +
                    @" , @ParameterString" +
                    @" , @ProcessSessionId" +
                    @" );" +
                    @" SET @AuditTrailEventUniqueId = @@IDENTITY ",
                    baseEvent.UniqueEventID);

                // Both commands below share this one connection, so the @@IDENTITY read by the
                // trailing SET in the first statement belongs to the event row inserted in that
                // statement.
                using (SqlConnection cnn = new SqlConnection("context connection=true"))
                {
                    cnn.Open();
                    long newIdentity;
                    using (SqlCommand cmd = CreateCommand(cnn, insertQuery, false))
                    {
                        // The event's id column gets baseEvent.UniqueEventID through the {0}
                        // placeholder formatted into the text; the other columns take their values
                        // from these bound parameters.
                        cmd.Parameters.AddRange(
                            new SqlParameter[] { 
                                InputParameter("@UniqueEventID", typeof(long), baseEvent.UniqueEventID),
                                InputParameter("@EventTime", typeof(DateTime), eventTime),
                                InputParameter("@Machine", typeof(string), machine),
                                InputParameter("@Username", typeof(string), username),
                                InputParameter("@UserSid", typeof(byte[]), userSid),
                                InputParameter("@SessionID", typeof(Guid), sessionID),
                                InputParameter("@ParameterString", typeof(string), parameterString),
                                InputParameter("@ProcessSessionId", typeof(string), processSessionId),
                                OutputParameter("@Status", SqlDbType.Int, 0),
                                OutputParameter("@Count", SqlDbType.Int, 0),
                            }
                        );

                        // Receives the identity generated by the event insert as a bigint; it
                        // becomes the EventInstanceId of every parameter-value row.
                        cmd.Parameters.Add(
                            new SqlParameter("@AuditTrailEventUniqueId", SqlDbType.BigInt)
                            {
                                Direction = ParameterDirection.Output
                            }
                        );
                        // ExecuteAndSend runs the statement and forwards any results to the
                        // client; output parameter values can be read after it returns.
                        SqlContext.Pipe.ExecuteAndSend(cmd);
                        newIdentity = (long) cmd.Parameters["@AuditTrailEventUniqueId"].Value;
                    }

                    string parameterTypes = baseEvent.ParameterTypes;
                    // ParameterTypes holds one comma-separated type code per parameter position;
                    // paramTypes[i] is read with the same index as the split values, so it must
                    // have at least as many entries as timmed.
                    string[] paramTypes = parameterTypes.Split(',');

                    /* Here is where we parse the parameters. the typical order of 
                 * parameters coming in is the parameter string seperated by 
                 * commas. The parameters must be interepted according to the 
                 * type specified by the event type. */
                    insertQuery = @" INSERT INTO " + AuditDatabaseTables.AuditTrailEventParameterValues +
                           @" ( " +
                           @"   " + AuditTrailEventParameterValues.EventInstanceId +
                           @" , " + AuditTrailEventParameterValues.ParameterPosition +
                           @" , " + AuditTrailEventParameterValues.SequenceNumber +
                           @" , " + AuditTrailEventParameterValues.TextValue +
                           @" ) VALUES (" +
                           @"   @EventInstanceId" +
                           @" , @ParameterPosition" +
                           @" , @SequenceNumber" +
                           @" , @TextValue" +
                           @" ); ";

                    // One command is reused for every row; its parameters are cleared and rebuilt
                    // before each execution so no value carries over from the previous row.
                    using (SqlCommand cmd = CreateCommand(cnn, insertQuery, false))
                    {
                        // Only positions whose type code is "7", "10" or "15" get rows here; other
                        // positions store nothing in this table, so stored ParameterPosition
                        // values can have gaps.
                        for (int i = 0; i < timmed.Length; i++)
                        {
                            if (String.Equals("7", paramTypes[i],
                                StringComparison.OrdinalIgnoreCase)

                                || String.Equals("10", paramTypes[i],
                                StringComparison.OrdinalIgnoreCase)

                                    || String.Equals("15",paramTypes[i],
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                string parameterStrValue = timmed[i];
                                // A type "15" value that the helper counts as holding more than
                                // one ';'-separated value becomes several rows at the same
                                // position with SequenceNumber 0, 1, 2 and so on; if "x;y" at
                                // position 2 splits into x and y, it yields rows (2, 0, x) and (2,
                                // 1, y).
                                if ((AuditTrailUtils.NumberOfParameterValues(parameterStrValue, ';') > 1)
                                    && (String.Equals("15",paramTypes[i],
                                    StringComparison.OrdinalIgnoreCase)))
                                {
                                    string[] parameterStrValues = AuditTrailUtils.splitStringValues(timmed[i], ';');
                                    for (int j = 0; j < parameterStrValues.Length; j++)
                                    {
                                        cmd.Parameters.Clear();
                                        cmd.Parameters.Add(new SqlParameter("@EventInstanceId", newIdentity));
                                        cmd.Parameters.Add(new SqlParameter("@ParameterPosition", i));
                                        cmd.Parameters.Add(new SqlParameter("@SequenceNumber", j));
                                        // A null piece is stored as a single space; any other
                                        // piece is formatted and then truncated by the helpers
                                        // before it is bound.
                                        cmd.Parameters.Add(new SqlParameter("@TextValue", (parameterStrValues[j] == null ?
                                            " " :
                                            AuditTrailUtils.TruncateParameterValue(AuditTrailUtils.FormatAStingParameter(parameterStrValues[j])))));

                                        SqlContext.Pipe.ExecuteAndSend(cmd);
                                    }
                                    // Skips the single-row insert below so a split value is not
                                    // also stored whole.
                                    continue;
                                }

                                // Types "7" and "10", and type "15" with a single value, produce
                                // exactly one row with sequence number 0.
                                int SequenceNumber = 0;
                                cmd.Parameters.Clear();
                                cmd.Parameters.Add(new SqlParameter("@EventInstanceId", newIdentity));
                                cmd.Parameters.Add(new SqlParameter("@ParameterPosition", i));
                                cmd.Parameters.Add(new SqlParameter("@SequenceNumber", SequenceNumber));
                                cmd.Parameters.Add(
                                    new SqlParameter(
                                        "@TextValue",
                                       AuditTrailUtils.TruncateParameterValue(AuditTrailUtils.FormatAStingParameter(timmed[i]))));

                                SqlContext.Pipe.ExecuteAndSend(cmd);
                            }
                        }
                    }
                }
            }
            catch (SqlException)
            {
                // An SqlException from the lookup or any insert ends processing with status -3;
                // this method does not remove rows that earlier commands already wrote.
                status = SqlExceptionStatus;
            }

            // Check to see if everything went well and set the output segment accordingly.
            if (status == Success)
            {
                // Count is 1 only on success, for the one event row recorded.
                count = 1;
            }
        }

        /// <summary>
        /// Per-event values of the procedure; each field is tied to its Variables member by the
        /// index given in its InputMapping attribute, not by field order.
        /// </summary>
        public struct Input
        {
            [InputMapping((int)Variables.UniqueEventID)]
            public long UniqueEventID;

            [InputMapping((int)Variables.EventTime)]
            public DateTime EventTime;

            [InputMapping((int)Variables.Machine)]
            public string Machine;

            [InputMapping((int)Variables.Username)]
            public string Username;

            [InputMapping((int)Variables.UserSid)]
            public byte[] UserSid;

            [InputMapping((int)Variables.SessionID)]
            public Guid SessionID;

            [InputMapping((int)Variables.ParameterString)]
            public string ParameterString;

            [InputMapping((int)Variables.ProcessSessionId)]
            public string ProcessSessionId;
            
            public Input(long uniqueEventID, DateTime eventTime, 
                string machine, string username, byte[] userSid, Guid sessionID, string parameterString, string processSessionId)
            {
                EventTime = eventTime;
                Machine = machine;
                Username = username;
                UserSid = userSid;
                SessionID = sessionID;
                UniqueEventID = uniqueEventID;
                ParameterString = parameterString;
                ProcessSessionId = processSessionId;
            }
        }

        /// <summary>
        /// Status and count reported by the procedure, each mapped as a SQL int through its
        /// Variables index.
        /// </summary>
        public struct Output
        {
            [OutputMapping((int)Variables.Status, SqlDbType.Int)]
            public int Status;

            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Mapped variable names; the ordinal of each member is the index that the mapping
        /// attributes store, with input members listed before the two output members.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            EventTime,
            [Variable(Direction.Input)]
            Machine,
            [Variable(Direction.Input)]
            Username,
            [Variable(Direction.Input)]
            UserSid,
            [Variable(Direction.Input)]
            SessionID,
            [Variable(Direction.Input)]
            UniqueEventID,
            [Variable(Direction.Input)]
            ParameterString,
            [Variable(Direction.Input)]
            ProcessSessionId,

            [Variable(Direction.Output)]
            Status,
            [Variable(Direction.Output)]
            Count,
        }
    }
}
