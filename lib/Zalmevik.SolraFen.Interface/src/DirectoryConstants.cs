namespace Zalmevik.SolraFen.Interface
{
    /// <summary>
    /// Names of directory attributes and classes.
    /// </summary>
    public static class DirectoryConstants
    {
        public const string ATTRIBUTE_DISTINGUISHED_NAME = "distinguishedName";
        public const string ATTRIBUTE_OBJECT_CLASS = "objectClass";
        public const string OBJECT_CLASS_GROUP = "group";
    }
}
