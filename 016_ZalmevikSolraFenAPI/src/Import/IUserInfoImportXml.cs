/*
 * Adds XML pending-data handling to a pending user. AddtoPendingData takes the XmlDocument by ref,
 * so it may replace the caller's document, while the other methods take a file path.
 */
namespace Zalmevik.SolraFen.API.Import
{
    using System.DirectoryServices;
    using System.Runtime.InteropServices;
    using System.Xml;

    [ComVisible(false)]
    public interface IUserInfoImportXml : IUserInfo
    {
        void AddtoPendingData(ref XmlDocument pendingData);

        void ModifyPendingData(string pendingXmlFilePath);

        void DeletePendingData(string pendingXmlFilePath);

        void DeletePendingData(string id, string pendingXmlFilePath);
    }
}
