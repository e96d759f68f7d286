/*
 * Holds the server, user name and password for one directory connection and builds LDAP paths from
 * them. GetRootDse, GetConfigurationContainer and GetSchemaContainer all start their paths with
 * the same header, and the two container methods first read their container's distinguished name
 * from RootDSE. The domain DNS name is read from RootDSE on first use and kept in m_domain, which
 * Clone copies along with the credentials.
 */
using System;
using System.Text;
using System.DirectoryServices.ActiveDirectory;
#region Zalmevik using
#endregion

namespace Zalmevik.SolraFen.Util.AD
{
    [Serializable()]
    public class Connection : ICloneable
    {
        #region Private Field
        string m_server;
        string m_username;
        string m_password;
        /// <summary>
        /// Not set by the public constructor; DomainDnsName fills it on first access.
        /// </summary>
        string m_domain;
        #endregion

        #region Constructor
        /// <summary>
        /// Private, so only Clone uses it, setting the fields through its object initializer.
        /// </summary>
        Connection() { }
        public Connection(string server, string username, string password)
        {
            m_server = server;
            m_username = username;
            m_password = password;
        }
        #endregion

        #region Properties
        public string Server
        {
            get { return m_server; }
        }
        public string UserName
        {
            get { return m_username; }
        }
        public string Password
        {
            get { return m_password; }
        }
        public string DomainDnsName
        {
            get
            {
                // A null or empty value starts the RootDSE lookup, so a lookup that yields an
                // empty name is repeated on every access.
                if (string.IsNullOrEmpty(m_domain))
                {
                    // The using disposes the RootDSE entry that GetRootDse creates.
                    using (System.DirectoryServices.DirectoryEntry entry = this.GetRootDse())
                    {
                        string dn = (string)DirectoryEntryEx.GetProperties(entry, "defaultNamingContext").Value;
                        this.m_domain = DirectoryServices.GetDomainNameFromDN(dn);
                    }
                }
                return this.m_domain;
            }
        }
        #endregion

        #region Public Method
        /// <summary>
        /// clone connection
        /// </summary>
        /// <returns>cloned connection</returns>
        public object Clone()
        {
            // The cached domain name is copied too, so the clone does not repeat the RootDSE
            // lookup.
            return new Connection() { m_server = m_server, m_username = m_username, m_password = m_password, m_domain = m_domain };
        }


        /// <summary>
        /// Get LDAP URI header
        /// </summary>
        /// <returns></returns>
        string GetLDAPHeader()
        {
            StringBuilder header = new StringBuilder("LDAP://");
            if (m_server != null && m_server != "")
            {
                header.Append(m_server);
                header.Append("/");
            }
            return header.ToString();
        }

        /// <summary>
        /// Get LDAP Root DSE
        /// </summary>
        /// <returns></returns>
        public System.DirectoryServices.DirectoryEntry GetRootDse()
        {
            string header = GetLDAPHeader();
            // A new entry is returned on each call; the callers shown here wrap it in using.
            DirectoryEntryEx rootDse = new DirectoryEntryEx(header + "RootDSE", this.m_username, this.m_password);
            return rootDse;
        }
        public System.DirectoryServices.DirectoryEntry GetConfigurationContainer()
        {
            using (System.DirectoryServices.DirectoryEntry rootDse = this.GetRootDse())
            {
                // The same header is used for RootDSE and the container, so both are bound through
                // the same server.
                string header = this.GetLDAPHeader();
                string configurationContainer = (string)DirectoryEntryEx.GetProperties(rootDse, "configurationNamingContext").Value;
                return DirectoryServices.GetDirectoryEntry(header + configurationContainer, this.m_username, this.m_password);
            }
        }
        public System.DirectoryServices.DirectoryEntry GetSchemaContainer()
        {
            using (System.DirectoryServices.DirectoryEntry rootDse = this.GetRootDse())
            {
                string header = this.GetLDAPHeader();
                string schemaContainer = (string)DirectoryEntryEx.GetProperties(rootDse, "schemaNamingContext").Value;
                return DirectoryServices.GetDirectoryEntry(header + schemaContainer, this.m_username, this.m_password);
            }
        }

        #endregion
    }
}
