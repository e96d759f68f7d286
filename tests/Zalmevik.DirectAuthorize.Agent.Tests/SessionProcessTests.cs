using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Xunit;

namespace Zalmevik.DirectAuthorize.Agent.Tests
{
    /// <summary>
    /// dzsession tells console programs from window programs by their PE headers before it asks
    /// a desktop's processes to close (SessionCore's constructor needs user32, so the method is
    /// called on an object built without it).
    /// </summary>
    public class SessionProcessTests
    {
        private static bool IsConsoleApplication(string fileName)
        {
            var type = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dzsession.exe")).GetType("Zalmevik.DirectAuthorize.Session.Process.SessionCore");
            var core = FormatterServices.GetUninitializedObject(type);
            var method = type.GetMethod("IsConsoleApplication", BindingFlags.Instance | BindingFlags.NonPublic);
            return (bool)method.Invoke(core, new object[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName) });
        }

        [Fact]
        public void ConsoleAndWindowProgramsAreTold()
        {
            Assert.True(IsConsoleApplication("dzagent.exe"));
            Assert.False(IsConsoleApplication("dzsession.exe"));
            Assert.False(IsConsoleApplication("RoleMap.xml"));
        }
    }
}
