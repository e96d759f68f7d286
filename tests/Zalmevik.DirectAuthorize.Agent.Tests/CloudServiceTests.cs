using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Common.RestPost;
using Zalmevik.DirectAuthorize.Agent.Common.RestResponses;
using Zalmevik.DirectAuthorize.Agent.Service;
using Zalmevik.DirectAuthorize.Mfa;

namespace Zalmevik.DirectAuthorize.Agent.Tests
{
    /// <summary>
    /// Job 4: multi-factor authentication against the cloud tenant, through CloudHttpService with
    /// an HttpMessageHandler of the test's own that answers as tenant and connector would.
    /// </summary>
    [Collection("agent")]
    public class CloudServiceTests
    {
        private class Settings : ICisSettingSource
        {
            public string TenantOverride { get { return "https://tenant.example.test"; } }

            public string ConnectorOverride { get { return "https://connector.example.test:8443"; } }

            public string WebProxyOverride { get { return null; } }

            public bool DisableCloudProxy { get { return true; } }

            public TimeSpan ConnectorPersistentTimeout { get { return TimeSpan.FromHours(1); } }

            public TimeSpan InvalidConnectorTimeout { get { return TimeSpan.FromMinutes(10); } }
        }

        /// <summary>
        /// Answers each path with its JSON; records the requests. The cloud join's certificate
        /// request fails, so the service falls back to the connector's one-time passcode.
        /// </summary>
        private class Tenant : HttpMessageHandler
        {
            public readonly List<string> Requests = new List<string>();

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var body = request.Content == null ? string.Empty : request.Content.ReadAsStringAsync().Result;
                var path = request.RequestUri.PathAndQuery;
                Requests.Add(request.RequestUri.Host + path + " " + body);
                string json;
                if (path.StartsWith("/iwa/sitecheck")) json = "callback({\"Otp\":\"otp-1\"})";
                else if (path.StartsWith("/security/sso")) json = "{\"success\":true}";
                else if (path.StartsWith("/cssintegration/dzdoexecute?challengeId=c-1")) json = "{\"success\":true,\"Result\":{\"Summary\":\"LoginSuccess\"}}";
                else if (path.StartsWith("/cssintegration/dzdoexecute")) json = "{\"success\":false,\"ErrorId\":\"ChallengeRequired\",\"Result\":{\"ChallengeId\":\"c-1\"}}";
                else if (path.StartsWith("/security/startchallenge")) json = "{\"success\":true,\"Result\":{\"SessionId\":\"s-1\",\"TenantId\":\"t-1\",\"Challenges\":[{\"Mechanisms\":[{\"MechanismId\":\"m-1\",\"Name\":\"SMS\"}]}]}}";
                else if (path.StartsWith("/security/advanceauthentication")) json = body.Contains("\"123456\"") ? "{\"success\":true,\"Result\":{\"Summary\":\"LoginSuccess\"}}" : "{\"success\":true,\"Result\":{\"Summary\":\"StartNextChallenge\"}}";
                else return Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError));
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
            }

            protected override void Dispose(bool disposing)
            {
                // Each call of the service disposes its client; this handler serves them all.
            }
        }

        private static CloudHttpService Service(Tenant tenant)
        {
            return new CloudHttpService(CloudHttpService.Type.dzdoexecute, null, new Settings(), tenant);
        }

        private static MfaUser User()
        {
            var user = new MfaUser("system@example.test", AgentFixture.SystemSid);
            user.Cookies = new CookieCollection { new Cookie("session", "1", "/", "tenant.example.test") };
            return user;
        }

        [Fact]
        public void AChallengeIsStartedAndAnsweredThroughTheConnector()
        {
            var tenant = new Tenant();
            var service = Service(tenant);
            var challenge = Assert.IsType<ChallengeResponse>(service.StartChallenge(User()));
            Assert.Equal("m-1", challenge.Result.Challenges[0].Mechanisms[0].MechanismId);

            var reply = service.AdvanceAuthentication("SMS", new AdvanceAuthentication { MechanismId = "m-1", Action = "Answer", Answer = "123456" });
            Assert.True(Assert.IsType<CallResponse>(reply).Success);
            // The answer carried the session and tenant of the started challenge.
            Assert.Contains(tenant.Requests, r => r.StartsWith("tenant.example.test/security/advanceauthentication") && r.Contains("s-1") && r.Contains("t-1"));
            Assert.Contains(tenant.Requests, r => r.StartsWith("connector.example.test/iwa/sitecheck"));
        }

        [Fact]
        public void AnAnswerThatLeadsToAnotherChallengeIsNotYetASuccess()
        {
            var service = Service(new Tenant());
            service.StartChallenge(User());
            var reply = service.AdvanceAuthentication("SMS", new AdvanceAuthentication { MechanismId = "m-1", Action = "Answer", Answer = "wrong" });
            Assert.Equal("StartNextChallenge", Assert.IsType<AuthenticationResponse>(reply).Result.Summary);
        }

        [Fact]
        public void WithoutAUserTheSessionSignedInByThePasscodeGoesOn()
        {
            // No user to impersonate: the session the connector's passcode signed in goes on to ask
            // for the challenge, on a client of its own, which finds no host outside the test's tenant.
            var tenant = new Tenant();
            var error = Record.Exception(() => Service(tenant).StartChallenge());
            Assert.IsType<HttpRequestException>(error);
            Assert.Contains(tenant.Requests, r => r.StartsWith("tenant.example.test/security/sso?OneTimePass=otp-1"));
        }
    }
}
