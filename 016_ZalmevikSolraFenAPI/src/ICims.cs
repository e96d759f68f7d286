using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// The forest connection of the API: connections, lookups by SID and batched binding of profiles to their directory objects.
    /// </summary>
    [ComVisible(true)]
    public interface ICims
    {
        /// <summary>
        /// Members marked ComVisible(false) are hidden from COM clients. Through COM only the SID
        /// searches and profile loading and binding are reachable.
        /// </summary>
        [ComVisible(false)]
        void SetConnection(string forestName, Zalmevik.SolraFen.Util.AD.Connection connection);
        [ComVisible(false)]
        Zalmevik.SolraFen.Util.AD.Connection GetConnection();
        [ComVisible(false)]
        Zalmevik.SolraFen.Util.AD.Connection GetConnection(string forestName);
        SearchResult SearchBySid(string sid);
        /// <summary>
        /// The params overload lets callers name the attributes to load; the other takes no
        /// attribute list.
        /// </summary>
        SearchResult SearchBySid(string sid, params string[] propertiesToLoad);
        [ComVisible(false)]
        Zalmevik.SolraFen.Util.AD.DirectoryServices.TrustedDomain LookupSid(string sid);
        IEnumerable<IUserUnixProfile> LoadAdUsers(IUserUnixProfiles profiles);
        IEnumerable<IGroupUnixProfile> LoadAdGroups(IGroupUnixProfiles profiles);
        void BindUser(IUserUnixProfile profile, string[] propertiesToLoad);
        void BindGroup(IGroupUnixProfile profile, string[] propertiesToLoad);
    }
}
