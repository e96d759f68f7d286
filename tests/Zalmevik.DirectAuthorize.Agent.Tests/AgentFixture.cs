using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Xml;
using Microsoft.Win32;
using Xunit;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Service;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Tests
{
    /// <summary>
    /// One agent for all tests, as AgentServer.Start builds it with a role map
    /// (AgentSettings.XmlRoleStubFilePath): an XmlRoleSource on RoleMap.xml and an AgentCore,
    /// whose pipe server listens on DirectAuthorizeUser. Two steps stand in for Windows and
    /// Active Directory, which Mono lacks:
    /// - XmlRoleSource's constructor reads the domain from the ADSystemInfo COM object, so the
    ///   source is built without it and given its document and names;
    /// - the agent finds its zone through the computer's directory object, so the zone and its
    ///   local role assignments are written to the cache files an agent keeps (as a previous run
    ///   would have left them), and the state the zone connection would set (Connected) is set.
    /// The user is NT AUTHORITY\SYSTEM, whose token (as the agent caches it at logon) has the
    /// groups BUILTIN\Users and BUILTIN\Administrators.
    /// </summary>
    public class AgentFixture : IDisposable
    {
        public static readonly SecurityIdentifier SystemSid = new SecurityIdentifier("S-1-5-18");
        public static readonly SecurityIdentifier Users = new SecurityIdentifier("S-1-5-32-545");
        public static readonly SecurityIdentifier Administrators = new SecurityIdentifier("S-1-5-32-544");
        public static readonly SecurityIdentifier Guests = new SecurityIdentifier("S-1-5-32-546");

        public AgentFixture()
        {
            CacheDirectory = Path.Combine(Path.GetTempPath(), "dzagent-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(CacheDirectory);
            using (var key = Registry.LocalMachine.CreateSubKey(RegistrySchema.Agent.AGENT_REG_KEY))
            {
                key.SetValue("CacheDirectory", CacheDirectory);
                key.SetValue("CorruptCacheDirectory", CacheDirectory + "-corrupt");
                // What a joined agent has recorded about its computer.
                key.SetValue("Domain", "example.test");
                key.SetValue("ComputerDn", "CN=HOST,CN=Computers,DC=example,DC=test");
                key.SetValue("ComputerSam", @"EXAMPLE\HOST$");
                key.SetValue("ComputerSid", "S-1-5-21-1-2-3-1000");
            }

            var document = new XmlDocument { XmlResolver = null };
            document.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RoleMap.xml"));
            Source = (XmlRoleSource)FormatterServices.GetUninitializedObject(typeof(XmlRoleSource));
            SetField("m_roleDocument", document);
            SetField("m_domain", "example.test");
            SetField("m_machine", Environment.MachineName);
            SetField("m_localhost", "localhost");
            SetField("m_currentUser", string.Empty);

            Zone = Source.GetZone("zone1");
            var assignments = Source.GetAllAssignments("zone1")
                .GroupBy(a => a.Sid)
                .Select(g =>
                {
                    var list = new RoleAssignmentList { Sid = g.Key };
                    list.AddRange(g);
                    return list;
                }).ToList();
            CacheUtilities.SaveZoneHierarchy(Path.Combine(CacheDirectory, FileNames.ZoneHierarchy), new List<Zone> { Zone });
            CacheUtilities.SaveLocalRoleAssignments(Path.Combine(CacheDirectory, FileNames.LocalRoleAssignments), assignments);

            Core = new AgentCore(Source);
            Core.CurrentState = AgentState.Connected;
            Provider = Core.GetRoleProvider();
            Provider.CacheTokenInfo(new AccessTokenInfo
            {
                PrimarySid = SystemSid,
                SamName = new SamName(@"NT AUTHORITY\SYSTEM"),
                GroupSids = new List<SidAndAttributes>
                {
                    new SidAndAttributes { Sid = Users, Attributes = GroupAttributes.Enabled },
                    new SidAndAttributes { Sid = Administrators, Attributes = GroupAttributes.Enabled }
                }
            });
            // The user's roles are loaded as at the user's first request.
            Provider.GetRoleInfo(SystemSid, false);
        }

        public string CacheDirectory { get; private set; }

        public XmlRoleSource Source { get; private set; }

        public Zone Zone { get; private set; }

        public AgentCore Core { get; private set; }

        public IRoleProvider Provider { get; private set; }

        /// <summary>
        /// The reply as its type; an AgentErrorReply fails with its details.
        /// </summary>
        public static T Reply<T>(AgentMessage reply) where T : AgentMessage
        {
            var error = reply as AgentErrorReply;
            if (error != null)
                throw new Exception(error.Detail);
            return Assert.IsType<T>(reply);
        }

        private void SetField(string name, object value)
        {
            typeof(XmlRoleSource).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(Source, value);
        }

        public void Dispose()
        {
            Core.Dispose();
        }
    }

    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }
}
