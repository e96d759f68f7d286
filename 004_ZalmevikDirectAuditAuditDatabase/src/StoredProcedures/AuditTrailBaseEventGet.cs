/*
 * Looks up one base audit trail event by product name, category name and event number. It returns
 * whether the event matched, its parameter count, its unique id and the list of its parameter
 * types. Both steps share one context connection: first a batch fills output parameters and sends
 * through the pipe, then the unique id from that batch drives a reader over the event's parameter
 * rows. The types are joined into one string with AuditTrailUtils.PARAMETER_DELIMITER, the same
 * character the utility split methods use. The numeric out parameters are zeroed up front so that
 * they are assigned before being passed by ref.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Text;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class AuditTrailBaseEventGet :
        AuditDatabaseStoredProcedure<AuditTrailBaseEventGet, AuditTrailBaseEventGet.Input,
            AuditTrailBaseEventGet.Output,
            AuditTrailBaseEventGet.Variables>
    {
        #region Stored Procedure

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb,collector")]
        [SqlProcedure(Name = "AuditTrailBaseEventGet")]
        public static void StoredProcedure(
            string clientVersion,
            string product,
            string category,
            int eventID,
            out short found,
            out short parameterCount,
            out long uniqueEventID,
            out string parameterTypes)
        {
            CheckVersion(clientVersion);

            found = 0;
            parameterCount = 0;
            uniqueEventID = 0L;
            

            // The three tables are joined in the WHERE clause: product to category by ProductID,
            // and category to event by CategoryID. @Found takes @@ROWCOUNT straight after the
            // assigning SELECT, so it is 0 when nothing matches and 1 for a single match. If
            // several rows match, T-SQL leaves the variables holding one of them and Found reports
            // how many rows there were.
            string sql =
                // Get the base count and unique event ID
                @" SELECT  @ParametersCount  =  [BaseAuditTrailEvent].[ParameterCount]  ,  @UniqueEventID  =  [BaseAuditTrailEvent].[Id]  " +
                @" FROM    [AuditTrailCategory] ,  [AuditTrailProduct] ,  [BaseAuditTrailEvent]   " +
                @" WHERE   [AuditTrailProduct].[ProductID]  =  [AuditTrailCategory].[ProductID]  " +
                @" AND   [AuditTrailCategory].[UniqueID]  =  [BaseAuditTrailEvent].[CategoryID]  " +
                @" AND   [BaseAuditTrailEvent].[EventID]  =  @EventID  " +
                @" AND   [AuditTrailProduct].[Name]  =  @Product  " +
                @" AND   [AuditTrailCategory].[Category]  =  @Category  ;" +
                @" SET   @Found  =@@ROWCOUNT ";


            // If we need the argument types, we need a second connection.
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {

                // The connection stays open across both commands because the second query needs
                // the unique id that the first one returns.
                connection.Open();

                // Retrieve the first piece of data.

                using (SqlCommand command = CreateCommand(connection, sql))
                {
                    // Add the parameters to the command
                    command.Parameters.AddRange(new[]
                        {
                            InputParameter("@Product", typeof(string), product),
                            InputParameter("@Category", typeof(string), category),
                            InputParameter("@EventID", typeof(int), eventID),
                            OutputParameter("@Found", SqlDbType.SmallInt, 0),
                            OutputParameter("@ParametersCount", SqlDbType.SmallInt, 0),
                            OutputParameter("@UniqueEventID", SqlDbType.BigInt, 0),
                            OutputParameter("@ParameterTypes", SqlDbType.VarChar, 1024)
                        });

                    // Run the commands
                    SqlContext.Pipe.ExecuteAndSend(command);

                    // Pick up the output parameters.
                    SqlHelper.GetValue(command, Variables.Found, ref found);
                    SqlHelper.GetValue(command, Variables.ParametersCount, ref parameterCount);
                    SqlHelper.GetValue(command, Variables.UniqueEventID, ref uniqueEventID);
                }

                // Retrieve the argument types.

                sql =
                    " SELECT" +
                    "   [AuditParameter].[ParameterType]  " +
                    " FROM " +
                    "   [AuditParameter]  " +
                    " WHERE " +
                    "   [AuditParameter].[AuditEventID]  =  @AuditEventID  " +
                    " ORDER BY " +
                    "   [AuditParameter].[Parameter] ";

                // Parameter rows are read in ascending Parameter order, so a type's position in
                // the output string matches that parameter's position.
                using (SqlCommand command = CreateCommand(connection, sql))
                {
                    command.Parameters.Add(InputParameter("@AuditEventID", typeof(long), uniqueEventID));

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        StringBuilder builder = new StringBuilder();
                        // A delimiter is written before every type except the first. Types 1, 3
                        // and 5 therefore give "1,3,5", and an event with no parameter rows gives
                        // an empty string.
                        bool bFirst = true;

                        while (reader.Read())
                        {

                            if (false == bFirst)
                            {
                                builder.Append(AuditTrailUtils.PARAMETER_DELIMITER);
                            }
                            else
                            {
                                bFirst = false;

                            }

                            // Column 0 is read as a 16-bit integer; a column of another SQL type
                            // makes this read throw instead of converting, and the value is
                            // written as decimal text.
                            Int16 parameterType = reader.GetInt16(0);
                            builder.Append(parameterType.ToString());

                        }

                        parameterTypes = builder.ToString();
                    }
                }
            }
        }

        #endregion

        #region Input and Output

        /// <summary>
        /// The constructor fills the three lookup keys in the order of their InputMapping indices
        /// 0, 1 and 2.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public string Product;

            [InputMapping(1)]
            public string Category;

            [InputMapping(2)]
            public int EventID;

            public Input(
                string product,
                string category,
                int eventID)
            {
                Product = product;
                Category = category;
                EventID = eventID;
                
            }
        }

        /// <summary>
        /// The mapping indices 3 to 6 continue after the three Input fields and match the Variables
        /// numbers that are used when reading results back.
        /// </summary>
        public struct Output
        {
            [OutputMapping(3, SqlDbType.SmallInt)]
            public short Found;

            [OutputMapping(4, SqlDbType.SmallInt)]
            public short ParametersCount;

            [OutputMapping(5, SqlDbType.BigInt)]
            public long UniqueEventID;

            [OutputMapping(6, SqlDbType.VarChar, 1024)]
            public string ParameterTypes;
        }

        public enum Variables
        {
            [Variable(Direction.Input)] Product = 0,

            [Variable(Direction.Input)] Category = 1,

            [Variable(Direction.Input)] EventID = 2,

            [Variable(Direction.Output)] Found = 3,

            [Variable(Direction.Output)] ParametersCount = 4,

            [Variable(Direction.Output)] UniqueEventID = 5,

            [Variable(Direction.Output)] ParameterTypes = 6,
        }

        #endregion
    }
}
