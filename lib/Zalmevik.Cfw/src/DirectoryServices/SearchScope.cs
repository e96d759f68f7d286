namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// How deep a directory search goes below its root.
    /// </summary>
    public enum SearchScope
    {
        Base,
        OneLevel,
        Subtree
    }
}
