using System;
using System.IO;
using Xunit;
using Zalmevik.DirectAuthorize.RunAsRole.Common;

namespace Zalmevik.DirectAuthorize.SysTray.Tests
{
    public class RunAsRoleTests
    {
        private static int Run(string[] args, out string error)
        {
            var old = Console.Error;
            var writer = new StringWriter();
            Console.SetError(writer);
            try
            {
                return new RunAsRoleHelper(args, true).Run();
            }
            finally
            {
                Console.SetError(old);
                error = writer.ToString();
            }
        }

        [Fact]
        public void WithoutAgentTheHelperGivesItsOwnError()
        {
            string error;
            Assert.Equal(1, Run(new[] { "/bin/ls", "-l" }, out error));
            Assert.Contains("Failed to get the roles for '/bin/ls'", error);

            Assert.Equal(1, Run(new string[0], out error));
            Assert.Contains("Usage:", error);
        }
    }
}
