using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Security;
using Xunit;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Service;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Tests
{
    using Session = Zalmevik.DirectAuthorize.Agent.Service.Session;

    /// <summary>
    /// Job 5: 014 creates a privileged desktop under a role (SetDesktopInfo) only after the
    /// re-authentication that the role's desktop right asks for. The handler is called in-process
    /// for the user (Mono can't read the user from the client's token), in a session of the user
    /// without its dzsession (Windows only), so creating the desktop fails once it is let through.
    /// </summary>
    [Collection("agent")]
    public class DesktopTests
    {
        private readonly AgentFixture m_agent;
        private readonly ClientContext m_client = new ClientContext { SessionId = 7, ProcessId = 100 };
        private readonly Session m_session = new Session(7, AgentFixture.SystemSid, new SamName(@"NT AUTHORITY\SYSTEM"), false, false);

        public DesktopTests(AgentFixture agent)
        {
            m_agent = agent;
            var sessions = Field<Dictionary<int, Session>>("m_sessions");
            lock (sessions)
                sessions[m_client.SessionId] = m_session;
        }

        private T Field<T>(string name)
        {
            return (T)typeof(AgentCore).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m_agent.Core);
        }

        private AgentMessage SetDesktopInfo(ClientContext client, SetDesktopInfoRequest request)
        {
            return m_agent.Core.SetDesktopInfo(client, request, AgentFixture.SystemSid);
        }

        [Fact]
        public void ADesktopIsCreatedOnlyAfterThePasswordOrChallengeItsRightAsksFor()
        {
            // Operators' desktop right needs the password only: no multi-factor session.
            var password = AgentFixture.Reply<SetDesktopInfoReply>(SetDesktopInfo(m_client, new SetDesktopInfoRequest { DesktopName = "ops", RoleReference = new RoleReference("Operators/zone1") }));
            Assert.Equal(AuthenticationType.Password, password.RequireAuth);
            Assert.Null(password.SessionId);

            // Admins' needs multi-factor authentication: a challenge session, whose id comes back.
            var request = new SetDesktopInfoRequest { DesktopName = "admin", RoleReference = new RoleReference("Admins/zone1") };
            var challenge = AgentFixture.Reply<SetDesktopInfoReply>(SetDesktopInfo(m_client, request));
            Assert.Equal(AuthenticationType.Mfa, challenge.RequireAuth);
            Assert.NotEmpty(challenge.SessionId);

            // The client's package (no password: the right needs none) with that id, before the
            // challenge is answered, and from another process.
            byte[] sessionKey;
            using (var package = new AuthenticationPackage(null, new SecureString()))
                request.EncryptedPassword = AuthenticationPackage.EncryptAuthPackage(package, challenge.IV, challenge.PublicKeyExponent, challenge.PublicKeyModulus, out sessionKey);
            request.EncryptedSessionKey = sessionKey;
            request.IV = challenge.IV;
            request.SessionId = challenge.SessionId;
            Assert.Equal(challenge.SessionId, AgentFixture.Reply<SetDesktopInfoReply>(SetDesktopInfo(m_client, request)).SessionId);
            Assert.IsType<AgentErrorReply>(SetDesktopInfo(new ClientContext { SessionId = 7, ProcessId = 101 }, request));
            Assert.DoesNotContain(m_session.Desktops, d => d.Name == "admin");

            // Answered (StartAuthentication and AdvanceAuthentication mark the session on the
            // tenant's success): the desktop is created, and the session is used up.
            var mfaSessions = Field<ConcurrentDictionary<string, MfaSession>>("m_mfaSession");
            mfaSessions[challenge.SessionId].Success = true;
            Assert.Contains("DzSession client is not created", Assert.Throws<DirectAuthorizeException>(() => SetDesktopInfo(m_client, request)).Message);
            Assert.False(mfaSessions.ContainsKey(challenge.SessionId));
        }
    }
}
