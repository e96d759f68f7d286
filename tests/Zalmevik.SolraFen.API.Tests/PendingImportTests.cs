using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;
using Zalmevik.SolraFen.API.Import;

namespace Zalmevik.SolraFen.API.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temp file, and Dispose
    /// removes it afterwards.
    /// </summary>
    public class PendingImportTests : IDisposable
    {
        private readonly string m_path = Path.Combine(Path.GetTempPath(), "pending-" + Guid.NewGuid() + ".xml");

        public void Dispose()
        {
            // File.Delete does not throw when the file is absent, so a test that never creates the
            // file still disposes cleanly.
            File.Delete(m_path);
        }

        private GroupInfos OpenPendingFile()
        {
            // Each call opens a new collection over the same file, so every check below reads only
            // what was last saved to disk.
            return new GroupInfos(null, null) { IsStoreXml = true, StoreXmlFilePath = m_path };
        }

        [Fact]
        public void PendingGroupsAreSavedToTheFileAndReadBack()
        {
            // Enumerating a file that does not exist yet makes the empty pending-data file.
            using (GroupInfos empty = OpenPendingFile())
            {
                Assert.Empty(empty.ToList());
                Assert.Equal(0, empty.Count);
            }

            GroupInfo staff = GroupInfo.Create(null, null, "nis:corp", new DateTime(2026, 1, 2, 3, 4, 5));
            staff.Name = "staff & co";
            staff.GroupId = 5000;
            // This relies on the first block having created the file; the ref call may change the
            // document, so it is saved back afterwards.
            XmlDocument document = Zalmevik.SolraFen.Util.XmlHelper.GetDocumentFromFile(m_path);
            staff.AddtoPendingData(ref document);
            document.Save(m_path);

            using (GroupInfos pending = OpenPendingFile())
            {
                Assert.Equal(1, pending.Count);
                IGroupInfo read = pending.Find(staff.ID);
                Assert.Equal("staff & co", read.Name);
                Assert.Equal(5000, read.GroupId);
                Assert.Equal("nis:corp", read.Source);
                Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), read.TimeStamp);
            }

            staff.GroupId = 5001;
            staff.ModifyPendingData(m_path);
            // Deleting by an id that matches nothing must leave the entry in place, and the Single
            // check below proves it did.
            staff.DeletePendingData(Guid.NewGuid().ToString(), m_path);
            using (GroupInfos pending = OpenPendingFile())
            {
                Assert.Equal(5001, pending.Single().GroupId);
            }

            staff.DeletePendingData(m_path);
            using (GroupInfos pending = OpenPendingFile())
            {
                Assert.Equal(0, pending.Count);
            }
        }

        [Fact]
        public void AnUnreadablePendingFileIsReplacedByAnEmptyOne()
        {
            // The elements are never closed, so the file cannot be parsed.
            File.WriteAllText(m_path, "<PendingData><PendingGroups>");
            using (GroupInfos pending = OpenPendingFile())
            {
                Assert.Empty(pending.ToList());
            }
            // A second open reads the replaced file and still finds it empty.
            Assert.Equal(0, OpenPendingFile().Count);
        }
    }
}
