using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using Xunit;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Tools.Tests
{
    /// <summary>
    /// Job 2: dzdump /d=dir prints each section from the cache files, written here by the
    /// classes the agent's role provider writes them with.
    /// </summary>
    public class DiskDumpTests : IDisposable
    {
        private const string UserSid = "S-1-5-21-100-200-300-1001";
        private const string ZoneDn = "CN=Zone1,CN=Zones,DC=example,DC=com";
        private const string RoleHandle = "CN=Admins,CN=Roles,CN=Zone1,CN=Zones,DC=example,DC=com";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own fresh cache
        /// directory, deleted in Dispose.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "dzdump-" + Guid.NewGuid());

        /// <summary>
        /// One entry is written into each cache file the dump reads, with keys and DNs that agree
        /// across files.
        /// </summary>
        public DiskDumpTests()
        {
            Directory.CreateDirectory(m_dir);
            var sid = new SerializableSid(UserSid);
            var roleReference = new RoleReference("Admins/" + ZoneDn);
            var assignments = new RoleAssignmentList { Sid = sid };
            assignments.Add(new ZoneRoleAssignment { Sid = sid, RoleReference = roleReference, RoleHandle = RoleHandle, ZoneHandle = ZoneDn, CanonicalName = "example.com/Zones/Zone1/Admins", ZoneCanonicalName = "example.com/Zones/Zone1", EndTime = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc) });

            // This name is what the dump prints beside the SID under "SID Assignments".
            Write(FileNames.Sids, UserSid, new SamName(@"EXAMPLE\alice"));
            Write(FileNames.Names, @"example\alice", sid);
            Write(FileNames.Assignees, "CN=alice,CN=Users,DC=example,DC=com", new Assignee { Sid = sid, IsGroup = false });
            Write(FileNames.RoleAssignments, UserSid, assignments);
            Write(FileNames.RoleDefinitions, RoleHandle, new RoleDefinition
            {
                RoleReference = roleReference,
                Description = "Zone administrators",
                AvailableTimes = new TimeMap(new string('f', 42)),
                PermittedLogonTypes = LogonType.Console | LogonType.Remote,
                RightReferences = new List<RightReference> { new RightReference("notepad/Zone1") }
            });
            // The cast makes T the base Right, so the file is written as a Right cache, not an
            // ApplicationRight one.
            Write(FileNames.Rights, "CN=notepad,CN=Rights,CN=Zone1,CN=Zones,DC=example,DC=com", (Right)new ApplicationRight
            {
                RightReference = new RightReference("notepad/Zone1"),
                Priority = 3,
                ElevatedAccount = new ElevatedSelfAccount { AdditionalGroupList = new List<SerializableSid> { new SerializableSid("S-1-5-32-544") } },
                AuthRequired = AuthenticationType.Password | AuthenticationType.Mfa,
                Application = "notepad",
                Path = new List<string> { @"C:\Windows\notepad.exe" }
            });
            Write(FileNames.Tokens, UserSid, new AccessTokenInfo { PrimarySid = sid, SamName = new SamName(@"EXAMPLE\alice"), SessionId = 2 });
            // These two files have their own save methods instead of PersistentCacheDictionary.
            CacheUtilities.SaveZoneHierarchy(Path.Combine(m_dir, FileNames.ZoneHierarchy), new List<Zone> { new Zone { Name = "Zone1", ZoneHandle = ZoneDn, Description = "First zone" } });
            CacheUtilities.SaveLocalRoleAssignments(Path.Combine(m_dir, FileNames.LocalRoleAssignments), new[] { assignments });
            using (var logons = new RecentLogons(Path.Combine(m_dir, FileNames.RecentLogons), FileMode.Create))
                logons.Add(new SecurityIdentifier(UserSid));
        }

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        [Fact]
        public void DumpPrintsEverySectionFromDisk()
        {
            string output;
            // With no section chosen, every section is printed.
            Assert.Equal(0, ToolRunner.Run("dzdump.exe", out output, "/d=" + m_dir, "/w=0"));
            foreach (string expected in new[]
            {
                "SID's", UserSid, @"EXAMPLE\alice",
                "Names", @"example\alice",
                "Assignee Distinguished Names", "CN=alice,CN=Users,DC=example,DC=com",
                "Assignments in Zone Hierarchy", "Admins/" + ZoneDn, "example.com/Zones/Zone1/Admins",
                "SID Assignments", UserSid + " (" + @"EXAMPLE\alice" + ")",
                "Role Definitions", "Zone administrators", "Console, Remote",
                "Rights", @"BUILTIN\Administrators", @"C:\Windows\notepad.exe", "Multi-factor authentication",
                "Access Token Information", "Session ID",
                "Zone Hierarchy", "First zone",
                "Recent Logons", "Last Logon"
            })
            {
                Assert.Contains(expected, output);
            }
            Assert.DoesNotContain("Problem", output);
        }

        [Fact]
        public void DumpPrintsOnlyTheChosenSections()
        {
            string output;
            Assert.Equal(0, ToolRunner.Run("dzdump.exe", out output, "/d=" + m_dir, "/z", "/u"));
            // Only the chosen sections appear, and Zone Hierarchy comes first.
            Assert.StartsWith("Zone Hierarchy", output);
            Assert.Contains("Recent Logons", output);
            Assert.DoesNotContain("Role Definitions", output);
        }

        [Fact]
        public void DumpReadsACacheFileUpToARecordCutShort()
        {
            string path = Path.Combine(m_dir, FileNames.Sids);
            // A second record is added, then cutting 5 bytes off the end leaves it incomplete. The
            // dump must still print alice, skip that record, and exit with 0.
            using (var cache = new PersistentCacheDictionary<SamName>(path, FileMode.OpenOrCreate, AgentSettings.CacheKeyPrefixLength))
                cache.SetValueIfUnlocked("S-1-5-21-100-200-300-1002", new SamName(@"EXAMPLE\bob"));
            using (var file = new FileStream(path, FileMode.Open))
                file.SetLength(file.Length - 5);

            string output;
            Assert.Equal(0, ToolRunner.Run("dzdump.exe", out output, "/d=" + m_dir, "/s"));
            Assert.Contains(@"EXAMPLE\alice", output);
            Assert.DoesNotContain("1002", output);
            Assert.DoesNotContain("Problem", output);
        }

        [Fact]
        public void DumpWrapsLongValuesAtTheGivenWidth()
        {
            string output;
            Assert.Equal(0, ToolRunner.Run("dzdump.exe", out output, "/d=" + m_dir, "/z", "/w=40"));
            // At /w=40 a line holds 39 characters: the 20-character label column plus 19 of the
            // value, with the rest continuing under the value column.
            Assert.Contains("      Zone DN     : CN=Zone1,CN=Zones,D\n                    C=example,DC=com", output);
        }

        /// <summary>
        /// FileMode.Create replaces the file, so each call leaves exactly one entry. The key prefix
        /// length is the agent's own.
        /// </summary>
        private void Write<T>(string file, string key, T value) where T : Serializable, new()
        {
            using (var cache = new PersistentCacheDictionary<T>(Path.Combine(m_dir, file), FileMode.Create, AgentSettings.CacheKeyPrefixLength))
                cache.SetValueIfUnlocked(key, value);
        }
    }
}
