namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    /// <summary>
    /// Factory for the date and time predicate.
    /// </summary>
    [PredicateType(typeof(DateTimePredicate))]
    public abstract class DateTimePredicateFactory : PredicateFactory
    {
    }
}
