using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using Xunit;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.Cfw.Vegas.Common;
using Zalmevik.DirectAudit.AuditDatabase;
using Zalmevik.DirectAudit.Common.Dz;
using Zalmevik.DirectAudit.Common.Logic;
using Zalmevik.DirectAudit.Configuration.Logic;
using Zalmevik.DirectAudit.Wash.WashContract;

namespace Zalmevik.DirectAudit.Agent.Tests
{
    /// <summary>
    /// The rules under the jobs.
    /// </summary>
    public class RuleTests
    {
        private static string[] RunLogonScript(string content, string method, string folder)
        {
            string file = Path.Combine(folder, "scripts.ini");
            File.WriteAllText(file, content);
            object script = Activator.CreateInstance(Programs.Notification.GetType("Zalmevik.DirectAudit.LogonScript", true), file);
            script.GetType().GetMethod(method).Invoke(script, null);
            return File.ReadAllLines(file);
        }

        [Fact]
        public void LogonScriptNumbering()
        {
            string folder = Programs.NewFolder();
            string cwd = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = folder;
                // Added again: the old entry goes, the entries behind it keep their (shifted) numbers.
                string[] again = RunLogonScript("[Logon]\n0CmdLine=c:\\x\\cdanotification.bat\n0Parameters=cdapopup\n1CmdLine=a.bat\n1Parameters=\n", "AddPopupScriptEntries", folder);
                Assert.Equal(1, again.Count(l => l.Contains("cdapopup")));
                Assert.Equal(new[] { "1CmdLine=a.bat", "1Parameters=" }, again.Skip(3));
                // Without a [Logon] section the entries follow the file's end under a new one.
                string[] appended = RunLogonScript("[Logoff]\n0CmdLine=bye.bat\n", "AddPopupScriptEntries", folder);
                Assert.Equal(new[] { "[Logoff]", "0CmdLine=bye.bat", "[Logon]" }, appended.Take(3));
                // Removal renumbers multi-digit indexes down, up to the next section only.
                string[] removed = RunLogonScript("[Logon]\n0CmdLine=cdanotification.bat\n0Parameters=cdapopup\n12CmdLine=a.bat\n[Logoff]\n3CmdLine=b.bat\n", "RemovePopupScriptEntries", folder);
                Assert.Equal(new[] { "[Logon]", "11CmdLine=a.bat", "[Logoff]", "3CmdLine=b.bat" }, removed);
                // gpt.ini's version grows by 65536; a bare or broken one starts over.
                var version = Programs.Notification.GetType("Zalmevik.DirectAudit.LogonScript+GPTIniEntry", true).GetMethod("GetModifiedVersion");
                Assert.Equal("Version=131073", version.Invoke(null, new object[] { "Version=65537" }));
                Assert.Equal("Version=65536", version.Invoke(null, new object[] { "Version=" }));
                Assert.Equal("Version=65536", version.Invoke(null, new object[] { "Version=x" }));
                Assert.Equal("Version=65536", version.Invoke(null, new object[] { "Version=-1" }));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void ArgumentParsing()
        {
            Arguments arguments = new Arguments(new[] { "/Debug", "-level:3", "name=x=y" });
            Assert.Equal(string.Empty, arguments["debug"]);
            Assert.Equal("3", arguments["LEVEL"]);
            Assert.Equal("x=y", arguments["name"]);
            Assert.Null(arguments["configure"]);
            Assert.Throws<ArgumentException>(() => new Arguments(new[] { "configure", "other" }, new[] { "configure" }));
        }

        [Fact]
        public void AgentSettingsAndAuditedUsers()
        {
            AgentSettings.Delete();
            Assert.Equal(Guid.Empty, AgentSettings.InstallationId);
            Assert.Null(AgentSettings.SpoolDir);
            Assert.Equal("wdad", AgentSettings.PipeName);
            using (RegistryKey key = Programs.AgentKey())
            {
                key.SetValue("InstallationId", "not a guid");
                key.SetValue("InstallationGuid", "example.com/3f2504e0-4f89-11d3-9a0c-0305e82c3301");
            }
            Assert.Equal(Guid.Empty, AgentSettings.InstallationId);
            Assert.Equal("example.com", AgentSettings.InstallationGuid.DomainName);
            Assert.Equal(new Guid("3f2504e0-4f89-11d3-9a0c-0305e82c3301"), AgentSettings.InstallationGuid.Guid);
            AgentSettings.CurrentState = AgentState.Initialized;
            Assert.Equal(AgentState.Initialized, AgentSettings.CurrentState);

            string me = WindowsIdentity.GetCurrent().Name;
            Assert.True(new AuditedUserHelper().UserIsAudited(WindowsIdentity.GetCurrent()));
            Assert.False(new AuditedUserHelper().UserIsAudited(null));
            using (RegistryKey key = Programs.AgentKey())
            {
                key.SetValue("AuditedUsers", new[] { "EXAMPLE\\someone" }, RegistryValueKind.MultiString);
            }
            Assert.False(new AuditedUserHelper().UserIsAudited(WindowsIdentity.GetCurrent()));
            using (RegistryKey key = Programs.AgentKey())
            {
                key.SetValue("AuditedUsers", new[] { me.ToUpperInvariant() }, RegistryValueKind.MultiString);
                key.SetValue("NonAuditedUsers", new[] { me }, RegistryValueKind.MultiString);
            }
            Assert.False(new AuditedUserHelper().UserIsAudited(WindowsIdentity.GetCurrent()));
            AgentSettings.Delete();
            Assert.Null(Registry.LocalMachine.OpenSubKey(AgentSettings.KeyPath));
        }

        private static T RoundTrip<T>(T message) where T : WdadMessage
        {
            return (T)WdadMessage.DeserializeMessage(new MemoryStream(message.ToByteArray()));
        }

        private static T WashRoundTrip<T>(T message) where T : WashSessionMessage
        {
            return (T)WashSessionMessage.DeserializeMessage(new MemoryStream(message.ToByteArray()));
        }

        [Fact]
        public void MessagesRoundTrip()
        {
            Guid desktop = Guid.NewGuid();
            var update = RoundTrip(new UpdateAuditStateRequest
            {
                Sessions = new List<SessionAuditInfo>
                {
                    new SessionAuditInfo { SessionId = 7, Desktops = new List<DesktopData> { new DesktopData { DesktopName = null, DesktopGuid = desktop, AuditNow = true } } },
                    new SessionAuditInfo { SessionId = 8, AlwaysAudit = false },
                },
            });
            Assert.Equal(new[] { 7, 8 }, update.Sessions.Select(s => s.SessionId));
            Assert.Null(update.Sessions[0].Desktops[0].DesktopName);
            Assert.Equal(desktop, update.Sessions[0].Desktops[0].DesktopGuid);
            Assert.Equal(new[] { true, false }, update.Sessions.Select(s => s.VideoAudit));
            var switchDesktop = RoundTrip(new SwitchDesktopRequest { SessionId = 2, DesktopName = "Admin", DesktopGuid = desktop });
            Assert.Equal("Admin", switchDesktop.DesktopName);
            Assert.Equal(desktop, switchDesktop.DesktopGuid);
            Assert.True(RoundTrip(new IsWdadRunningReply { IsRunning = true }).IsRunning);
            Assert.Equal("bad", RoundTrip(new WdadErrorReply { Message = "bad" }).Message);

            Assert.Equal("Admin", WashRoundTrip(new DesktopSwitchWashRequest { Desktop = new DesktopData { DesktopName = "Admin" } }).Desktop.DesktopName);
            Assert.Equal(2, WashRoundTrip(new DesktopInfoUpdateWashRequest { Desktops = { new DesktopData(), new DesktopData() } }).Desktops.Count);
            Assert.Equal(5, WashRoundTrip(new DesktopInfoUpdateWashReply { ErrorCode = 5 }).ErrorCode);
            Assert.True(WashRoundTrip(new VideoAuditUpdateWashRequest { videoAudit = true }).videoAudit);
            var error = WashRoundTrip(new WashSessionErrorReply { ShortMessage = "no", Detail = "details" });
            Assert.Equal("details", error.Detail);

            // Two messages one after the other on a stream; then its end.
            MemoryStream stream = new MemoryStream(new IsWdadRunningRequest().ToByteArray().Concat(new UpdateAuditStateReply().ToByteArray()).ToArray());
            Assert.IsType<IsWdadRunningRequest>(WdadMessage.DeserializeMessage(stream));
            Assert.IsType<UpdateAuditStateReply>(WdadMessage.DeserializeMessage(stream));
            Assert.Throws<EndOfStreamException>(() => WdadMessage.DeserializeMessage(stream));
            // A frame cut short, and an unknown type.
            byte[] cut = new IsWdadRunningReply().ToByteArray();
            Assert.Throws<EndOfStreamException>(() => WdadMessage.DeserializeMessage(new MemoryStream(cut, 0, cut.Length - 1)));
            Assert.Throws<InvalidDataException>(() => WdadMessage.DeserializeMessage(new MemoryStream(new byte[] { 99, 0, 0, 0, 0, 0, 0, 0 })));
        }

        [Fact]
        public void DiagnosticReportGoesToThePipeClient()
        {
            AgentSettings.Delete();
            using (var client = new System.IO.Pipes.NamedPipeServerStream("DirectAuditAgentDiagnostics", System.IO.Pipes.PipeDirection.InOut))
            {
                var run = System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        Programs.Call(Programs.Diagnostics, "Zalmevik.DirectAudit.Configuration.Program", "RunDiag", (object)new string[0]);
                    }
                    catch (Exception)
                    {
                        // The directory part needs a domain.
                    }
                });
                client.WaitForConnection();
                // Each line comes as one 4096-byte block, zero-filled after its text.
                byte[] block = new byte[4096];
                int read = 0;
                while (read < block.Length)
                {
                    read += client.Read(block, read, block.Length - read);
                }
                Assert.Equal("Agent: Connection Status: Not Running\n", Encoding.UTF8.GetString(block).TrimEnd('\0'));
                client.Dispose();
                run.Wait();
            }
        }

        [Fact]
        public void DiagnosticWriterSendsALineLongerThanABlockInSeveralBlocks()
        {
            string line = new string('a', 5000);
            using (var client = new System.IO.Pipes.NamedPipeServerStream("DirectAuditAgentDiagnostics", System.IO.Pipes.PipeDirection.InOut))
            {
                var run = System.Threading.Tasks.Task.Run(() =>
                {
                    var writer = (TextWriter)Activator.CreateInstance(Programs.Diagnostics.GetType("Zalmevik.DirectAudit.Configuration.Program+DiagnosticWriter", true));
                    writer.WriteLine(line);
                });
                client.WaitForConnection();
                run.Wait();
                var text = new StringBuilder();
                byte[] block = new byte[4096];
                while (text.Length < line.Length + 1)
                {
                    int read = 0;
                    while (read < block.Length)
                    {
                        read += client.Read(block, read, block.Length - read);
                    }
                    text.Append(Encoding.UTF8.GetString(block).TrimEnd('\0'));
                }
                Assert.Equal(line + "\n", text.ToString());
            }
        }

        [Fact]
        public void WdadAnswersAnUnknownRequestWithAnError()
        {
            Assert.IsType<WdadErrorReply>(new Wdad().ProcessMessage(new UpdateAuditStateReply()));
        }

        private static byte[] PolicyEntry(string key, string name, string value)
        {
            var entry = new List<byte>();
            entry.AddRange(Encoding.Unicode.GetBytes("[" + key + "\0;" + name + "\0;"));
            entry.AddRange(BitConverter.GetBytes(1));
            entry.AddRange(Encoding.Unicode.GetBytes(";"));
            byte[] data = Encoding.Unicode.GetBytes(value + "\0");
            entry.AddRange(BitConverter.GetBytes(data.Length));
            entry.AddRange(Encoding.Unicode.GetBytes(";"));
            entry.AddRange(data);
            entry.AddRange(Encoding.Unicode.GetBytes("]"));
            return entry.ToArray();
        }

        [Fact]
        public void InstallationSearchRules()
        {
            // Group policy: the later policy object wins, other keys are ignored.
            string first = Programs.NewFolder();
            string second = Programs.NewFolder();
            byte[] header = BitConverter.GetBytes(0x67655250).Concat(BitConverter.GetBytes(1)).ToArray();
            File.WriteAllBytes(Path.Combine(first, "Registry.pol"), header.Concat(PolicyEntry(RegistrySchema.Common.COMMON_KEY, "InstallationGuid", "a.com/1"))
                .Concat(PolicyEntry(@"Software\Other", "InstallationGuid", "other")).ToArray());
            File.WriteAllBytes(Path.Combine(second, "Registry.pol"), header.Concat(PolicyEntry(RegistrySchema.Common.COMMON_KEY.ToUpperInvariant(), "InstallationGuid", "b.com/2")).ToArray());
            var policies = new PolicyList(new List<GroupPolicy.PolicyObject> { new GroupPolicy.PolicyObject("first", first), new GroupPolicy.PolicyObject("second", second) }, RegistrySchema.Common.COMMON_KEY);
            Assert.Equal("b.com/2", policies.GetString(RegistrySchema.Common.INSTALLATION_GUID, null));
            Assert.Equal("none", policies.GetString("Missing", "none"));

            // Crammed attributes: a long value continues in the following strings of its name.
            var attributes = CrammedAttribute.DecodeAttributes(new[] { "PopupMessage=Hello ", "PopupEnabled=True", "PopupMessage=world", "garbage" }).ToList();
            Assert.Equal(new[] { "PopupMessage", "PopupEnabled" }, attributes.Select(a => a.Name));
            Assert.Equal("Hello world", attributes[0].Value);

            // Filters match objectGUID on its bytes and escape LDAP's special characters.
            Assert.Equal(@"(&(objectGUID=\01\ff)(keywords=a\2a\28b\29\5c))",
                SearchFilter.And(SearchFilter.EqualityMatch(AttributeType.ObjectGuid, new byte[] { 1, 255 }), SearchFilter.EqualityMatch(AttributeType.Keywords, @"a*(b)\")).ToString());

            // The best audit database is chosen first by subnet.
            Assert.True(Diagnose.InSubnet(IPAddress.Parse("10.1.200.3"), "10.1.0.0/16"));
            Assert.False(Diagnose.InSubnet(IPAddress.Parse("10.2.0.1"), "10.1.0.0/16"));
            Assert.True(Diagnose.InSubnet(IPAddress.Parse("192.0.2.1"), "0.0.0.0/0"));
            Assert.False(Diagnose.InSubnet(IPAddress.Parse("10.1.0.1"), "10.1.0.0/40"));
        }
    }
}
