using System;

namespace Zalmevik.SolraFen.Util.DirectoryServices
{
    /// <summary>
    /// Represents Directory Service naming context
    /// http://msdn2.microsoft.com/en-us/library/system.directoryservices.context.aspx
    /// </summary>
    public class NamingContext : IDisposable
    {
        //------------------ Instance members -----------------------------

        private readonly DirectoryService m_ds;
        /// <summary>
        /// The root object supplies the distinguished name that NCName, ToString, Equals and
        /// GetHashCode all depend on.
        /// </summary>
        private readonly DirectoryObject m_rootObj;
        private bool m_hasDisposed;

        //------------------ Constructors -----------------------------

        /// <summary>
        /// Constructor
        /// </summary>
        protected NamingContext(DirectoryService ds, DirectoryObject rootObj)
        {
            m_ds = ds;
            m_rootObj = rootObj;
        }

        /// <summary>
        /// Create a naming context instance
        /// </summary>
        internal static NamingContext CreateInstance(DirectoryService ds, DirectoryObject rootObj)
        {
            NamingContext context = new NamingContext(ds, rootObj);
            return context;
        }

        //------------------ Instance properties -----------------------------

        /// <summary>
        /// Get naming context root object
        /// </summary>
        public virtual DirectoryObject Root
        {
            get { return m_rootObj; }
        }

        //------------------ Instance methods -----------------------------

        /// <summary>
        /// Dispose resources
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            // Check to see if Dispose has already been called.
            if (!m_hasDisposed)
            {
                // Clean up managed resources

                // Clean up unmanaged resources
            }

            // This instance is disposed
            m_hasDisposed = true;
        }

        /// <summary>
        /// This runs only when Dispose() was not called, because Dispose() suppresses finalization.
        /// </summary>
        ~NamingContext()
        {
            Dispose(false);
        }

        /// <summary>
        /// Dispose of this object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        public override string ToString()
        {
            return NCName;
        }

        /// <summary>
        /// Distinguished name of the naming context root
        /// </summary>
        public virtual string NCName
        {
            // The value is cast, not converted, so a non-string value throws InvalidCastException
            // and a null root throws NullReferenceException.
            get { return (string)m_rootObj.Properties[SchemaAttribute.AttributeType.DistinguishedName]; }
        }

        public override bool Equals(object obj)
        {
            bool result = false;

            // Handle NamingContext instances
            NamingContext context = obj as NamingContext;
            if (context != null)
            {
                // Equality is an ordinal, case-sensitive comparison of distinguished names, so
                // "DC=a" and "dc=a" are different contexts. A null NCName on this side throws.
                result = NCName.Equals(context.NCName);
            }
            return result;
        }

        public override int GetHashCode()
        {
            // This hashes the same string that Equals compares, which keeps equal contexts in the
            // same hash bucket.
            return NCName.GetHashCode();
        }
    }
}
