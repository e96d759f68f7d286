using System;
using System.Collections;
using System.Collections.Generic;

namespace Zalmevik.SolraFen.Util.DirectoryServices
{
    /// <summary>
    /// Represents Directory Service provider
    /// http://msdn2.microsoft.com/en-us/library/system.directoryservices.context.aspx
    /// </summary>
    public abstract class DirectoryService : IDisposable
    {
        //------------------ Instance members -----------------------------

        private readonly string m_server;
        private bool m_hasDisposed;

        //------------------ Properties -----------------------------

        /// <summary>
        /// Name of directory service host (across all bindings)
        /// </summary>
        public abstract string ServerHostName { get; }

        /// <summary>
        /// All naming context roots this provider handles
        /// </summary>
        public abstract ICollection<NamingContext> NamingContexts { get; }

        /// <summary>
        /// AD Schema for this directory service
        /// </summary>
        public abstract Schema Schema { get; }

        //------------------ Interface methods -----------------------------

        /// <summary>
        /// Return a constructed object for the specified distinguished name
        /// </summary>
        public abstract DirectoryObject GetDirectoryObject(DistinguishedName dn);

        /// <summary>
        /// Return a constructed object for the specified object GUID
        /// </summary>
        public abstract DirectoryObject GetDirectoryObject(Guid guid);

        /// <summary>
        /// Return a constructed object for the specified canonical name
        /// </summary>
        public abstract DirectoryObject GetDirectoryObject(CanonicalName canonicalName);

        /// <summary>
        /// Return constructed object for the specified SID (in SDDL format)
        /// </summary>
        /// <param name="sid">Security identifier</param>
        public abstract DirectoryObject GetDirectoryObject(Sid sid);

        /// <summary>
        /// Find directory objects using an LDAP filter with a specified set of properties to load
        /// </summary>
        /// <param name="filter">LDAP filter to locate objects</param>
        /// <param name="propertiesToLoad">Properties to load into returned objects</param>
        public abstract ICollection<DirectoryObject> Find(SearchFilter filter, params SchemaAttribute.AttributeType[] propertiesToLoad);

        /// <summary>
        /// Constructor
        /// </summary>
        protected internal DirectoryService(string server)
        {
            // The server string is stored as given, with no validation; null is accepted.
            m_server = server;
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
        ~DirectoryService()
        {
            Dispose(false);
        }

        /// <summary>
        /// Dispose of this object
        /// </summary>
        public void Dispose()
        {
            // After this, CheckDisposed throws for every later call that uses it.
            Dispose(true);

            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Derived members call this before doing any work, to reject use after disposal. The flag
        /// is also set when disposal comes from the finalizer.
        /// </summary>
        protected void CheckDisposed()
        {
            // Check to see if a method is being called on an object
            // that has been disposed (if so, exception raised).
            if (m_hasDisposed)
            {
                // The object name in the exception is whatever ToString returns, which is the type
                // name unless a derived class overrides it.
                throw new ObjectDisposedException(this.ToString());
            }
        }

        /// <summary>
        /// Name of the server this provider was created for
        /// </summary>
        public string Server
        {
            // This returns the value passed to the constructor, which may differ from
            // ServerHostName.
            get { return m_server; }
        }
    }
}
