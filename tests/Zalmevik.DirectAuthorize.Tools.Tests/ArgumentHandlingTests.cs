using Xunit;

namespace Zalmevik.DirectAuthorize.Tools.Tests
{
    /// <summary>
    /// Job 3: each program's argument handling, from its Main: the message and usage text it
    /// prints for a mistake its code checks for, and its exit code.
    /// </summary>
    public class ArgumentHandlingTests
    {
        /// <summary>
        /// Each mistake exits with 1 and prints the full usage line. "/w" without "=value" counts
        /// as an unknown option, and "/?" prints usage but still exits with 1.
        /// </summary>
        [Theory]
        [InlineData("/x", "Invalid option - '/x'")]
        [InlineData("/w=abc", "Invalid screen width 'abc'")]
        [InlineData("/w", "Invalid option - '/w'")]
        [InlineData("/?", "Usage: dzdump")]
        public void DumpRejectsBadArguments(string argument, string message)
        {
            string output;
            Assert.Equal(1, ToolRunner.Run("dzdump.exe", out output, argument));
            Assert.Contains(message, output);
            Assert.Contains("Usage: dzdump [/d [<directory-path>] ] [/w=<screen-width>]", output);
        }

        [Fact]
        public void DumpRefusesMissingCacheDirectory()
        {
            string output;
            // A cache directory that doesn't exist is refused before any section is printed.
            Assert.Equal(1, ToolRunner.Run("dzdump.exe", out output, "/d=/nonexistent-cache-dir", "/s"));
            Assert.Contains("Specified cache directory doesn't exist", output);
        }

        /// <summary>
        /// No arguments means no zone. "/z" and "/c" without a value are invalid, and so is an
        /// unknown option after a valid zone.
        /// </summary>
        [Theory]
        [InlineData("Please specify a zone.")]
        [InlineData("Invalid option - '/z'", "/z")]
        [InlineData("Invalid option - '/c'", "/c")]
        [InlineData("Invalid option - '/q'", "/q", "/z", "zone1")]
        public void JoinRejectsBadArguments(string message, params string[] args)
        {
            string output;
            Assert.Equal(1, ToolRunner.Run("dzjoin.exe", out output, args));
            Assert.Contains(message, output);
            Assert.Contains("Usage: dzjoin [/c <domain controller>] [/f] {/z <zonename> | /s | /v}", output);
        }

        [Fact]
        public void JoinReportsAFailedJoinWithTheZone()
        {
            // Job 4: the directory is the join's host; here no domain controller answers.
            string output;
            Assert.Equal(1, ToolRunner.Run("dzjoin.exe", out output, "/z", "zone1"));
            // The failure names the zone, and the reason follows on its own line.
            Assert.StartsWith("Failed to join to the zone zone1.\nReason: ", output);
        }

        [Fact]
        public void JoinVersionPrintsTheVersionOfTheAgentBesideIt()
        {
            string output;
            // "/v" prints the product version of dzagent.exe from the test directory, not dzjoin's
            // own, and exits with 0.
            string agent = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "dzagent.exe");
            Assert.Equal(0, ToolRunner.Run("dzjoin.exe", out output, "/v"));
            Assert.Equal(System.Diagnostics.FileVersionInfo.GetVersionInfo(agent).ProductVersion, output.Trim());
        }

        /// <summary>
        /// An unknown option, "/v" after a user, and two users all exit with 1 and start with the
        /// usage line.
        /// </summary>
        [Theory]
        [InlineData("/x")]
        [InlineData("user1", "/v")]
        [InlineData("/v", "/x")]
        [InlineData("/v", "user1", "user2")]
        public void InfoRejectsBadArguments(params string[] args)
        {
            string output;
            Assert.Equal(1, ToolRunner.Run("dzinfo.exe", out output, args));
            Assert.StartsWith("Usage: dzinfo [/v] [user]", output);
        }
    }
}
