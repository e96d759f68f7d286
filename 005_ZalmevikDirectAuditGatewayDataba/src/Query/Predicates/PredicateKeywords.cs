/*
 * Four static classes of string constants share the same member names. Keywords holds lowercase
 * predicate identifiers, KeywordsCriteriaDisplay holds criteria labels, KeywordsDisplay holds
 * title-case captions and KeywordsDescription holds help text. A caller can look up one member,
 * such as Text, in each class and get "text", "parameter", a caption and the example text. All
 * values are const, so C# copies them into callers at compile time, and callers in other
 * assemblies keep the old value until they are rebuilt.
 */
using System;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
	/// <summary>
	/// This class shares its simple name with Query.Groups.Keywords, so code that imports both
	/// namespaces must qualify the name. The Event-prefixed members, such as EventMachine, have no
	/// counterpart in the three display classes.
	/// </summary>
	public static class Keywords
	{
		public const String Machine = "machine";
		public const String EventMachine = "eventmachine";
		public const String Time = "time";
		public const String EventTime = "eventtime";
		public const String User = "user";
		public const String EventUser = "eventuser";
		public const String AuditStore = "auditstore";
		public const String EventAuditStore = "eventauditstore";
		public const String Text = "text";
		public const String Command = "command";
		public const String Module = "module";
		public const String Comment = "comment";
		public const String State = "state";
		public const String Review = "review";
		/// <summary>
		/// Here the identifier text differs from the member name: CommandName is "inputcommand" and
		/// CommandTime is "inputcommandtime", so look values up by member rather than deriving the
		/// string from the name.
		/// </summary>
		public const String CommandName = "inputcommand";
		public const String CommandTime = "inputcommandtime";
        public const String Group = "group";
        public const String EventGroup = "eventgroup";
        public const String SessionId = "sessionid";
        public const String ClientName = "clientname";
        public const String DisplayName = "displayname";
	}

    /// <summary>
    /// Unlike in Keywords, several values here do not match the member name: Text is "parameter"
    /// and Module is "application", while SessionId and ClientName use spaced, capitalized text.
    /// </summary>
    public static class KeywordsCriteriaDisplay
    {
        public const String Machine = "machine";
        public const String Time = "time";
        public const String User = "user";
        public const String AuditStore = "auditstore";
        public const String Text = "parameter";
        public const String Command = "command";
        public const String Module = "application";
        public const String Comment = "comment";
        public const String State = "state";
        public const String Review = "review";
        public const String CommandName = "inputcommand";
        public const String CommandTime = "inputcommandtime";
        public const String Group = "group";
        public const String SessionId = "Session Id";
        public const String ClientName = "Client Name";
        public const String DisplayName = "displayname";
    }

    /// <summary>
    /// Human-readable captions for the same sixteen members as KeywordsCriteriaDisplay, declared in
    /// the same order.
    /// </summary>
    public static class KeywordsDisplay
	{
		public const String Machine = "Machine";
		public const String Time = "Session Time";
		public const String User = "User";
		public const String AuditStore = "Auditstore";
		public const String Text = "Parameters of Commands and Applications";
		public const String Command = "Unix Outputs and Commands";
		public const String Module = "Windows Applications";
		public const String Comment = "Comment";
		public const String State = "State";
		public const String Review = "Review Status";
		public const String CommandName = "Unix Command Name";
		public const String CommandTime = "Unix Command Time";
        public const String Group = "Group";
        public const String SessionId = "Session Id";
        public const String ClientName = "Client Name";
        public const String DisplayName = "User Display Name";
	}

    /// <summary>
    /// Help text for the same sixteen members. Text, Command, Module, CommandName and SessionId
    /// hold examples or instructions, and the first four embed their own line breaks, which callers
    /// receive exactly as written.
    /// </summary>
    public static class KeywordsDescription
    {
        public const String Machine = "";
        public const String Time = "";
        public const String User = "";
        public const String AuditStore = "";
        public const String Text = "For Example:\r\nType \"file1.docx\" to search for sessions where Microsoft Word was used to edit a document named \"file1.docx\";\r\nor type \"--verbose\" to search for sessions where the UNIX command included the \"--verbose\" parameter.";
        /// <summary>
        /// The value is built from two literals joined with +, which is still a compile-time
        /// constant, so it remains valid as a const.
        /// </summary>
        public const String Command = "For Example:\r\nType a search phrase (dacontrol --enable) to search for sessions where the string \"dacontrol --enable\" was returned as output.\n" +
                                                    "To search multiple phrases, enter each one on separate line.\n\r\n";
        public const String Module = "For Example:\r\nType \"Microsoft Word\" or \"Winword\" to search for sessions where the Microsoft Word was used.\r\n\r\n\r\n\r\n";
        public const String Comment = "";
        public const String State = "";
        public const String Review = "";
        public const String CommandName = "For Example:\r\nType a search phrase (dacontrol) to search for sessions where the UNIX command \"dacontrol\" was used.\n\r\n";
        public const String CommandTime = "";
        public const String Group = "";
        public const String SessionId = "Search by Session Id (GUID string format).";
        public const String ClientName = "";
        public const String DisplayName = "";
    }
}
