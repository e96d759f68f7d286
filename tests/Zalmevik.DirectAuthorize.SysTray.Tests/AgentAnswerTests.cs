using System;
using System.IO;
using Xunit;
using Zalmevik.DirectAuthorize.Agent.Service;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.RunAsRole.Common;

namespace Zalmevik.DirectAuthorize.SysTray.Tests
{
    /// <summary>
    /// Jobs 2 and 3 with the agent's objects started in this process (as its console start
    /// creates them), serving the pipe DirectAuthorizeUser. Mono can't tell the pipe server who
    /// its client is (session, token), so the agent answers the role requests with its error reply,
    /// which each program shows with its own message.
    /// </summary>
    public class AgentAnswerTests
    {
        [Fact]
        public void RoleRequestsReachTheAgentAndItsAnswerIsShown()
        {
            using (new AgentCore(new AdRoleSource()))
            {
                // 014: the create dialog asks the agent for the desktop roles.
                var e = Assert.Throws<DirectAuthorizeException>(() => CreateDesktopDialog.CreateDialog());
                Assert.StartsWith("Failed to load the desktop roles. ", e.Message);
                Assert.DoesNotContain("Unable to communicate", e.Message);

                // 017: the run-as-role helper asks for the roles of an application.
                var old = Console.Error;
                var error = new StringWriter();
                Console.SetError(error);
                try
                {
                    Assert.Equal(1, new RunAsRoleHelper(new[] { "/bin/ls" }, true).Run());
                }
                finally
                {
                    Console.SetError(old);
                }
                Assert.StartsWith("Failed to get the roles for '/bin/ls': ", error.ToString());
                Assert.DoesNotContain("Unable to communicate", error.ToString());
            }
        }
    }
}
