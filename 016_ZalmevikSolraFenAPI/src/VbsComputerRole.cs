/*
 * Wraps a computer role for COM callers, forwarding every member to one IComputerRole and wrapping
 * returned objects in Vbs types that share one VbsCims context. Object-typed parameters are cast
 * with as and rejected with ArgumentException unless each is the VbsRole, IADsGroup or IADsUser
 * that the method requires. String DN parameters select the matching string overload underneath.
 * Unlike VbsComputer, there is no precondition guard, and each member calls the role directly. A
 * null result from the role comes back as null.
 */
using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.API;

using Zalmevik.SolraFen.Interface;
namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Programmatic representation of a computer role in any forest.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class VbsComputerRole
    {
        /// <summary>
        /// Context passed to each wrapper this class returns; it is not otherwise used.
        /// </summary>
        private readonly VbsCims m_cims;
        private readonly IComputerRole m_computerRole;

        /// <summary>
        /// Both references are stored exactly as given.
        /// </summary>
        internal VbsComputerRole (VbsCims cims, IComputerRole computerRole)
        {
            m_cims = cims;
            m_computerRole = computerRole;
        }

        /// <summary>
        /// Members below use either this property or the field, and both yield the same stored
        /// object.
        /// </summary>
        internal IComputerRole ComputerRole
        {
            get { return m_computerRole; }
        }

        // IComputerRole properties.

        /// <summary>
        /// IComputerRole.Name
        /// </summary>
        public string Name
        {
            // Name, Description and Group write directly to the wrapped role; Validate and Commit
            // are separate calls at the end of the class.
            get { return m_computerRole.Name; }
            set { m_computerRole.Name = value; }
        }

        /// <summary>
        /// IComputerRole.Description
        /// </summary>
        public string Description
        {
            get { return m_computerRole.Description; }
            set { m_computerRole.Description = value; }
        }

        /// <summary>
        /// IComputerRole.IsOrphan
        /// </summary>
        public bool IsOrphan
        {
            get { return m_computerRole.IsOrphan; }
        }

        /// <summary>
        /// IComputerRole.Group
        /// </summary>
        public string Group
        {
            get { return m_computerRole.Group; }
            set { m_computerRole.Group = value; }
        }

        /// <summary>
        /// IComputerRole.Zone
        /// </summary>
        public VbsZone Zone
        {
            get
            {
                // The role's zone is an IHierarchicalZone, wrapped in the same VbsZone type that
                // VbsComputer uses for IZone. It is read-only here, and a new wrapper is built on
                // every read.
                IHierarchicalZone z = m_computerRole.Zone;
                return z != null ? new VbsZone(m_cims, z) : null;
            }
        }

        // IComputerRole methods.

        /// <summary>
        /// IComputerRole.AddAccessGroup
        /// </summary>
        public VbsAzRoleAssignment AddAccessGroup(object group)
        {
            // group arrives as object, so only a value that implements IADsGroup passes; null or
            // anything else throws ArgumentException.
            IADsGroup adsGroup = group as IADsGroup;
            if (adsGroup == null)
            {
                throw new ArgumentException("IADsGroup object is expected.");
            }
            // Returns VbsAzRoleAssignment, where VbsComputer returns VbsMzRoleAssignment for its
            // access groups.
            IAzRoleAssignment ra = m_computerRole.AddAccessGroup(adsGroup);
            return ra != null ? new VbsAzRoleAssignment(m_cims, ra) : null;
        }

        /// <summary>
        /// IComputerRole.AddAccessGroupByGroupDn
        /// </summary>
        public VbsAzRoleAssignment AddAccessGroupByGroupDn(string groupDn)
        {
            // The DN is passed unchecked to the string overload of AddAccessGroup.
            IAzRoleAssignment ra = m_computerRole.AddAccessGroup(groupDn);
            return ra != null ? new VbsAzRoleAssignment(m_cims, ra) : null;
        }

        /// <summary>
        /// IComputerRole.GetAccessGroup
        /// </summary>
        public VbsAzRoleAssignment GetAccessGroup(object role, object group)
        {
            // role is checked before group, so when both are wrong, the role error is the one
            // reported.
            VbsRole vbsRole = role as VbsRole;
            if (vbsRole == null)
            {
                throw new ArgumentException("Role object is expected.", "role");
            }
            IADsGroup adsGroup = group as IADsGroup;
            if (adsGroup == null)
            {
                throw new ArgumentException("IADsGroup object is expected.", "group");
            }
            IAzRoleAssignment ra = m_computerRole.GetAccessGroup(vbsRole.Role, adsGroup);
            return ra != null ? new VbsAzRoleAssignment(m_cims, ra) : null;
        }

        /// <summary>
        /// IComputerRole.GetAccessGroupByGroupDn
        /// </summary>
        public VbsAzRoleAssignment GetAccessGroupByGroupDn(object role, string groupDn)
        {
            VbsRole vbsRole = role as VbsRole;
            if (vbsRole == null)
            {
                throw new ArgumentException("Role object is expected.", "role");
            }
            // Only the role is validated; groupDn is forwarded as given.
            IAzRoleAssignment ra = m_computerRole.GetAccessGroup(vbsRole.Role, groupDn);
            return ra != null ? new VbsAzRoleAssignment(m_cims, ra) : null;
        }

        /// <summary>
        /// IComputerRole.GetAccessGroups
        /// </summary>
        public VbsRoleAssignments GetAccessGroups()
        {
            // The collection is wrapped as VbsRoleAssignments even though single entries from this
            // class are VbsAzRoleAssignment.
            IRoleAssignments ras = m_computerRole.GetAccessGroups();
            return ras != null ? new VbsRoleAssignments(m_cims, ras) : null;
        }

        /// <summary>
        /// IComputerRole.GetRoleAssignments
        /// </summary>
        public VbsRoleAssignments GetRoleAssignments()
        {
            IRoleAssignments p = ComputerRole.GetRoleAssignments();
            return p != null ? new VbsRoleAssignments(m_cims, p) : null;
        }

        /// <summary>
        /// IComputerRole.GetRoleAssignmentById
        /// </summary>
        public VbsRoleAssignment GetRoleAssignmentById(String id)
        {
            // The Guid constructor throws FormatException for a malformed id and
            // ArgumentNullException for null, before the role is queried.
            Guid g = new Guid(id);
            IRoleAssignment p = ComputerRole.GetRoleAssignmentById(g);
            return p != null ? new VbsRoleAssignment(m_cims, p) : null;
        }

        /// <summary>
        /// IComputerRole.GetRoleAssignment
        /// </summary>
        public VbsRoleAssignment GetRoleAssignment(object role, String dn)
        {
            VbsRole vbsRole = role as VbsRole;
            if (vbsRole == null)
            {
                throw new System.ArgumentException("Role object is expected.", "role");
            }
            // Passes the unwrapped role and the unchanged dn to the role's lookup.
            IRoleAssignment p = ComputerRole.GetRoleAssignment(vbsRole.Role, dn);
            return p != null ? new VbsRoleAssignment(m_cims, p) : null;
        }

        /// <summary>
        /// IComputerRole.GetRoleAssignmentToAllUnixUsers
        /// </summary>
        public VbsRoleAssignment GetRoleAssignmentToAllUnixUsers(object role)
        {
            VbsRole vbsRole = role as VbsRole;
            if (vbsRole == null)
            {
                throw new System.ArgumentException("Role object is expected.", "role");
            }
            IRoleAssignment p = ComputerRole.GetRoleAssignmentToAllUnixUsers(vbsRole.Role);
            return p != null ? new VbsRoleAssignment(m_cims, p) : null;
        }

        /// <summary>
        /// IComputerRole.GetRoleAssignmentToAllADUsers
        /// </summary>
        public VbsRoleAssignment GetRoleAssignmentToAllADUsers(object role)
        {
            VbsRole vbsRole = role as VbsRole;
            if (vbsRole == null)
            {
                throw new System.ArgumentException("Role object is expected.", "role");
            }
            IRoleAssignment p = ComputerRole.GetRoleAssignmentToAllADUsers(vbsRole.Role);
            return p != null ? new VbsRoleAssignment(m_cims, p) : null;
        }

        /// <summary>
        /// IComputerRole.AddRoleAssignment
        /// </summary>
        public VbsRoleAssignment AddRoleAssignment()
        {
            // The new assignment is wrapped as returned; nothing else is done with it here.
            IRoleAssignment p = ComputerRole.AddRoleAssignment();
            return p != null ? new VbsRoleAssignment(m_cims, p) : null;
        }

        /// <summary>
        /// IComputerRole.AddUser
        /// </summary>
        public VbsAzRoleAssignment AddUser(object user)
        {
            // user must implement IADsUser; any other value, including null, throws
            // ArgumentException naming the user parameter.
            IADsUser adsUser = user as IADsUser;
            if (adsUser == null)
            {
                throw new ArgumentException("IADsUser object is expected.", "user");
            }
            IAzRoleAssignment ra = m_computerRole.AddUser(adsUser);
            return ra != null ? new VbsAzRoleAssignment(m_cims, ra) : null;
        }

        /// <summary>
        /// IComputerRole.AddUserByUserDn
        /// </summary>
        public VbsAzRoleAssignment AddUserByUserDn(string userDn)
        {
            IAzRoleAssignment ra = m_computerRole.AddUser(userDn);
            return ra != null ? new VbsAzRoleAssignment(m_cims, ra) : null;
        }

        /// <summary>
        /// IComputerRole.GetUser
        /// </summary>
        public VbsAzRoleAssignment GetUser(object role, object user)
        {
            // As in GetAccessGroup, role is checked before user.
            VbsRole vbsRole = role as VbsRole;
            if (vbsRole == null)
            {
                throw new ArgumentException("Role object is expected.", "role");
            }
            IADsUser adsUser = user as IADsUser;
            if (adsUser == null)
            {
                throw new ArgumentException("IADsUser object is expected.", "user");
            }
            IAzRoleAssignment ra = m_computerRole.GetUser(vbsRole.Role, adsUser);
            return ra != null ? new VbsAzRoleAssignment(m_cims, ra) : null;
        }

        /// <summary>
        /// IComputerRole.GetUserByUserDn
        /// </summary>
        public VbsAzRoleAssignment GetUserByUserDn(object role, string userDn)
        {
            VbsRole vbsRole = role as VbsRole;
            if (vbsRole == null)
            {
                throw new ArgumentException("Role object is expected.", "role");
            }
            IAzRoleAssignment ra = m_computerRole.GetUser(vbsRole.Role, userDn);
            return ra != null ? new VbsAzRoleAssignment(m_cims, ra) : null;
        }

        /// <summary>
        /// IComputerRole.GetUsers
        /// </summary>
        public VbsRoleAssignments GetUsers()
        {
            // Returns the users as a VbsRoleAssignments collection, or null when the role returns
            // null.
            IRoleAssignments ras = m_computerRole.GetUsers();
            return ras != null ? new VbsRoleAssignments(m_cims, ras) : null;
        }

        /// <summary>
        /// IComputerRole.Validate
        /// </summary>
        public void Validate()
        {
            // Validate, Commit and Delete are passed through with no extra handling, so any
            // exception from the role reaches the caller unchanged.
            m_computerRole.Validate();
        }

        /// <summary>
        /// IComputerRole.Commit
        /// </summary>
        public void Commit()
        {
            m_computerRole.Commit();
        }

        /// <summary>
        /// IComputerRole.Delete
        /// </summary>
        public void Delete()
        {
            m_computerRole.Delete();
        }
    }
}   
