/*
 * Inserts one captured Unix session packet as a row in the RawData table, running inside SQL
 * Server over the in-process context connection. StoredProcedure first passes the client version
 * to CheckVersion. It then works out a size figure from the payload lengths and writes that figure
 * into the INSERT text as a literal, while every other column goes in as a typed parameter.
 * Nullable SqlTypes arguments become null or plain CLR values before they are bound. The Input
 * struct and Variables enum describe the same thirteen inputs to the generic base class, and a
 * SqlException is handed to HandleSessionOperationException with the session id.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class UnixSessionAddData : AuditDatabaseStoredProcedure<UnixSessionAddData, UnixSessionAddData.Input, UnixSessionAddData.Output, UnixSessionAddData.Variables>
    {
        /// <summary>
        /// Empty because every Variables member is declared as an input, so there is nothing to map
        /// back.
        /// </summary>
        public struct Output { }
        /// <summary>
        /// Each field is tied to a Variables member through InputMapping, whose MapValue is that
        /// member cast to int, so renaming or reordering a member must be mirrored here. The four
        /// screen and pixel sizes and LineNumber are nullable, matching the nullable SqlInt32
        /// arguments of StoredProcedure.
        /// </summary>
        public struct Input
        {
            [InputMapping(MapValue = (int)Variables.SessionId)]
            public Guid SessionId;
            [InputMapping(MapValue = (int)Variables.Sequence)]
            public Int32 Sequence;
            [InputMapping(MapValue = (int)Variables.CapturedTime)]
            public DateTime CapturedTime;
            [InputMapping(MapValue = (int)Variables.TimeStamp)]
            public long TimeStamp;
            [InputMapping(MapValue = (int)Variables.Type)]
            public PacketType Type;
            [InputMapping(MapValue = (int)Variables.ScreenWidth)]
            public Int32? ScreenWidth;
            [InputMapping(MapValue = (int)Variables.ScreenHeight)]
            public Int32? ScreenHeight;
            [InputMapping(MapValue = (int)Variables.PixelWidth)]
            public Int32? PixelWidth;
            [InputMapping(MapValue = (int)Variables.PixelHeight)]
            public Int32? PixelHeight;
            [InputMapping(MapValue = (int)Variables.TerminalData)]
            public byte[] TerminalData;
            [InputMapping(MapValue = (int)Variables.Tag)]
            public string Tag;
            [InputMapping(MapValue = (int)Variables.LineNumber)]
            public Int32? LineNumber;
            [InputMapping(MapValue = (int)Variables.IsEnterCommand)]
            public bool IsEnterCommand;

            /// <summary>
            /// Copies each argument unchanged; null arrays and strings stay null.
            /// </summary>
            public Input(Guid sessionId, Int32 sequence, DateTime capturedTime, long timeStamp, PacketType type, Int32? screenWidth, Int32? screenHeight, Int32? pixelWidth, Int32? pixelHeight, byte[] terminalData, string tag, Int32? lineNumber, bool isEnterCommand)
            {
                SessionId = sessionId;
                Sequence = sequence;
                CapturedTime = capturedTime;
                TimeStamp = timeStamp;
                Type = type;
                ScreenWidth = screenWidth;
                ScreenHeight = screenHeight;
                PixelWidth = pixelWidth;
                PixelHeight = pixelHeight;
                TerminalData = terminalData;
                Tag = tag;
                LineNumber = lineNumber;
                IsEnterCommand = isEnterCommand;
            }
        }

        public enum Variables
        {
            [Variable(Direction.Input)]SessionId,
            [Variable(Direction.Input)]Sequence,
            [Variable(Direction.Input)]CapturedTime,
            [Variable(Direction.Input)]TimeStamp,
            [Variable(Direction.Input)]Type,
            [Variable(Direction.Input)]ScreenWidth,
            [Variable(Direction.Input)]ScreenHeight,
            [Variable(Direction.Input)]PixelWidth,
            [Variable(Direction.Input)]PixelHeight,
            [Variable(Direction.Input)]TerminalData,
            [Variable(Direction.Input)]Tag,
            [Variable(Direction.Input)]LineNumber,
            [Variable(Direction.Input)]IsEnterCommand,
        }

        [global::Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(
            ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int sequence, DateTime capturedTime, long timeStamp, byte type, [SqlFacet(IsNullable = true)] SqlInt32 screenWidth, [SqlFacet(IsNullable = true)] SqlInt32 screenHeight, [SqlFacet(IsNullable = true)] SqlInt32 pixelWidth, [SqlFacet(IsNullable = true)] SqlInt32 pixelHeight, [SqlFacet(IsNullable = true)] SqlBinary terminalData, [SqlFacet(IsNullable = true)] SqlString tag, [SqlFacet(IsNullable = true)] SqlInt32 lineNumber, bool isEnterCommand)
        {
            // Runs before the SQL text is built or a connection is opened, so nothing reaches the
            // database before this step.
            CheckVersion(clientVersion);
            // Fixed 75, plus the byte count of the terminal data, plus two per character of the
            // tag. For example, 100 bytes of data and the tag "abc" give 75 + 100 + 6 = 181; a
            // null data value or a null tag adds nothing.
            int sizeAdjust = 75 + (terminalData.IsNull ? 0 : terminalData.Value.Length) + (tag.IsNull ? 0 : tag.Value.Length * 2);
            // Only the integer sizeAdjust is formatted into the text as {0}, and all values
            // supplied by the caller go through @ parameters. The column list and the VALUES list
            // must stay in the same order.
            string strSql = string.Format("INSERT INTO " +
                " [RawData]" +
                " (" +
                "   [RawData].[SessionId]" +
                " , [RawData].[Sequence]" +
                " , [RawData].[CapturedTime]" +
                " , [RawData].[TimeStamp]" +
                " , [RawData].[Type]" +
                " , [RawData].[ScreenWidth]" +
                " , [RawData].[ScreenHeight]" +
                " , [RawData].[PixelWidth]" +
                " , [RawData].[PixelHeight]" +
                " , [RawData].[TerminalData]" +
                " , [RawData].[Tag]" +
                " , [RawData].[LineNumber]" +
                " , [RawData].[IsEnterCommand]" +
                " , [RawData].[Size]" +
                "  ) VALUES (" +
                "   @SessionId" +
                " , @Sequence" +
                " , @CapturedTime" +
                " , @TimeStamp" +
                " , @Type" +
                " , @ScreenWidth" +
                " , @ScreenHeight" +
                " , @PixelWidth" +
                " , @PixelHeight" +
                " , @TerminalData" +
                " , @Tag" +
                " , @LineNumber" +
                " , @IsEnterCommand" +
                " , {0}" +
                " ); ", sizeAdjust);
            try
            {
                // The context connection reuses the connection of the session that called the
                // procedure, so the insert runs in the caller's session.
                using (SqlConnection connection = new SqlConnection(@"context connection=true"))
                {
                    connection.Open();
                    using (var command = CreateCommand(connection, strSql))
                    {
                        var parameters = command.Parameters;
                        // Each name must match a placeholder in strSql. SqlTypes arguments are
                        // tested with IsNull before Value is read, because reading Value of a null
                        // SqlInt32, SqlBinary or SqlString throws. The Type byte is cast to
                        // PacketType as it stands, with no check that it names a defined member.
                        parameters.AddRange(new[] {
			    InputParameter("@SessionId", typeof(Guid), sessionId),
			    InputParameter("@Sequence", typeof(int), sequence),
			    InputParameter("@CapturedTime", typeof(DateTime), capturedTime),
			    InputParameter("@TimeStamp", typeof(long), timeStamp),
			    InputParameter("@Type", typeof(PacketType), (PacketType)type),
			    InputParameter("@ScreenWidth", typeof(Int32?), screenWidth.IsNull ? (Int32?)null : screenWidth.Value),
			    InputParameter("@ScreenHeight", typeof(Int32?), screenHeight.IsNull ? (Int32?)null : screenHeight.Value),
			    InputParameter("@PixelWidth", typeof(Int32?), pixelWidth.IsNull ? (Int32?)null : pixelWidth.Value),
			    InputParameter("@PixelHeight", typeof(Int32?), pixelHeight.IsNull ? (Int32?)null : pixelHeight.Value),
			    InputParameter("@TerminalData", typeof(byte[]), terminalData.IsNull ? (byte[])null : terminalData.Value),
			    InputParameter("@Tag", typeof(string), tag.IsNull ? (string)null : tag.Value),
			    InputParameter("@LineNumber", typeof(Int32?), lineNumber.IsNull ? (Int32?)null : lineNumber.Value),
			    InputParameter("@IsEnterCommand", typeof(bool), isEnterCommand),
                        });

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException se)
            {
                // Only SqlException is caught, and it is passed on with the session id and
                // SessionType.Unix; any other exception leaves the method as it is.
                HandleSessionOperationException(se, sessionId, SessionType.Unix);
            }
        }
    }
}
