using System.Security.Principal;

namespace Zalmevik.DirectAudit.Common.SqlClr
{
    /// <summary>
    /// Values compared against StoredProcedureAttribute.ExecuteAs; None is the value an attribute
    /// holds when ExecuteAs was never set.
    /// </summary>
    public static class ExecuteAsType
    {
        public const WellKnownSidType None = default(WellKnownSidType);
    }
}
