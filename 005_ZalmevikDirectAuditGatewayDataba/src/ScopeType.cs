/*
 * Scope kinds numbered Domain 0, OU 1, Container 2 and Computer 3.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase
{
    public enum ScopeType
    {
        Domain,
        OU,
        Container,
        Computer
    }
}
