/*
 * Holds two string constants that serve as extended property names for the database.
 */
namespace Zalmevik.DirectAudit.Common.SqlClr
{
    public class InternalExtendedPropertyName
    {
        public const string V1_DIRECTAUDIT_SCP = "serviceConnectionPoint";

        public const string EXECUTE_AS_SERVICE_ACCOUNT = "Zalmevik.Database.StoredProcedures.ServiceAccount";
    }
}
