/*
 * Adds the WashSession row for a session, holding its pixel format and an optional color map,
 * after the client version check. The three values go in as named parameters, and the insert runs
 * through SqlContext.Pipe.ExecuteAndSend. There is no catch here, so a SqlException from the
 * insert reaches whoever called the procedure.
 */
using System;
using System.Data.SqlTypes;
using System.Security.Principal;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
	public class WindowsSessionAddWashSession : AuditDatabaseStoredProcedure<WindowsSessionAddWashSession, WindowsSessionAddWashSession.Input, WindowsSessionAddWashSession.Output, WindowsSessionAddWashSession.Variables>
	{
	    public struct Output { }
		/// <summary>
		/// The SqlFacet marks colorMap as nullable, so it may arrive as SQL NULL; sessionId and
		/// pixelFormat are value types.
		/// </summary>
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
		public static void StoredProcedure(string clientVersion, Guid sessionId, byte pixelFormat, [SqlFacet(IsNullable = true)]SqlBinary colorMap)
		{
			CheckVersion(clientVersion);

			// Insert the wash session record to the WashSession table
			const string commandText = @" INSERT INTO
	[WashSession] 
	(
		[WashSession].[SessionId] , 
		[WashSession].[PixelFormat] , 
		[WashSession].[ColorMap]
	)
	VALUES (
		@SessionId , 
		@PixelFormat ,
		@ColorMap
	); ";
			using (var command = CreateCommand(commandText))
			{
				// Reading Value on a null SqlBinary throws SqlNullValueException, so the IsNull
				// test is needed to pass a plain null for a NULL color map instead.
				command.Parameters.AddRange(new[]
				                            	{
				                            		InputParameter("@SessionId", typeof (Guid), sessionId),
													InputParameter("@PixelFormat", typeof (byte), pixelFormat),
													InputParameter("@ColorMap", typeof (byte[]), colorMap.IsNull ? null : colorMap.Value),
				                            	});
				SqlContext.Pipe.ExecuteAndSend(command);
			}
		}

		/// <summary>
		/// Define input parameters.
		/// </summary>
		public struct Input
		{
			/// <summary>
			/// Indices follow the procedure arguments from sessionId as 0, with ColorMap held as a
			/// byte array rather than SqlBinary.
			/// </summary>
			[InputMapping(0)]
			public Guid SessionId;
			[InputMapping(1)]
			public byte PixelFormat;
			[InputMapping(2)]
			public byte[] ColorMap;

			/// <summary>
			/// Define constructor with input parameters.
			/// </summary>
			public Input(Guid sessionId, byte pixelFormat, byte[] colorMap)
			{
				SessionId = sessionId;
				PixelFormat = pixelFormat;
				ColorMap = colorMap;
			}
		}

		/// <summary>
		/// Define parameters.
		/// </summary>
		public enum Variables
		{
			[Variable(Direction.Input)]
			SessionId,
			[Variable(Direction.Input)]
			PixelFormat,
			[Variable(Direction.Input)]
			ColorMap,
		}
	}
}
