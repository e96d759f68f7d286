using Xunit;

namespace Zalmevik.DirectAuthorize.Tools.Tests
{
    /// <summary>
    /// Job 1 with the agent stopped: no server on the pipe DirectAuthorizeUser, so each call of
    /// the Client fails and each program prints its own message.
    /// </summary>
    [Collection("Agent pipe")]
    public class AgentStoppedTests
    {
        [Theory]
        [InlineData("Zalmevik.DirectAuthorize.Diag.exe", 0, "Unable to retrieve diagnostic information from DirectAuthorize Agent: Unable to communicate with the DirectAuthorize agent")]
        [InlineData("dzdump.exe", 0, "Unable to retrieve cache information from DirectAuthorize Agent: Unable to communicate with the DirectAuthorize agent")]
        [InlineData("dzinfo.exe", 1, "Unable to communicate with the DirectAuthorize agent")]
        [InlineData("Zalmevik.DirectAuthorize.Refresh.exe", 1, "Unable refresh the authorization cache: Unable to communicate with the DirectAuthorize agent")]
        public void ToolReportsUnreachableAgent(string exe, int exitCode, string message)
        {
            string output;
            Assert.Equal(exitCode, ToolRunner.Run(exe, out output));
            Assert.Contains(message, output);
        }
    }
}
