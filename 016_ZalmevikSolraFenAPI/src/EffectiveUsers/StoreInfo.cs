/*
 * Turns one directory search result for an authorization application into a StoreInfo carrying the
 * application id, a GUID@domain reference and an integer version. When cn, objectGUID or
 * msDS-AzApplicationVersion is missing, a warning is traced and null is returned. When the version
 * text cannot be parsed, a warning is traced but a StoreInfo is still returned with AppId, AppRef
 * and Version left at their defaults. Callers therefore have to handle both a null result and a
 * half-filled one.
 */
using System;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API.Azman;

namespace Zalmevik.SolraFen.API.EffectiveUsers
{
    class StoreInfo
    {
        /// <summary>
        /// Only the length of this prefix is used. The version number is the text that follows that
        /// many characters, and the prefix characters themselves are not compared.
        /// </summary>
        private const string VersionPrefix = "$CimsDZContainerVersion";

        internal static string[] RequiredAttributes
        {
            get { return Store.AZAPP_REQUIRED_ATTRIBUTES; }
        }

        internal static StoreInfo Get(SearchResult result)
        {
            StoreInfo si = null;

            if (result.Properties.Contains("cn")
                && result.Properties.Contains("objectGUID")
                && result.Properties.Contains("msDS-AzApplicationVersion"))
            {
                // The object is created before the version is checked, so a bad version still
                // returns a non-null StoreInfo with an empty Guid, a null AppRef and Version 0.
                si = new StoreInfo();

                Guid id = new Guid((String)DirectoryEntryEx.GetProperties(result, "cn")[0]);
                Guid objectGUID = new Guid((byte[])DirectoryEntryEx.GetProperties(result, "objectGUID")[0]);
                String domain = DirectoryServices.GetDomainNameFromLdapPath(result.Path);
                string version = (string)DirectoryEntryEx.GetProperties(result, "msDS-AzApplicationVersion")[0];
                int iVersion;
                // Example: the prefix has 23 characters, so "$CimsDZContainerVersion3" gives
                // Substring(23) = "3" and Version 3. A string of 23 characters or fewer, or one
                // with trailing text such as "…Version3a", fails and takes the warning branch.
                if (version.Length > VersionPrefix.Length && Int32.TryParse(version.Substring(VersionPrefix.Length), out iVersion))
                {
                    si.AppId = id;
                    si.AppRef = objectGUID.ToString() + "@" + domain;
                    si.Version = iVersion;
                }
                else
                {
                    Trace.Warning("Corrupted DZ application: invalid version,\n\tpath: {0},\n\tversion string: {1}",
                        result.Path, version);
                }
            }
            else
            {
                Trace.Warning("Corrupted DZ application: missing rdn/objectGUID/version,\n\tpath: {0}", result.Path);
            }

            return si;
        }

        private StoreInfo()
        {}

        public Guid AppId { get; private set; }
        public string AppRef { get; private set; }
        public int Version { get; private set; }
    }
}
