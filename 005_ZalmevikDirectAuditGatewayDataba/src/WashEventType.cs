using System;
using System.Data.Sql;

using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;

using Zalmevik.DirectAudit.GatewayDatabase.Query;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
    /// <summary>
    /// Windows aduit trail event type
    /// </summary>
	public enum WashEventType
	{
		/// <summary>
		/// Identifies the Create event.
		/// </summary>
		Create                  = 1,
		/// <summary>
		/// Identifies the Destroy event.
		/// </summary>
		Destroy                 = 2,
		/// <summary>
		/// Identifies the Activate event.
		/// </summary>
		Activate                = 3,
		/// <summary>
		/// Identifies the Deactivate event.
		/// </summary>
		Deactivate              = 4,
		/// <summary>
		/// Identifies the RectangleChange event.
		/// </summary>
		RectangleChange         = 5,
		/// <summary>
		/// Identifies the Minimize event.
		/// </summary>
		Minimize                = 6,
		/// <summary>
		/// Identifies the Maximize event.
		/// </summary>
		Maximize                = 7,
		/// <summary>
		/// Identifies the Restore event.
		/// </summary>
		Restore                 = 8,
		/// <summary>
		/// Identifies the SetText event.
		/// </summary>
		Settext                 = 9,
		/// <summary>
		/// Identifies the ClickText event.
		/// </summary>
		Clicktext               = 10,
		/// <summary>
		/// Identifies the Console Text event.
		/// </summary>
		ConsoleText             = 11,
		/// <summary>
		/// Identifies the WindowActivate event.
		/// </summary>
		WindowActivate          = 12,
		/// <summary>
		/// Identifies the Desktop event.
		/// </summary>
		Desktop                 = 13,
	}
}
