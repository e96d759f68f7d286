using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Zalmevik.SolraFen.Util.AD
{
    /// <summary>
    /// Static helpers for directory paths and names: LDAP paths, distinguished names, canonical
    /// names and DNS domain names, and the binds built on them.
    /// </summary>
    public static class DirectoryServices
    {
        private const string LDAP_PREFIX = "LDAP://";
        private const string GC_PREFIX = "GC://";

        #region Names and paths
        /// <summary>
        /// The server part of an LDAP or GC path, "LDAP://dc1.example.com/CN=x" gives
        /// "dc1.example.com"; a path without one gives an empty string.
        /// </summary>
        public static string GetServer(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            int start = path.IndexOf("://", StringComparison.Ordinal);
            if (start < 0)
            {
                return string.Empty;
            }
            string rest = path.Substring(start + 3);
            int slash = rest.IndexOf('/');
            string server = slash < 0 ? rest : rest.Substring(0, slash);
            // A path such as LDAP://CN=x,DC=y has a DN where the server would be.
            return server.IndexOf('=') >= 0 ? string.Empty : server;
        }

        public static string GetServer(DirectoryEntry entry)
        {
            return GetServer(entry.Path);
        }

        /// <summary>
        /// The DN part of an LDAP or GC path: "LDAP://dc1/CN=x,DC=y" and "LDAP://CN=x,DC=y" both give
        /// "CN=x,DC=y".
        /// </summary>
        public static string GetDNFromLdapPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            int start = path.IndexOf("://", StringComparison.Ordinal);
            string rest = start < 0 ? path : path.Substring(start + 3);
            string server = GetServer(path);
            if (server.Length > 0)
            {
                rest = rest.Length > server.Length ? rest.Substring(server.Length + 1) : string.Empty;
            }
            return rest;
        }

        public static string GetLdapPathFromDN(string server, string dn)
        {
            StringBuilder path = new StringBuilder(LDAP_PREFIX);
            if (!string.IsNullOrEmpty(server))
            {
                path.Append(server);
                path.Append('/');
            }
            path.Append(dn);
            return path.ToString();
        }

        /// <summary>
        /// The DNS name of the domain a DN lies in, from its DC components: "CN=x,DC=Example,DC=com"
        /// gives "Example.com".
        /// </summary>
        public static string GetDomainNameFromDN(string dn)
        {
            List<string> labels = new List<string>();
            foreach (string rdn in SplitDN(dn))
            {
                if (rdn.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                {
                    labels.Add(rdn.Substring(3));
                }
            }
            return string.Join(".", labels.ToArray());
        }

        public static string GetDomainNameFromLdapPath(string path)
        {
            return GetDomainNameFromDN(GetDNFromLdapPath(path));
        }

        /// <summary>
        /// The canonical name of a DN: "CN=Bob,OU=Sales,DC=example,DC=com" gives
        /// "example.com/Sales/Bob". Escaped characters in a value are kept escaped.
        /// </summary>
        public static string GetCanonicalNameFromDN(string dn)
        {
            string domain = GetDomainNameFromDN(dn);
            List<string> parts = new List<string>();
            foreach (string rdn in SplitDN(dn))
            {
                if (!rdn.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                {
                    int eq = rdn.IndexOf('=');
                    parts.Insert(0, eq < 0 ? rdn : rdn.Substring(eq + 1));
                }
            }
            parts.Insert(0, domain);
            return string.Join("/", parts.ToArray());
        }

        public static string GetCanonicalNameFromLdapPath(string path)
        {
            return GetCanonicalNameFromDN(GetDNFromLdapPath(path));
        }

        /// <summary>
        /// Splits a DN at the commas that are not escaped with a backslash.
        /// </summary>
        private static List<string> SplitDN(string dn)
        {
            List<string> rdns = new List<string>();
            if (string.IsNullOrEmpty(dn))
            {
                return rdns;
            }
            StringBuilder current = new StringBuilder();
            for (int i = 0; i < dn.Length; i++)
            {
                char ch = dn[i];
                if (ch == '\\' && i + 1 < dn.Length)
                {
                    current.Append(ch).Append(dn[++i]);
                }
                else if (ch == ',')
                {
                    rdns.Add(current.ToString().Trim());
                    current.Length = 0;
                }
                else
                {
                    current.Append(ch);
                }
            }
            rdns.Add(current.ToString().Trim());
            return rdns;
        }

        public static string GetStringSid(DirectoryEntry entry)
        {
            byte[] sid = (byte[])DirectoryEntryEx.GetProperties(entry, "objectSid").Value;
            return new SecurityIdentifier(sid, 0).ToString();
        }
        #endregion

        #region Binding
        public static DirectoryEntry GetDirectoryEntry(string path, string username, string password)
        {
            return new DirectoryEntryEx(path, username, password);
        }

        /// <summary>
        /// Creating a DirectoryEntry does not bind; the first property read or NativeObject does.
        /// </summary>
        public static DirectoryEntry GetDirectoryEntryNoBind(string path)
        {
            return GetDirectoryEntryNoBind(path, null, null);
        }

        public static DirectoryEntry GetDirectoryEntryNoBind(string path, string username, string password)
        {
            return new DirectoryEntryEx(path, username, password);
        }

        public static DirectoryEntry GetDirectoryEntryNoBind(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            return new DirectoryEntryEx(path, username, password, authenticationType);
        }

        public static DirectoryEntry GetDCDirectoryEntry(string server, string username, string password)
        {
            Connection conn = new Connection(server, username, password);
            using (DirectoryEntry rootDse = conn.GetRootDse())
            {
                string dn = (string)DirectoryEntryEx.GetProperties(rootDse, "defaultNamingContext").Value;
                return GetDirectoryEntry(GetLdapPathFromDN(server, dn), username, password);
            }
        }

        public static DirectoryEntry GetGCDirectoryEntry(Gc gc)
        {
            return gc.GetEntry();
        }

        public static DirectoryEntry GetGCDirectoryEntry(string server, string username, string password)
        {
            return new DirectoryEntryEx(GC_PREFIX + server, username, password, AuthenticationTypes.Secure);
        }

        /// <summary>
        /// The DNS name of a global catalog server of the forest that server belongs to, or null
        /// when the forest has none.
        /// </summary>
        public static string GetGCServer(string server, string username, string password, AuthenticationTypes authenticationType)
        {
            using (DirectoryEntry rootDse = new DirectoryEntryEx(LDAP_PREFIX + server + "/RootDSE", username, password, authenticationType))
            {
                string gcReady = (string)DirectoryEntryEx.GetProperties(rootDse, "isGlobalCatalogReady").Value;
                if (string.Equals(gcReady, "TRUE", StringComparison.OrdinalIgnoreCase))
                {
                    return (string)DirectoryEntryEx.GetProperties(rootDse, "dnsHostName").Value;
                }
                string configDn = (string)DirectoryEntryEx.GetProperties(rootDse, "configurationNamingContext").Value;
                using (DirectoryEntry sites = new DirectoryEntryEx(GetLdapPathFromDN(server, "CN=Sites," + configDn), username, password, authenticationType))
                using (DirectorySearcher searcher = new DirectorySearcher(sites, "(&(objectCategory=nTDSDSA)(options:1.2.840.113556.1.4.803:=1))"))
                {
                    SearchResult result = searcher.FindOne();
                    if (result == null)
                    {
                        return null;
                    }
                    // The NTDS settings object sits below the server object, whose dNSHostName
                    // names the GC.
                    using (DirectoryEntry ntds = result.GetDirectoryEntry())
                    using (DirectoryEntry serverObject = ntds.Parent)
                    {
                        return (string)DirectoryEntryEx.GetProperties(serverObject, "dNSHostName").Value;
                    }
                }
            }
        }

        /// <summary>
        /// The server to use for a domain: the given server when it serves that domain, else the
        /// domain name itself, which the locator resolves to one of its DCs.
        /// </summary>
        public static string GetPreferredServer(Connection conn, string domain)
        {
            if (!string.IsNullOrEmpty(conn.Server))
            {
                try
                {
                    if (string.Equals(conn.DomainDnsName, domain, StringComparison.OrdinalIgnoreCase))
                    {
                        return conn.Server;
                    }
                }
                catch (COMException e)
                {
                    Trace.Warning("GetPreferredServer: cannot read the domain of {0}: {1}", conn.Server, e.Message);
                }
            }
            return domain;
        }

        public static string GetPreferredServer(string domain, string username, string password)
        {
            return GetPreferredServer(new Connection(null, username, password), domain);
        }
        #endregion

        #region Schema and membership
        /// <summary>
        /// The classSchema or attributeSchema object whose lDAPDisplayName is name.
        /// </summary>
        public static DirectoryEntry GetSchemaObject(string name, Connection conn)
        {
            using (DirectoryEntry schema = conn.GetSchemaContainer())
            using (DirectorySearcher searcher = new DirectorySearcher(schema, SearchFilter.EqualityMatch("lDAPDisplayName", name).GetFilter()))
            {
                searcher.SearchScope = SearchScope.OneLevel;
                SearchResult result = searcher.FindOne();
                return result == null ? null : result.GetDirectoryEntry();
            }
        }

        /// <summary>
        /// True when the schema object of className holds value in its attribute, for example
        /// ("user", "systemMustContain", "objectSid").
        /// </summary>
        public static bool IsSupportSchema(string className, string attribute, string value, Connection conn)
        {
            DirectoryEntry schema = GetSchemaObject(className, conn);
            if (schema == null)
            {
                return false;
            }
            using (schema)
            {
                foreach (object item in DirectoryEntryEx.GetProperties(schema, attribute))
                {
                    if (string.Equals(item as string, value, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when the member attribute of the group holds the user's DN.
        /// </summary>
        public static bool IsMember(DirectoryEntry groupEntry, DirectoryEntry userEntry)
        {
            string userDn = (string)DirectoryEntryEx.GetProperties(userEntry, "distinguishedName").Value;
            foreach (object member in DirectoryEntryEx.GetProperties(groupEntry, "member"))
            {
                if (string.Equals(member as string, userDn, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Name translation
        /// <summary>
        /// Turns a DN into an LDAP path bound through a given server or domain name.
        /// </summary>
        public class DsNameTranslate
        {
            private readonly string m_dn;

            public DsNameTranslate(string dn)
            {
                m_dn = dn;
            }

            public string GetLdapPath(string server)
            {
                return GetLdapPathFromDN(server, m_dn);
            }
        }
        #endregion

        #region Domain controller locator (netapi32)
        [Flags]
        public enum DSGETDCNAME_FLAGS : uint
        {
            DS_FORCE_REDISCOVERY = 0x00000001,
            DS_DIRECTORY_SERVICE_REQUIRED = 0x00000010,
            DS_GC_SERVER_REQUIRED = 0x00000040,
            DS_RETURN_DNS_NAME = 0x40000000,
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DOMAIN_CONTROLLER_INFO
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DomainControllerName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DomainControllerAddress;
            public uint DomainControllerAddressType;
            public Guid DomainGuid;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DomainName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DnsForestName;
            public uint Flags;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DcSiteName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string ClientSiteName;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Auto)]
        public static extern int DsGetDcName(string computerName, string domainName, IntPtr domainGuid,
            string siteName, DSGETDCNAME_FLAGS flags, out IntPtr domainControllerInfo);

        [DllImport("netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr buffer);
        #endregion
    }
}
