namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Common names of directory schema classes, as the class objects are named in the schema
    /// container.
    /// </summary>
    public class SchemaClassName
    {
        public const string SCP          = "Service-Connection-Point";
        public const string POSIX_ACCOUNT = "PosixAccount";
        public const string POSIX_GROUP   = "PosixGroup";
        public const string AZ_SCOPE      = "ms-DS-Az-Scope";
        public const string AZ_ROLE       = "ms-DS-Az-Role";
        public const string AZ_TASK       = "ms-DS-Az-Task";
        public const string AZ_OPERATION  = "ms-DS-Az-Operation";
        public const string CLASS_STORE   = "Class-Store";
    }
}
