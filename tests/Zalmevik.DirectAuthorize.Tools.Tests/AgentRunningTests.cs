using System;
using Xunit;
using Zalmevik.DirectAuthorize.Agent.Client;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Service;

namespace Zalmevik.DirectAuthorize.Tools.Tests
{
    /// <summary>
    /// The agent's objects, started in this process as its console start creates them (an
    /// AgentCore on the directory role source), serving the pipe DirectAuthorizeUser.
    /// </summary>
    public sealed class RunningAgent : IDisposable
    {
        private readonly AgentCore m_agent = new AgentCore(new AdRoleSource());

        public void Dispose()
        {
            m_agent.Dispose();
        }
    }

    [CollectionDefinition("Agent pipe", DisableParallelization = true)]
    public class AgentPipeCollection
    {
    }

    /// <summary>
    /// Job 1: each tool, from its Main, asks the running agent and prints what it answers. This
    /// computer is not joined to a zone, so the requests that need the agent's roles come back as
    /// the agent's error reply, which each tool prints as its own message.
    /// </summary>
    [Collection("Agent pipe")]
    public class AgentRunningTests : IClassFixture<RunningAgent>
    {
        [Theory]
        [InlineData("Zalmevik.DirectAuthorize.Diag.exe", 0, "")]
        [InlineData("dzdump.exe", 0, "Unable to retrieve cache information from DirectAuthorize Agent: The DirectAuthorize agent is")]
        [InlineData("dzinfo.exe", 1, "The DirectAuthorize agent is")]
        [InlineData("Zalmevik.DirectAuthorize.Refresh.exe", 1, "Unable refresh the authorization cache: The DirectAuthorize agent is")]
        public void ToolGetsTheAgentsAnswer(string exe, int exitCode, string message)
        {
            string output;
            Assert.Equal(exitCode, ToolRunner.Run(exe, out output));
            Assert.DoesNotContain("Unable to communicate with the DirectAuthorize agent", output);
            Assert.Contains(message, output);
        }

        [Fact]
        public void ZoneChangeNotificationReachesTheAgent()
        {
            Assert.Null(Record.Exception(() => Client.NotifyChangeZone(ZoneChangeType.Joined)));
        }
    }
}
