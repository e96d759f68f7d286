using System;

namespace Zalmevik.SolraFen.Util.AD
{
    /// <summary>
    /// LDAP attribute names used by the tool. SchemaIdGuid resolves the names registered in
    /// AdSchemaHelper; any other name yields Guid.Empty.
    /// </summary>
    public static class PropertyName
    {
        public static Guid SchemaIdGuid(string propertyName)
        {
            return AdSchemaHelper.GetPropertyGuid(propertyName);
        }
    }
}
