/*
 * Exposes SqlDateTime.MinValue as a DateTime, the smallest value a SQL Server datetime holds.
 */
using System;
using System.Data.SqlTypes;

namespace Zalmevik.DirectAudit.Common.SqlClr
{
    public class SessionProperty
    {
        public static readonly DateTime UNKNOWN_SESSION_DATE_TIME = SqlDateTime.MinValue.Value;
    }
}
