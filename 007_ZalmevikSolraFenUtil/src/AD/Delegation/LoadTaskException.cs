/*
 * Exception that carries the LDAP path of a delegation task that failed to load. The
 * single-argument constructor builds its message from a resource format filled with the path's
 * canonical name, while the other constructors take the message as given. Every form keeps the raw
 * path, and that path also travels through serialization under the key "Path".
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Zalmevik.SolraFen.Interface;
using Zalmevik.SolraFen.Util.Properties;

namespace Zalmevik.SolraFen.Util.AD.Delegation
{
    [Serializable()]
    public class LoadTaskException : System.ApplicationException
    {
        #region Constructors
        public LoadTaskException(string path)
            : base(string.Format(Resources.ERROR_DELEGATION_LOAD_TASK_MSG, DirectoryServices.GetCanonicalNameFromLdapPath(path)))
        {
            m_adsPath = path;
        }

        public LoadTaskException(string path, string message)
            : base(message)
        {
            m_adsPath = path;
        }

        public LoadTaskException(string path, string message, System.Exception inner)
            : base(message, inner)
        {
            m_adsPath = path;
        }

        /// <summary>
        /// Deserialization constructor.
        /// </summary>
        protected LoadTaskException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads the key written by GetObjectData, so both must use the same name or
            // deserialization fails on the missing value.
            m_adsPath = info.GetString("Path");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Path", m_adsPath);
        }
        #endregion


        #region Properties
        public string Path
        {
            // Converts on every read, so the field itself keeps the LDAP form and callers only
            // ever see the canonical name.
            get { return DirectoryServices.GetCanonicalNameFromLdapPath(m_adsPath); }
        }
        #endregion


        #region Member variables
        private string m_adsPath;
        #endregion
    }
}
