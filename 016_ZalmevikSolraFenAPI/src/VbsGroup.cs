/*
 * Wraps a directory group for COM and script callers, forwarding each call to the wrapped IGroup
 * and wrapping returned profile objects in COM-visible types. The VbsCims session given at
 * construction is passed to every VbsGroupProfiles and VbsGroupProfile it creates, so those
 * wrappers can build further wrappers of their own. Zone arguments are typed as object so
 * late-bound callers can pass any value; each such method unwraps a VbsZone and rejects anything
 * else. Commit and Refresh act on the group itself, while profiles are stored by their own Commit.
 */
using System;
using Zalmevik.SolraFen.API;
using Zalmevik.SolraFen.API.Import;

using Zalmevik.SolraFen.Interface;
namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// ComVisible exposes the class to COM, and ClassInterfaceType.None stops a class interface
    /// from being generated for it.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class VbsGroup
    {
        private VbsCims m_cims;
        private IGroup m_group;

        internal VbsGroup(VbsCims cims, IGroup group)
        {
            m_cims = cims;
            m_group = group;
        }

        /// <summary>
        /// Lets other wrappers, such as VbsGroupInfo.Import, reach the underlying group.
        /// </summary>
        internal IGroup Group
        {
            get { return m_group; }
        }

        public VbsGroupProfiles UnixProfiles
        {
            get
            {
                // A null collection from the group is passed back as null rather than wrapped.
                var profiles = m_group.UnixProfiles;
                return profiles != null ? new VbsGroupProfiles(m_cims, profiles) : null;
            }
        }

        public VbsGroupProfile AddUnixProfile(
            /*VbsZone */object zone,
            int gid,
            string name)
        {
            // The as-cast gives null both for a null argument and for an object of another type,
            // so both raise the same ArgumentException.
            var z = zone as VbsZone;
            if (z == null)
                throw new System.ArgumentException("Zone object is expected.", "zone");

            var profile = m_group.AddUnixProfile(z.Zone, gid, name);
            return profile != null ? new VbsGroupProfile(m_cims, profile) : null;
        }

        [Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
        public VbsGroupProfile SetGroupUnixProfile(
            /*VbsZone */object zone,
            int gid,
            string name)
        {
            var z = zone as VbsZone;
            if (z == null)
                throw new System.ArgumentException("Zone object is expected.", "zone");

            var profile = m_group.SetGroupUnixProfile(z.Zone, gid, name);
            return profile != null ? new VbsGroupProfile(m_cims, profile) : null;
        }

        [Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
        public void RemoveGroupUnixProfile(/*VbsZone */object zone)
        {
            var z = zone as VbsZone;
            if (z == null)
                throw new System.ArgumentException("Zone object is expected.", "zone");

            m_group.RemoveGroupUnixProfile(z.Zone);
        }
        

        public string ID
        {
            get { return m_group.ID; }
        }

        public string ADsPath
        {
            get { return m_group.ADsPath; }
        }

        public IADsGroup AdsiInterface
        {
            get { return m_group.AdsiInterface; }
        }

        public void Commit()
        {
            m_group.Commit();
        }

        public void CommitWithoutCheck()
        {
            m_group.CommitWithoutCheck();
        }

        public void Refresh()
        {
            m_group.Refresh();
        }
    }
}
