/*
 * Reads the header of one Windows session from a chosen audit store database and returns it
 * through out parameters rather than a result set. The header holds the pixel format, color map,
 * user, start time, timestamp offset and machine. After the version and replay permission checks,
 * the procedure gives each out parameter a default. It then runs one SELECT that assigns columns
 * of the joined WashSession and Session rows to SQL output parameters, executes it with
 * ExecuteNonQuery, and copies each output parameter into its out argument with SqlHelper.GetValue.
 * The Variables enum, the Output mappings and the hand-built parameter list describe the same six
 * outputs and must agree in name, type and size.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using System.Data.SqlTypes;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class WindowsSessionGetHeader : GatewayStoredProcedure<WindowsSessionGetHeader, WindowsSessionGetHeader.Input, WindowsSessionGetHeader.Output, WindowsSessionGetHeader.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,

            [Variable(Direction.Input)]
            AuditDatabaseId,

            /// <summary>
            /// The output variables come after the two inputs, in the same order as OutputMapping
            /// positions 2 to 7 in the Output struct.
            /// </summary>
            [Variable(Direction.Output)]
            PixelFormat,

            [Variable(Direction.Output)]
            Palette,

            [Variable(Direction.Output)]
            User,

            [Variable(Direction.Output)]
            StartTime,

            [Variable(Direction.Output)]
            TimeStampOffSet,

            [Variable(Direction.Output)]
            Machine,
        }

        public struct Input
        {
            [InputMapping(0)]
            public Guid SessionId;

            [InputMapping(1)]
            public int AuditDatabaseId;

            public Input(Guid sessionId, int auditDatabaseId)
            {
                this.AuditDatabaseId = auditDatabaseId;
                this.SessionId = sessionId;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Each OutputMapping gives a position, a SQL type and, for variable-length types, a
            /// size. These repeat the type and size passed to OutputParameter below, such as Binary
            /// 2048 for the palette, NVarChar 511 for the user and NVarChar 255 for the machine.
            /// </summary>
            [OutputMapping(2, SqlDbType.TinyInt)]
            public Byte PixelFormat;

            [OutputMapping(3, SqlDbType.Binary, 2048)]
            public Byte[] Palette;

            [OutputMapping(4, SqlDbType.NVarChar, 511)]
            public String User;

            [OutputMapping(5, SqlDbType.DateTime)]
            public DateTime StartTime;

            [OutputMapping(6, SqlDbType.BigInt)]
            public Int64 TimeStampOffset;

            [OutputMapping(7, SqlDbType.NVarChar, 255)]
            public String Machine;
        }

        [StoredProcedure(ExecuteBy = "user",
                         ExecuteAs = WellKnownSidType.LocalSystemSid)]
        [SqlProcedure(Name = "WindowsSessionGetHeader")]
        public static void StoredProcedure(String clientVersion,
                                           Guid   sessionId,
                                           Int32  auditDatabaseId,
                                       out Byte   pixelFormat,
                                       out Byte[] palette,
                                       out String user,
                                       out DateTime startTime,
                                       out Int64 timestampOffset,
                                       out String machine)
        {
            // First we must check the version to see if a stored procedure update is needed.
            CheckVersion(clientVersion);

            // Next we must determine if the caller is authorized to replay this session.
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Windows session");
            }

            // C# requires every out parameter to be assigned before it is passed by ref to
            // GetValue and before the method returns. That includes the path that catches a
            // SqlException and calls RaiseError, so the defaults are set ahead of the query.
            pixelFormat = 0;
            palette = null;
            user = String.Empty;
            // SqlDateTime.MinValue is the earliest value the SQL datetime type can hold;
            // DateTime.MinValue lies outside that range.
            startTime = SqlDateTime.MinValue.Value;
            timestampOffset = 0;
            machine = String.Empty;

            // The SELECT assigns columns to @ variables instead of returning rows. The inner join
            // needs the session in both WashSession and Session; if no row matches, the variables
            // are never assigned. Each @ name in this text must equal "@" plus the Variables
            // member used when creating its parameter, for example "@TimeStampOffSet".
            String sql =
                // Select the header information needed by centfido for a replay session.
                " SELECT" +
                "  @PixelFormat" +
                "  =  [WashSession].[PixelFormat]" +
                "  ,  @Palette" +
                "  =  [WashSession].[ColorMap]" +
                // HACK_ALERT: In the database model the user is specified with schema information
                // HACK_ALERT: i.e. [Session].[UserName]. Maintain that here in case we use it.
                "  ,  @User" +
                "  =  [Session].[UserName]" +
                // HACK_ALERT: In the database model the StartTime is specified with schema information
                // HACK_ALERT: i.e. [Session].[StartTime]. Maintain that here in case we use it.
                "  ,  @StartTime" +
                "  =  [Session].[StartTime]" +
                "  ,  @TimeStampOffSet" +
                "  =  [Session].[TimeStampOffset]" +

                // HACK_ALERT: In the database model the machine is specified with schema information
                // HACK_ALERT: i.e. [Session].[MachineName]. Maintain that here in case we use it.
                "  ,  @Machine" +
                "  =  [Session].[MachineName]" +

                "  FROM" +
                "  [WashSession]" +
                "  WITH (NOLOCK)" +
                "  INNER JOIN" +
                "  [Session]" +
                "  WITH (NOLOCK)" +
                "  ON" +
                "  [WashSession].[SessionId]" +
                "  =" +
                "  [Session].[SessionId]" +
                "  WHERE" +
                "  [WashSession].[SessionId]" +
                "  =  @SessionId ";

            try
            {
                String connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    using (SqlCommand command = CreateCommand(connection, sql))
                    {
                        // Output parameters of fixed-size types get size 0, while Binary and
                        // NVarChar get the same sizes as their OutputMapping attributes.
                        // AuditDatabaseId is sent as an input even though it also chose the
                        // connection.
                        command.Parameters.AddRange(
                            new SqlParameter[] 
                            {
                                InputParameter("@" + Variables.SessionId, 
                                               typeof(Guid), 
                                               sessionId),
                                InputParameter("@" + Variables.AuditDatabaseId, 
                                                typeof(Int32),
                                                auditDatabaseId),
                                OutputParameter("@" + Variables.PixelFormat, 
                                                SqlDbType.TinyInt, 
                                                0),
                                OutputParameter("@" + Variables.Palette, 
                                                SqlDbType.Binary, 
                                                2048),
                                OutputParameter("@" + Variables.User, 
                                                SqlDbType.NVarChar, 
                                                511),
                                OutputParameter("@" + Variables.StartTime, 
                                                SqlDbType.DateTime, 
                                                0),
                                OutputParameter("@" + Variables.TimeStampOffSet,
                                               SqlDbType.BigInt,
                                               0),
                                OutputParameter("@" + Variables.Machine,
                                                SqlDbType.NVarChar,
                                                255)
                            }
                        );

                        // ExecuteNonQuery suits a statement that only assigns variables, and the
                        // output parameter values can be read only once it has completed.
                        command.ExecuteNonQuery();

                        // Each call gets the command, the Variables member naming one output
                        // parameter and the matching out argument by ref, in the same order as the
                        // parameter list.
                        SqlHelper.GetValue(command, Variables.PixelFormat, ref pixelFormat);
                        SqlHelper.GetValue(command, Variables.Palette, ref palette);
                        SqlHelper.GetValue(command, Variables.User, ref user);
                        SqlHelper.GetValue(command, Variables.StartTime, ref startTime);
                        SqlHelper.GetValue(command, Variables.TimeStampOffSet, ref timestampOffset);
                        SqlHelper.GetValue(command, Variables.Machine, ref machine);
                    }
                }
            }
            catch (SqlException e)
            {
                // Only SqlException is caught; the out arguments then hold the defaults set above,
                // or whatever GetValue had already copied in.
                RaiseError(e);
            }
        }
    }
}
