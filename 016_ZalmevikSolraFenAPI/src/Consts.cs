namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Attribute names and formats the searchers build their filters from.
    /// </summary>
    internal static class Consts
    {
        internal static class Attribute
        {
            internal const string CN_STR = "cn";
            internal const string DISPLAY_NAME_STR = "displayName";
            internal const string KEYWORDS_STR = "keywords";
            internal const string MANAGED_BY_STR = "managedBy";
            internal const string OBJECT_CATEGORY_STR = "objectCategory";
            internal const string OBJECT_CLASS_STR = "objectClass";
            internal const string OBJECT_GUID_STR = "objectGUID";
        }

        internal static class GC
        {
            /// <summary>
            /// One "key:value" keyword.
            /// </summary>
            internal const string STR1_COLON_STR2 = "{0}:{1}";
        }
    }
}
