using System.IO;
using System.Xml;

namespace Zalmevik.SolraFen.Util
{
    /// <summary>
    /// Reads XML files that other readers and writers may hold open at the same time.
    /// </summary>
    public static class XmlHelper
    {
        public static XmlDocument GetDocumentFromFile(string path)
        {
            XmlDocument document = new XmlDocument();
            LoadFile(document, path);
            return document;
        }

        public static void LoadFile(XmlDocument document, string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                document.Load(stream);
            }
        }
    }
}
