using System;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// The agent's settings: values of the registry key RegistrySchema.Agent.AGENT_REG_KEY under
    /// HKEY_LOCAL_MACHINE (named as the properties), each with its default. Time spans are stored
    /// in seconds, lists as multi-strings, enumerations by name. What the agent learns while it
    /// runs (zone, computer, tenant) is written back to the same key.
    /// </summary>
    public static class AgentSettings
    {
        public static LoggingLevel LoggingLevel
        {
            // The default combines LogFatal, LogError and LogWarning. A stored list such as
            // "LogFatal, LogError" is parsed by name, ignoring case.
            get { return Get<LoggingLevel>("LoggingLevel", LoggingLevel.LogFatal | LoggingLevel.LogError | LoggingLevel.LogWarning); }
        }

        public static string XmlRoleStubFilePath
        {
            get { return Get<string>("XmlRoleStubFilePath", null); }
        }

        /// <summary>
        /// The default is Zalmevik\DirectAuthorize\Cache under the common application data folder.
        /// CorruptCacheDirectory defaults to its sibling CorruptCache.
        /// </summary>
        public static string CacheDirectory
        {
            get { return Get<string>("CacheDirectory", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalmevik", "DirectAuthorize", "Cache")); }
        }

        public static string CorruptCacheDirectory
        {
            get { return Get<string>("CorruptCacheDirectory", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalmevik", "DirectAuthorize", "CorruptCache")); }
        }

        public static int CacheKeyPrefixLength
        {
            get { return Get<int>("CacheKeyPrefixLength", 8); }
        }

        public static bool FailOnCorruptCache
        {
            get { return Get<bool>("FailOnCorruptCache", false); }
        }

        /// <summary>
        /// Stored as seconds, so a value of 3600 reads as one hour, matching this default.
        /// </summary>
        public static TimeSpan CacheExpiration
        {
            get { return Get<TimeSpan>("CacheExpiration", TimeSpan.FromHours(1)); }
        }

        /// <summary>
        /// The default of 30 minutes is half of CacheExpiration's one hour. The two are set
        /// independently, so nothing keeps that ratio.
        /// </summary>
        public static TimeSpan CacheRefreshAge
        {
            get { return Get<TimeSpan>("CacheRefreshAge", TimeSpan.FromMinutes(30)); }
        }

        public static TimeSpan CacheRefreshInterval
        {
            get { return Get<TimeSpan>("CacheRefreshInterval", TimeSpan.FromHours(1)); }
        }

        public static TimeSpan CurrentRefreshDeviation
        {
            get { return Get<TimeSpan>("CurrentRefreshDeviation", TimeSpan.FromMinutes(5)); }
        }

        public static TimeSpan CleanStaleDataAge
        {
            get { return Get<TimeSpan>("CleanStaleDataAge", TimeSpan.FromDays(7)); }
        }

        /// <summary>
        /// A CleanStaleDataAge of 7 days is stored as 604800 seconds. This interval of 6 hours is
        /// stored as 21600.
        /// </summary>
        public static TimeSpan CleanStaleDataInterval
        {
            get { return Get<TimeSpan>("CleanStaleDataInterval", TimeSpan.FromHours(6)); }
        }

        public static TimeSpan BindingCheckInterval
        {
            get { return Get<TimeSpan>("BindingCheckInterval", TimeSpan.FromMinutes(15)); }
        }

        public static TimeSpan ConnectInterval
        {
            get { return Get<TimeSpan>("ConnectInterval", TimeSpan.FromMinutes(5)); }
        }

        public static TimeSpan ZoneCheckInterval
        {
            get { return Get<TimeSpan>("ZoneCheckInterval", TimeSpan.FromMinutes(5)); }
        }

        public static TimeSpan ForestTrustsExpiration
        {
            get { return Get<TimeSpan>("ForestTrustsExpiration", TimeSpan.FromHours(4)); }
        }

        public static TimeSpan InitializationTimeout
        {
            get { return Get<TimeSpan>("InitializationTimeout", TimeSpan.FromSeconds(30)); }
        }

        public static TimeSpan RefreshTimeout
        {
            get { return Get<TimeSpan>("RefreshTimeout", TimeSpan.FromSeconds(30)); }
        }

        public static TimeSpan DzSessionAcceptTimeout
        {
            get { return Get<TimeSpan>("DzSessionAcceptTimeout", TimeSpan.FromSeconds(30)); }
        }

        public static TimeSpan DzSessionConnectTimeout
        {
            get { return Get<TimeSpan>("DzSessionConnectTimeout", TimeSpan.FromSeconds(30)); }
        }

        public static TimeSpan ConnectAgentTimeout
        {
            get { return Get<TimeSpan>("ConnectAgentTimeout", TimeSpan.FromSeconds(5)); }
        }

        public static int LdapBatchSize
        {
            get { return Get<int>("LdapBatchSize", 50); }
        }

        public static int LdapPageSize
        {
            get { return Get<int>("LdapPageSize", 1000); }
        }

        /// <summary>
        /// Unlike the other lists here, an unset IgnoredDomains gives an empty array rather than
        /// null, so callers can iterate it without a null check.
        /// </summary>
        public static string[] IgnoredDomains
        {
            get { return Get<string[]>("IgnoredDomains", new string[0]); }
        }

        public static string[] RescueUserSids
        {
            // Reads null when unset. Setting null deletes the value and so returns it to that
            // default.
            get { return Get<string[]>("RescueUserSids", null); }
            set { Set("RescueUserSids", value); }
        }

        public static string[] ZonelessMfaSids
        {
            get { return Get<string[]>("ZonelessMfaSids", null); }
        }

        public static bool ZonelessMfaEnabled
        {
            get { return Get<bool>("ZonelessMfaEnabled", false); }
        }

        public static string ZonelessTenantUrl
        {
            get { return Get<string>("ZonelessTenantUrl", null); }
        }

        public static string ZonelessWebProxyUrl
        {
            get { return Get<string>("ZonelessWebProxyUrl", null); }
        }

        public static string TenantUrlOveride
        {
            get { return Get<string>("TenantUrlOveride", null); }
        }

        public static string WebProxyUrlOveride
        {
            get { return Get<string>("WebProxyUrlOveride", null); }
        }

        public static string ConnectorUrlOveride
        {
            get { return Get<string>("ConnectorUrlOveride", null); }
        }

        public static OfflineMfaState OfflineMfaModeLogin
        {
            get { return Get<OfflineMfaState>("OfflineMfaModeLogin", OfflineMfaState.Disabled); }
        }

        public static OfflineMfaState OfflineMfaModeDzdo
        {
            get { return Get<OfflineMfaState>("OfflineMfaModeDzdo", OfflineMfaState.Disabled); }
        }

        /// <summary>
        /// From here on the properties have setters: the agent writes what it learns back to the
        /// same key, and writing null removes the value.
        /// </summary>
        public static string CurrentTenantUrl
        {
            get { return Get<string>("CurrentTenantUrl", null); }
            set { Set("CurrentTenantUrl", value); }
        }

        public static string CurrentZoneCanonicalName
        {
            get { return Get<string>("CurrentZoneCanonicalName", null); }
            set { Set("CurrentZoneCanonicalName", value); }
        }

        public static string Zone
        {
            get { return Get<string>("Zone", null); }
            set { Set("Zone", value); }
        }

        public static string Domain
        {
            get { return Get<string>("Domain", null); }
            set { Set("Domain", value); }
        }

        public static string ComputerDn
        {
            get { return Get<string>("ComputerDn", null); }
            set { Set("ComputerDn", value); }
        }

        public static string ComputerSam
        {
            get { return Get<string>("ComputerSam", null); }
            set { Set("ComputerSam", value); }
        }

        public static SecurityIdentifier ComputerSid
        {
            get
            {
                var sid = Get<string>("ComputerSid", null);
                // Stored as the string form that SecurityIdentifier.Value gives. Only a missing
                // value reads as null.
                return sid == null ? null : new SecurityIdentifier(sid);
            }
            set { Set("ComputerSid", value == null ? null : value.Value); }
        }

        public static AdGuid ComputerScp
        {
            get
            {
                var scp = Get<string>("ComputerScp", null);
                // Here an empty string reads as null, the same as a missing value.
                return string.IsNullOrEmpty(scp) ? null : new AdGuid(scp);
            }
            set { Set("ComputerScp", value == null ? null : value.ToString()); }
        }

        public static string Version
        {
            get { return Get<string>("Version", null); }
            set { Set("Version", value); }
        }

        public static bool DisableCloudProxy
        {
            get { return Get<bool>("DisableCloudProxy", false); }
        }

        public static TimeSpan ConnectorPersistentTimeout
        {
            get { return Get<TimeSpan>("ConnectorPersistentTimeout", TimeSpan.FromHours(1)); }
        }

        public static TimeSpan InvalidConnectorTimeout
        {
            get { return Get<TimeSpan>("InvalidConnectorTimeout", TimeSpan.FromMinutes(10)); }
        }


        /// <summary>
        /// Opens the key on every call, so an edited value takes effect on the next read. A missing
        /// key or value yields defaultValue. A stored value that fails to convert throws instead of
        /// falling back to the default.
        /// </summary>
        private static T Get<T>(string name, T defaultValue)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(RegistrySchema.Agent.AGENT_REG_KEY))
            {
                var value = key == null ? null : key.GetValue(name);
                if (value == null)
                    return defaultValue;
                // Any numeric value counts as seconds: a DWORD of 90 gives 1 minute 30 seconds. A
                // string value is parsed in the current culture.
                if (typeof(T) == typeof(TimeSpan))
                    return (T)(object)TimeSpan.FromSeconds(Convert.ToDouble(value));
                // Parses by name, ignoring case. Enum.Parse also accepts a numeric string such as
                // "3".
                if (typeof(T).IsEnum)
                    return (T)Enum.Parse(typeof(T), value.ToString(), true);
                // Booleans must be numeric. Any nonzero value is true, and text such as "true"
                // fails in Convert.ToInt32.
                if (typeof(T) == typeof(bool))
                    return (T)(object)(Convert.ToInt32(value) != 0);
                // Strings and ints convert directly. A string[] setting must be stored as a
                // multi-string, because ChangeType cannot make an array from another kind of
                // value.
                return (T)Convert.ChangeType(value, typeof(T));
            }
        }

        private static void Set(string name, object value)
        {
            // CreateSubKey creates the key if it is absent and opens it writable, so setting needs
            // write access to HKEY_LOCAL_MACHINE.
            using (var key = Registry.LocalMachine.CreateSubKey(RegistrySchema.Agent.AGENT_REG_KEY))
            {
                // Null deletes the value whether or not it exists, so the next Get returns the
                // property's default. SetValue writes a string as REG_SZ and a string[] as
                // REG_MULTI_SZ, the forms Get reads back.
                if (value == null)
                    key.DeleteValue(name, false);
                else
                    key.SetValue(name, value);
            }
        }
    }
}
