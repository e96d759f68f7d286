/*
 * One Unix profile exposing name, ids, shell, home directory and group settings, with Refresh,
 * Validate, Commit and Delete for its lifecycle.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Summary description for IUserUnixProfile.
    /// </summary>
    [ComVisible(true)]
    public interface IUserUnixProfile
    {
        //properties not related to CIMS
        string Name { get; set; }
        /// <summary>
        /// UID is int and visible to COM; UserId is long and hidden, so values above 2147483647 are
        /// reachable only through UserId.
        /// </summary>
        int UID { get; set; }
        //properties using CIMS
        Cims Cims { get; }
        [ComVisible(false)]
        long UserId { get; set; }
        string Shell { get; set; }
        string HomeDirectory { get; set; }
        /// <summary>
        /// GID and PrimaryGroup follow the same int-versus-long split as UID and UserId.
        /// </summary>
        int GID { get; set; }
        [ComVisible(false)]
        long PrimaryGroup { get; set; }
        /// <summary>
        /// Returns the primary group as an IGroupUnixProfile object rather than as a number.
        /// </summary>
        IGroupUnixProfile GetPrimaryGroup();

        UserProfileState ProfileState { get; set; }
        UserUnixProfileType Type { get; }

        bool IsReadable { get; }
        bool IsWritable { get; }

        string ID { get; }
        string ADsPath { get; }
        bool UnixEnabled { get; set; }

        IZone Zone { get; }

        //misc methods
        IUser User { get; }
        bool IsOrphan { get; }
        bool IsForeign { get; }
        bool IsSFU { get; }
        string PreferredServer { get; }
        void Delete();
        void Refresh();
        void Validate();
        void Commit();
        [ComVisible(false)]
        System.DirectoryServices.DirectoryEntry GetDirectoryEntry();
    }
}
