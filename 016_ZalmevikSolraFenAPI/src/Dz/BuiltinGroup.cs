using Zalmevik.SolraFen.API.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace Zalmevik.SolraFen.API.Dz
{
    /// <summary>
    /// Build-in group for windows. Reference http://technet.microsoft.com/en-us/library/cc317019.aspx#BKMK_groups
    /// </summary>
    public class BuiltinGroup
    {
        /// <summary>
        /// Collected once by reflection from every public static property of this type, so a new
        /// group property is listed and matched without further registration.
        /// </summary>
        static readonly List<BuiltinGroup> g_builtinGroups = typeof(BuiltinGroup).GetProperties(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.GetProperty)
            .Where(p => p.PropertyType == typeof(BuiltinGroup))
            .Select(p=>p.GetValue(null, null)).OfType<BuiltinGroup>().ToList();
            

        /// <summary>
        /// Get all the built-in groups
        /// </summary>
        /// <returns>built-in groups</returns>
        public static IEnumerable<BuiltinGroup> GetAllGroups()
        {
            // Returns the shared cached list; callers must not cast and modify it.
            return g_builtinGroups;
        }

        /// <summary>
        /// Check if sid is build-in group
        /// </summary>
        /// <param name="sid">sid</param>
        /// <param name="groupString">group string</param>
        /// <returns>true if sid is build-in group</returns>
        public static bool IsBuiltinGroup(SecurityIdentifier sid, out string groupString)
        {
            // Name form is the "BUILTIN\" prefix plus the group name, the same form the string
            // overload accepts.
            BuiltinGroup match =null;
            bool ret = IsBuiltinGroup(sid, out match);
            groupString = match != null ? string.Format("{0}{1}", BUILTIN_PREFIX, match.Name) : null;
            return ret;
        }

        /// <summary>
        /// Check if sid is build-in account
        /// </summary>
        /// <param name="sid">sid</param>
        /// <param name="group">buildingroup</param>
        /// <returns>true if sid is build-in account</returns>
        public static bool IsBuiltinGroup(SecurityIdentifier sid, out BuiltinGroup group)
        {
            group = null;

            if ( sid == null)
            {
                return false;
            }

            // Matches by SID value equality; the first match wins if two properties share a SID.
            var match = g_builtinGroups.FirstOrDefault(i => i.Sid == sid);
            if ( match != null)
            {
                group = match;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Check if it is build-in group by account name
        /// </summary>
        /// <param name="accountName">account name</param>
        /// <param name="sid">sid if find build-in account</param>
        /// <returns>true if it is build-in account</returns>
        public static bool IsBuiltinGroup(string accountName, out SecurityIdentifier sid)
        {
            sid = null;
            if (string.IsNullOrEmpty(accountName))
            {
                return false;
            }


            // The prefix check and name match are both case-insensitive, so
            // "builtin\administrators" matches.
            if (! accountName.StartsWith(BUILTIN_PREFIX, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string groupName = accountName.Substring(BUILTIN_PREFIX.Length);
            var match = g_builtinGroups.FirstOrDefault(i => string.Equals(i.Name,groupName,StringComparison.OrdinalIgnoreCase) );
            if ( match != null)
            {
                sid = match.Sid;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The backslash is escaped; the runtime value is BUILTIN followed by a single backslash.
        /// </summary>
        private const string BUILTIN_PREFIX = "BUILTIN\\";

        /// <summary>
        /// Name of build-in group
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Sid
        /// </summary>
        public SecurityIdentifier Sid { get; set; }

        /// <summary>
        /// Descriptions
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Requirement
        /// </summary>
        public string Requirement { get; set; }

        /// <summary>
        /// Remark
        /// </summary>
        public string Remark { get; set; }

        public override string ToString()
        {
            return Name;
        }


        /// <summary>
        /// A user account with complete and unrestricted access to the computer or domain
        /// </summary>
        public static BuiltinGroup Administrators
        {
            // Each read builds a new instance, so changes to one returned object never reach the
            // cached list or later reads.
            get { return new BuiltinGroup
                                             {
                                                 Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.Administrators.Name,
                                                 Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.Administrators.Sid,
                                                 Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2000_OR_ABOVE,
                                                 Description = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_ADMINISTRATORS_DESC,
                                                 Remark = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_ADMINISTRATORS_REMARK
                                             }; }
        }

        /// <summary>
        /// Members of this group can remotely query authorization attributes and permissions for resources on the computer.
        /// </summary>
        public static BuiltinGroup AccessControlAssistanceOperators
        {
            get
            {
                return new BuiltinGroup
                {
                    Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.AccessControlAssistanceOperators.Name,
                    Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.AccessControlAssistanceOperators.Sid,
                    Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2012_OR_ABOVE,
                    Description =
                        Resources.WINDOWS_RUNAS_GROUP_BUILTIN_ACCESS_CONTROL_ASSISTANCE_OPERATORS_DESC,
                    Remark = null
                };
            }
        }

        /// <summary>
        /// Members can create and modify user accounts, groups, and computers in all containers and organizational units of Active Directory except the Domain Controllers Organizational Unit and the Builtin container
        /// </summary>
        public static BuiltinGroup AccountOperators
        {
            get { return new BuiltinGroup
            {
                Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.AccountOperators.Name,
                Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.AccountOperators.Sid,
                Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2000_OR_ABOVE,
                Description =
                    Resources.WINDOWS_RUNAS_GROUP_BUILTIN_ACCOUNT_OPERATORS_DESC,
                Remark = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_ONLY_SUPPORTED_IN_DC
            };}
        }

        /// <summary>
        /// Members can override security restrictions for the sole purpose of backing up or restoring files
        /// </summary>
        public static BuiltinGroup BackupOperators
        {
            get { return new BuiltinGroup
            {
                Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.BackupOperators.Name,
                Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.BackupOperators.Sid,
                Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2000_OR_ABOVE,
                Description =
                    Resources.WINDOWS_RUNAS_GROUP_BUILTIN_BACKUP_OPERATORS_DESC,
                Remark = null
            };}
        }

        /// <summary>
        /// Members are authorized to connect to certification authorities in the enterprise using Distributed Component Object Model (DCOM)
        /// </summary>
        public static BuiltinGroup CertificateServiceDCOMAccess
        {
            get { return new BuiltinGroup
            {
                Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.CertificateServiceDCOMAccess.Name,
                Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.CertificateServiceDCOMAccess.Sid,
                Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2008_OR_ABOVE,
                Description =
                    Resources.WINDOWS_RUNAS_GROUP_BUILTIN_CERTIFICATE_SERVICE_DCOM_ACCESS_DESC,
                Remark = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_ONLY_SUPPORTED_IN_DC
            };}
        }

        /// <summary>
        /// Members are authorized to perform cryptographic operations
        /// </summary>
        public static BuiltinGroup CryptographicOperators
        {
            get
            {
                return new BuiltinGroup
                {
                    Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.CryptographicOperators.Name,
                    Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.CryptographicOperators.Sid,
                    Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2008_OR_ABOVE,
                    Description =
                        Resources.WINDOWS_RUNAS_GROUP_BUILTIN_CRYPTOGRAPHIC_OPERATORS_DESC,
                    Remark = null
                };
            }
        }

        /// <summary>
        /// Members are allowed to launch, activate and use Distributed COM objects on the computer.
        /// </summary>
        public static BuiltinGroup DistributedCOMUsers
        {
            get
            {
                return new BuiltinGroup
                {
                    Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.DistributedCOMUsers.Name,
                    Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.DistributedCOMUsers.Sid,
                    Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_XP_OR_ABOVE,
                    Description =
                        Resources.WINDOWS_RUNAS_GROUP_BUILTIN_DISTRIBUTED_COM_USERS_DESC,
                    Remark = null
                };
            }
        }

        /// <summary>
        /// Members of this group can read event logs from local machine
        /// </summary>
        public static BuiltinGroup EventLogReaders
        {
            get
            {
                return new BuiltinGroup
                {
                    Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.EventLogReaders.Name,
                    Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.EventLogReaders.Sid,
                    Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2008_OR_ABOVE,
                    Description =
                        Resources.WINDOWS_RUNAS_GROUP_BUILTIN_EVENT_LOG_READERS_DESC,
                    Remark = null
                };
            }
        }

        /// <summary>
        /// Members can completely and unrestrictedly administer Hyper-V.
        /// </summary>
        public static BuiltinGroup HyperVAdministrators
        {
            get
            {
                return new BuiltinGroup
                {
                    Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.HyperVAdministrators.Name,
                    Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.HyperVAdministrators.Sid,
                    Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2012_OR_ABOVE,
                    Description =
                        Resources.WINDOWS_RUNAS_GROUP_BUILTIN_HYPER_V_ADMINISTRATORS_DESC,
                    Remark = null
                };
            }
        }

        /// <summary>
        /// Members are allowed to create incoming, one-way trusts to this forest
        /// </summary>
        public static BuiltinGroup IncomingForestTrustBuilders
        {
            get
            {
                return new BuiltinGroup
                {
                    Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.IncomingForestTrustBuilders.Name,
                    Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.IncomingForestTrustBuilders.Sid,
                    Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2003_OR_ABOVE,
                    Description =
                        Resources.WINDOWS_RUNAS_GROUP_BUILTIN_INCOMING_FOREST_TRUST_BUILDERS_DESC,
                    Remark = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_ONLY_SUPPORTED_IN_DC
                };
            }
        }

        /// <summary>
        /// Members can have some administrative privileges to manage configuration of networking features
        /// </summary>
        public static BuiltinGroup NetworkConfigurationOperators
        {
            get
            {
                return new BuiltinGroup
                {
                    Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.NetworkConfigurationOperators.Name,
                    Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.NetworkConfigurationOperators.Sid,
                    Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_XP_OR_ABOVE,
                    Description =
                        Resources.WINDOWS_RUNAS_GROUP_BUILTIN_NETWORK_CONFIGURATION_OPERATORS_DESC,
                    Remark = null
                };
            }
        }

        /// <summary>
        /// Members of this group have remote access to schedule logging of performance counters on the computer. Default member is System, and NETWORK_ SERVICE.
        /// </summary>
        public static BuiltinGroup PerformanceLogUsers
        {
            get
            {
                return new BuiltinGroup
                {
                    Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.PerformanceLogUsers.Name,
                    Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.PerformanceLogUsers.Sid,
                    Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2003_OR_ABOVE,
                    Description =
                        Resources.WINDOWS_RUNAS_GROUP_BUILTIN_PERFORMANCE_LOG_USERS_DESC,
                    Remark = null
                };
            }
        }

        /// <summary>
        /// 	Members of this group are granted remote access to Performance Counters provided by performance logging providers. By default, local Administrators, NETWORK_SERVICE and LOCAL_SERVICE are included as members.
        /// </summary>
        public static BuiltinGroup PerformanceMonitorUsers
        {
            get
            {
                return new BuiltinGroup
                {
                    Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.PerformanceMonitorUsers.Name,
                    Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.PerformanceMonitorUsers.Sid,
                    Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2003_OR_ABOVE,
                    Description =
                        Resources.WINDOWS_RUNAS_GROUP_BUILTIN_PERFORMANCE_MONITOR_USERS_DESC,
                    Remark = null
                };
            }
        }

        /// <summary>
        /// Members are allowed to create user accounts and groups and have complete control over any user accounts that they have created. Users can also perform other basic administrative operations, but they cannot touch a user from a higher administrative level.
        /// </summary>
        public static BuiltinGroup PowerUsers
        {
            get
            {
                return new BuiltinGroup
                {
                    Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.PowerUsers.Name,
                    Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.PowerUsers.Sid,
                    Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2000_OR_ABOVE,
                    Description = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_POWER_USERS_DESC,
                    Remark = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_NOT_SUPPORTED_IN_DC
                };
            }
        }

        /// <summary>
        /// Pre-Windows 2000 compatible access group
        /// </summary>
        public static BuiltinGroup PreWindows2000CompatibleAccess
        {
            get
            {
                return new BuiltinGroup
                           {
                               Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.PreWindows2000CompatibleAccess.Name,
                               Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.PreWindows2000CompatibleAccess.Sid,
                               Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2003_OR_ABOVE,
                               Description =
                                   Resources.WINDOWS_RUNAS_GROUP_BUILTIN_PRE_WINDOWS_2000_COMPATIBLE_ACCESS_DESC,
                               Remark = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_ONLY_SUPPORTED_IN_DC
                           };
            }
        }

        /// <summary>
        /// Members can administer printers installed on domain controllers
        /// </summary>
        public static BuiltinGroup PrintOperators
        {
            get { return new BuiltinGroup
            {
                Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.PrintOperators.Name,
                Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.PrintOperators.Sid,
                Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2000_OR_ABOVE,
                Description =
                    Resources.WINDOWS_RUNAS_GROUP_BUILTIN_PRINT_OPERATORS_DESC,
                Remark = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_ONLY_SUPPORTED_IN_SERVERS
            }; }
        }

        /// <summary>
        /// Members can access WMI resources over management protocols
        /// </summary>
        public static BuiltinGroup RemoteManagementUsers
        {
            get
            {
                return new BuiltinGroup
                {
                    Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.RemoteManagementUsers.Name,
                    Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.RemoteManagementUsers.Sid,
                    Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2012_OR_ABOVE,
                    Description =
                        Resources.WINDOWS_RUNAS_GROUP_BUILTIN_REMOTE_MANAGEMENT_USERS_DESC,
                    Remark = null
                };
            }
        }

        /// <summary>
        /// Members in this group are granted the right to logon remotely
        /// </summary>
        public static BuiltinGroup RemoteDesktopUsers
        {
            get {return new BuiltinGroup
            {
                Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.RemoteDesktopUsers.Name,
                Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.RemoteDesktopUsers.Sid,
                Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2000_OR_ABOVE,
                Description =
                    Resources.WINDOWS_RUNAS_GROUP_BUILTIN_REMOTE_DESKTOP_USERS_DESC,
                Remark = null
            }; }
        }

        /// <summary>
        /// Supports file replication in a domain
        /// </summary>
        public static BuiltinGroup Replicators
        {
            get { return new BuiltinGroup
            {
                Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.Replicators.Name,
                Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.Replicators.Sid,
                Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2000_OR_ABOVE,
                Description =
                    Resources.WINDOWS_RUNAS_GROUP_BUILTIN_REPLICATORS_DESC,
                Remark = null
            }; }
        }

        /// <summary>
        /// Members can administer domain servers
        /// </summary>
        public static BuiltinGroup ServerOperators
        {
            get { return new BuiltinGroup
            {
                Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.ServerOperators.Name,
                Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.ServerOperators.Sid,
                Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2000_OR_ABOVE,
                Description =
                    Resources.WINDOWS_RUNAS_GROUP_BUILTIN_SERVER_OPERATORS_DESC,
                Remark = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_ONLY_SUPPORTED_IN_DC
            }; }
        }

        /// <summary>
        /// Members of this group can access the computed token User.GroupsGlobalandUniversal for users in this domain.
        /// </summary>
        public static BuiltinGroup WindowsAuthorizationAccessGroup
        {
            get
            {
                return new BuiltinGroup
                {
                    Name = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.WindowsAuthorizationAccessGroup.Name,
                    Sid = Zalmevik.Cfw.DirectoryServices.BuiltInGroup.WindowsAuthorizationAccessGroup.Sid,
                    Requirement = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_2003_OR_ABOVE,
                    Description =
                        Resources.WINDOWS_RUNAS_GROUP_BUILTIN_WINDOWS_AUTHORIZATION_ACCESS_GROUP_DESC,
                    Remark = Resources.WINDOWS_RUNAS_GROUP_BUILTIN_ONLY_SUPPORTED_IN_DC
                };
            }
        }

    }
}
