using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Zalmevik.SolraFen.Interface;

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
            // A null or empty path gives an empty string, and so does text without "://".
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
            // A path such as LDAP://CN=x,DC=y or LDAP://RootDSE names no server.
            return server.IndexOf('=') >= 0 || string.Equals(server, "RootDSE", StringComparison.OrdinalIgnoreCase) ? string.Empty : server;
        }

        public static string GetServer(DirectoryEntry entry)
        {
            return GetServer(entry.Path);
        }

        /// <summary>
        /// The DN part of an LDAP or GC path: "LDAP://dc1/CN=x,DC=y" and "LDAP://CN=x,DC=y" both give
        /// "CN=x,DC=y".
        /// </summary>
        public static string GetDNFromLdapPath(this string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            int start = path.IndexOf("://", StringComparison.Ordinal);
            // Without "://" the whole text is taken as the DN.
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
            // DC labels are kept in DN order and every other component is skipped. A DN without DC
            // components gives an empty string.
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

        public static string GetDomainNameFromLdapPath(this string path)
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
                    // Each value is inserted at the front, which reverses DN order so the
                    // outermost container follows the domain. A component without '=' is kept
                    // whole.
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
            // A null or empty DN gives an empty list, not a list holding one empty component.
            List<string> rdns = new List<string>();
            if (string.IsNullOrEmpty(dn))
            {
                return rdns;
            }
            StringBuilder current = new StringBuilder();
            for (int i = 0; i < dn.Length; i++)
            {
                char ch = dn[i];
                // A backslash and the character after it are copied together, so an escaped comma
                // never splits. Escapes stay in the output, and a backslash at the very end is
                // kept as an ordinary character.
                if (ch == '\\' && i + 1 < dn.Length)
                {
                    current.Append(ch).Append(dn[++i]);
                }
                else if (ch == ',')
                {
                    // Each component is trimmed, so "CN=a, DC=b" gives "CN=a" and "DC=b".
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
            // objectSid holds the binary SID, read from offset 0.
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
            // The server's RootDSE defaultNamingContext names the domain it serves. The result is
            // bound on that same server with the same credentials.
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
                // RootDSE holds isGlobalCatalogReady as text, so it is compared with "TRUE"
                // ignoring case.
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
                // Only a COMException from reading the domain is caught: it is logged, and the
                // domain name is used instead. Other exceptions propagate.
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
                // classSchema and attributeSchema objects are direct children of the schema
                // container, so one level is enough. The caller owns the returned entry.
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
            // A class that is not in the schema gives false rather than an exception.
            DirectoryEntry schema = GetSchemaObject(className, conn);
            if (schema == null)
            {
                return false;
            }
            using (schema)
            {
                // Values are compared as strings ignoring case; a value that is not a string never
                // matches.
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
            // Only direct members count; members of nested groups are not found. The DN comparison
            // ignores case.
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
                // The DN is kept as given; GetLdapPath adds only the prefix and the server.
                m_dn = dn;
            }

            public string GetLdapPath(string server)
            {
                return GetLdapPathFromDN(server, m_dn);
            }
        }
        #endregion

        #region Domain controller locator (netapi32)
        /// <summary>
        /// Values of the native DS_* flags; combine them with |.
        /// </summary>
        [Flags]
        public enum DSGETDCNAME_FLAGS : uint
        {
            DS_FORCE_REDISCOVERY = 0x00000001,
            DS_DIRECTORY_SERVICE_REQUIRED = 0x00000010,
            DS_GC_SERVER_REQUIRED = 0x00000040,
            DS_RETURN_DNS_NAME = 0x40000000,
        }

        /// <summary>
        /// The field order and types must match the native DOMAIN_CONTROLLER_INFO; Sequential keeps
        /// the declared order.
        /// </summary>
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

        /// <summary>
        /// Returns 0 on success. The buffer written to domainControllerInfo must be copied with
        /// Marshal.PtrToStructure and then released with NetApiBufferFree.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Auto)]
        public static extern int DsGetDcName(string computerName, string domainName, IntPtr domainGuid,
            string siteName, DSGETDCNAME_FLAGS flags, out IntPtr domainControllerInfo);

        [DllImport("netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr buffer);
        #endregion
        #region Helpers the API calls
        /// <summary>
        /// The first component of a DN or LDAP path, e.g. "CN=a\,b" of "CN=a\,b,DC=corp".
        /// </summary>
        public static string GetFirstDNAttribute(string dn)
        {
            // Escapes are kept, so "CN=a\,b" stays one component.
            string[] parts = SplitDN(ToDN(dn)).ToArray();
            return parts.Length > 0 ? parts[0] : string.Empty;
        }

        /// <summary>
        /// The DN of the parent of a DN or LDAP path; empty for a top component.
        /// </summary>
        public static string GetParentDN(string dn)
        {
            string[] parts = SplitDN(ToDN(dn)).ToArray();
            // Min and Max keep the start and count in range when the split is empty.
            // "CN=a,OU=b,DC=c" gives "OU=b,DC=c"; a single component gives an empty string.
            return string.Join(",", parts, Math.Min(1, parts.Length), Math.Max(0, parts.Length - 1));
        }

        /// <summary>
        /// The value of one DN component, unescaped: "CN=a\,b" gives "a,b".
        /// </summary>
        public static string GetValueFromDNComponent(string component)
        {
            // A component without '=' is unescaped whole.
            int eq = component.IndexOf('=');
            return UnescapeDNValue(eq < 0 ? component : component.Substring(eq + 1));
        }

        public static string GetNameFromCN(string cn)
        {
            return GetValueFromDNComponent(cn);
        }

        public static string GetCNFromName(string name)
        {
            return "CN=" + EscapeDNValue(name);
        }

        public static string GetOUFromName(string name)
        {
            return "OU=" + EscapeDNValue(name);
        }

        /// <summary>
        /// A DN or LDAP path as a reader writes it: the path prefix dropped and escapes removed.
        /// </summary>
        public static string DecodeFromDN(string dn)
        {
            // The whole DN is unescaped: "CN=a\,b,DC=c" becomes "CN=a,b,DC=c", which can no longer
            // be split at its commas.
            return UnescapeDNValue(ToDN(dn));
        }

        /// <summary>
        /// The DNS domain of a canonical name: "corp.example.com/Zones/z" gives "corp.example.com".
        /// </summary>
        public static string GetDomainNameFromCanonicalName(string canonicalName)
        {
            // Text without a slash is returned whole.
            int slash = canonicalName.IndexOf('/');
            return slash < 0 ? canonicalName : canonicalName.Substring(0, slash);
        }

        /// <summary>
        /// A computer's sAMAccountName: its first DNS label, at most 15 characters, upper case,
        /// with "$" appended.
        /// </summary>
        public static string GetSamAccountName(string computerName)
        {
            // "averyveryverylongname.corp.com" gives "AVERYVERYVERYLO$": the first label is cut to
            // 15 characters.
            string name = computerName.Split('.')[0];
            if (name.Length > 15)
                name = name.Substring(0, 15);
            return name.ToUpperInvariant() + "$";
        }

        public static string GetStringSid(byte[] sid)
        {
            return new SecurityIdentifier(sid, 0).ToString();
        }

        public static byte[] GetBinarySid(string sid)
        {
            SecurityIdentifier identifier = new SecurityIdentifier(sid);
            // BinaryLength sizes the buffer exactly for GetBinaryForm at offset 0.
            byte[] bytes = new byte[identifier.BinaryLength];
            identifier.GetBinaryForm(bytes, 0);
            return bytes;
        }

        /// <summary>
        /// An integer attribute read as unsigned (UID and GID numbers are stored as signed 32-bit
        /// values); null when the attribute is not set.
        /// </summary>
        public static long? GetUIntFromProperty(this DirectoryEntry entry, string propertyName)
        {
            return ToUnsigned(DirectoryEntryEx.GetProperties(entry, propertyName));
        }

        public static long? GetUIntFromProperty(this SearchResult result, string propertyName)
        {
            return ToUnsigned(DirectoryEntryEx.GetProperties(result, propertyName));
        }

        public static long GetUnsignedNumberFromIntProperty(ICollection values, long defaultValue)
        {
            return ToUnsigned(values) ?? defaultValue;
        }

        /// <summary>
        /// The multiple values of an attribute, as the type they are stored in.
        /// </summary>
        public static T[] GetAttributeMultiValues<T>(this DirectoryEntry entry, string propertyName)
        {
            List<T> values = new List<T>();
            foreach (object value in DirectoryEntryEx.GetProperties(entry, propertyName))
                values.Add((T)value);
            return values.ToArray();
        }

        /// <summary>
        /// The first number at or above value that lies in none of the ranges ("0-99", "1000").
        /// </summary>
        public static long GetValueOutOfNumberRange(string[] ranges, long value)
        {
            // Whole passes repeat until no range moves the value, so the ranges can come in any
            // order. With "100-199", "0-99" and value 50, the first pass ends at 100, the second
            // at 200 and the third changes nothing, giving 200.
            bool moved = true;
            while (moved)
            {
                moved = false;
                foreach (string range in ranges ?? new string[0])
                {
                    string[] bounds = range.Split('-');
                    long low, high;
                    // An entry whose low bound does not parse is skipped, and null ranges return
                    // the value unchanged.
                    if (!long.TryParse(bounds[0].Trim(), out low))
                        continue;
                    // "1000" has no '-', so it is read as the range 1000-1000.
                    if (bounds.Length < 2 || !long.TryParse(bounds[1].Trim(), out high))
                        high = low;
                    if (value >= low && value <= high)
                    {
                        value = high + 1;
                        moved = true;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// The SIDs an account held before (sIDHistory), as strings.
        /// </summary>
        public static List<string> GetListHistorySid(DirectoryEntry entry)
        {
            List<string> sids = new List<string>();
            foreach (object value in DirectoryEntryEx.GetProperties(entry, "sIDHistory"))
            {
                byte[] sid = value as byte[];
                // Values that are not byte arrays are kept as Convert.ToString gives them.
                sids.Add(sid != null ? GetStringSid(sid) : Convert.ToString(value));
            }
            return sids;
        }

        public static bool IsBuiltInGroup(this DirectoryEntry entry)
        {
            const int BUILTIN_LOCAL_GROUP = 0x1;
            object groupType = DirectoryEntryEx.GetProperties(entry, "groupType").Value;
            // An unset groupType gives false.
            return groupType != null && (Convert.ToInt32(groupType) & BUILTIN_LOCAL_GROUP) != 0;
        }
        #endregion

        #region Directory operations the API calls
        public static DirectoryEntry GetDirectoryEntry(string path, string username, string password, params string[] propertiesToLoad)
        {
            DirectoryEntry entry = GetDirectoryEntry(path, username, password);
            if (propertiesToLoad != null && propertiesToLoad.Length > 0)
                DirectoryEntryEx.RefreshCache(entry, propertiesToLoad);
            return entry;
        }

        public static string GetLdapPathFromDN(Connection conn, string dn)
        {
            return GetLdapPathFromDN(conn.Server, dn);
        }

        /// <summary>
        /// A child of an entry, bound with the entry's credentials: rdn is its first DN component.
        /// </summary>
        public static DirectoryEntry GetDirectoryEntry(DirectoryEntry parent, string rdn)
        {
            // rdn keeps its escapes, for example "CN=a\,b". DirectoryEntries.Find throws when
            // there is no such child; it does not return null.
            return parent.Children.Find(rdn);
        }

        public static DirectoryEntry GetDirectoryEntryNoBind(IADs adsObject)
        {
            return GetDirectoryEntryNoBind(adsObject.ADsPath);
        }

        public static DirectoryEntry GetRootDSE(string server, string username, string password)
        {
            // An empty server gives the serverless RootDSE, which the locator binds to a domain
            // controller.
            return GetDirectoryEntry(string.IsNullOrEmpty(server) ? "LDAP://RootDSE" : "LDAP://" + server + "/RootDSE", username, password);
        }

        /// <summary>
        /// A new entry on the same object with the same credentials, found again through its
        /// parent, which shares them.
        /// </summary>
        public static DirectoryEntry CopyDirectoryEntry(DirectoryEntry entry)
        {
            using (DirectoryEntry parent = entry.Parent)
            {
                // The parent is disposed here; the caller owns the returned child.
                return parent.Children.Find(GetFirstDNAttribute(entry.Path));
            }
        }

        public static DirectoryEntry GetDirectoryEntryFromCanonicalName(Connection conn, string canonicalName)
        {
            string[] names = canonicalName.Split('/');
            // The domain labels become DC components. "corp.example.com/Sales/Bob" starts at
            // DC=corp,DC=example,DC=com, then searches one level down for Sales, then for Bob.
            string dn = string.Join(",", Array.ConvertAll(names[0].Split('.'), label => "DC=" + label));
            DirectoryEntry entry = GetDirectoryEntry(GetLdapPathFromDN(conn.Server, dn), conn.UserName, conn.Password);
            // An empty segment, as from a trailing slash, ends the walk.
            for (int i = 1; i < names.Length && names[i].Length > 0; i++)
            {
                // The name is encoded for the filter, so characters such as '*' and '(' match
                // literally.
                using (DirectorySearcher searcher = new DirectorySearcher(entry, "(name=" + SearchFilter.EncodeFilterValue(names[i]) + ")", new string[] { "distinguishedName" }, SearchScope.OneLevel))
                {
                    SearchResult result = searcher.FindOne();
                    if (result == null)
                        throw new ApplicationException(string.Format("'{0}' is not found in the directory.", canonicalName));
                    // The previous entry is disposed before it is replaced, so only the returned
                    // entry is left for the caller.
                    entry.Dispose();
                    entry = GetDirectoryEntry(GetLdapPathFromDN(conn.Server, (string)result.Properties["distinguishedName"][0]), conn.UserName, conn.Password);
                }
            }
            return entry;
        }

        public static bool IsDirectoryObjectNameInUse(DirectoryEntry container, string name)
        {
            // Only direct children of the container are checked.
            using (DirectorySearcher searcher = new DirectorySearcher(container, "(name=" + SearchFilter.EncodeFilterValue(name) + ")", new string[] { "name" }, SearchScope.OneLevel))
            {
                return searcher.FindOne() != null;
            }
        }

        public static void RemoveDirectoryEntry(DirectoryEntry entry)
        {
            DirectoryEntryEx.Remove(entry);
        }

        public static void DeleteTree(DirectoryEntry entry)
        {
            DirectoryEntryEx.DeleteTree(entry);
        }

        /// <summary>
        /// Moves an object under a new parent and binds it again at its new place.
        /// </summary>
        public static DirectoryEntry MoveDirectoryEntry(DirectoryEntry entry, DirectoryEntry newParent, string username, string password)
        {
            // The RDN is read before MoveTo, from the old path. The new entry is built from the
            // new parent's server and DN and bound with the credentials given.
            string rdn = GetFirstDNAttribute(entry.Path);
            entry.MoveTo(newParent);
            return GetDirectoryEntry(GetLdapPathFromDN(GetServer(newParent), rdn + "," + GetDNFromLdapPath(newParent.Path)), username, password);
        }

        public static void AddMember(DirectoryEntry group, DirectoryEntry member, Connection conn)
        {
            // member holds DNs, so the path prefix and the server are removed first. The change is
            // written at once.
            DirectoryEntryEx.GetProperties(group, "member").Add(GetDNFromLdapPath(member.Path));
            DirectoryEntryEx.CommitChanges(group);
        }

        /// <summary>
        /// Creates a security group: sAMAccountName and cn as given.
        /// </summary>
        public static DirectoryEntry CreateGroup(string samAccountName, string name, DirectoryEntry parent, Connection conn)
        {
            // The name is escaped before it is used as the cn.
            DirectoryEntry group = parent.Children.Add(GetCNFromName(name), "group");
            DirectoryEntryEx.GetProperties(group, "sAMAccountName").Value = samAccountName;
            DirectoryEntryEx.CommitChanges(group);
            return group;
        }

        /// <summary>
        /// Creates a computer account in a container, as a workstation trust account.
        /// </summary>
        public static DirectoryEntry CreateComputer(string computerName, string samAccountName, string containerDn, Connection conn)
        {
            const int WORKSTATION_TRUST_ACCOUNT = 0x1000;
            const int PASSWD_NOTREQD = 0x20;
            using (DirectoryEntry container = GetDirectoryEntry(GetLdapPathFromDN(conn.Server, containerDn), conn.UserName, conn.Password))
            {
                // The cn is the first DNS label of the computer name, escaped.
                DirectoryEntry computer = container.Children.Add(GetCNFromName(computerName.Split('.')[0]), "computer");
                DirectoryEntryEx.GetProperties(computer, "sAMAccountName").Value = samAccountName;
                DirectoryEntryEx.GetProperties(computer, "userAccountControl").Value = WORKSTATION_TRUST_ACCOUNT | PASSWD_NOTREQD;
                DirectoryEntryEx.CommitChanges(computer);
                return computer;
            }
        }

        /// <summary>
        /// The computer objects whose dNSHostName is the name given, searched on the server's
        /// domain controller or in the global catalog.
        /// </summary>
        public static IEnumerable<SearchResult> GetComputersByDnsHostName(string server, string username, string password, DirectorySearcherEx.TargetType target, string dnsHostName, bool includeScps = false, string[] propertiesToLoad = null)
        {
            List<SearchResult> found = new List<SearchResult>();
            // Results are copied into a list so the collection can be disposed before returning.
            using (DirectorySearcherEx searcher = new DirectorySearcherEx(server, username, password))
            {
                searcher.Target = target;
                ISearchFilter filter = SearchFilter.And(SearchFilter.EqualityMatch("objectCategory", "computer"), SearchFilter.EqualityMatch("dNSHostName", dnsHostName));
                // includeScps also matches service connection points whose serviceDNSName is the
                // name.
                if (includeScps)
                    filter = SearchFilter.Or(filter, SearchFilter.And(SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"), SearchFilter.EqualityMatch("serviceDNSName", dnsHostName)));
                searcher.SearchFilter = filter;
                if (propertiesToLoad != null)
                    searcher.PropertiesToLoad.AddRange(propertiesToLoad);
                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                        found.Add(result);
                }
            }
            return found;
        }

        /// <summary>
        /// The DNS names of the domains of a forest, read from the partitions of its configuration.
        /// </summary>
        public static string[] GetDomains(string forest, string username, string password)
        {
            List<string> domains = new List<string>();
            using (DirectoryEntry rootDse = GetRootDSE(forest, username, password))
            {
                string configuration = (string)DirectoryEntryEx.GetProperties(rootDse, "configurationNamingContext").Value;
                using (DirectoryEntry partitions = GetDirectoryEntry(GetLdapPathFromDN(forest, "CN=Partitions," + configuration), username, password))
                using (DirectorySearcher searcher = new DirectorySearcher(partitions, "(&(objectClass=crossRef)(systemFlags:1.2.840.113556.1.4.803:=2))", new string[] { "dnsRoot" }, SearchScope.OneLevel))
                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                        domains.Add((string)result.Properties["dnsRoot"][0]);
                }
            }
            return domains.ToArray();
        }

        public static DomainFunctionality GetDomainFunctionality(Connection conn)
        {
            using (DirectoryEntry rootDse = conn.GetRootDse())
            {
                // The integer read is cast without checking that DomainFunctionality defines it.
                return (DomainFunctionality)Convert.ToInt32(DirectoryEntryEx.GetProperties(rootDse, "domainFunctionality").Value);
            }
        }

        /// <summary>
        /// Whether the two objects (or the directories behind two servers) lie in different forests.
        /// </summary>
        public static bool IsOnDifferentForest(DirectoryEntry first, DirectoryEntry second, Connection conn)
        {
            return IsOnDifferentForest(GetServer(first), conn, GetServer(second), conn);
        }

        public static bool IsOnDifferentForest(string firstServer, string secondServer, Connection conn)
        {
            return IsOnDifferentForest(firstServer, conn, secondServer, conn);
        }

        public static bool IsOnDifferentForest(string firstServer, Connection firstConn, string secondServer, Connection secondConn)
        {
            // Forests are compared by rootDomainNamingContext, ignoring case. Each server is read
            // with its own connection's credentials.
            return !string.Equals(GetForestRoot(firstServer, firstConn), GetForestRoot(secondServer, secondConn), StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsDcReadonly(string server, string username, string password)
        {
            using (DirectoryEntry rootDse = GetRootDSE(server, username, password))
            {
                // dsServiceName is the DN of the server's NTDS settings object. The trailing comma
                // in the prefix keeps longer category names that start the same way from matching.
                string dsa = (string)DirectoryEntryEx.GetProperties(rootDse, "dsServiceName").Value;
                using (DirectoryEntry settings = GetDirectoryEntry(GetLdapPathFromDN(server, dsa), username, password))
                {
                    string category = Convert.ToString(DirectoryEntryEx.GetProperties(settings, "objectCategory").Value);
                    return category.StartsWith("CN=NTDS-DSA-RO,", StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        public static bool IsDirectoryEntryOnRodc(DirectoryEntry entry, string username, string password)
        {
            return IsDirectoryEntryOnRodc(entry.Path, username, password);
        }

        public static bool IsDirectoryEntryOnRodc(string path, string username, string password)
        {
            // A path without a server gives an empty server, so the check runs on the serverless
            // RootDSE.
            return IsDcReadonly(GetServer(path), username, password);
        }

        /// <summary>
        /// Refuses a write through a read-only domain controller.
        /// </summary>
        public static void ValidateWriteOperation(DirectoryEntry entry, string username, string password)
        {
            // Every call binds RootDSE and the settings object again.
            if (IsDirectoryEntryOnRodc(entry, username, password))
                throw new ApplicationException(string.Format("'{0}' is bound to a read-only domain controller and cannot be changed.", entry.Path));
        }

        /// <summary>
        /// Whether an object lies below the well-known container of its domain.
        /// </summary>
        public static bool IsChildOfWellknownContainer(WellKnownGuidType type, DirectoryEntry entry, Connection conn)
        {
            string dn = GetDNFromLdapPath(entry.Path);
            using (DirectoryEntry rootDse = conn.GetRootDse())
            {
                string domain = (string)DirectoryEntryEx.GetProperties(rootDse, "defaultNamingContext").Value;
                string guid = type == WellKnownGuidType.SystemsContainer ? "AB1D30F3768811D1ADED00C04FD8D5CD" : string.Empty;
                // The "<WKGUID=guid,domainDN>" form binds a container by its well-known GUID.
                using (DirectoryEntry container = GetDirectoryEntry(GetLdapPathFromDN(conn.Server, "<WKGUID=" + guid + "," + domain + ">"), conn.UserName, conn.Password))
                {
                    string containerDn = (string)DirectoryEntryEx.GetProperties(container, "distinguishedName").Value;
                    // The leading comma means the container itself does not count, nor does a
                    // sibling whose DN merely ends with the same text. Objects at any depth below
                    // it do count.
                    return dn.EndsWith("," + containerDn, StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// The sAMAccountName of the account with the SID, looked up on the server.
        /// </summary>
        public static string GetAccountNameFromSid(string sid, string server)
        {
            // The "<SID=...>" form binds the object by its SID. An empty server gives a serverless
            // path.
            using (DirectoryEntry entry = GetDirectoryEntry("LDAP://" + (string.IsNullOrEmpty(server) ? "" : server + "/") + "<SID=" + sid + ">", null, null))
            {
                return Convert.ToString(DirectoryEntryEx.GetProperties(entry, "sAMAccountName").Value);
            }
        }

        /// <summary>
        /// The well-known containers the API checks for.
        /// </summary>
        public enum WellKnownGuidType
        {
            SystemsContainer
        }

        private static string GetForestRoot(string server, Connection conn)
        {
            using (DirectoryEntry rootDse = GetRootDSE(server, conn.UserName, conn.Password))
            {
                return (string)DirectoryEntryEx.GetProperties(rootDse, "rootDomainNamingContext").Value;
            }
        }

        private static long? ToUnsigned(ICollection values)
        {
            if (values == null)
                return null;
            foreach (object value in values)
            {
                if (value == null)
                    continue;
                // Only the first non-null value is read. A stored -1 reads as 4294967295.
                return (long)unchecked((uint)Convert.ToInt32(value));
            }
            return null;
        }

        private static string ToDN(string dnOrPath)
        {
            // Prefixes are matched ignoring case; any other text is taken as a DN already.
            return dnOrPath.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) || dnOrPath.StartsWith("GC://", StringComparison.OrdinalIgnoreCase)
                ? GetDNFromLdapPath(dnOrPath) : dnOrPath;
        }

        private static string EscapeDNValue(string value)
        {
            StringBuilder escaped = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // '#' needs an escape only in first place, and a space only at either end; all the
                // other listed characters are escaped wherever they occur.
                if (",+\"\\<>;=/".IndexOf(c) >= 0 || (c == '#' && i == 0) || (c == ' ' && (i == 0 || i == value.Length - 1)))
                    escaped.Append('\\');
                escaped.Append(c);
            }
            return escaped.ToString();
        }

        private static string UnescapeDNValue(string value)
        {
            StringBuilder plain = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                // Each backslash is dropped and the character after it kept as it is. A trailing
                // backslash stays.
                if (value[i] == '\\' && i + 1 < value.Length)
                    i++;
                plain.Append(value[i]);
            }
            return plain.ToString();
        }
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
            /// <summary>
            /// These are filled when SchemaGuids is first used. A lookup that throws then surfaces
            /// as a TypeInitializationException.
            /// </summary>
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
