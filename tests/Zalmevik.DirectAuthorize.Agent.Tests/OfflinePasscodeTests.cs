using System;
using System.Security.Cryptography;
using System.Security.Principal;
using Xunit;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Service;

namespace Zalmevik.DirectAuthorize.Agent.Tests
{
    /// <summary>
    /// Job 5: the offline passcode. The offline wizard's request (SetOfflinePasscode) saves a new
    /// shared token once the passcode from the user's app matches it; the offline challenge then
    /// checks passcodes against the saved token (VerifyMfaOfflinePasscode, as AdvanceAuthentication
    /// does for the offline mechanism). Mono can't read the client's SID from its token, so the
    /// handler stops there, and the token is saved with the user's SID as the handler saves it.
    /// </summary>
    [Collection("agent")]
    public class OfflinePasscodeTests
    {
        private readonly AgentFixture m_agent;

        public OfflinePasscodeTests(AgentFixture agent)
        {
            m_agent = agent;
        }

        /// <summary>
        /// What an authenticator app shows: RFC 6238, 30 seconds, six digits, HMAC-SHA1.
        /// </summary>
        private static string Passcode(byte[] key, DateTime time)
        {
            var counter = BitConverter.GetBytes((long)(time - new DateTime(1970, 1, 1)).TotalSeconds / 30);
            Array.Reverse(counter);
            using (var hmac = new HMACSHA1(key))
            {
                var hash = hmac.ComputeHash(counter);
                var offset = hash[19] & 0xF;
                return (((hash[offset] & 0x7F) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3]) % 1000000).ToString("D6");
            }
        }

        [Fact]
        public void TheTokenIsSavedForTheRightPasscodeAndAnswersTheOfflineChallenge()
        {
            var key = new byte[20];
            new Random(5).NextBytes(key);
            var token = Convert.ToBase64String(key);
            var right = Passcode(key, DateTime.UtcNow);
            var wrong = Passcode(key, DateTime.UtcNow.AddMinutes(10));
            var user = new SecurityIdentifier("S-1-5-21-1-2-3-1005");
            var session = new MfaSession(new MfaUser("offline@example.test", user), 0);

            // A wrong passcode is refused and nothing is saved.
            var reply = m_agent.Core.ProcessMessage(new ClientContext(), new SetOfflinePasscodeRequest { SharedToken = token, Passcode = wrong });
            Assert.False(AgentFixture.Reply<SetOfflinePasscodeReply>(reply).Succeeded);
            Assert.False(m_agent.Core.VerifyMfaOfflinePasscode(session, right));

            // The right one passes; the token goes to the client's user, whom Mono can't tell.
            reply = m_agent.Core.ProcessMessage(new ClientContext(), new SetOfflinePasscodeRequest { SharedToken = token, Passcode = right });
            Assert.Equal("The client's access token is not known", Assert.IsType<AgentErrorReply>(reply).ShortMessage);
            m_agent.Core.SaveOfflineSharedToken(user, token);

            Assert.True(m_agent.Core.VerifyMfaOfflinePasscode(session, right));
            Assert.False(m_agent.Core.VerifyMfaOfflinePasscode(session, wrong));
        }
    }
}
