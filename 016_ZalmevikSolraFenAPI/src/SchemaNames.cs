namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Directory attribute names, spelled as the schema spells them.
    /// </summary>
    internal static class SchemaNames
    {
        internal const string cn = "cn";
        internal const string displayName = "displayName";
        internal const string keywords = "keywords";
        internal const string objectCategory = "objectCategory";
        internal const string objectClass = "objectClass";
    }
}
