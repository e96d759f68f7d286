/*
 * Runs as a Windows service and, when RunDiag is called under the LocalSystem account, writes a
 * plain-text report on the audit agent's state to a TextWriter. RunDiag installs the error
 * handlers and a mail-slot trace listener, picks the writer and calls Run. Run connects an AD
 * Provider to the machine's domain and reports, in order: agent service and port details, offline
 * storage and disk, the machine's network identity, every installation found in the directory, and
 * then the machine's own installation. When that installation is in sync, RunConnectingTest picks
 * the best collector database and opens an authenticated TCP connection to each distinct collector
 * host. Every line of the report goes through LogMsgAndWrite, so it reaches both the writer and
 * the verbose log.
 */
using Zalmevik.Cfw;
using Zalmevik.Cfw.Core.NamedPipe;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAudit.AuditDatabase;
using Zalmevik.DirectAudit.Common.Logic;
using Zalmevik.DirectAudit.Common.Logic.Api.AD;
using Zalmevik.DirectAudit.Configuration.Logic;
using Zalmevik.DirectAudit.Configuration.Properties;
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AD = Zalmevik.DirectAudit.Common.Logic.Api.AD;

namespace Zalmevik.DirectAudit.Configuration
{
    /// <summary>
    /// Holds the service entry point and the diagnostic routines, which share no state apart from
    /// the writer passed between them.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(String[] args)
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new DiagnosticsService()
            };

            // ServiceBase.Run blocks until the service is stopped, so Main returns only after
            // that.
            ServiceBase.Run(ServicesToRun);
        }

        /// <summary>
        /// Does nothing unless the process identity is LocalSystem. Only the three exception types
        /// caught below are logged and absorbed; any other exception leaves this method.
        /// </summary>
        public static void RunDiag(string[] args)
        {
            try
            {
                // The handlers and listener are registered on every call, so calling this method
                // twice adds a second listener and makes each log line appear twice.
                Application.ThreadException += Application_ThreadException;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException; 
                var local = new MailSlotTraceListener("Agent diagnostics", "ZALMEVIK_DIRECTAUDIT");
                Log.Listeners.Add(local);
                Log.LoggingLevel = AgentSettings.LoggingLevel;

                Arguments arguments = new Arguments(args, null);

                // need to be local system
                if (WindowsIdentity.GetCurrent().IsSystem)
                {
                    // Without a "debug" argument the report goes over the named pipe to an outside
                    // client. With it, the report goes to a GlobalDebugWriter, which the using
                    // block disposes after Run has already closed it.
                    if (arguments["debug"] == null)
                    {
                        Run(new DiagnosticWriter());
                    }
                    else
                    {
                        using (var debug = new GlobalDebugWriter())
                        {
                            Run(debug);
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Error("No permission to run agent diagnose:\n{0}", ex);
            }
            catch (NamedPipeIOException ex)
            {
                Log.Error("Communicate with collector configuration error: {0}", ex);
            }
            catch (System.TimeoutException ex)
            {
                Log.Error("Connect to name pipe server time out :{0}", ex);
            }
        }

        /// <summary>
        /// Logs unhandled Windows Forms thread exceptions. A null exception is skipped.
        /// </summary>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            if (e.Exception != null)
                Log.Error("Application Thread Exception :{0}", e.Exception);
        }

        /// <summary>
        /// ExceptionObject is typed as object and need not be an Exception; anything else is
        /// silently ignored.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
                Log.Error("Unhandle exception :{0}", ex);
        }

        /// <summary>
        /// Writes to the writer first and then logs, so a failing writer stops the line from being
        /// logged too.
        /// </summary>
        private static void LogMsgAndWrite(TextWriter textWriter, string msg)
        {
            textWriter.WriteLine(msg);
            Log.Verbose("{0}", msg);
        }

        /// <summary>
        /// Order matters: the provider must be connected before FindInstallations, FindCollectors
        /// and ComputerObject are used, and the configured installation is resolved once up front
        /// so the agent section and the final section report the same object. Ends by closing the
        /// writer.
        /// </summary>
        private static void Run(TextWriter textWriter)
        {
            Diagnose diag = new Diagnose(DiagnoseType.AgentConnection);
            
            AD.Provider provider = new Provider();
            provider.Connect(SystemInfo.GetDomainName());

            Guid installationId = AgentSettings.InstallationId;
            string securedInstallation = AgentSettings.SecuredInstallation;
            Installation customerObject = AD.Installation.GetConfiguredInstallation(installationId, securedInstallation);

            LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_AGENT_CONNECTION_STATUS, diag.CurrentServiceStatus));

            // Agent state, ports, installation and collector settings are reported only while the
            // agent service can be reached. Storage, disk, network and directory details follow in
            // every case.
            if (diag.CanConnectToService)
            {
                LogMsgAndWrite(textWriter, string.Format(Resources.DIAGNOSE_AGENT_STATUS, AgentSettings.CurrentState.EnumToString()));
                Process[] dzAgentProcess = Process.GetProcessesByName(AgentSettings.DZAgentProcessName);
                LogMsgAndWrite(textWriter, string.Format(Resources.DIAGNOSE_DZAGENT_STAUS, (dzAgentProcess.Length == 0 ? Resources.DIAGNOSE_NOTRUNNING : Resources.DIAGNOSE_RUNNING)));
                LogMsgAndWrite(textWriter, string.Format(Resources.DIAGNOSE_AGENT_PORT_WASH_MODULE, AgentSettings.CurrentWashPort));
                LogMsgAndWrite(textWriter, string.Format(Resources.DIAGNOSE_AGENT_PORT_AUDIT_TRAIL_MODULE, AgentSettings.CurrentPort));
                // "Not configured" applies only when both the Group Policy value and the local
                // installation ID are empty. If either one is set but no installation was
                // resolved, the output is "not found".
                if (String.IsNullOrEmpty(securedInstallation) && installationId == Guid.Empty)
                    LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_AGENT_CURRENT_INSTALLATION,
                        Resources.DIAGNOSE_NOT_CONFIGURED));
                else
                {
                    // The GP-or-local label comes from AgentSettings.CurrentInstallationSecured,
                    // not from the securedInstallation value read above. The later summary uses
                    // that value instead, so the two labels can differ.
                    if (customerObject != null)
                        if (AgentSettings.CurrentInstallationSecured)
                            LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_AGENT_CURRENT_INSTALLATION,
                                string.Format(CultureInfo.CurrentCulture, "{0} {1}", AgentSettings.CurrentInstallation, Resources.DIAGNOSE_INSTALLATION_GP)));
                        else
                            LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_AGENT_CURRENT_INSTALLATION,
                                string.Format(CultureInfo.CurrentCulture, "{0} {1}", AgentSettings.CurrentInstallation, Resources.DIAGNOSE_INSTALLATION_LOCALLY_CONFIGURED)));
                    else
                        LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_AGENT_CURRENT_INSTALLATION,
                                Resources.DIAGNOSE_NOT_FOUND));
                }
                LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_AGENT_CURRENT_COLLECTOR_DATABASE, AgentSettings.CurrentAuditStore));
                LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_AGENT_CURRENT_COLLECTOR, AgentSettings.CurrentCollector));
            }

            LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_AGENT_OFFLINE_DATABASE_SIZE, Diagnose.OffLineStorageSize));
            LogMsgAndWrite(textWriter, Resources.DIAGNOSE_AGENT_GET_OFFLINE_DBINFO);
            LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_SIZE_ON_DISK, Diagnose.GetDriverClusterValue(AgentSettings.SpoolDir)));
            LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_DISK_INFO, Diagnose.GetDriverInfo(AgentSettings.SpoolDir)));
            if (Diagnose.DriveOverFreeSpaceThreshold)
                LogMsgAndWrite(textWriter, Resources.DIAGNOSE_OVER_DISK_THRESHOLD);

            LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_MACHINE_IP, Diagnose.CurrentMachineIP));
            LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_MACHINE_JOINTO, Diagnose.CurrentDomain));

            AdSite site = AdSite.GetCurrent();
            // A machine with no AD site gets an empty site name rather than a failure.
            LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_MACHINE_IN_SITE, site == null ? string.Empty : site.ToString()));

            LogMsgAndWrite(textWriter, Resources.DIAGNOSE_INSTALLATION_TITLE);
            // Each installation is looked up again by its Id to find every directory object that
            // shares it. For example, if Id X is published in two containers, the name is written
            // as "Name (multiple location)" and both objects are listed beneath it.
            foreach (var ins in provider.FindInstallations())
            {
                List<Installation> instalations = new List<Installation>(provider.FindInstallations(ins.Id));
                string instalationName = ins.Name;
                if (instalations.Count > 1)
                {
                    instalationName = string.Format(CultureInfo.CurrentCulture, "{0} ({1})", instalationName, Resources.DIAGNOSE_MULTIPLE_LOCATION);
                }
                LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_INSTALLATION_NAME, instalationName));
                foreach (var item in instalations)
                {
                    LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_AD_OBJECT, item.Location));
                    LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_OBJECT_GUID, new object[] {item.ObjectGuid.ToString()}));
                    LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_INSTALLATION_ID, item.Id.ToString()));

                    LogMsgAndWrite(textWriter, Resources.DIAGNOSE_COLLECTOR_DATABASES_TITLE);
                    foreach (var auditDatabase in item.AuditDatabases)
                    {
                        LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_COLLECTOR_DATABASE_NAME, auditDatabase.Name));
                        LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_COLLECTOR_SITES, Diagnose.CombineSites(auditDatabase.ADSites)));
                        LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_COLLECTOR_SUBNETS, Diagnose.CombineSites(auditDatabase.Subnets)));
                        LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_TRUSTEDAGENTS, Diagnose.CombineTrustedComputer(auditDatabase.TrustedAgents)));
                        LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_TRUSTEDCOLLECTOR, Diagnose.CombineTrustedComputer(auditDatabase.TrustedCollectors)));

                        LogMsgAndWrite(textWriter, Resources.DIAGNOSE_COLLECTOR_DATABASE_TITLE);
                        LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_AGENT_DATASOURCE, auditDatabase.ServerName));
                        LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_AGENT_INITIAL_CATALOG, auditDatabase.DatabaseName));
                        LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_AGENT_ADDITIONAL_CONNECTION_PARAMETERS, 
                            !String.IsNullOrEmpty(auditDatabase.AdditionalConnectionParameters) ? auditDatabase.AdditionalConnectionParameters : "Additional Connection Parameters=<none>"));
                    }
                }
            }

            if (customerObject != null)
            {
                string installationSource = string.Empty;
                // A Group Policy value takes precedence: when both it and a local ID are set, the
                // GP label is shown. If neither is set the label is empty.
                if (!String.IsNullOrEmpty(securedInstallation))
                    installationSource = Resources.DIAGNOSE_INSTALLATION_GP;
                else if (installationId != Guid.Empty)
                    installationSource = Resources.DIAGNOSE_INSTALLATION_LOCALLY_CONFIGURED;
                LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_MACHINE_INSTALLATION,
                    string.Format(CultureInfo.CurrentCulture, "{0} {1}", customerObject.Name, installationSource)));

                // The connection test runs only when CheckInstallationInSyncByInstallationId
                // confirms the configured installation. Otherwise a publication problem is
                // reported and no collector is contacted.
                if (Diagnose.CheckInstallationInSyncByInstallationId(provider, customerObject.Id))
                    RunConnectingTest(provider, customerObject, textWriter);
                else
                    LogMsgAndWrite(textWriter, Resources.DIAGNOSE_INSTALLATION_PUBLICATION_PROBLEM);
            }
            else
                LogMsgAndWrite(textWriter, Resources.DIAGNOSE_MACHINE_INSTALLATION_NOT_FOUND);

            // Writes a blank separator line; through DiagnosticWriter this still sends a buffer
            // holding "\n".
            LogMsgAndWrite(textWriter, string.Empty);

            LogMsgAndWrite(textWriter, Resources.DIAGNOSE_DONE);

            // For DiagnosticWriter, Close closes the pipe connection, so nothing may be written
            // after Run returns.
            textWriter.Close();
        }

        /// <summary>
        /// Returns a report string and never throws. The result starts as the error resource, which
        /// is used as a format string with the exception message as {0}. It is replaced by the
        /// success resource only once authentication completes.
        /// </summary>
        private static string TryConnectToCollector(string host, int portNumber, string servicePrincipalName)
        {
            string result = Resources.DIAGNOSE_TEST_CONNECT_ERROR;
            TcpClient client = new TcpClient();

            try
            {
                client.Connect(host, portNumber);
                NetworkStream networkStream = client.GetStream();
                // The read timeout is set before the handshake, so a collector that accepts the
                // TCP connection but never answers fails after AgentSettings.ReadTimeout instead
                // of blocking the report.
                networkStream.ReadTimeout = (int)AgentSettings.ReadTimeout.TotalMilliseconds;

                SecureStream secureStream = new SecureStream(networkStream, false);
                // Requests both confidentiality and integrity under the collector's principal
                // name. Reaching the next line means authentication succeeded, not just the TCP
                // connect.
                secureStream.AuthenticateAsClient(servicePrincipalName,
                               SecureStream.Options.ConfidentialMASK | SecureStream.Options.IntegrityMASK);
                result = Resources.DIAGNOSE_TEST_CONNECT_SUCCESS;
            }
            catch (Exception ex)
            {
                result = string.Format(CultureInfo.CurrentCulture, result, ex.Message);
            }

            // The client is closed only if it connected. A failed Connect leaves it unclosed.
            if (client.Connected)
                client.Close();

            return result;
        }

        /// <summary>
        /// Reports how the collector database was chosen, whether this computer is trusted by it,
        /// and the collectors that serve it, then tests a connection to each distinct collector
        /// host. Returns after one message if no database is found.
        /// </summary>
        private static void RunConnectingTest(Provider provider, Installation customerObject, TextWriter textWriter)
        {
            bool subnetMatched = false;
            AD.AuditDatabase ad = Diagnose.GetBestAuditDatabase(customerObject, out subnetMatched);
            if (ad != null)
            {
                // subnetMatched comes back from GetBestAuditDatabase. Without a subnet match, the
                // message names the current site, or says the database was picked from any site
                // when the machine has none.
                if (subnetMatched)
                {
                    LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_COLLECTOR_DATABASE_FOUND_BY_SUBNET,
                        ad.Name));
                }
                else
                {
                    AdSite currentSite = AdSite.GetCurrent();
                    if (currentSite != null)
                        LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_COLLECTOR_DATABASE_FOUND_BY_SITE,
                            ad.Name, currentSite));
                    else
                        LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_COLLECTOR_DATABASE_FOUND_ANY_SITES,
                           ad.Name));

                }

                // A missing or untrusted computer object is reported but does not stop the
                // collector listing or the connection attempts.
                DirectoryObject computerObject = provider.ComputerObject;
                if (computerObject == null)
                {
                    LogMsgAndWrite(textWriter, String.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_AGENT_NOT_FOUND));
                }
                else if (!ad.IsTrustedAgent(computerObject))
                    LogMsgAndWrite(textWriter, String.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_AGENT_NOT_TRUSTED, computerObject.CanonicalName));
                LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_COLLECTOR_SERVICING_DATABASE,
                    ad.Name));

                // Keyed by host name, so only the first collector found on each host is kept. For
                // example, collectors on host "h" at ports 1 and 2 are both listed, but only port
                // 1 is tried.
                Dictionary<string, Collector> collectorsInServicingDatabase = new Dictionary<string, Collector>();

                foreach (var collector in provider.FindCollectors(ad.Guid))
                {
                    string hostName = collector.HostName;
                    // Trust is checked against the collector object's parent in the directory. An
                    // empty string means trusted, so no marker is appended.
                    string trustedString = ad.IsTrustedCollector(collector.DirectoryObject.Parent) ? string.Empty : Resources.DIAGNOSE_COLLECTOR_UNTRUSTED;
                    LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_COLLECTOR_NAME,
                       hostName, trustedString));

                    LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_COLLECTOR_PORT_INFO,
                        collector.PortNumber));

                    LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_COLLECTOR_HOST_INFO, collector.PrincipalName));
                    if (!collectorsInServicingDatabase.ContainsKey(hostName))
                    {
                        collectorsInServicingDatabase.Add(hostName, collector);
                    }
                }

                if (collectorsInServicingDatabase.Count > 0)
                {
                    LogMsgAndWrite(textWriter, Resources.DIAGNOSE_ATTEMPTING_TO_CONNECT);

                    // Each connection attempt runs synchronously inside the format call, so every
                    // host can add up to one connect and read timeout to the report's run time.
                    foreach (var item in collectorsInServicingDatabase.Keys)
                    {
                        Collector c = collectorsInServicingDatabase[item];
                        string trustedString = ad.IsTrustedCollector(c.DirectoryObject.Parent) ? string.Empty : Resources.DIAGNOSE_COLLECTOR_UNTRUSTED;

                        LogMsgAndWrite(textWriter, string.Format(CultureInfo.CurrentCulture, Resources.DIAGNOSE_ATTEMPTING_TO_CONNECT_INFO,
                            item, trustedString, c.PortNumber, TryConnectToCollector(item, c.PortNumber, c.PrincipalName)));
                    }
                }
                else
                {
                    LogMsgAndWrite(textWriter, Resources.DIAGNOSE_COLLECTOR_NOD_FOUND);
                }
            }
            else
            {
                LogMsgAndWrite(textWriter, Resources.DIAGNOSE_NO_COLLECTOR_DATABASE_FOUND);
            }
        }

        /// <summary>
        /// Writer which forwards all content to a client outside of the service.
        /// </summary>
        public class DiagnosticWriter : TextWriter
        {
            /// <summary>
            /// Created with the writer, while the constructor opens the connection. If the pipe
            /// cannot be reached, constructing the writer fails and Run is never entered.
            /// </summary>
            private readonly ClientPipeConnection m_client = new ClientPipeConnection(Resources.DIAGNOSE_PIPE_NAME_AGENT);

            public DiagnosticWriter()
            {
                this.m_client.Connect();
            }

            /// <summary>
            /// Text whose UTF-8 encoding is 4096 bytes or less goes in one iteration. Longer text
            /// is cut into pieces of at most 1024 chars, and 1024 chars encode to at most 4096
            /// bytes. For example, 3000 two-byte chars (6000 bytes) go as pieces of 1024, 1024 and
            /// 952 chars. An empty string sends one zero-filled buffer, and null throws from
            /// GetByteCount.
            /// </summary>
            public override void Write(string value)
            {
                int start = 0;
                do
                {
                    // allow enough for the header and data
                    byte[] data = new byte[4096];
                    // Text whose encoding fits one buffer goes in one piece; longer text is sent in
                    // pieces whose encoding always fits one buffer, without splitting a surrogate pair.
                    int count = Encoding.UTF8.GetByteCount(value) <= data.Length ? value.Length : Math.Min(value.Length - start, data.Length / 4);
                    // If a piece would end on a high surrogate with more text after it, the piece
                    // is cut one char short so the pair is encoded together in the next piece.
                    if (count > 1 && start + count < value.Length && Char.IsHighSurrogate(value[start + count - 1]))
                        count--;
                    // Every piece sends the whole 4096-byte buffer. Bytes after the encoded text stay
                    // zero.
                    Encoding.UTF8.GetBytes(value, start, count, data, 0);

                    // A fresh buffer is allocated on each iteration, so no bytes from an earlier
                    // piece remain in it.
                    this.m_client.WriteBytes(data);
                    start += count;
                } while (start < value.Length);
            }

            public override void WriteLine(string value)
            {
                // Appends "\n" rather than Environment.NewLine, so lines end the same way for the
                // pipe client on every platform.
                Write(value + "\n");
            }

            public override void WriteLine()
            {
                Write("\n");
            }

            /// <summary>
            /// Reports UTF-8 to match the bytes that Write actually sends.
            /// </summary>
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }

            /// <summary>
            /// Closes only the pipe connection. Base TextWriter cleanup is not called.
            /// </summary>
            public override void Close()
            {
                this.m_client.Close();
            }
        }
    }
}
