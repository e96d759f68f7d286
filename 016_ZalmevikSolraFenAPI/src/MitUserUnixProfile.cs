using System;
using System.Security.Principal;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;

using Zalmevik.SolraFen.API;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    /// <summary> Basic ActiveDirectory user unix profile only has management.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), ComVisible(true)]
    public class MitUserUnixProfile : IUserUnixProfile
    {
        /// <summary>
        /// Fixed SID written as the parent link of every foreign profile when it is committed;
        /// entries read back with this parent link can be recognised as this kind of profile.
        /// </summary>
        public const string MIT_USER_SID = "S-1-5-21-11-11-11-11";
        private IUserUnixProfile m_profile;
        private string m_fullMitUserName;

        /// <summary> constructor function </summary>
        internal MitUserUnixProfile(string fullMitUserName, IUserUnixProfile profile)
        {
            m_fullMitUserName = fullMitUserName;
            m_profile = profile;
        }

        #region IUserUnixProfile members
        /// <summary> real user name </summary>
        public string FullMitUserName
        {
            get { return m_fullMitUserName; }
            set { m_fullMitUserName = value; }
        }

        /// <summary> user name </summary>
        public string Name
        {
            get { return m_profile.Name; }
            set { m_profile.Name = value; }
        }

        /// <summary> User ID </summary>
        public int UID
        {
            get { return m_profile.UID; }
            set { m_profile.UID = value; }
        }

        /// <summary> Cims object </summary>
        public Cims Cims
        {
            get { return m_profile.Cims; }
        }

        /// <summary> long integer format ID </summary>
        public long UserId
        {
            get { return m_profile.UserId; }
            set { m_profile.UserId = value; }
        }

        /// <summary> login shell </summary>
        public string Shell
        {
            get { return m_profile.Shell; }
            set { m_profile.Shell = value; }
        }

        /// <summary> home directory </summary>
        public string HomeDirectory
        {
            get { return m_profile.HomeDirectory; }
            set { m_profile.HomeDirectory = value; }
        }

        /// <summary> primary group ID </summary>
        public int GID
        {
            get { return m_profile.GID; }
            set { m_profile.GID = value; }
        }

        /// <summary> primary group ID </summary>
        public long PrimaryGroup
        {
            get { return m_profile.PrimaryGroup; }
            set { m_profile.PrimaryGroup = value; }
        }

        /// <summary> Retrieve primary <see cref="IGroupUnixProfile">group unix profile</see> of the user</summary>
        /// <returns> retrieved group unix profile </returns>
        public IGroupUnixProfile GetPrimaryGroup()
        { return m_profile.GetPrimaryGroup(); }

        /// <summary> profile state </summary>
        public UserProfileState ProfileState
        {
            // Profile state is not supported for this profile type, so reading or writing it
            // always throws.
            get { throw new InvalidOperationException(string.Format("This property is not applicable to {0} user", this.Type)); }
            set { throw new InvalidOperationException(string.Format("This property is not applicable to {0} user", this.Type)); }
        }

        /// <summary> the account unix type </summary>
        public UserUnixProfileType Type
        {
            get { return UserUnixProfileType.MIT; }
        }

        /// <summary> Whether this profile is readable </summary>
        public bool IsReadable
        {
            get { return m_profile.IsReadable; }
        }

        /// <summary> Whether this profile is modifiable </summary>
        public bool IsWritable
        {
            get { return m_profile.IsWritable; }
        }

        /// <summary> Security ID </summary>
        public string ID
        {
            get { return m_profile.ID; }
        }

        /// <summary> not available </summary>
        public string ADsPath
        {
            // Always empty, even though the wrapped profile has a directory entry that can be
            // reached through GetDirectoryEntry.
            get { return string.Empty; }
        }

        /// <summary> whether is UNIX enabled </summary>
        public bool UnixEnabled
        {
            get { return m_profile.UnixEnabled; }
            set { m_profile.UnixEnabled = value; }
        }

        /// <summary> Zone Class </summary>
        public IZone Zone
        {
            get { return m_profile.Zone; }
        }

        /// <summary> null </summary>
        public IUser User
        {
            // There is no matching directory user object, so this is always null.
            get { return null; }
        }

        /// <summary> whether the profile is orphan </summary>
        public bool IsOrphan
        {
            get { return false; }
        }

        /// <summary> whether the user is foreign user </summary>
        public bool IsForeign
        {
            // Always true, matching the "foreign" keyword that Commit writes.
            get { return true; }
        }

        /// <summary> whether the user is SFU user </summary>
        public bool IsSFU
        {
            get { return false; }
        }

        /// <summary> the server store the profile in use </summary>
        public string PreferredServer
        {
            get { return m_profile.PreferredServer; }
        }

        /// <summary> Delete this profile </summary>
        public void Delete()
        {
            m_profile.Delete();
        }

        /// <summary> Fetch Latest UnixUser information from AD </summary>
        public void Refresh()
        {
            m_profile.Refresh();
        }

        /// <summary> Validates that all attributes specified on this profile are readable and writable.
        /// Throws an exception if any error is detected </summary>
        public void Validate()
        {
            m_profile.Validate();
        }

        /// <summary> Commit the changes to AD </summary>
        public void Commit()
        {
            // The inner profile is committed first so its directory entry exists and holds current
            // attributes before the keywords are rewritten; the keywords are then saved in a
            // second commit, so a failure there leaves the profile saved without the foreign
            // markers.
            m_profile.Commit();
            DirectoryEntry entry = m_profile.GetDirectoryEntry();
            // Keywords are parsed into a key/value set, three keys are changed, and the whole set
            // is written back, so keys this class does not touch are preserved.
            CimsData cims = new CimsData(DirectoryEntryEx.GetProperties(entry, "keywords"));
            // The full principal name is stored under "upn", so the wrapped profile's Name can
            // hold a short name while the realm-qualified name is kept in keywords.
            cims["upn"].Value = this.m_fullMitUserName;

            // parent link sid
            cims["parentLink"].Value = MIT_USER_SID;
            // mark this user as foreign user.
            cims["foreign"].Value = true.ToString();
                        
            // The property is fetched again here and its value replaced with the serialized set;
            // this write is what gets persisted by the commit that follows.
            DirectoryEntryEx.GetProperties(entry, "keywords").Value = cims.GetData();
            DirectoryEntryEx.CommitChanges(entry);
        }

        /// <summary>A function retrieve directory entry for user<see cref="IUserUnixProfile"/>.</summary>
        /// <returns>the underlining directory entry. You can consider it as an opaque entry. Yet read/commit is enough.</returns>
        public DirectoryEntry GetDirectoryEntry()
        {
            return m_profile.GetDirectoryEntry();
        }
        #endregion;
    }
}
