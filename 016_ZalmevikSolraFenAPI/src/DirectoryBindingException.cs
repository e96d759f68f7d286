/*
 * Carries the directory path that could not be bound, alongside the message and an optional
 * COMException. The path is set only by the constructors and is written into serialization data
 * under the name "m_path".
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace Zalmevik.SolraFen.API
{
    //
    // Exceptions thrown from API code
    //

    //
    // Exceptions relating to underlying Active Directory COM implementation
    //

    //
    // DirectoryBindingException - unable to find specified object in Active Directory
    //
    [Serializable]
    public class DirectoryBindingException : ApplicationException
    {
        private string m_path;

        public string Path
        {
            get { return m_path; }
        }

        /// <summary>
        /// The default message substitutes "(null)" when no path is given.
        /// </summary>
        public DirectoryBindingException(string path)
            : this(path, string.Format("Cannot bind to Directory Object {0}", path == null ? "(null)" : path)) {}

        public DirectoryBindingException(string path, string message)
            : base(message) 
        {
            m_path = path;
        }

        public DirectoryBindingException(string path, string message, COMException inner)
            : base(message, inner)
        {
            m_path = path;
        }

        protected DirectoryBindingException(SerializationInfo info, StreamingContext context)
            : base(info, context) {}

        /// <summary>
        /// Adds the path before the base data is written.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("m_path", m_path);
            base.GetObjectData(info, context);
        }
    }
}
