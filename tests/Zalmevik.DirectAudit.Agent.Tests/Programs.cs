using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

// The jobs share the machine's registry, the agent's pipe and the current folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalmevik.DirectAudit.Agent.Tests
{
    /// <summary>
    /// Starts the programs' own entry points, as their executables do.
    /// </summary>
    internal static class Programs
    {
        public static readonly Assembly Configuration = typeof(Zalmevik.DirectAudit.Configuration.Dialogs.AgentControlPanel).Assembly;
        public static readonly Assembly Diagnostics = typeof(Zalmevik.DirectAudit.Configuration.Logic.Diagnose).Assembly;
        public static readonly Assembly Notification = typeof(Zalmevik.DirectAudit.Notification).Assembly;

        public static object Call(Assembly program, string typeName, string method, params object[] args)
        {
            MethodInfo info = program.GetType(typeName, true).GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                return info.Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static RegistryKey AgentKey()
        {
            return Registry.LocalMachine.CreateSubKey(Common.Logic.AgentSettings.KeyPath);
        }
    }
}
