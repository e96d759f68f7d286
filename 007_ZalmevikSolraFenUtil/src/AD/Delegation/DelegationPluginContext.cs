using System;
using Zalmevik.SolraFen.Interface;

namespace Zalmevik.SolraFen.Util.AD.Delegation
{
    /// <summary>
    /// Delegation plugin context
    /// </summary>
    public class DelegationPluginContext : IDelegationPluginContext
    {
        /// <summary>
        /// The shared empty context has empty strings throughout, so it skips the server lookup and
        /// keeps the server name as given. Its setters change it for every user.
        /// </summary>
        public static readonly IDelegationPluginContext EMPTY = new DelegationPluginContext(String.Empty, String.Empty, String.Empty, String.Empty);

        /// <summary>
        /// Construct a DelegationPluginContext
        /// </summary>
        /// <param name="server">domain controler</param>
        /// <param name="username">account username to access server</param>
        /// <param name="password">account password to access server</param>
        /// <param name="zoneDn">zone DN</param>
        public DelegationPluginContext(string server, string username, string password, string zoneDn)
        {
            // With a zone DN the server is replaced by the preferred server for the zone's domain,
            // which needs a directory call with these credentials.
            if (!String.IsNullOrEmpty(zoneDn))
            {
               string domain = DirectoryServices.GetDomainNameFromDN(zoneDn);
               m_server = DirectoryServices.GetPreferredServer(new Connection(server, username, password), domain);
            }
            else
            {
                m_server = server;
            }
            
            m_username = username;
            m_password = password;
            m_zoneDn   = zoneDn;
        } // DelegationPluginContext()

        private string m_zoneDn;
        private string m_server;
        private string m_username;
        private string m_password;

        /// <summary>
        /// Get plugin name
        /// </summary>
        public string Name 
        { 
            // Fixed name, the same for every instance.
            get { return "Delegation Task Plugin Context"; } 
        }

        /// <summary>
        /// Gets or sets Zone DN
        /// </summary>
        public string ZoneDn
        {
            get { return m_zoneDn; }
            set { m_zoneDn = value; }
        }

        /// <summary>
        /// Gets or sets Server
        /// </summary>
        public string Server
        {
            get { return m_server; }
            set { m_server = value; }
        }

        /// <summary>
        /// Gets or sets Username
        /// </summary>
        public string Username
        {
            get { return m_username; }
            set { m_username = value; }
        }

        /// <summary>
        /// Gets or sets Password
        /// </summary>
        public string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }
    } // DelegationPluginContext
}
