/*
 * Extends a type that is both IHierarchicalZone and IZone with pending user and group lookups that
 * also take a storePendingAD flag and a storePendingFilePath. It is hidden from COM.
 */
namespace Zalmevik.SolraFen.API
{
    using System.DirectoryServices;
    using System.Runtime.InteropServices;
    using Zalmevik.SolraFen.API.Import;

    [ComVisible(false)]
    public interface IZoneImportXml : IHierarchicalZone, IZone
    {
        IUserInfo GetImportPendingUser(string id, bool storePendingAD, string storePendingFilePath);

        IGroupInfo GetImportPendingGroup(string id, bool storePendingAD, string storePendingFilePath);
    }
}
