using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;
using Win32Registry = Microsoft.Win32.Registry;

namespace Zalmevik.SolraFen.Util.Tests
{
    /// <summary>
    /// Trace, Registry and Paths on Mono's file-backed registry (HKLM needs root).
    /// </summary>
    [Collection("Registry")]
    public class SettingsTests
    {
        /// <summary>
        /// The same subkey is used under both HKCU and HKLM.
        /// </summary>
        const string ROOT = @"SOFTWARE\Zalmevik\CIMS";

        [Fact]
        public void TraceLevelIsKeptInTheUsersRegistry()
        {
            // The setter writes to the user's registry, so the old level is put back whatever
            // happens.
            TraceLevel before = Trace.TraceLevel;
            try
            {
                Trace.TraceLevel = TraceLevel.Error;
                Assert.Equal(TraceLevel.Error, Trace.TraceLevel);
                using (Microsoft.Win32.RegistryKey key = Win32Registry.CurrentUser.OpenSubKey(ROOT))
                {
                    // The level is stored as an int, hence the cast.
                    Assert.Equal((int)TraceLevel.Error, key.GetValue("TraceLevel"));
                }
            }
            finally
            {
                Trace.TraceLevel = before;
            }
        }

        [Fact]
        public void SettingsAndPathsReadTheMachineRegistry()
        {
            string install = Path.Combine(Path.GetTempPath(), "solrafen-install");
            using (Microsoft.Win32.RegistryKey key = Win32Registry.LocalMachine.CreateSubKey(ROOT))
            {
                // Written as DWORD values, the kind Registry reads back as numbers.
                key.SetValue("OpenZoneBatchSize", 250, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("EnableGroupMembershipAssociation", 1, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("InstallPath", install);
            }
            // Paths keeps what it read first for the process (absent too): read it afresh.
            ForgetInstallPath();
            try
            {
                Assert.Equal(250, Registry.OpenZoneBatchSize);
                Assert.True(Registry.IsEnabledGroupMembershipAssociation);
                // A flag with no value reads as false.
                Assert.False(Registry.SearchComputerUsingCn);
                Assert.Equal(install, Paths.InstallPath);
            }
            finally
            {
                using (Microsoft.Win32.RegistryKey key = Win32Registry.LocalMachine.OpenSubKey(ROOT, true))
                {
                    key.DeleteValue("OpenZoneBatchSize");
                    key.DeleteValue("EnableGroupMembershipAssociation");
                    key.DeleteValue("InstallPath");
                }
                // Forget the path again so later reads do not return the deleted temp folder.
                ForgetInstallPath();
            }

            // The company folder comes from the branding resources.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // This path does not depend on the registry values removed above.
            Assert.Equal(Path.Combine(appData, "Zalmevik", "SolraFen"), Paths.AppDataPath);
        }

        static void ForgetInstallPath()
        {
            // This looks up the private field by name; if the field is renamed, GetField returns
            // null and the call throws.
            typeof(Paths).GetField("m_installPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }
}
