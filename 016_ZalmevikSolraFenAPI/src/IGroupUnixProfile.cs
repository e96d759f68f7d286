using System.DirectoryServices;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// The UNIX profile of an Active Directory group in one zone.
    /// </summary>
    [ComVisible(true)]
    public interface IGroupUnixProfile
    {
        string Name { get; set; }
        /// <summary>
        /// GID is the int form visible to COM. GroupId is the long form and is hidden from COM.
        /// </summary>
        int GID { get; set; }
        [ComVisible(false)]
        long GroupId { get; set; }
        bool IsMembershipRequired { get; set; }
        GroupProfileState ProfileState { get; set; }
        string[] Members { get; set; }
        /// <summary>
        /// Type and the IsOrphan, IsForeign and IsSFU flags are read-only; the profile's data
        /// fields are settable.
        /// </summary>
        GroupUnixProfileType Type { get; }
        bool IsReadable { get; }
        bool IsWritable { get; }
        string ID { get; }
        string ADsPath { get; }
        Cims Cims { get; }
        bool UnixEnabled { get; set; }
        IZone Zone { get; }
        IGroup Group { get; }
        bool IsOrphan { get; }
        bool IsForeign { get; }
        bool IsSFU { get; }
        string PreferredServer { get; }
        void Delete();
        void Refresh();
        void Validate();
        void Commit();
        [ComVisible(false)]
        DirectoryEntry GetDirectoryEntry();
    }
}
