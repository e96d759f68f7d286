using System.IO;
using System.Xml;
using Xunit;
using Zalmevik.SolraFen.Util.StorageCenter;

namespace Zalmevik.SolraFen.Util.Tests
{
    public class FileIOConnectionTests
    {
        [Fact]
        public void SavesTextByAppendingAndXmlByReplacing()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                FileIOConnection conn = new FileIOConnection();
                conn.FileName = file;
                // Save returns 2 when it creates the file and 1 when it appends.
                Assert.Equal(2, conn.Save("first"));   // created
                Assert.Equal(1, conn.Save("second"));  // appended
                Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(file));

                // With no text set, the resource sample XML is what gets written.
                Assert.Equal(1, conn.Save());
                // The sample goes in as a third line after the two texts.
                Assert.Equal(conn.StringData, File.ReadAllLines(file)[2]);
                // LoadXml throws if the sample is not well-formed XML.
                new XmlDocument().LoadXml(conn.StringData);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml("<zones><zone name=\"Sales\"/></zones>");
                // Loading the whole file below would fail if the earlier text lines were still
                // there, so this proves the file was replaced.
                Assert.Equal(1, conn.Save(doc));
                XmlDocument read = new XmlDocument();
                read.Load(file);
                Assert.Equal("Sales", read.SelectSingleNode("/zones/zone/@name").Value);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
