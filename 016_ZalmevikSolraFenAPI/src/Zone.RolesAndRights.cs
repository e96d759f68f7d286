using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.API.Dz;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Provides interface to manage all Zones. This is the root node of zone management APIs
    /// </summary>
    public partial class Zone : IZoneImportXml, IHierarchicalZone, IZone
    {
        #region IZone Members

        /// <summary>
        /// Gets a role assignment object.
        /// <param name="role">Zone role for the role assignment</param>
        /// <param name="group">Group for the role assignment</param>
        /// <returns>IHzRoleAssignment object</returns>
        /// </summary>
        [ComVisible(true)]
        public IHzRoleAssignment GetAccessGroup(IRole role, string group)
        {
            AssertNGZone("Get Zag");
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }

            if (string.IsNullOrEmpty(group))
            {
                throw new ArgumentNullException("group");
            }

#pragma warning disable 618
            // Only the first assignment found for the role and group is returned. If there are
            // none, or the factory returns null, the result is null.
            RoleAssignments assignments = RoleAssignments.CreateHzGroupAsgs(this, role, group);
#pragma warning restore 618
            IHzRoleAssignment ret = null;
            if (assignments != null)
            {
                foreach (IHzRoleAssignment assignment in assignments)
                {
                    ret = assignment;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets zone access groups
        /// </summary>
        /// <returns>The enumerator that holds all zone access groups</returns>
        [ComVisible(true)]
        public IRoleAssignments GetAccessGroups()
        {
            return RoleAssignments.CreateHzGroupAsgs(this);
        }

        /// <summary>
        /// Gets zone role assignment
        /// This is used to retrieve zone role assignments created for the user user's specified
        /// by the GetUserGrants method of the IZone interface.
        /// <param name="id">Id for the role assignment</param>
        /// <returns>IHzRoleAssignment object</returns>
        /// </summary>
        [ComVisible(true)]
        public IRoleAssignment GetRoleAssignmentById(Guid id)
        {
            if (id == Guid.Empty)
            {
                throw new ArgumentException("id");
            }

#pragma warning disable 618
            // An ID should match at most one assignment. The first one enumerated is returned, or
            // null if none match.
            RoleAssignments assignments = RoleAssignments.CreateHzAsgs(this, id);
#pragma warning restore 618
            IHzRoleAssignment ret = null;
            if (assignments != null)
            {
                foreach (IHzRoleAssignment assignment in assignments)
                {
                    ret = assignment;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets zone role assignment
        /// This is used to retrieve zone role assignments created for the user or group user's LDAP path specified
        /// by the GetUserGrants.method of the IZone interface.
        /// <param name="role">Role of the role assignment</param>
        /// <param name="dn">User's or group's LDAP path</param>
        /// <returns>IRoleAssignment object</returns>
        /// </summary>
        [ComVisible(true)]
        public IRoleAssignment GetRoleAssignment(IRole role, string dn)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }

            if (string.IsNullOrEmpty(dn))
            {
                throw new ArgumentNullException("dn");
            }

#pragma warning disable 618
            // When several assignments exist for the role and DN, only the first one enumerated is
            // returned.
            RoleAssignments assignments = RoleAssignments.CreateHzAsgs(this, role, dn);
#pragma warning restore 618
            IHzRoleAssignment ret = null;
            if (assignments != null)
            {
                foreach (IHzRoleAssignment assignment in assignments)
                {
                    ret = assignment;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets service-access role assignment for all unix users
        /// </summary>
        /// <param name="role">specify the role to get</param>
        /// <returns>IRoleAssignment object to all unix users to role</returns>
        [ComVisible(true)]
        public IRoleAssignment GetRoleAssignmentToAllUnixUsers(IRole role)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }

            IRoleAssignment ret = null;
            var store = GetDzStore(false);
            if (store != null)
            {
                // This is limited to global assignments, not ones scoped to computers within the
                // zone. Without a store the result is null, and because this method has no catch,
                // an exception from GetDzStore reaches the caller.
                ret = RoleAssignments.Create(store.GetAssignmentFilter().GlobalOnly().AssignedToRole((((Role)role).InternalRole)).AssignedToPrincipal(TrusteeType.AllUnixUser)).Cast<IRoleAssignment>().FirstOrDefault();
            }
            return ret;
        }

        /// <summary>
        /// Get service-access role assignment for all AD users
        /// </summary>
        /// <param name="role">specify the role to get</param>
        /// <returns>IRoleAssignment object to all AD users to role</returns>
        [ComVisible(true)]
        public IRoleAssignment GetRoleAssignmentToAllADUsers(IRole role)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }

            IRoleAssignment ret = null;
            var store = GetDzStore(false);
            if (store != null)
            {
                // As with the all-UNIX-users lookup, this is limited to global assignments. It
                // returns null when there is no store or no match.
                ret = RoleAssignments.Create(store.GetAssignmentFilter().GlobalOnly().AssignedToRole(((Role)role).InternalRole).AssignedToPrincipal(TrusteeType.AllADUsers)).Cast<IRoleAssignment>().FirstOrDefault();
            }
            return ret;
        }

        /// <summary>
        /// Add zone role assignment
        /// </summary>
        /// <returns>An empty IRoleAssignment object to be populates prior to commit</returns>
        [ComVisible(true)]
        public IRoleAssignment AddRoleAssignment()
        {
            AssertNGZone("Add role assignment");
            // The assignment starts with no role, no trustee and an Unknown trustee type. The
            // caller must fill these in before committing.
            return Dz.HzRoleAssignment.Create(this, (Role)null, (string)null, TrusteeType.Unknown);
        }

        /// <summary>
        /// Create role
        /// </summary>
        /// <param name="name">Name to create the role</param>
        /// <returns>IRole object to be populated  prior to commit as role assignment</returns>
        [ComVisible(true)]
        public IRole CreateRole(string name)
        {
            AssertNGZone("Create Role");
            return Role.Create(this, name);
        }

        /// <summary>
        /// Get all roles directly under this zone
        /// </summary>
        /// <returns>All roles</returns>
        [ComVisible(true)]
        public IRoles GetRoles()
        {
            AssertNGZone("Enumerate Roles");

            // A zone that never had access control applied throws ApplicationException here. That
            // is treated as "no store", and the result is an empty collection rather than an
            // error.
            Azman.Store auditStore = null;
            try
            {
                auditStore = GetDzStore(false);
            }
            catch (ApplicationException)
            {
                //Allow the operations that access a zone that has never had access control applied
            }

            if (auditStore != null)
            {
                return Roles.Create(auditStore.GetRoleFilter());
            }

            return Roles.CreateEmpty();
        }

        /// <summary>
        /// Get specified role using role name.
        /// </summary>
        /// <param name="name">Role name</param>
        /// <returns>Role object</returns>
        [ComVisible(true)]
        public IRole GetRole(string name)
        {
            AssertNGZone("Get Role");
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Name cannot be null or empty");
            }

            IRole role = null;

            // The outer try turns store-missing and COM failures during the lookup into
            // ApplicationException. The inner catch only absorbs failures from opening the store.
            try
            {
                Azman.Store authorization = null;
                try
                {
                    authorization = GetDzStore(false);
                }
                catch (ApplicationException)
                {
                    //Allow the operations that access a zone that has never had access control applied
                }

                if (authorization != null)
                {
                    // The lookup goes through Role.GetObjectName, so the caller passes the display
                    // name, not the stored object name. A missing role returns null.
                    Azman.Role officialRole = authorization.GetRoleFilter().NameEquals(Role.GetObjectName(name)).FindOne();
                    if (officialRole != null)
                    {
                        role = Role.Create(officialRole);
                    }
                }
            }
            catch (Azman.ObjectNotFoundException<Azman.Store> onfe)
            {
                throw new ApplicationException(
                                               String.Format("Cannot find authorization data for zone {0}. It may be deleted already."
                                                            ,DirectoryServices.GetCanonicalNameFromLdapPath(onfe.Object.Zone.ADsPath))
                                               ,onfe);
            }
            catch (COMException ce)
            {
                throw new ApplicationException(String.Format("Failed to get role {0}. Reason: {1}", name, ce.Message), ce);
            }

            return role;
        }

        /// <summary>
        /// Get specified role using role ID.
        /// </summary>
        /// <param name="id">Role ID</param>
        /// <returns>Role object</returns>
        [ComVisible(true)]
        public IRole GetRole(Guid id)
        {
            AssertNGZone("Get Role");
            if (id == Guid.Empty)
            {
                throw new ArgumentException("ID cannot be empty");
            }

            IRole role = null;

            try
            {
                Azman.Store authorization = null;
                try
                {
                    authorization = GetDzStore(false);
                }
                catch (ApplicationException)
                {
                    //Allow the operations that access a zone that has never had access control applied
                }

                if (authorization != null)
                {
                    // If no role has this ID, the method returns null and does not throw.
                    Azman.Role officialRole = authorization.GetRoleFilter().ExplicitlyToRoleId(id).FindOne();

                    if (officialRole != null)
                    {
                        role = Role.Create(officialRole);
                    }
                }
            }
            catch (Azman.ObjectNotFoundException<Azman.Store> onfe)
            {
                throw new ApplicationException(
                                               String.Format("Cannot find authorization data for zone {0}. It may be deleted already."
                                                            ,DirectoryServices.GetCanonicalNameFromLdapPath(onfe.Object.Zone.ADsPath))
                                               ,onfe);
            }
            catch (COMException ce)
            {
                throw new ApplicationException(String.Format("Failed to get role {0}. Reason: {1}"
                                                             , id
                                                             , ce.Message)
                                               , ce);
            }

            return role;
        }

        /// <summary>
        /// Create PAM Access right
        /// </summary>
        /// <returns> A IPam Access object to be populated prior to commit</returns>
        [ComVisible(true)]
        public IPam CreatePamAccess()
        {
            AssertNGZone("Create PAM Access");
            return Pam.Create(this, string.Empty);
        }

        /// <summary>
        /// Get all Pam Accesses
        /// </summary>
        /// <returns>All Pam Accesses </returns>
        [ComVisible(true)]
        public IPams GetPamAccesses()
        {
            AssertNGZone("Enumerate PAM Access");

            Azman.Store authorization = null;
            try
            {
                authorization = GetDzStore(false);
            }
            catch (ApplicationException)
            {
                //Allow the operations that access a zone that has never had access control applied
            }

            if (authorization != null)
            {
                return Pams.Create(Pam.GetFilter(authorization));
            }

            return Pams.CreateEmpty();
        }

        /// <summary>
        /// Get specified PamAccess by name.
        /// </summary>
        /// <param name="name">PamAccess name</param>
        /// <returns>PamAccess object</returns>
        [ComVisible(true)]
        public IPam GetPamAccess(string name)
        {
            AssertNGZone("Get PAM Access");
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Name cannot be null or empty");
            }

            IPam pamAccess = null;

            try
            {
                Azman.Store authorization = null;
                try
                {
                    authorization = GetDzStore(false);
                }
                catch (ApplicationException)
                {
                    //Allow the operations that access a zone that has never had access control applied
                }

                if (authorization != null)
                {
                    Azman.Operation officialOperation = Pam.GetFilter(authorization).NameEquals(name).FindOne();
                    if (officialOperation != null)
                    {
                        pamAccess = Pam.Create(officialOperation);
                    }
                }
            }
            catch (Azman.ObjectNotFoundException<Azman.Store> onfe)
            {
                throw new ApplicationException(
                                               String.Format("Cannot find authorization data for zone {0}. It may be deleted already."
                                                            ,DirectoryServices.GetCanonicalNameFromLdapPath(onfe.Object.Zone.ADsPath))
                                               ,onfe);
            }
            catch (COMException ce)
            {
                throw new ApplicationException(String.Format("Failed to get PAM access right {0}. Reason: {1}", name, ce.Message), ce);
            }

            return pamAccess;
        }

        /// <summary>
        /// Create SSH Right
        /// </summary>
        /// <returns>An SSH right to be populated prior to commit</returns>
        [ComVisible(true)]
        public ISsh CreateSshRight()
        {
            AssertNGZone("Create SSH");
            return Ssh.Create(this, string.Empty);
        }

        /// <summary>
        /// Get all Ssh rights
        /// </summary>
        /// <returns>All SSH rights</returns>
        [ComVisible(true)]
        public ISshs GetSshRights()
        {
            AssertNGZone("Enumerate SSHs");

            Azman.Store authorization = null;
            try
            {
                authorization = GetDzStore(false);
            }
            catch (ApplicationException)
            {
                //Allow the operations that access a zone that has never had access control applied
            }

            if (authorization != null)
            {
                return Sshs.Create(Ssh.GetFilter(authorization));
            }

            return Sshs.CreateEmpty();
        }

        /// <summary>
        /// Get specified SSH right by name.
        /// </summary>
        /// <param name="name">SSH right name</param>
        /// <returns>SSH right object</returns>
        [ComVisible(true)]
        public ISsh GetSshRight(string name)
        {
            AssertNGZone("Get SSH");
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Name cannot be null or empty");
            }

            ISsh sshRight = null;

            try
            {
                Azman.Store authorization = null;
                try
                {
                    authorization = GetDzStore(false);
                }
                catch (ApplicationException)
                {
                    //Allow the operations that access a zone that has never had access control applied
                }

                if (authorization != null)
                {
                    Azman.Operation officialOperation = Ssh.GetFilter(authorization).NameEquals(name).FindOne();
                    if (officialOperation != null)
                    {
                        sshRight = Ssh.Create(officialOperation);
                    }
                }
            }
            catch (Azman.ObjectNotFoundException<Azman.Store> onfe)
            {
                throw new ApplicationException(
                                               String.Format("Cannot find authorization data for zone {0}. It may be deleted already."
                                                            ,DirectoryServices.GetCanonicalNameFromLdapPath(onfe.Object.Zone.ADsPath))
                                               ,onfe);
            }
            catch (COMException ce)
            {
                throw new ApplicationException(String.Format("Failed to get SSH right {0}. Reason: {1}"
                                                             , name
                                                             , ce.Message)
                                               , ce);
            }

            return sshRight;
        }

        /// <summary>
        /// Generate predefined rights
        /// </summary>
        [ComVisible(true)]
        public void GeneratePredefinedRights()
        {
            Trace.Information("Start generating predefined rights of zone '{0}' at '{1}'", Name, m_path);

            IHierarchicalZone pZone = this;
            // Rights are created only in hierarchical zones. Each right is committed only when no
            // right with that name exists yet, so running this again adds only the missing ones.
            if (IsHierarchical)
            {
                foreach (ISsh sshright in PredefinedRights.GetSshRights(this))
                {
                    if (pZone.GetSshRight(sshright.Name) == null)
                    {
                        sshright.Commit();
                    }
                }

                foreach (IPam pamright in PredefinedRights.GetPamRights(this))
                {
                    if (pZone.GetPamAccess(pamright.Name) == null)
                    {
                        pamright.Commit();
                    }
                }
            }

            Trace.Information("End of generating predefined roles of zone '{0}' at '{1}'", Name, m_path);
        }

        /// <summary>
        /// Generate predefined roles
        /// </summary>
        [ComVisible(true)]
        public void GeneratePredefinedRoles()
        {
            Trace.Information("Start generating predefined roles of zone '{0}' at '{1}'", Name, m_path);

            IHierarchicalZone pZone = this;
            if (IsHierarchical)
            {
                #region Predefined PamAccess
                // PAM rights are created first because the roles below look up "ssh", "sshd" and
                // "login-all" by name when linking them.
                foreach (IPam pamright in PredefinedRights.GetPamRights(this))
                {
                    if (pZone.GetPamAccess(pamright.Name) == null)
                    {
                        pamright.Commit();
                    }
                }
                #endregion

                #region Predefined role - 'Rescue - always permit login'
                // Every predefined role is created only when no role with that name exists.
                // Existing roles are left as they are, so later runs do not overwrite edits.
                if (pZone.GetRole("Rescue - always permit login") == null)
                {
                    IRole role = pZone.CreateRole("Rescue - always permit login");
                    role.Description = "Predefined role to allow users to log on if there are problems with authentication, authorization or auditing services.";
                    role.SystemRights = SystemRight.Rescue;
                    role.AllowLocalUser = true;
                    role.Commit();
                }
                #endregion

                #region Predefined role - 'scp'
                if (pZone.GetRole("scp") == null)
                {
                    IRole role = pZone.CreateRole("scp");
                    role.Description = "Predefined system role for granting scp right without explicit SSH login.";
                    role.SystemRights = SystemRight.LoginWithPassword | SystemRight.LoginWithoutPassword | SystemRight.AllowNonRestrictedShell;
                    // The linked PAM and SSH rights are fetched by name here, and the SSH rights
                    // are not created in this method. If they are missing, the lookup gives null
                    // to AddPamAccess or AddSsh.
                    role.AddPamAccess(pZone.GetPamAccess("ssh"));
                    role.AddPamAccess(pZone.GetPamAccess("sshd"));
                    role.AddSsh(pZone.GetSshRight("dzssh-scp"));
                    role.Commit();
                }
                #endregion

                #region Predefined role - 'sftp'
                if (pZone.GetRole("sftp") == null)
                {
                    IRole role = pZone.CreateRole("sftp");
                    role.Description = "Predefined system role for granting sftp right without explicit SSH login.";
                    role.SystemRights = SystemRight.LoginWithPassword | SystemRight.LoginWithoutPassword | SystemRight.AllowNonRestrictedShell;
                    role.AddPamAccess(pZone.GetPamAccess("ssh"));
                    role.AddPamAccess(pZone.GetPamAccess("sshd"));
                    role.AddSsh(pZone.GetSshRight("dzssh-sftp"));
                    role.Commit();
                }
                #endregion

                #region Predefined role - 'winscp'
                if (pZone.GetRole("winscp") == null)
                {
                    IRole role = pZone.CreateRole("winscp");
                    role.Description = "Predefined system role for granting winscp right.";
                    role.SystemRights = SystemRight.LoginWithPassword | SystemRight.LoginWithoutPassword | SystemRight.AllowNonRestrictedShell;
                    role.AddPamAccess(pZone.GetPamAccess("ssh"));
                    role.AddPamAccess(pZone.GetPamAccess("sshd"));
                    role.AddSsh(pZone.GetSshRight("dzssh-shell"));
                    role.Commit();
                }
                #endregion

                #region Predefined role - 'UNIX Login' or 'login'
                // An existing role named "login" also counts as present, so "UNIX Login" is not
                // added next to it.
                if (pZone.GetRole("UNIX Login") == null && pZone.GetRole("login") == null)
                {
                    IRole role = pZone.CreateRole("UNIX Login");
                    role.Description = "Predefined system role for general UNIX login users.";
                    role.SystemRights = SystemRight.LoginWithPassword | SystemRight.LoginWithoutPassword | SystemRight.AllowNonRestrictedShell;
                    role.AddPamAccess(pZone.GetPamAccess("login-all"));
                    role.Commit();
                }
                #endregion

                #region Predefined role - 'Windows Login'
                if (pZone.GetRole("Windows Login") == null)
                {
                    IRole role = pZone.CreateRole("Windows Login");
                    role.Description = "Predefined system role for general Windows login users.";
                    role.SystemRights = SystemRight.ConsoleLogon | SystemRight.RemoteLogon;
                    role.AllowLocalUser = true;
                    role.Commit();
                }
                #endregion

                #region Predefined role - 'listed'
                if (pZone.GetRole("listed") == null)
                {
                    IRole role = pZone.CreateRole("listed");
                    role.Description = "Predefined system role for visible but non-login users.";
                    role.SystemRights = SystemRight.None;
                    role.Commit();
                }
                #endregion

                #region Predefined role - 'local listed'
                if (pZone.GetRole("local listed") == null)
                {
                    IRole role = pZone.CreateRole("local listed");
                    role.Description = "Predefined system role for visible local users.";
                    role.SystemRights = SystemRight.None;
                    role.HasVisibleRight = true;
                    role.AllowLocalUser = true;
                    role.Commit();
                }
                #endregion

                #region Predefined role - 'require MFA for login'
                if (pZone.GetRole("require MFA for login") == null)
                {
                    IRole role = pZone.CreateRole("require MFA for login");
                    role.Description = "Predefined system role for multi-factor authentication of users during login. Users must be enrolled in the Zalmevik Identity Platform.";
                    role.SystemRights = SystemRight.RequireMfa;
                    role.Commit();
                }
                #endregion
            }
            Trace.Information("End of generating predefined roles of zone '{0}' at '{1}'", Name, m_path);
        }

        /// <summary>
        /// Create command right
        /// </summary>
        /// <returns>A command right to be populated prior to commit</returns>
        [ComVisible(true)]
        public ICommand CreateCommand()
        {
            AssertNGZone("Create Privileged Command");
            return Command.Create(this, string.Empty);
        }

        /// <summary>
        /// Get all command rights
        /// </summary>
        /// <returns>All command rights</returns>
        [ComVisible(true)]
        public ICommands GetCommands()
        {
            AssertNGZone("Enumerate Privileged Commands");

            Azman.Store authorization = null;
            try
            {
                authorization = GetDzStore(false);
            }
            catch (ApplicationException)
            {
                //Allow the operations that access a zone that has never had access control applied
            }

            if (authorization != null)
            {
                return Commands.Create(Command.GetFilter(authorization));
            }

            return Commands.CreateEmpty();
        }

        /// <summary>
        /// Get specified command right by name.
        /// </summary>
        /// <param name="name">Comamnd right name</param>
        /// <returns>Command right object</returns>
        [ComVisible(true)]
        public ICommand GetCommand(string name)
        {
            AssertNGZone("Get Privileged Comamnd");
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Name cannot be null or empty");
            }

            ICommand command = null;

            try
            {
                Azman.Store authorization = null;
                try
                {
                    authorization = GetDzStore(false);
                }
                catch (ApplicationException)
                {
                    //Allow the operations that access a zone that has never had access control applied
                }

                if (authorization != null)
                {
                    Azman.Operation officialOperation = Command.GetFilter(authorization).NameEquals(name).FindOne();
                    if (officialOperation != null)
                    {
                        command = Command.Create(officialOperation);
                    }
                }
            }
            catch (Azman.ObjectNotFoundException<Azman.Store> onfe)
            {
                throw new ApplicationException(
                                               String.Format("Cannot find authorization data for zone {0}. It may be deleted already."
                                                             , DirectoryServices.GetCanonicalNameFromLdapPath(onfe.Object.Zone.ADsPath))
                                               , onfe);
            }
            catch (COMException ce)
            {
                throw new ApplicationException(String.Format("Failed to get command right {0}. Reason: {1}"
                                                             , name
                                                             , ce.Message)
                                               , ce);
            }

            return command;
        }

        /// <summary>
        /// Get specified command right using id.
        /// </summary>
        /// <param name="id">Command right id</param>
        /// <returns>Command right object</returns>
        [ComVisible(true)]
        public ICommand GetCommand(Guid id)
        {
            AssertNGZone("Get Privileged Comamnd");
            if (Guid.Empty == id)
            {
                throw new ArgumentException("ID cannot be empty");
            }

            ICommand command = null;

            try
            {
                Azman.Store authorization = null;
                try
                {
                    authorization = GetDzStore(false);
                }
                catch (ApplicationException)
                {
                    //Allow the operations that access a zone that has never had access control applied
                }

                if (authorization != null)
                {
                    Azman.Operation officialOperation = Command.GetFilter(authorization).ExplicitlyToId(id).FindOne();

                    if (officialOperation != null)
                    {
                        command = Command.Create(officialOperation);
                    }
                }
            }
            catch (Azman.ObjectNotFoundException<Azman.Store> onfe)
            {
                throw new ApplicationException(
                                               String.Format("Cannot find authorization data for zone {0}. It may be deleted already."
                                                             , DirectoryServices.GetCanonicalNameFromLdapPath(onfe.Object.Zone.ADsPath))
                                               , onfe);
            }
            catch (COMException ce)
            {
                throw new ApplicationException(String.Format("Failed to get command right {0}. Reason: {1}"
                                                             , id
                                                             , ce.Message)
                                               , ce);
            }

            return command;
        }

        /// <summary>
        /// Get all roles applicable including roles defined in this and all parent zone(s)
        /// </summary>
        /// <exception cref="ApplicationException">If an unknown error occurs while retrieving roles</exception>
        /// <returns>All roles</returns>
        [ComVisible(true)]
        public IRoles GetEffectiveRoles()
        {
            AssertNGZone("Enumerate Effective Roles");

            List<Azman.Store.RoleFilter> rFilters = new List<Azman.Store.RoleFilter>();

            try
            {
                //jump to root zone
                for (Zone z = this; z != null; z = (z as IHierarchicalZone).Parent as Zone)
                {
                    Azman.Store authorization = null;
                    try
                    {
                        authorization = z.GetDzStore(false);
                    }
                    catch (ApplicationException)
                    {
                        //Allow the operations that access a zone that has never had access control applied
                    }

                    if (authorization != null)
                    {
                        rFilters.Add(authorization.GetRoleFilter());
                    }
                }
            }
            catch (COMException coe)
            {
                throw new ApplicationException(String.Format("Failed to get effective roles. Reason: {0}", coe.Message), coe);
            }

            return Roles.Create(rFilters.ToArray());
        }

        /// <summary>
        /// Get Pam Accesses right including Pam Accesses right defined in this and all parent zone(s)
        /// </summary>
        /// <exception cref="ApplicationException">If an unknown error occurs while retrieving Pam Accesses right</exception>
        /// <returns>All Pam Accesses right</returns>
        [ComVisible(true)]
        public IPams GetEffectivePamAccesses()
        {
            AssertNGZone("Enumerate Effective PAM Access");

            List<Pam.Filter> oFilters = new List<Pam.Filter>();

            try
            {
                //jump to root zone
                for (Zone z = this; z != null; z = (z as IHierarchicalZone).Parent as Zone)
                {
                    Azman.Store authorization = null;
                    try
                    {
                        authorization = z.GetDzStore(false);
                    }
                    catch (ApplicationException)
                    {
                        //Allow the operations that access a zone that has never had access control applied
                    }

                    if (null != authorization)
                    {
                        oFilters.Add(Pam.GetFilter(authorization));
                    }
                }
            }
            catch (COMException coe)
            {
                throw new ApplicationException(String.Format("Failed to get effective PAM access rights. Reason: {0}", coe.Message), coe);
            }

            return Pams.Create(oFilters.ToArray());
        }

        /// <summary>
        /// Get all command rights applicable including commands defined in this and all parent zone(s)
        /// </summary>
        /// <exception cref="ApplicationException">If an unknown error occurs while retrieving commands</exception>
        /// <returns>All commands</returns>
        [ComVisible(true)]
        public ICommands GetEffectiveCommands()
        {
            AssertNGZone("Enumerate Effective Privileged Commands");

            List<Command.Filter> oFilters = new List<Command.Filter>();

            try
            {
                //jump to root zone
                for (Zone z = this; z != null; z = (z as IHierarchicalZone).Parent as Zone)
                {
                    Azman.Store authorization = null;
                    try
                    {
                        authorization = z.GetDzStore(false);
                    }
                    catch (ApplicationException)
                    {
                        //Allow the operations that access a zone that has never had access control applied
                    }

                    if (null != authorization)
                    {
                        oFilters.Add(Command.GetFilter(authorization));
                    }
                }
            }
            catch (COMException coe)
            {
                throw new ApplicationException(String.Format("Failed to get effective command rights. Reason: {0}", coe.Message), coe);
            }

            return Commands.Create(oFilters.ToArray());
        }

        /// <summary>
        /// Get all Sshs rights applicable
        /// </summary>
        /// <exception cref="ApplicationException">If an unknown error occurs while retrieving effective SSH rights</exception>
        /// <returns>All Sshs rights</returns>
        [ComVisible(true)]
        public ISshs GetEffectiveSshs()
        {
            AssertNGZone("Enumerate Effective Sshs");

            List<Ssh.Filter> sFilters = new List<Ssh.Filter>();

            try
            {
                // Unlike the other effective lookups, this one reads only this zone's store. No
                // parent zones are walked.
                Zone z = this;
                Azman.Store authorization = null;
                try
                {
                    authorization = z.GetDzStore(false);
                }
                catch (ApplicationException)
                {
                    //Allow the operations that access a zone that has never had access control applied
                }

                if (null != authorization)
                {
                    sFilters.Add(Ssh.GetFilter(authorization));
                }
            }
            catch (COMException coe)
            {
                throw new ApplicationException(String.Format("Failed to get effective SSH rights. Reason: {0}", coe.Message), coe);
            }

            return Sshs.Create(sFilters.ToArray());
        }

        /// <summary>
        /// Get zone role assignments
        /// </summary>
        /// <returns>The enumerator that holds all zone role assignments</returns>
        [ComVisible(true)]
        public IRoleAssignments GetRoleAssignments()
        {
            AssertNGZone("Enumerate Assignments");

            Azman.Store authorization = null;
            try
            {
                authorization = GetDzStore(false);
            }
            catch (ApplicationException)
            {
                //Allow the operations that access a zone that has never had access control applied
            }

            if (authorization != null)
            {
                // GlobalOnly restricts this to assignments made at zone level.
                // GetSubTreeRoleAssignments leaves that filter off.
                return RoleAssignments.Create(authorization.GetAssignmentFilter().GlobalOnly());
            }

            return RoleAssignments.CreateEmpty();
        }

        /// <summary>
        /// Get zone role assignments of the zone and its subhirarchy
        /// </summary>
        /// <returns>The enumerator that holds all zone role assignments</returns>
        [ComVisible(true)]
        public IRoleAssignments GetSubTreeRoleAssignments()
        {
            AssertNGZone("Enumerate Assignments");

            Azman.Store authorization = null;
            try
            {
                authorization = GetDzStore(false);
            }
            catch (ApplicationException)
            {
                //Allow the operations that access a zone that has never had access control applied
            }

            if (authorization != null)
            {
                return RoleAssignments.Create(authorization.GetAssignmentFilter());
            }

            return RoleAssignments.CreateEmpty();
        }

        /// <summary>
        /// Get all effective user profiles including profiles from this and parent zone(s)
        /// </summary>
        /// <returns>All effective user profiles</returns>
        [ComVisible(true)]
        public IUserUnixProfiles GetEffectiveUserUnixProfiles()
        {
            AssertNGZone("Enumerate Effective User Profiles");
                // The session cache is used when one exists. Otherwise a new EffectiveCache is
                // built for this call only.
                return new EffectiveUserProfileCollection(CacheSession.Cache ?? new DALRIVIK50.EffectiveCache(m_cims), this);
        }

        /// <summary>
        /// Get the effective group profile with the specified GID, from the union of the AD group profile and NIS maps.
        /// This is provided by adLib to support 'newgrp' on NIS groups.
        /// </summary>
        /// <param name="gid">GID</param>
        /// <returns>Effective group profile of the GID</returns>
        public IHierarchicalGroup GetEffectiveGroupProfile(long gid)
        {
            var profile = (IHierarchicalGroup) null;

            // Traverse the hierarchy to collect a global unique collection of effective GIDs.
            var pZone = (IHierarchicalZone) this;
            var zoneQueue = new Queue<IHierarchicalZone>();
            var visited = new HashSet<string>();
            var gidSet  = new HashSet<string>();
            // This adds each SID once. gidSet also serves as the filter when profiles are merged.
            Action<IList<string>> unionEffectiveGids = (gids) => {
                foreach (string gid_ in gids){
                    if (!gidSet.Contains(gid_)) gidSet.Add(gid_); 
                }
            };

            // This stays null until the first pass finds at least one SID. The lambda below must
            // not run before the dictionary is created.
            var effectiveProfiles = null as Dictionary<string, IHierarchicalGroup>;
            Action<Dictionary<string, IHierarchicalGroup>> unionReqGidProfiles = (profiles) => { 
                foreach (var pair in profiles) {
                    var sid = pair.Key;

                    // Profiles for SIDs outside the collected set are dropped. For a SID seen
                    // before, the existing child-level profile absorbs this ancestor's values
                    // rather than being replaced.
                    if (gidSet.Contains(sid)) {
                        if (effectiveProfiles.ContainsKey(sid)) {
                            ((GroupUnixProfile)effectiveProfiles[sid]).InheritFromProfile(pair.Value);
                        } else {
                            effectiveProfiles[sid] = pair.Value;
                        }
                    } 
                }
            };

            // Walk from this zone up through its parents, queueing each zone and collecting every
            // SID that maps to the GID anywhere in the chain. The visited set stops the walk if a
            // parent link loops back to a zone already seen.
            while (pZone != null && !visited.Contains(pZone.ID)) {
                zoneQueue.Enqueue(pZone);

                unionEffectiveGids(((Zone)pZone).GetSidsByGid(gid));
                visited.Add(pZone.ID);

                pZone = pZone.Parent;
            }

            // With no SID for the GID in any zone, the method returns null without reading a
            // single profile.
            if (gidSet.Count > 0) {
                effectiveProfiles = new Dictionary<string, IHierarchicalGroup>(gidSet.Count);

                visited.Clear();
                // The second pass replays the queued zones in the same child-to-parent order. The
                // first zone to supply a profile for a SID owns it, and each later, more ancestral
                // zone only feeds values into it through InheritFromProfile.
                pZone = zoneQueue.Dequeue();
                while (pZone != null && !visited.Contains(pZone.ID)) {
                    unionReqGidProfiles(((Zone)pZone).GetGroupUnixProfiles(gidSet.ToArray()));

                    visited.Add(pZone.ID);
                    // When the queue runs dry, the walk falls back to Parent. That zone is
                    // normally one already visited, so the loop ends there.
                    pZone = zoneQueue.Count == 0 ? pZone.Parent : zoneQueue.Dequeue();
                }

                // Several SIDs can share the requested GID. The first profile whose effective GID
                // is defined and equal to it wins, in dictionary enumeration order.
                profile = effectiveProfiles.Values
                    .FirstOrDefault(profile_ => (profile_.IsEffectiveGidDefined && (profile_.EffectiveGid == gid)));
            }

            return profile;
        }

        /// <summary>
        /// Get the effective group profile with the specified GID, from the union of the local group profile.
        /// This is provided by adLib to support 'newgrp' on local groups.
        /// </summary>
        /// <param name="gid">GID</param>
        /// <returns>Effective group profile of the GID</returns>
        public IHierarchicalGroup GetEffectiveLocalGroupProfile(long gid)
        {
            var profile = (IHierarchicalGroup) null;

            // Traverse the hierarchy to collect a global unique collection of effective gr_names.
            var pZone = (IHierarchicalZone) this;
            var zoneQueue = new Queue<IHierarchicalZone>();
            var visited = new HashSet<string>();
            var gNameSet = new HashSet<string>();
            // This adds each group name once. gNameSet is also the filter applied to the fetched
            // local profiles.
            Action<IList<string>> unionEffectiveGNames = (grNames) => {
                foreach (var grName in grNames){
                    if (!gNameSet.Contains(grName)) gNameSet.Add(grName); 
                }
            };

            // This is created only after names are found. The merge lambda depends on it being
            // non-null.
            var effectiveProfiles = null as Dictionary<string, IHierarchicalGroup>;
            Action<Dictionary<string, IHierarchicalGroup>> unionReqGidProfiles = (profiles) => { 
                foreach (var pair in profiles) {
                    var sid = pair.Key;
                    if (gNameSet.Contains(sid)) {
                        if (effectiveProfiles.ContainsKey(sid)) {
                            ((LocalGroupUnixProfile)effectiveProfiles[sid]).InheritFromProfile(pair.Value);
                        } else {
                            effectiveProfiles[sid] = pair.Value;
                        }
                    }
                } 
            };

            // Zones flagged IsSFU are walked past but never queued or searched for names. Only the
            // other zones add group names for the GID.
            while (pZone != null && !visited.Contains(pZone.ID)) {
                if (!pZone.IsSFU) {
                    zoneQueue.Enqueue(pZone);
                    unionEffectiveGNames(((Zone)pZone).GetNamesByGid(gid));
                }
                visited.Add(pZone.ID);

                pZone = pZone.Parent;
            }

            // If no non-SFU zone maps the GID to a name, the result is null.
            if (gNameSet.Count > 0) {
                effectiveProfiles = new Dictionary<string, IHierarchicalGroup>(gNameSet.Count);

                visited.Clear();
                // The order here matches the first pass. Profiles are keyed by group name, and the
                // nearest zone's profile inherits from the ones further up.
                pZone = zoneQueue.Dequeue();
                while (pZone != null && !visited.Contains(pZone.ID)) {
                    // SFU zones reached through the Parent fallback are skipped here as well, so
                    // they never add a local profile.
                    if (!pZone.IsSFU) {
                        unionReqGidProfiles(((Zone)pZone).GetLocalGroupUnixProfiles(gNameSet.ToArray()));
                    }

                    visited.Add(pZone.ID);
                    pZone = zoneQueue.Count == 0 ? pZone.Parent : zoneQueue.Dequeue();
                }

                // Among the merged local profiles, the first with a defined effective GID equal to
                // the requested one is returned.
                profile = effectiveProfiles.Values
                    .FirstOrDefault(profile_ => (profile_.IsEffectiveGidDefined && (profile_.EffectiveGid == gid)));
            }

            return profile;
        }

        /// <summary>
        /// Gets name value pairs as dictionary for profile variables at zone
        /// If there are no variables at the zone, it returns a dictionary without
        /// any name value pairs
        /// </summary>
        /// <returns>All profile variables name value pairs as dictionary</returns>
        [ComVisible(true)]
        public IDictionary<string, string> NssVariables
        {
            get
            {
                AssertNGZone("Profile Variables");
                // This is the live dictionary, not a copy. Changes made through it act like
                // SetNssVariable, but without that method's removal of empty values.
                return m_nssVars;
            }
        }

        /// <summary>
        /// Get profile variable for zone
        /// </summary>
        /// <param name="name">name of the profile variable</param>
        /// <returns>value of the profile variable at zone</returns>
        [ComVisible(true)]
        public string GetNssVariable(string name)
        {
            // An absent name returns null. A null name makes ContainsKey throw.
            if (!m_nssVars.ContainsKey(name))
                return null;
            return m_nssVars[name];
        }

        /// <summary>
        /// Set profile variable for zone
        /// </summary>
        /// <param name="name">name of the profile variable</param>
        /// <param name="value">value of the profile variable</param>
        [ComVisible(true)]
        public void SetNssVariable(string name, string value)
        {
            if (m_nssVars.ContainsKey(name))
            {
                // Setting an existing variable to null or empty deletes it, so the dictionary
                // never keeps an empty value.
                if (String.IsNullOrEmpty(value))
                {
                    m_nssVars.Remove(name);
                }
                else
                {
                    m_nssVars[name] = value;
                }
            }
            else 
            {
                // A new variable with a null or empty value is not added at all.
                if (!String.IsNullOrEmpty(value))
                {
                    m_nssVars.Add(name, value);
                }
            }
        }

        /// <summary>
        /// Get all profile variable names configured for a zone
        /// </summary>
        /// <returns>An enumerator that holds all profile variable names defined for the zone</returns>
        [ComVisible(true)]
        public IEnumerable GetNssVariables()
        {
            // The names are copied into a snapshot, so the returned list stays the same even if
            // variables are later added or removed.
            List<string> NamesList = new List<string>(m_nssVars.Keys);
            return NamesList.AsReadOnly();
        }

        #endregion

        #region private functions

        /// <summary>
        /// Check if it's allowed to create a DZ store
        /// </summary>
        /// <returns>TRUE if allowed, FALSE otherwise</returns>
        internal bool IsCreateDzStoreAllowed()
        {
            bool allowed = false;
            var de = GetDirectoryEntry();
            if (de != null)
            {
                // The cache is refreshed first so that the computed allowed-child-classes
                // attribute is read fresh. A stale cached value could answer wrongly.
                DirectoryEntryEx.RefreshCache(de, new string[] { ALLOWED_CHILD_CLASSES_EFF });
                // A store may be created only when the zone object may hold msDS-AzAdminManager
                // children for the current credentials. With no directory entry the answer is
                // false.
                allowed = DirectoryEntryEx.GetProperties(de, ALLOWED_CHILD_CLASSES_EFF).Contains("msDS-AzAdminManager");
            }

            return allowed;
        }

        #endregion
    }
}
