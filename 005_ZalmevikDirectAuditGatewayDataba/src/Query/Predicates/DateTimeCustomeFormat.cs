/*
 * Defines constant format strings for a full 24-hour timestamp, a date alone and a time alone.
 */
using System;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    public class DateTimeCustomeFormat
    {
        public const String Format = "yyyy-MM-dd HH:mm:ss";
        public const String FormatDate = "yyyy-MM-dd";
        public const String FormatTime = "HH:mm:ss";
    }
}
