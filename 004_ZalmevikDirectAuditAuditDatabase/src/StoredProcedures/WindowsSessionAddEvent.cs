/*
 * Records one Windows session event as a row of the WashEvent table, working as a SQL CLR stored
 * procedure. StoredProcedure first passes clientVersion to CheckVersion. It then builds the INSERT
 * text from WashEvent column names and Variables members, packs its arguments into an Input value
 * that Parameters turns into command parameters, and runs the insert over the context connection.
 * Input, Variables and the column list all keep the same thirteen-item order. A SqlException from
 * the insert goes to HandleSessionOperationException together with the session id and
 * SessionType.Windows.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
	/// <summary>
	/// The Obsolete attribute makes any code that references this class get a compiler warning
	/// carrying the attribute's message; WindowsSessionAddEventV2_1 writes the same columns plus
	/// DesktopGuid, IsAudit and Size.
	/// </summary>
	[Obsolete("19.35.0.0")]
	public class WindowsSessionAddEvent : AuditDatabaseStoredProcedure<WindowsSessionAddEvent, WindowsSessionAddEvent.Input, WindowsSessionAddEvent.Output, WindowsSessionAddEvent.Variables>
	{
	    /// <summary>
	    /// This procedure has no output parameters, so the empty struct only fills the Output type
	    /// argument of the base class.
	    /// </summary>
	    public struct Output { }
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
		public static void StoredProcedure(string clientVersion, Guid sessionId, int sequenceNumber, long systemTime, long timeStamp, short eventType, int pid, long windowId, String module, String text, int x, int y, int width, int height)
		{
			// Called before the command text is built, so the version check comes before any
			// database work.
			CheckVersion(clientVersion);

			// The two List calls must name columns and Variables in the same order, since the Nth
			// value in VALUES is stored into the Nth listed column; swapping Pid and WindowId in
			// one list, for example, would write each into the other's column.
			var commandText = Build(
				// Insert the event to the WashEvent table
				"INSERT INTO", typeof (WashEvent), "(",
				List(
					WashEvent.SessionId,
					WashEvent.SequenceNumber,
					WashEvent.SystemTime,
					WashEvent.TimeStamp,
					WashEvent.Event,
					WashEvent.Pid,
					WashEvent.WindowId,
					WashEvent.Module,
					WashEvent.Text,
					WashEvent.X,
					WashEvent.Y,
					WashEvent.Width,
					WashEvent.Height),
				") VALUES (",
				List(
					Variables.SessionId,
					Variables.SequenceNumber,
					Variables.SystemTime,
					Variables.TimeStamp,
					Variables.Event,
					Variables.Pid,
					Variables.WindowId,
					Variables.Module,
					Variables.Text,
					Variables.X,
					Variables.Y,
					Variables.Width,
					Variables.Height),
				");");
			try
			{
				// A context connection uses the session of the caller that invoked the procedure,
				// so the insert runs inside that caller's transaction, if there is one.
				using (var connection = new SqlConnection("context connection=true"))
				{
					connection.Open();
					using (var cmd = CreateCommand(connection, commandText))
					{
						// Parameters builds the parameter set from the Input value, and
						// DefineReferenceTableColumn is then applied twice: the inner call for
						// Module against WashEvent.Module, the outer call for Text against
						// WashEvent.Text, each taking the previous result.
						cmd.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn(
										SqlHelper.DefineReferenceTableColumn(Parameters(new Input(sessionId, sequenceNumber, systemTime, timeStamp, eventType, pid, windowId, module, text, x, y, width, height)), Variables.Module, WashEvent.Module), Variables.Text, WashEvent.Text));
						cmd.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException ex)
			{
				// Main error handling will occur in Data Access Layer
				// This is to indicate if a session is missing so it can be re-populate once the parent SessionStart has been added
				HandleSessionOperationException(ex, sessionId, SessionType.Windows);
			}
		}

		/// <summary>
		/// Define input parameters.
		/// </summary>
		public struct Input
		{
			/// <summary>
			/// InputMapping indices count the procedure's arguments from sessionId as 0, skipping
			/// clientVersion, so Height at 12 is the last one.
			/// </summary>
			[InputMapping(0)]
			public Guid SessionId;
			[InputMapping(1)]
			public int SequenceNumber;
			[InputMapping(2)]
			public long SystemTime;
			[InputMapping(3)]
			public long TimeStamp;
			[InputMapping(4)]
			public short Event;
			[InputMapping(5)]
			public int Pid;
			[InputMapping(6)]
			public long WindowId;
			[InputMapping(7)]
			public String Module;
			[InputMapping(8)]
			public String Text;
			[InputMapping(9)]
			public int X;
			[InputMapping(10)]
			public int Y;
			[InputMapping(11)]
			public int Width;
			[InputMapping(12)]
			public int Height;

			/// <summary>
			/// Define constructor with input parameters.
			/// </summary>
			public Input(Guid sessionId, int sequenceNumber, long systemTime, long timeStamp, short eventType, int pid, long windowId, String module, String text, int x, int y, int width, int height)
			{
				SessionId = sessionId;
				SequenceNumber = sequenceNumber;
				SystemTime = systemTime;
				TimeStamp = timeStamp;
				Event = eventType;
				Pid = pid;
				WindowId = windowId;
				Module = module;
				Text = text;
				X = x;
				Y = y;
				Width = width;
				Height = height;
			}
		}

		/// <summary>
		/// Define parameters.
		/// </summary>
		public enum Variables
		{
			/// <summary>
			/// Member order matches the Input fields and the column list; every member is an input
			/// because the procedure returns nothing.
			/// </summary>
			[Variable(Direction.Input)]
			SessionId,
			[Variable(Direction.Input)]
			SequenceNumber,
			[Variable(Direction.Input)]
			SystemTime,
			[Variable(Direction.Input)]
			TimeStamp,
			[Variable(Direction.Input)]
			Event,
			[Variable(Direction.Input)]
			Pid,
			[Variable(Direction.Input)]
			WindowId,
			[Variable(Direction.Input)]
			Module,
			[Variable(Direction.Input)]
			Text,
			[Variable(Direction.Input)]
			X,
			[Variable(Direction.Input)]
			Y,
			[Variable(Direction.Input)]
			Width,
			[Variable(Direction.Input)]
			Height,
		}
	}
}
