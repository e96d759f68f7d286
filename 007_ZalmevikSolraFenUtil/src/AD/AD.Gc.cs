/*
 * Wraps a Connection and hands out a directory entry bound to the server that
 * DirectoryServices.GetGCServer returns, remembering a failed lookup so that later calls throw at
 * once instead of querying again.
 */
using System;
using System.DirectoryServices;


namespace Zalmevik.SolraFen.Util.AD
{
    public class Gc
    {
        #region Ctor
        public Gc(string server, string username, string password)
        {
            Connection = new Connection(server, username, password);
        }
        #endregion

        #region Public properties
        public Connection Connection { get; private set; }
        #endregion

        #region Public properties
        public bool BindFailed 
        {
            get { return m_failed; }
            internal set { m_failed = value; }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Example: the first call whose lookup returns null sets m_failed and throws NoGcException
        /// with IsFirstException true; each later call skips the lookup and throws with it false,
        /// until internal code sets BindFailed back to false.
        /// </summary>
        public DirectoryEntry GetEntry()
        {
            bool firstTime = false;
            string gc = null;
            if (!m_failed)
            {
                gc = DirectoryServices.GetGCServer(Connection.Server, Connection.UserName, Connection.Password, AuthenticationTypes.Secure | AuthenticationTypes.ServerBind);
                if (gc == null)
                {
                    m_failed = true;
                    firstTime = true;
                }
            }

            if (m_failed)
            {
                throw new NoGcException(Connection.Server, firstTime);
            }

            return new DirectoryEntryEx("GC://" + gc, Connection.UserName, Connection.Password, AuthenticationTypes.Secure | AuthenticationTypes.ServerBind);
        }
        #endregion

        private bool m_failed;
    }
}
