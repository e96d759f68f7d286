/*
 * Adds an XML storage flag and a file path to a pending-group collection; hidden from COM.
 */
namespace Zalmevik.SolraFen.API.Import
{
    using System.DirectoryServices;
    using System.Runtime.InteropServices;

    [ComVisible(false)]
    public interface IGroupInfosImportXml : IGroupInfos
    {
        bool IsStoreXml { get; set; }

        string StoreXmlFilePath { get; set; }
    }
}
