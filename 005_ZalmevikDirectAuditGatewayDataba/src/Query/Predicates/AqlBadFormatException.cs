using System;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    /// <summary>
    /// Thrown when AQL text does not follow the AQL rules.
    /// </summary>
    public class AqlBadFormatException : Exception
    {
        public AqlBadFormatException(AqlBadFormatError error)
            : base(error.ToString())
        {
            Error = error;
        }

        public AqlBadFormatError Error { get; private set; }
    }
}
