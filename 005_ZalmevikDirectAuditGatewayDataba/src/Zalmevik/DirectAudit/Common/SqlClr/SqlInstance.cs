/*
 * Works out the SQL Server service account's name and SIDs and the MSSQLSvc service principal
 * names this instance needs, and returns those names to the calling procedure as a result set. The
 * static field initializer runs the private constructor, which calls Initialize. Initialize reads
 * the SQL CLR Windows identity, maps it to an account name and binary SIDs, and reads server
 * properties through the context connection. It then resolves the machine's DNS host name, reads
 * the TCP port from the registry and builds the SPN list. Any exception there is traced and
 * swallowed, so fields assigned before the failure keep their values and the rest stay null. The
 * public GetRequiredSPNs method later streams the stored values through SqlContext.Pipe.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Microsoft.Win32;
using System.Globalization;

namespace Zalmevik.DirectAudit.Common.SqlClr
{
    /// <summary>
    /// Only one instance exists: the constructor is private and is reached solely through the
    /// static field initializer, so every caller of Current sees values computed once, when the
    /// type is first used.
    /// </summary>
    public class SqlInstance
    {
        /// <summary>
        /// Registry key under HKLM whose values map a service name to an instance ID; GetListenPort
        /// reads it before it can build the TCP key path.
        /// </summary>
        const string SQLSERVER_INSTANCENAMES_REGISTRYPATH = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";

        /// <summary>
        /// The {0} placeholder takes the instance ID read from the key above; for example, ID
        /// MSSQL.1 yields ...\Microsoft SQL Server\MSSQL.1\MSSQLServer\SuperSocketNetLib\TCP\IPAll.
        /// </summary>
        const string SQLSERVER_INSTANCETCP_REGISTRYPATH_FORMAT = @"SOFTWARE\Microsoft\Microsoft SQL Server\{0}\MSSQLServer\SuperSocketNetLib\TCP\IPAll";

        /// <summary>
        /// Gets the current SqlInstance.
        /// </summary>
        /// <value>The current.</value>
        public static SqlInstance Current
        {
            get
            {
                return m_current;
            }
        }
        
        /// <summary>
        /// Initializing this field runs Initialize, with its registry, DNS and query work, on first
        /// use of the type. Initialize catches its own exceptions, so a failure there leaves partly
        /// filled fields rather than a failed type initializer.
        /// </summary>
        private static readonly SqlInstance m_current = new SqlInstance();

        private SqlInstance()
        {
            Initialize();
        }

        public IList<string> RequiredSPNs
        {
            get
            {
                return m_requiredSPNs;
            }
        }

        /// <summary>
        /// Null if Initialize failed before the SPN step, and an empty list when the service does
        /// not run under a domain account.
        /// </summary>
        private IList<string> m_requiredSPNs;

        public string ServiceAccountName
        {
            get
            {
                return m_serviceAccountName;
            }
        }

        /// <summary>
        /// For the built-in identities that IsSystemAccount accepts, this holds the computer
        /// account name when it resolves; otherwise it holds the identity's own name.
        /// </summary>
        private string m_serviceAccountName;

        public byte[] ServiceAccountSid
        {
            get
            {
                return m_serviceAccountSid;
            }
        }

        /// <summary>
        /// Binary form of the SID of m_serviceAccountName; it is sent as the AccountSid column with
        /// every SPN row.
        /// </summary>
        private byte[] m_serviceAccountSid;

        public byte[] ServiceAccountDomainSid
        {
            get
            {
                return m_serviceAccountDomainSid;
            }
        }

        /// <summary>
        /// Stays null when the account has no domain SID (for example, a workgroup account) or when
        /// Initialize failed before reaching it.
        /// </summary>
        private byte[] m_serviceAccountDomainSid;

        /// <summary>
        /// Needs a SQL CLR call context, because it writes straight to SqlContext.Pipe. Every row
        /// repeats the same account name and SID next to one SPN, so three SPNs give three rows
        /// that differ only in the first column.
        /// </summary>
        public void GetRequiredSPNs()
        {
            // One record object is reused for every row; its values are overwritten and sent again
            // for each SPN.
            var record = new SqlDataRecord(
                new SqlMetaData("RequiredSPN", SqlDbType.NVarChar, 512),
                new SqlMetaData("AccountName", SqlDbType.NVarChar, 512),
                new SqlMetaData("AccountSid", SqlDbType.VarBinary, 85));

            SqlContext.Pipe.SendResultsStart(record);

            // A null list, left by a failed Initialize, gives the caller the column header with no
            // rows instead of an exception.
            foreach (var spn in m_requiredSPNs ?? new List<string>())
            {
                record.SetString(0, spn);
                record.SetString(1, m_serviceAccountName);
                record.SetBytes(2, 0, m_serviceAccountSid, 0, m_serviceAccountSid.Length);
                SqlContext.Pipe.SendResultsRow(record);
            }

            SqlContext.Pipe.SendResultsEnd();
        }

        /// <summary>
        /// A machine identity, such as Local System or an NT SERVICE\MSSQL... account, is replaced
        /// by the name of the computer's own account. Any other identity, for example
        /// DOMAIN\sqlsvc, is returned unchanged.
        /// </summary>
        private static string GetServiceAccountName(WindowsIdentity serviceIdentity)
        {
            // If the SQL Server is running in the SYSTEM account,
            // the computer object name is registered in the domain as the SPN.
            if (IsSystemAccount(serviceIdentity))
            {
                // On a machine named SRV01 this gives "SRV01$", the SAM name of the computer
                // account.
                var samAccountName = string.Format("{0}$", Environment.MachineName); 
                string computerAccountName;
                // If the computer account cannot be resolved, the identity's own name is used, so
                // this method always returns a name.
                if (GetComputerAccountName(samAccountName, out computerAccountName))
                    return computerAccountName;
                else
                    return serviceIdentity.Name;
            }

            // else, the service identity account is the SPN.
            return serviceIdentity.Name;
        }

        /// <summary>
        /// Round-trips the SAM name through its SID so that the name comes back in domain-qualified
        /// DOMAIN\SRV01$ form. Returns false and leaves the out value null on a mapping or system
        /// failure, after writing a trace message.
        /// </summary>
        private static bool GetComputerAccountName(string samAccountName, out string computerAccountName)
        {
            computerAccountName = null;

            bool success = false;

            try
            {
                var ntAccount = new NTAccount(samAccountName);
                var securityIdentifier = ntAccount.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
                // The reverse translation supplies the domain prefix that the bare SAM name passed
                // in does not have.
                var resultntAccount = securityIdentifier.Translate(typeof(NTAccount)) as NTAccount;

                computerAccountName = resultntAccount.Value;

                success = true;
            }
            catch (IdentityNotMappedException ex)
            {
                success = false;

                // Normally this should not happen.
                using (var trace = new SqlConnection("context connection=true"))
                {
                    trace.Trace("Failed in finding the computer object from the SAM account name {0}: {1}", samAccountName, ex.Message);
                }                
            }
            catch (SystemException ex)
            {
                // IdentityNotMappedException is itself a SystemException, so it must be caught
                // first; every other Translate failure lands here and is handled the same way.
                success = false;

                using (var trace = new SqlConnection("context connection=true"))
                {
                    trace.Trace("Failed in finding the computer object from the SAM account name {0}: {1}", samAccountName, ex.Message);
                }     
            }

            return success;
        }

        /// <summary>
        /// Translate throws when the name does not map to a SID; Initialize catches that, which
        /// leaves this field and every later one unset.
        /// </summary>
        private static byte[] GetServiceAccountSid(string serviceAccountName)
        {
            var ntAccount = new NTAccount(serviceAccountName);
            var securityIdentifier = ntAccount.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;

            // The buffer is sized from BinaryLength so that GetBinaryForm fills it exactly from
            // offset 0.
            var sid = new byte[securityIdentifier.BinaryLength];
            securityIdentifier.GetBinaryForm(sid, 0);

            return sid;
        }

        /// <summary>
        /// Resolves the full SID a second time and keeps only its domain part; Initialize converts
        /// that part to bytes when it is not null.
        /// </summary>
        private static SecurityIdentifier GetServiceAccountDomainSid(string serviceAccountName)
        {
            var ntAccount = new NTAccount(serviceAccountName);
            var securityIdentifier = (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));

            // NOTE: AccountDomainSid may be null for an account in a workgroup.
            return securityIdentifier.AccountDomainSid;
        }

        /// <summary>
        /// Returns the instance's TCP port text. A dynamic port takes priority over a static one,
        /// and empty or "0" counts as not set. For example, TcpDynamicPorts "0" with TcpPort "1433"
        /// gives "1433", and neither set gives an empty string. The text may hold several
        /// comma-separated ports, which GetRequiredSPNs splits.
        /// </summary>
        private static string GetListenPort(string serverVersion, string serviceName)
        {
            string listenPort = string.Empty;

            string instanceId = string.Empty;
            using (var instanceNamesKey = Registry.LocalMachine.OpenSubKey(SQLSERVER_INSTANCENAMES_REGISTRYPATH))
            {
                // serviceName comes from @@SERVICENAME. If the key has no value for it, instanceId
                // stays empty, the TCP key is not opened and the method returns an empty string.
                instanceId = (string)instanceNamesKey.GetValue(serviceName) ?? string.Empty;
            }

            // For default instance, the instance ID is MSSQL.1
            if (!string.IsNullOrEmpty(instanceId))
            {
                string instanceTCPRegistryPath = string.Format(CultureInfo.InvariantCulture, SQLSERVER_INSTANCETCP_REGISTRYPATH_FORMAT, instanceId);
                using (var instanceTCPKey = Registry.LocalMachine.OpenSubKey(instanceTCPRegistryPath))
                {
                    // If dynamic port is enabled, it takes the precedence.
                    var dynamicPort = (string)instanceTCPKey.GetValue("TcpDynamicPorts") ?? string.Empty;
                    var fixedPort = (string)instanceTCPKey.GetValue("TcpPort") ?? string.Empty;

                    // We only the port if dynamic port is enabled.
                    if (!string.IsNullOrEmpty(dynamicPort) && dynamicPort != "0")
                    {
                        listenPort = dynamicPort;
                    }
                    else if (!string.IsNullOrEmpty(fixedPort) && fixedPort != "0")
                    {
                        listenPort = fixedPort;
                    }
                }
            }

            return listenPort;
        }

        /// <summary>
        /// Returns true for Local Service, Local System, Network Service and any identity whose
        /// name starts with NT SERVICE\MSSQL (case-insensitive); every other account returns false.
        /// </summary>
        private static bool IsSystemAccount(WindowsIdentity accountIdentity)
        {
            var securityIdentifier = accountIdentity.User;

            // Compare with Local Service SID
            if (securityIdentifier.IsWellKnown(WellKnownSidType.LocalServiceSid))
                return true;

            // Compare with Local System SID
            // S-1-5-18
            if (securityIdentifier.IsWellKnown(WellKnownSidType.LocalSystemSid))
                return true;

            // Compare with Network Service SID
            // S-1-5-20
            if (securityIdentifier.IsWellKnown(WellKnownSidType.NetworkServiceSid))
                return true;

            // NT SERVICE\MSSQL$SQL2012ENT (publi SQL Server 2012 Enterprise)
            // NT SERVICE\MSSQL$TEST2008R2 (public SQL Server 2008 R2)
            // NT SERVICE\MSSQLSERVER (default instance)
            if (accountIdentity.Name.StartsWith(@"NT SERVICE\MSSQL", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// A name that starts with this machine's name and a backslash, such as SRV01\sqluser,
        /// counts as local; the comparison is case-sensitive.
        /// </summary>
        private static bool IsLocalAccount(string accountName)
        {
            return accountName.StartsWith(Environment.MachineName + @"\");
        }

        /// <summary>
        /// Returns an empty list unless the account is a domain account. On a cluster, a port-less
        /// MSSQLSvc/host SPN is added first, then one SPN is added per listed port. For example,
        /// host "sql.example" and ports "1433, 1434" give MSSQLSvc/sql.example:1433 and
        /// MSSQLSvc/sql.example:1434.
        /// </summary>
        private static IList<string> GetRequiredSPNs(bool runInDomainAccount, string serverName, string instanceName, string instancePort, bool runInCluster)
        {
            var requiredSpns = new List<string>();

            if (runInDomainAccount)
            {
                if (runInCluster)
                {
                    // Without MSSQL.1\ prefix, this SPN is for the default (or first) instance on this server.
                    string serverSpn = "MSSQLSvc/" + serverName;
                    requiredSpns.Add(serverSpn);
                }

                // If the server is listening on multiple ports, all port numbers must be listed. For more information, see SQL Server multi-instance and listening on multiple ports.
                // http://support.microsoft.com/kb/913945
                // http://msdn.microsoft.com/en-us/library/ms191153.aspx
                // http://blogs.msdn.com/b/psssql/archive/2007/02/21/sql-server-2005-setspn-syntax-error-in-use-of-asterisk.aspx
                // Since SQL Server 2005, TCP dynamic ports is the default.
                var listenPorts = instancePort.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var listenPort in listenPorts)
                {
                    // NOTE: The Authenticating Proxy must always request a ticket by the FQDN version of the SPN.
                    string instanceSpn = "MSSQLSvc/" + serverName + ":" + listenPort.Trim();
                    requiredSpns.Add(instanceSpn);
                }
            }

            return requiredSpns;
        }

        /// <summary>
        /// The steps depend on each other in order: the account name feeds both SID lookups, the
        /// server properties give the machine and service names, those names give the host name and
        /// port, and everything together gives the SPN list. Each step writes its result to the
        /// trace.
        /// </summary>
        private void Initialize()
        {
            try
            {
                using (var traceConnection = new SqlConnection("context connection=true"))
                {
                    // The context connection has to be open before the query command and the Trace
                    // calls can run on it.
                    traceConnection.Open();

                    traceConnection.Trace("Initializing SqlInstance...");

                    // Get service account name
                    var serviceAccount = SqlContext.WindowsIdentity;
                    m_serviceAccountName = GetServiceAccountName(serviceAccount);
                    traceConnection.Trace("serviceAccountDomainName: {0}", m_serviceAccountName);

                    // Get service account SID
                    m_serviceAccountSid = GetServiceAccountSid(m_serviceAccountName);
                    traceConnection.Trace("m_serviceAccountSid: {0}", BitConverter.ToString(m_serviceAccountSid));

                    var serviceAccountDomainSid = GetServiceAccountDomainSid(m_serviceAccountName);
                    traceConnection.Trace("serviceAccountDomainSid: {0}", serviceAccountDomainSid == null ? "null" : serviceAccountDomainSid.Value);
                    if (serviceAccountDomainSid != null)
                    {
                        m_serviceAccountDomainSid = new byte[serviceAccountDomainSid.BinaryLength];
                        serviceAccountDomainSid.GetBinaryForm(m_serviceAccountDomainSid, 0);
                    }

                    var runInSystemAccount = IsSystemAccount(serviceAccount);
                    // Holds the raw identity name rather than the resolved computer account, so
                    // the local-account test looks at the real service identity.
                    var runInComputerAccount = serviceAccount.Name;

                    var getInstanceInfoCommandText = new System.Text.StringBuilder();
                    // The batch returns every value as an output parameter, so it needs only
                    // ExecuteNonQuery and sends no result set to the caller.
                    getInstanceInfoCommandText.AppendLine("SELECT @isClustered = CAST(SERVERPROPERTY('IsClustered') AS bit),");
                    getInstanceInfoCommandText.AppendLine("@machineName = CAST(SERVERPROPERTY('MachineName') AS nvarchar),");
                    // ISNULL turns the default instance's NULL InstanceName into an empty string,
                    // so the string cast below does not meet DBNull.
                    getInstanceInfoCommandText.AppendLine("@instanceName = CAST(ISNULL(SERVERPROPERTY('InstanceName'), '') AS nvarchar),");
                    getInstanceInfoCommandText.AppendLine("@serviceName = @@SERVICENAME,");
                    getInstanceInfoCommandText.AppendLine("@serverVersion = CAST(SERVERPROPERTY('ProductVersion') AS nvarchar)");
                    string getInstanceInfoCommand =  getInstanceInfoCommandText.ToString();

                    bool runInCluster;
                    string machineName;
                    string instanceName;
                    string serviceName;
                    string serverVersion;

                    using (var getInstanceInfoCmd = SqlHelper.CreateCommand(traceConnection, getInstanceInfoCommand))
                    {
                        getInstanceInfoCmd.Parameters.Add(new SqlParameter("@isClustered", SqlDbType.Bit) { Direction = ParameterDirection.Output });
                        getInstanceInfoCmd.Parameters.Add(new SqlParameter("@machineName", SqlDbType.NVarChar) { Direction = ParameterDirection.Output, Size = 128 });
                        getInstanceInfoCmd.Parameters.Add(new SqlParameter("@instanceName", SqlDbType.NVarChar) { Direction = ParameterDirection.Output, Size = 128 });
                        getInstanceInfoCmd.Parameters.Add(new SqlParameter("@serviceName", SqlDbType.NVarChar) { Direction = ParameterDirection.Output, Size = 128 });
                        getInstanceInfoCmd.Parameters.Add(new SqlParameter("@serverVersion", SqlDbType.NVarChar) { Direction = ParameterDirection.Output, Size = 128 });
                        getInstanceInfoCmd.ExecuteNonQuery();

                        runInCluster = (bool)getInstanceInfoCmd.Parameters["@isClustered"].Value;
                        machineName = (string)getInstanceInfoCmd.Parameters["@machineName"].Value;
                        instanceName = (string)getInstanceInfoCmd.Parameters["@instanceName"].Value;
                        serviceName = (string)getInstanceInfoCmd.Parameters["@serviceName"].Value;
                        serverVersion = (string)getInstanceInfoCmd.Parameters["@serverVersion"].Value;
                    }
                    
                    traceConnection.Trace("runInCluster: {0}", runInCluster);
                    traceConnection.Trace("machineName: {0}", machineName);
                    traceConnection.Trace("instanceName: {0}", instanceName);
                    traceConnection.Trace("serviceName: {0}", serviceName);
                    traceConnection.Trace("serverVersion: {0}", serverVersion);

                    // SPNs are built from the DNS host name returned for the server's machine
                    // name. A lookup failure throws, and the catch below then leaves
                    // m_requiredSPNs null.
                    var machineFqdnName = System.Net.Dns.GetHostEntry(machineName).HostName;
                    traceConnection.Trace("machineFqdnName: {0}", machineFqdnName);

                    var listenPort = GetListenPort(serverVersion, serviceName);
                    traceConnection.Trace("listenPort: {0}", listenPort);

                    // Check if a domain account is specified.
                    var runInDomainAccount = !runInSystemAccount && !IsLocalAccount(runInComputerAccount);
                    traceConnection.Trace("runInDomainAccount: {0}", runInDomainAccount);

                    m_requiredSPNs = GetRequiredSPNs(runInDomainAccount, machineFqdnName, instanceName, listenPort, runInCluster);
                    // Copies the list into an array so it can be passed to string.Join for the
                    // trace line.
                    var requiredSPNArray = new string[m_requiredSPNs.Count];
                    m_requiredSPNs.CopyTo(requiredSPNArray, 0);
                    traceConnection.Trace("requiredSPNs: {0}", string.Join(", ", requiredSPNArray));
                }
            }
            catch (Exception ex)
            {
                // A failure at any step is only written to the trace, so the singleton is still
                // created with whatever fields were set before the failure.
                using (var trace = new SqlConnection("context connection=true"))
                {
                    trace.Trace("Error occurred in initializing SqlInstance: {0}", ex.Message);
                }
            }
        }
    }
}
