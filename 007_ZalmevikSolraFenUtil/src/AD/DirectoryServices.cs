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
        #region Nested types used by the API
        /// <summary>
        /// A domain as a SID lookup resolves it: its DNS name and its domain SID.
        /// </summary>
        public class TrustedDomain
        {
            public TrustedDomain(string dnsDomainName, string sid)
            {
                DnsDomainName = dnsDomainName;
                Sid = sid;
            }

            public string DnsDomainName { get; private set; }

            public string Sid { get; private set; }
        }

        /// <summary>
        /// The schemaIDGUIDs of the directory classes and attributes that delegation grants name, and
        /// the rightsGuid of the reset-password extended right. Attributes known to AdSchemaHelper are
        /// taken from its table; the others are the values the directory schema publishes.
        /// </summary>
        public static class SchemaGuids
        {
            public static readonly Guid ADMIN_DESCRITPION = AdSchemaHelper.GetPropertyGuid("adminDescription");
            public static readonly Guid CN = AdSchemaHelper.GetPropertyGuid("cn");
            public static readonly Guid DESCRITPION = AdSchemaHelper.GetPropertyGuid("description");
            public static readonly Guid DISPLAY_NAME = AdSchemaHelper.GetPropertyGuid("displayName");
            public static readonly Guid DNS_HOST_NAME = AdSchemaHelper.GetPropertyGuid("dNSHostName");
            public static readonly Guid GECOS = AdSchemaHelper.GetPropertyGuid("gecos");
            public static readonly Guid GID_NUMBER = AdSchemaHelper.GetPropertyGuid("gidNumber");
            public static readonly Guid KEYWORDS = AdSchemaHelper.GetPropertyGuid("keywords");
            public static readonly Guid LOGIN_SHELL = AdSchemaHelper.GetPropertyGuid("loginShell");
            public static readonly Guid MANAGED_BY = AdSchemaHelper.GetPropertyGuid("managedBy");
            public static readonly Guid MEMBER = AdSchemaHelper.GetPropertyGuid("member");
            public static readonly Guid MSDS_AZ_APPLICATION_DATA = AdSchemaHelper.GetPropertyGuid("msDS-AzApplicationData");
            public static readonly Guid MSDS_AZ_SCOPE_NAME = AdSchemaHelper.GetPropertyGuid("msDS-AzScopeName");
            public static readonly Guid NAME = AdSchemaHelper.GetPropertyGuid("rdn");
            public static readonly Guid OPERATING_SYSTEM = AdSchemaHelper.GetPropertyGuid("operatingSystem");
            public static readonly Guid OPERATING_SYSTEM_HOTFIX = AdSchemaHelper.GetPropertyGuid("operatingSystemHotfix");
            public static readonly Guid OPERATING_SYSTEM_SERVICE_PACK = AdSchemaHelper.GetPropertyGuid("operatingSystemServicePack");
            public static readonly Guid OPERATING_SYSTEM_VERSION = AdSchemaHelper.GetPropertyGuid("operatingSystemVersion");
            public static readonly Guid SERVICE_PRINCIPAL_NAME = AdSchemaHelper.GetPropertyGuid("servicePrincipalName");
            public static readonly Guid UID = AdSchemaHelper.GetPropertyGuid("uid");
            public static readonly Guid UID_NUMBER = AdSchemaHelper.GetPropertyGuid("uidNumber");
            public static readonly Guid UNIX_HOME_DIRECTORY = AdSchemaHelper.GetPropertyGuid("unixHomeDirectory");
            public static readonly Guid USER_ACCOUNT_CONTROL = AdSchemaHelper.GetPropertyGuid("userAccountControl");
            public static readonly Guid WWW_HOMEPAGE = AdSchemaHelper.GetPropertyGuid("wWWHomePage");
            public static readonly Guid CLASS_STORE = new Guid("bf967a84-0de6-11d0-a285-00aa003049e2"); // classStore
            public static readonly Guid CONTAINER_CLASS = new Guid("bf967a8b-0de6-11d0-a285-00aa003049e2"); // container
            public static readonly Guid GROUP_CLASS = new Guid("bf967a9c-0de6-11d0-a285-00aa003049e2"); // group
            public static readonly Guid SERVICE_CONNECTION_POINT = new Guid("28630ec1-41d5-11d1-a9c1-0000f80367c1"); // serviceConnectionPoint
            public static readonly Guid POSIX_ACCOUNT = new Guid("ad44bb41-67d5-4d88-b575-7b20674e76d8"); // posixAccount
            public static readonly Guid POSIX_GROUP = new Guid("2a9350b8-062c-4ed0-9903-dde10d06deba"); // posixGroup
            public static readonly Guid MSDS_AZ_ADMIN_MANAGER = new Guid("cfee1051-5f28-4bae-a863-5d0cc18a8ed1"); // msDS-AzAdminManager
            public static readonly Guid MSDS_AZ_APPLICATION = new Guid("ddf8de9b-cba5-4e12-842e-28d8b66f75ec"); // msDS-AzApplication
            public static readonly Guid MSDS_AZ_OPERATION = new Guid("860abe37-9a9b-4fa4-b3d2-b8ace5df9ec5"); // msDS-AzOperation
            public static readonly Guid MSDS_AZ_ROLE = new Guid("8213eac9-9d55-44dc-925c-e9a52b927644"); // msDS-AzRole
            public static readonly Guid MSDS_AZ_SCOPE = new Guid("4feae054-ce55-47bb-860e-5b12063a51de"); // msDS-AzScope
            public static readonly Guid MSDS_AZ_TASK = new Guid("1ed3a473-9b1b-418a-bfa0-3a37b95a5306"); // msDS-AzTask
            public static readonly Guid MSDS_OPERATION_FOR_AZ_TASK = new Guid("1aacb436-2e9d-44a9-9298-ce4debeb6ebf"); // msDS-OperationsForAzTask
            public static readonly Guid MSDS_TASKS_FOR_AZ_ROLE = new Guid("35319082-8c4a-4646-9386-c2949d49894d"); // msDS-TasksForAzRole
            public static readonly Guid MSDS_MEMBERS_FOR_AZ_ROLE = new Guid("cbf7e6cd-85a4-4314-8939-8bfe80597835"); // msDS-MembersForAzRole
            public static readonly Guid USN_CHANGE = new Guid("bf967a1f-0de6-11d0-a285-00aa003049e2"); // uSNChanged
            public static readonly Guid RESET_PASSWORD = new Guid("00299570-246d-11d0-a768-00aa006e0529"); // the User-Force-Change-Password extended right
        }
        #endregion
    }
}
