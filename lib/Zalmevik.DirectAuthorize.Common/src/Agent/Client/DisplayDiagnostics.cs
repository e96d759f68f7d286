using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// Prints the diagnostics of the agent (the values of its GetDiagnostics reply): general
    /// information, logon information, sessions with their desktops, directory bindings and MFA.
    /// </summary>
    public class DisplayDiagnostics
    {
        /// <summary>
        /// The width of the label column for every Value line.
        /// </summary>
        private const int PadLength = 24;

        private readonly ConsoleWriter m_output;

        public DisplayDiagnostics(TextWriter writer)
        {
            m_output = new ConsoleWriter(writer, 80, 3);
        }

        /// <summary>
        /// A null list prints "None" instead of throwing. Null mfaInfo also prints "None", but it
        /// ends the output, so MFA must stay the last section.
        /// </summary>
        public void Display(string version, string computer, string joinedDomain, string zoneCanonicalName, AgentState state, DateTime currentUtcTime, List<LogonInfoDiagnostics> logonInfo, List<SessionDiagnostics> sessions, BindingDiagnostics bindingInfo, TimeSpan refreshDeviation, MfaDiagnostics mfaInfo)
        {
            m_output.WriteLine("General Information:");
            Value(1, "Product", version);
            Value(1, "Computer", computer);
            Value(1, "Domain", joinedDomain);
            Value(1, "Zone", zoneCanonicalName);
            Value(1, "Agent State", state);
            // Shown in the local time of the machine running this, with milliseconds, e.g.
            // "2000-01-31 13:05:09.250".
            Value(1, "Time", currentUtcTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff"));
            Value(1, "Refresh Deviation", refreshDeviation);

            m_output.WriteLine();
            m_output.WriteLine("Logon Information:");
            // A null list is treated as empty, so foreach does not throw.
            foreach (var info in logonInfo ?? new List<LogonInfoDiagnostics>())
            {
                m_output.WriteLine(1, "Logon {0}:", info.DzLogonId);
                Value(2, "Logon GUID", info.LogonGuid);
                Value(2, "Base Logon ID", info.BaseLogonId);
                Value(2, "Base User", info.BaseSamName);
                Value(2, "Run As", info.ElevatedAccount);
                Value(2, "Role", info.RoleReference);
                Value(2, "Network Roles", List(info.NetworkRoleReferences));
                Value(2, "Audit", ConsoleWriter.GetYesNo(info.ShouldAudit));
            }
            // Prints "None" only when there was nothing to list.
            None(logonInfo);

            m_output.WriteLine();
            m_output.WriteLine("Sessions:");
            foreach (var session in sessions ?? new List<SessionDiagnostics>())
            {
                m_output.WriteLine(1, "Session ID {0}:", session.SessionId);
                Value(2, "User", session.SamName);
                Value(2, "Logon Type", session.LogonType);
                Value(2, "Always Audit", ConsoleWriter.GetYesNo(session.AlwaysAudit));
                foreach (var desktop in session.DesktopList ?? new List<DesktopDiagnostics>())
                {
                    m_output.WriteLine(2, "Desktop {0}:", desktop.DesktopName);
                    Value(3, "Desktop GUID", desktop.DesktopGuid);
                    Value(3, "Role", desktop.RoleReference);
                    Value(3, "Network Roles", List(desktop.NetworkRoleReferences));
                    Value(3, "Logon", desktop.DzLogonId);
                    Value(3, "Always Audit", ConsoleWriter.GetYesNo(desktop.AlwaysAudit));
                    Value(3, "Audit Now", ConsoleWriter.GetYesNo(desktop.AuditNow));
                    Value(3, "With UAC", ConsoleWriter.GetYesNo(desktop.WithUAC));
                    Value(3, "Map Network Drive", ConsoleWriter.GetYesNo(desktop.MapNetworkDrive));
                }
            }
            None(sessions);

            m_output.WriteLine();
            m_output.WriteLine("Directory Bindings:");
            // A null bindingInfo leaves forests null, which then prints "None".
            var forests = bindingInfo == null ? null : bindingInfo.ForestDiagnostics;
            foreach (var forest in forests ?? new List<ForestDiagnostics>())
            {
                m_output.WriteLine(1, "Forest {0}: {1}", forest.ForestName, Connected(forest.IsConnected));
                foreach (var domain in forest.DomainDiagnostics ?? new List<DomainDiagnostics>())
                {
                    m_output.WriteLine(2, "Domain {0} ({1}): {2}", domain.DomainName, domain.NetBiosName, Connected(domain.IsConnected));
                }
            }
            None(forests);

            m_output.WriteLine();
            m_output.WriteLine("Multi-factor Authentication:");
            // This return skips everything after it, so no section may follow MFA.
            if (mfaInfo == null)
            {
                m_output.WriteLine(1, "None");
                return;
            }
            Value(1, "Tenant", mfaInfo.Tenant);
            Value(1, "Last Accessed Tenant", mfaInfo.LastAccessTenant);
            Value(1, "Tenant Override", mfaInfo.TenantOverride);
            Value(1, "Proxy Override", mfaInfo.ProxyOverride);
            Value(1, "Connector Override", mfaInfo.ConnectorOverride);
            Value(1, "Zoneless MFA", ConsoleWriter.GetYesNo(mfaInfo.ZonelessMfaEnabled));
            Value(1, "Zoneless Tenant", mfaInfo.ZonelessTenant);
            Value(1, "Zoneless Proxy", mfaInfo.ZonelessProxy);
            Value(1, "Certificate Exists", ConsoleWriter.GetYesNo(mfaInfo.CertExists));
            Value(1, "Site", mfaInfo.Site);
            foreach (var connector in mfaInfo.Connectors ?? new List<ConnectorDiagnostics>())
            {
                m_output.WriteLine(1, "Connector {0}:", connector.IwaHostName);
                Value(2, "Available", ConsoleWriter.GetYesNo(connector.Available));
                Value(2, "Last Update", connector.LastUpdate);
                Value(2, "Tenant", connector.Tenant);
                Value(2, "IWA Enabled", ConsoleWriter.GetYesNo(connector.IsIwaEnabled));
                Value(2, "Port", connector.Port);
                Value(2, "Secure Port", connector.SecurePort);
                Value(2, "HTTPS Enabled", ConsoleWriter.GetYesNo(connector.IsHttpsEnabled));
                Value(2, "Web Proxy", connector.WebProxy);
                Value(2, "Proxy Enabled", ConsoleWriter.GetYesNo(connector.IsProxyEnable));
                Value(2, "Site", connector.Site);
            }
        }

        private void Value(int indent, string label, object value)
        {
            // Convert.ToString gives an empty string for null, so null and empty values print the
            // same way. Numbers and times are formatted with the current culture.
            m_output.WriteValue(indent, PadLength, label, ConsoleWriter.NoneIfNullOrEmpty(Convert.ToString(value)));
        }

        private void None(ICollection items)
        {
            // ICollection lets any List<T> be passed without knowing its element type.
            if (items == null || items.Count == 0)
                m_output.WriteLine(1, "None");
        }

        private static string List(IEnumerable items)
        {
            // A null list stays null. Items are joined with ", ", for example "a, b".
            return items == null ? null : string.Join(", ", items.Cast<object>());
        }

        private static string Connected(bool isConnected)
        {
            return isConnected ? "Connected" : "Not connected";
        }
    }
}
