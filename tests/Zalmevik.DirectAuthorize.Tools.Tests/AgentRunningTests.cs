using Xunit;
using Zalmevik.DirectAuthorize.Agent.Client;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Tests;

namespace Zalmevik.DirectAuthorize.Tools.Tests
{
    /// <summary>
    /// The tests that use the machine's one pipe DirectAuthorizeUser run one at a time.
    /// </summary>
    [CollectionDefinition("Agent pipe", DisableParallelization = true)]
    public class AgentPipeCollection
    {
    }

    /// <summary>
    /// Job 1: each tool, from its Main, against the agent as the agent's own tests start it
    /// (AgentFixture: an AgentCore on a role map, connected to its zone, serving the pipe
    /// DirectAuthorizeUser in this process).
    /// </summary>
    [Collection("Agent pipe")]
    public class AgentRunningTests : IClassFixture<AgentFixture>
    {
        [Fact]
        public void DiagPrintsTheAgentsDiagnostics()
        {
            string output;
            Assert.Equal(0, ToolRunner.Run("Zalmevik.DirectAuthorize.Diag.exe", out output));
            Assert.Contains("Agent State              : Connected", output);
            Assert.Contains("Multi-factor Authentication:", output);
        }

        [Fact]
        public void DumpPrintsEachSectionOfTheLiveCaches()
        {
            string output;
            Assert.Equal(0, ToolRunner.Run("dzdump.exe", out output));
            foreach (string heading in new[] { "SID's", "Names", "Assignee Distinguished Names", "Assignments in Zone Hierarchy", "SID Assignments", "Role Definitions", "Rights", "Access Token Information", "Zone Hierarchy", "Recent Logons" })
                Assert.Contains("\n" + heading + "\n", "\n" + output);
            Assert.Contains(@"S-1-5-18 (NT AUTHORITY\SYSTEM)", output);
            Assert.DoesNotContain("Problem", output);
        }

        [Fact]
        public void InfoPrintsTheRolesAndRightsOfANamedUser()
        {
            string output;
            Assert.Equal(0, ToolRunner.Run("dzinfo.exe", out output, "/v", @"NT AUTHORITY\SYSTEM"));
            Assert.Contains(@"Effective roles for NT AUTHORITY\SYSTEM:", output);
            Assert.Contains("   Operators/zone1\n      Zone   : zone1\n      Status : Active", output);
            Assert.Contains("      Rights:\n         desktop/zone1", output);
            Assert.Contains("Auditing for ", output);
        }

        [Fact]
        public void InfoOfTheCallerEndsWithTheAgentsError()
        {
            // The agent names the caller from the pipe's client token, which Mono can't give.
            string output;
            Assert.Equal(1, ToolRunner.Run("dzinfo.exe", out output));
            Assert.DoesNotContain("Unable to communicate", output);
        }

        [Fact]
        public void RefreshStartsARefresh()
        {
            string output;
            Assert.Equal(0, ToolRunner.Run("Zalmevik.DirectAuthorize.Refresh.exe", out output));
            Assert.Contains("Successfully initiated refresh of authorization cache", output);
        }

        [Fact]
        public void ZoneChangeNotificationReachesTheAgent()
        {
            Assert.Null(Record.Exception(() => Client.NotifyChangeZone(ZoneChangeType.Joined)));
        }
    }
}
