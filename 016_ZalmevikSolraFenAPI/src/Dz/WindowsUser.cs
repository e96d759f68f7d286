using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.Util.AD;
using System;
using System.DirectoryServices;
using System.Security.Permissions;

namespace Zalmevik.SolraFen.API.Dz
{
    /// <summary>
    /// This class represents the User Object in SolraFen centrally
    /// protected mode in computer or zone. This type object
    /// can be placed in every gc-visible SolraFen zone and is keyed
    /// off the SamAccountName attribute.
    /// This class is used for Aggregated Role Assignment and its help method.
    /// </summary>
    public class WindowsUser : IWindowsUser
    {
        const string ATTRIBUTE_SAMACCOUNTNAME = "sAMAccountName";
        const string ATTRIBUTE_USERACCOUNTCONTROL = "userAccountControl";       //http://msdn2.microsoft.com/en-US/library/ms680832.aspx

        private readonly Cims m_cims;
        private readonly String m_path;
        DALRIVIK50.EffectiveCache m_cache;
        private DirectoryEntry m_de;
        private String m_userDn;
        private readonly bool m_isPropertiesPreloaded;

        // Cached values                                                                  
        private String m_name;
        private int? m_userAccountControl;  // null mean not found

        // store resolved zone and computer, they are used to find out which 'All AD users' object to use to handle inheritance
        IHierarchicalZone m_effectiveZone;
        IHierarchicalZoneComputer m_effectiveComputer;

        /// <summary>
        /// Throws for a null or empty path and for a null cims. A GC path is stored as its LDAP
        /// form.
        /// </summary>
        internal WindowsUser(Cims cims, String path)
        {
            if ((path == null) || (path.Length <= 0))
            {
                throw new ArgumentException("Path to the user object cannot be empty", "path");
            }
            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }

            // Stored as LDAP so that DN parsing and binding use a single form.
            path = cims.GcToLdap(path); // convert 'GC://' to 'LDAP://'
            m_cims = cims;
            m_de = null;
            m_path = path;
        }

        /// <summary>
        /// The cached values are copied in, and properties are marked as preloaded, so Name will
        /// not bind to the directory even when the cached name is null.
        /// </summary>
        internal WindowsUser(Cims cims, DALRIVIK50.EffectiveCache.User userCache)
        {
            if (userCache == null) 
                throw new ArgumentNullException("userCache", "User cache cannot be null.");
            if (cims == null)
                throw new ArgumentNullException("cims", "Cims object cannot be null");

            m_isPropertiesPreloaded = true;

            // Copy over all the values we have from cache.
            if (userCache.SamAccountName != null) 
                m_name = userCache.SamAccountName;

            if (userCache.UserAccountControl != null)
                m_userAccountControl = userCache.UserAccountControl.Value;

            m_cims = cims;
            m_de = null;
            m_path = m_cims.GcToLdap(userCache.Dn); // convert 'GC://' to 'LDAP://'
        }

        /// <summary>
        /// When this method is called, the zone for which effective roles are found is not
        /// the zone that this user is directly defined in. This method is used to dynamically
        /// find out whether inheritance is enabled and then find the aggregated roles are
        /// inheritable.
        /// </summary>
        /// <param name="zone"></param>
        internal void ResolveEffectiveRoles(IHierarchicalZone zone)
        {
            m_effectiveZone = zone;
        }

        /// <summary>
        /// Memory cache for current 'effecive user' in DALRIVIK to find effective roles.
        /// </summary>
        internal DALRIVIK50.EffectiveCache EffCache
        {
            get { return m_cache; }
            set { m_cache = value; }
        }

        public String ADsPath
        {
            get { return m_path; }
        }

        internal String UserDn
        {
            get
            {
                // Parsed lazily from the path. An empty result is parsed again on each call
                // because it is never cached.
                if (String.IsNullOrEmpty(m_userDn))
                {
                    m_userDn = DirectoryServices.GetDNFromLdapPath(m_path);
                }
                return m_userDn;
            }
        }

        public bool IsEnabled
        {
            get
            {
                // Read from the directory only when the cache held no value. A missing or
                // non-integer value throws rather than guessing the status.
                if (m_userAccountControl == null)
                {
                    PropertyValueCollection propertyValues = GetDirectoryEntry().GetProperties(ATTRIBUTE_USERACCOUNTCONTROL);
                    if (propertyValues == null)
                    {
                        throw new ApplicationException("Failed to retrieve user account status.");
                    }

                    if (!(propertyValues.Value is int))
                    {
                        throw new ApplicationException(String.Format("Unknown user account control {0}", propertyValues.Value));
                    }
                    m_userAccountControl = (int)propertyValues.Value;
                }

                // Reference http://support.microsoft.com/kb/305144/en
                return ((m_userAccountControl.Value & 0x0002) != 0x0002); //ADS_UF_ACCOUNTDISABLE
            }
        }

        public void ResolveEffectiveRoles(IHierarchicalZoneComputer computer)
        {
            m_effectiveComputer = computer;
        }
        
        /// <summary>
        /// Gets the corresponding role assignment to this user in the given computer. 
        /// This method considers role inheritance.
        /// </summary>
        /// <param name="role">The role for the specific role assignment</param>
        /// <param name="computer">The computer to look up the role assignment. Passing 'null' for this parameter
        /// is same as calling GetUserRoleAssignment(IRole) overload.</param>
        /// <returns>A RoleAssignment object representing the role assignment for this user in the given computer.</returns>
        public IRoleAssignment GetUserRoleAssignment(IRole role, DALRIVIK50.WindowsComputer computer)
        {
            if (role == null) throw new ArgumentNullException("role");

            // A null computer gives no assignments, so the method returns null.
            var asgs = computer != null ? RoleAssignments.CreateMzUserAsgs(computer, role, UserDn) : null;

            IRoleAssignment ret = null;
            if (asgs != null)
                foreach (var asg in asgs)
                {
                    ret = (IRoleAssignment)asg;
                    break;
                }
            return ret;
        }

        /// <summary>
        /// Gets the name of this user object. 
        /// </summary>
        public String Name
        {
            get
            {
                // Looked up only for path-built users; a missing attribute leaves Name null, and
                // the lookup is tried again on the next call.
                if (!m_isPropertiesPreloaded && m_name == null)
                {
                    
                    DirectoryEntry de = GetDirectoryEntry();
                    // Value may be null
                    m_name = de.GetProperties(ATTRIBUTE_SAMACCOUNTNAME).Value as String;
                }
                return m_name;
            }
        }

        /// <summary>
        /// Gets the directory object corresponding to this User instance.
        /// </summary>
        /// <returns>The directory entry object.</returns>
        public DirectoryEntry GetDirectoryEntry()
        {
            if (m_de == null)
            {
                // The entry is bound once with the cims credentials and reused afterwards; a
                // failed bind throws.
                m_de = DirectoryServices.GetDirectoryEntry(m_path, m_cims.UserName, m_cims.Password);
            }
            if (m_de == null)
            {
                throw new ApplicationException(String.Format(@"Cannot get the directory object: '{0}'", m_path));
            }
            return m_de;
        }

        /// <summary>
        /// Adds a new role assignment containing this user to a zone.
        /// </summary>
        /// <param name="zone"></param>
        /// <returns></returns>
        public IRoleAssignment AddUserRoleAssignment(IHierarchicalZone zone)
        {
            return HzRoleAssignment.Create((Zone)zone, null, UserDn, TrusteeType.User);
        }

        /// <summary>
        /// Adds a new role assignment containing this user to a computer.
        /// </summary>
        /// <param name="computer"></param>
        /// <returns></returns>
        public IRoleAssignment AddUserRoleAssignment(IHierarchicalZoneComputer computer)
        {
            return MzRoleAssignment.Create(computer, null, UserDn, TrusteeType.User);
        }

        /// <summary>
        /// Gets the role assignments to this user considering role inheritance which is in zone level 
        /// are not excluded.
        /// </summary>   
        /// <remarks>
        /// Inheritance only applies to hierarchical zone level. It doesn't matter
        /// if it's called from a zone instance or a computer instance
        /// </remarks>
        /// <returns>effective assignments</returns>
        public IRoleAssignments GetEffectiveUserRoleAssignments()
        {
            // The computer is checked before the zone, so computer scope wins when both are set.
            // With no DN, or when neither has been resolved, the result is empty.
            if (!String.IsNullOrEmpty(UserDn))
            {
                // if the source of WindowsUser object is from windows computer
                if (m_effectiveComputer != null) // the user is found from a computer
                    return new DALRIVIK50.EffectiveMzUserRolesCollection(m_effectiveComputer, UserDn, m_cache);
                else if (m_effectiveZone != null) // the user is found from a zone
                    return new DALRIVIK50.EffectiveHzUserRolesCollection(m_effectiveZone, UserDn, m_cache);
            }

            // This means no one who's created WindowsUser object from WindowsUsers 
            // has resolved effective roles yet.       
            return RoleAssignments.CreateEmpty();
        }
    }
}
