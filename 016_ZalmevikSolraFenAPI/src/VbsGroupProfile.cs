/*
 * Exposes one UNIX profile of a group to COM callers, forwarding the plain fields to the wrapped
 * IGroupUnixProfile. When the profile also implements IHierarchicalGroup, the hierarchy members go
 * to that interface: the per-field Defined flags, inheritance, effective values and the computer.
 * Otherwise they fall back to flat behaviour: every Defined flag reads true, setting one does
 * nothing, InheritFromParent and ResolveEffectiveProfile do nothing, and each Effective value is
 * the plain value. Zone, Group and computer results are wrapped with the same VbsCims session.
 */
using System;

namespace Zalmevik.SolraFen.API
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class VbsGroupProfile
    {
        private readonly VbsCims m_cims;
        private readonly IGroupUnixProfile m_profile;
        /// <summary>
        /// Computed once in the constructor and never rechecked, so every hierarchy branch below
        /// relies on this flag.
        /// </summary>
        private readonly bool m_ishierarchical;

        internal VbsGroupProfile(VbsCims cims, IGroupUnixProfile profile)
        {
            m_cims = cims;
            m_profile = profile;
            m_ishierarchical = profile is IHierarchicalGroup;
        }

        internal IGroupUnixProfile Profile
        {
            get { return m_profile; }
        }

        public string Name
        {
            get { return m_profile.Name; }
            set { m_profile.Name = value; }
        }

        public int GID
        {
            get { return m_profile.GID; }
            set { m_profile.GID = value; }
        }

        /// <summary>
        /// Returns the session passed at construction, the same one given to the Zone, Group and
        /// computer wrappers.
        /// </summary>
        public VbsCims Cims
        {
            get { return m_cims; }
        }

        public bool IsMembershipRequired
        {
            get { return m_profile.IsMembershipRequired; }
            set { m_profile.IsMembershipRequired = value; }
        }

        public object[] Members
        {
            get
            {
                // Converts the member array to object[] for script callers, keeping null as null.
                return m_profile.Members == null ? null : Array.ConvertAll(m_profile.Members, input => (object)input);
            }
            set
            {
                // Each incoming element is turned into a string with ToString, so the number 500
                // becomes "500". Elements must be non-null, because ToString on a null element
                // throws.
                m_profile.Members = value != null ? Array.ConvertAll(value, input => input.ToString()) : null;
            }
        }
        
        public GroupProfileState ProfileState
        {
            get { return m_profile.ProfileState; }
            set { m_profile.ProfileState = value; }
        }

        public GroupUnixProfileType Type
        {
            get { return m_profile.Type; }
        }

        public bool IsReadable
        {
            get { return m_profile.IsReadable; }
        }

        public bool IsWritable
        {
            get { return m_profile.IsWritable; }
        }

        public string ID
        {
            get { return m_profile.ID; }
        }

        public string ADsPath
        {
            get { return m_profile.ADsPath; }
        }

        public bool UnixEnabled
        {
            get { return m_profile.UnixEnabled; }
            set { m_profile.UnixEnabled = value; }
        }

        public VbsZone Zone
        {
            get
            {
                var zone = m_profile.Zone;
                return zone != null ? new VbsZone(m_cims, zone) : null;
            }
        }

        public VbsGroup Group
        {
            get
            {
                var g = m_profile.Group;
                return g != null ? new VbsGroup(m_cims, g) : null;
            }
        }

        public bool IsOrphan
        {
            get { return m_profile.IsOrphan; }
        }

        public bool IsForeign
        {
            get { return m_profile.IsForeign; }
        }

        public bool IsSFU
        {
            get { return m_profile.IsSFU; }
        }

        public void Delete()
        {
            m_profile.Delete();
        }

        public void Refresh()
        {
            m_profile.Refresh();
        }

        public void Validate()
        {
            m_profile.Validate();
        }

        public void Commit()
        {
            m_profile.Commit();
        }

        public VbsComputer GetComputer()
        {
            // Only a hierarchical profile is asked for its computer. The result is cast to
            // IComputer before wrapping, and null is returned for a flat profile or when no
            // computer comes back.
            var g = m_ishierarchical ? ((IHierarchicalGroup)Profile).GetComputer() : null;
            return g != null ? new VbsComputer(m_cims, (IComputer)g) : null;
        }

        public bool IsNameDefined
        {
            // For a flat profile the name always counts as defined, and the setter ignores the
            // value; the next four flags follow the same pattern.
            get { return !m_ishierarchical || ((IHierarchicalGroup)Profile).IsNameDefined; }
            set
            {
                if (m_ishierarchical)
                    ((IHierarchicalGroup)Profile).IsNameDefined = value;
            }
        }

        public bool IsGidDefined
        {
            get { return !m_ishierarchical || ((IHierarchicalGroup)Profile).IsGidDefined; }
            set
            {
                if (m_ishierarchical)
                    ((IHierarchicalGroup)Profile).IsGidDefined = value;
            }
        }

        public bool IsMembershipRequiredDefined
        {
            get { return !m_ishierarchical || ((IHierarchicalGroup)Profile).IsMembershipRequiredDefined; }
            set
            {
                if (m_ishierarchical)
                    ((IHierarchicalGroup)Profile).IsMembershipRequiredDefined = value;
            }
        }
        
        public bool IsMembersDefined
        {
            get { return !m_ishierarchical || ((IHierarchicalGroup)Profile).IsMembersDefined; }
            set
            {
                if (m_ishierarchical)
                    ((IHierarchicalGroup)Profile).IsMembersDefined = value;
            }
        }
        
        public bool IsProfileStateDefined
        {
            get { return !m_ishierarchical || ((IHierarchicalGroup)Profile).IsProfileStateDefined; }
            set
            {
                if (m_ishierarchical)
                    ((IHierarchicalGroup)Profile).IsProfileStateDefined = value;
            }
        }

        public void InheritFromParent()
        {
            // Does nothing for a flat profile, and neither does ResolveEffectiveProfile below.
            if (m_ishierarchical)
                ((IHierarchicalGroup)Profile).InheritFromParent();
        }

        public void ResolveEffectiveProfile()
        {
            if (m_ishierarchical)
                ((IHierarchicalGroup)Profile).ResolveEffectiveProfile();
        }

        public string EffectiveName
        {
            // For example, a flat profile named "dev" gives "dev" here, the same as Name, while a
            // hierarchical one returns the interface's effective name.
            get { return !m_ishierarchical ? Name : ((IHierarchicalGroup)Profile).EffectiveName; }
        }

        public int EffectiveGid
        {
            // The hierarchical effective GID is cast explicitly to int before it is returned.
            get { return !m_ishierarchical ? GID : (int)((IHierarchicalGroup)Profile).EffectiveGid; }
        }

        public bool EffectiveIsMembershipRequired
        {
            get { return !m_ishierarchical ? IsMembershipRequired : ((IHierarchicalGroup)Profile).EffectiveIsMembershipRequired; }
        }

        public object[] EffectiveMembers
        {
            get
            {
                if (!m_ishierarchical)
                    return Members;
                
                // The effective member list is read twice from the interface, once for the null
                // check and once to convert it to object[].
                return ((IHierarchicalGroup)Profile).EffectiveMembers == null
                    ? null
                    : Array.ConvertAll(((IHierarchicalGroup)Profile).EffectiveMembers, input => (object)input);
            }
        }

        public GroupProfileState EffectiveProfileState
        {
            get { return !m_ishierarchical ? ProfileState : ((IHierarchicalGroup)Profile).EffectiveProfileState; }
        }

        public bool IsEffectiveNameDefined
        {
            // These effective Defined flags read true for a flat profile, matching the plain
            // Defined flags above.
            get { return !m_ishierarchical || ((IHierarchicalGroup)Profile).IsEffectiveNameDefined; }
        }

        public bool IsEffectiveGidDefined
        {
            get { return !m_ishierarchical || ((IHierarchicalGroup)Profile).IsEffectiveGidDefined; }
        }

        public bool IsEffectiveIsMembershipRequiredDefined
        {
            get { return !m_ishierarchical || ((IHierarchicalGroup)Profile).IsEffectiveIsMembershipRequiredDefined; }
        }

        public bool IsEffectiveMembersDefined
        {
            get { return !m_ishierarchical || ((IHierarchicalGroup)Profile).IsEffectiveMembersDefined; }
        }

        public bool IsEffectiveProfileStateDefined
        {
            get { return !m_ishierarchical || ((IHierarchicalGroup)Profile).IsEffectiveProfileStateDefined; }
        }
    }
}
