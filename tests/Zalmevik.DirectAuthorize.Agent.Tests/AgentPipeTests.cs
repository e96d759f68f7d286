using System;
using System.IO;
using System.IO.Pipes;
using Xunit;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Service;

namespace Zalmevik.DirectAuthorize.Agent.Tests
{
    /// <summary>
    /// Job 2: the agent answers its clients' requests on the pipe DirectAuthorizeUser, one
    /// connection with a handshake byte and then one request and one reply at a time.
    /// </summary>
    [Collection("agent")]
    public class AgentPipeTests
    {
        private readonly AgentFixture m_agent;

        public AgentPipeTests(AgentFixture agent)
        {
            m_agent = agent;
        }

        private static AgentMessage[] Exchange(params AgentMessage[] requests)
        {
            var replies = new AgentMessage[requests.Length];
            using (var pipe = new NamedPipeClientStream(".", AgentCore.PipeName, PipeDirection.InOut))
            {
                pipe.Connect(10000);
                pipe.WriteByte(0);
                for (var index = 0; index < requests.Length; index++)
                {
                    var data = requests[index].ToByteArray();
                    pipe.Write(data, 0, data.Length);
                    pipe.Flush();
                    replies[index] = AgentMessage.DeserializeMessage(pipe);
                }
            }
            return replies;
        }

        [Fact]
        public void TheToolsRequestsAreAnsweredOnOneConnection()
        {
            var replies = Exchange(
                new GetDiagnosticsRequest(),
                new DumpCacheRequest(),
                new GetAuthorizationInfoExRequest { SamName = new SamName(@"NT AUTHORITY\SYSTEM") },
                new RefreshCacheRequest(),
                new NotifyChangeZoneRequest { ChangeType = ZoneChangeType.Joined });

            // 009 diag
            var diagnostics = AgentFixture.Reply<GetDiagnosticsReply>(replies[0]);
            Assert.Equal(AgentState.Connected, diagnostics.AgentState);
            Assert.Equal(Environment.MachineName, diagnostics.Computer);
            // 010 dzdump: the caches hold what the role evaluation loaded
            var dump = AgentFixture.Reply<DumpCacheReply>(replies[1]);
            Assert.Contains(dump.ZoneHierarchy, z => z.ZoneHandle == "zone1");
            Assert.Contains(dump.AccessTokenInfoList, t => t.Key == AgentFixture.SystemSid.Value);
            // 011 dzinfo for a named user
            var info = AgentFixture.Reply<GetAuthorizationInfoExReply>(replies[2]);
            Assert.Equal(@"NT AUTHORITY\SYSTEM", info.SamName.ToString());
            Assert.Contains(info.RoleInfo.Roles, r => r.RoleReference.RoleName == "Operators");
            // 015 refresh and 012 zone change notification
            AgentFixture.Reply<RefreshCacheReply>(replies[3]);
            AgentFixture.Reply<NotifyChangeZoneReply>(replies[4]);
        }

        [Fact]
        public void ARefreshWhoseLoadFailsLeavesTheAgentServing()
        {
            // 015's refresh is answered first, then RefreshCache runs CheckForUpdates on the thread
            // pool, where an exception would end the agent (not this test host, whose policy keeps
            // it running). The load fails here: no directory answers.
            m_agent.Provider.CheckForUpdates();
            Assert.True(AgentFixture.Reply<GetAgentStateReply>(Exchange(new GetAgentStateRequest())[0]).IsConnected);
        }

        [Fact]
        public void RequestsThatNeedTheClientsSessionGetAnErrorReply()
        {
            // 014's desktop requests need the client's Windows session and token, which Mono
            // can't give the pipe server: the agent answers with its error reply.
            var replies = Exchange(new GetAllDesktopsRequest(), new GetDesktopRolesRequest());
            Assert.Contains("Session 0 is not known", Assert.IsType<AgentErrorReply>(replies[0]).ShortMessage);
            Assert.IsType<AgentErrorReply>(replies[1]);
        }

        [Fact]
        public void AMessageIsFramedByItsLength()
        {
            var request = new ClearDesktopInfoRequest { DesktopName = "d1", Force = true };
            var data = request.ToByteArray();
            Assert.Equal(data.Length - 4, BitConverter.ToInt32(data, 0));
            using (var stream = new MemoryStream())
            {
                stream.Write(data, 0, data.Length);
                stream.Write(data, 0, 3);
                stream.Position = 0;
                var read = Assert.IsType<ClearDesktopInfoRequest>(AgentMessage.DeserializeMessage(stream));
                Assert.Equal("d1", read.DesktopName);
                Assert.Throws<EndOfStreamException>(() => AgentMessage.DeserializeMessage(stream));
            }
        }
    }
}
