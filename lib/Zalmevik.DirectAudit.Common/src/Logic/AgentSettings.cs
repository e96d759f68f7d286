using System;
using Microsoft.Win32;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.Cfw.Vegas.Common;
using Zalmevik.DirectAudit.AuditDatabase;

namespace Zalmevik.DirectAudit.Common.Logic
{
    /// <summary>
    /// The audit agent's settings, in the registry under HKLM\SOFTWARE\Zalmevik\DirectAudit\Agent.
    /// The Current* values are the agent's own report of what it uses; the group policy value
    /// sits under the policy key of RegistrySchema.Common.
    /// </summary>
    public static class AgentSettings
    {
        public const string KeyPath = @"SOFTWARE\Zalmevik\DirectAudit\Agent";

        /// <summary>
        /// The audit agent's service, 018's wdad.
        /// </summary>
        public const string ServiceName = "wdad";

        /// <summary>
        /// The authorization agent's process, 008's dzagent.
        /// </summary>
        public const string DZAgentProcessName = "dzagent";

        public static LoggingLevel LoggingLevel
        {
            get { return (LoggingLevel)Read("LoggingLevel", (int)(LoggingLevel.LogFatal | LoggingLevel.LogError | LoggingLevel.LogWarning)); }
        }

        /// <summary>
        /// The folder where audit data is kept while no collector is reachable; null when unset.
        /// </summary>
        public static string SpoolDir
        {
            get { return (string)Read("SpoolDir", null); }
            set { Write("SpoolDir", value); }
        }

        /// <summary>
        /// The installation the agent was configured locally to join; Guid.Empty when none.
        /// </summary>
        public static Guid InstallationId
        {
            get
            {
                Guid id;
                return Guid.TryParse((string)Read("InstallationId", null), out id) ? id : Guid.Empty;
            }
            set { Write("InstallationId", value.ToString()); }
        }

        /// <summary>
        /// The directory object of the installation configured locally ("domain/guid"); null when
        /// unset.
        /// </summary>
        public static AdGuid InstallationGuid
        {
            get
            {
                string text = (string)Read("InstallationGuid", null);
                return string.IsNullOrEmpty(text) ? null : new AdGuid(text);
            }
        }

        /// <summary>
        /// The installation that group policy sets ("domain/guid"); null when no policy sets one.
        /// </summary>
        public static string SecuredInstallation
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistrySchema.Common.COMMON_KEY))
                {
                    return key == null ? null : key.GetValue(RegistrySchema.Common.INSTALLATION_GUID) as string;
                }
            }
        }

        public static AgentState CurrentState
        {
            get { return (AgentState)(int)Read("CurrentState", (int)AgentState.Unknown); }
            set { Write("CurrentState", (int)value); }
        }

        public static string CurrentInstallation
        {
            get { return (string)Read("CurrentInstallation", string.Empty); }
        }

        public static bool CurrentInstallationSecured
        {
            get { return (int)Read("CurrentInstallationSecured", 0) != 0; }
        }

        public static string CurrentAuditStore
        {
            get { return (string)Read("CurrentAuditStore", string.Empty); }
        }

        public static string CurrentCollector
        {
            get { return (string)Read("CurrentCollector", string.Empty); }
        }

        public static int CurrentPort
        {
            get { return (int)Read("CurrentPort", 0); }
        }

        public static int CurrentWashPort
        {
            get { return (int)Read("CurrentWashPort", 0); }
        }

        /// <summary>
        /// How long a read from a collector may take.
        /// </summary>
        public static TimeSpan ReadTimeout
        {
            get { return TimeSpan.FromSeconds((int)Read("ReadTimeout", 30)); }
        }

        /// <summary>
        /// The pipe wdad serves, where the authorization agent sends its requests.
        /// </summary>
        public static string PipeName
        {
            get { return (string)Read("PipeName", "wdad"); }
        }

        public static int NamedPipeListenerCount
        {
            get { return (int)Read("NamedPipeListenerCount", 4); }
        }

        /// <summary>
        /// The accounts ("DOMAIN\user") that are audited; empty audits everyone.
        /// </summary>
        public static string[] AuditedUsers
        {
            get { return (string[])Read("AuditedUsers", new string[0]); }
        }

        /// <summary>
        /// The accounts that are never audited.
        /// </summary>
        public static string[] NonAuditedUsers
        {
            get { return (string[])Read("NonAuditedUsers", new string[0]); }
        }

        /// <summary>
        /// Removes every agent setting.
        /// </summary>
        public static void Delete()
        {
            Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
        }

        private static object Read(string name, object defaultValue)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                return key == null ? defaultValue : key.GetValue(name, defaultValue);
            }
        }

        private static void Write(string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                key.SetValue(name, value);
            }
        }
    }
}
