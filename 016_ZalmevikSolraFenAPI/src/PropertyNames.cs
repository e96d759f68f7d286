namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Names of the directory attributes a zone object is read from, and of the "name" keyword
    /// of a profile.
    /// </summary>
    internal static class PropertyNames
    {
        internal const string NAME = "name";
        internal const string DESCRIPTION = "description";
        internal const string DISPLAY_NAME = "displayName";
        internal const string CANONICAL_NAME = "canonicalName";
    }
}
