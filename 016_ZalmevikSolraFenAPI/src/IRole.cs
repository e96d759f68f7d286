using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Summary description for IRole.
    /// </summary>
    [ComVisible(true)]
    public interface IRole
    {
        /// <summary>
        /// Uniquely identifies the set of rights assigned to a role
        /// </summary>
        Guid Guid { get; }

        /// <summary>
        /// The name of the role
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Description of the role
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// Returns IP/hostname of the preferred server or null if default server is to be used
        /// </summary>
        string PreferredServer { get; }

        /// <summary>
        /// Returns parent hierarchical zone of the role
        /// </summary>
        IZone Zone { get; }

        /// <summary>
        /// Eg, add machines, modify machines
        /// </summary>
        SystemRight SystemRights { get; set; }

        /// <summary>
        /// Whether the role grants at least one right that is shown to users.
        /// </summary>
        bool HasVisibleRight { get; set; }
        /// <summary>
        /// Whether this role may be assigned to local accounts as well as Active Directory
        /// accounts.
        /// </summary>
        bool AllowLocalUser { get; set; }

        /// <summary>
        /// Returns the collection of PAM rights that are bundled in this role
        /// </summary>
        IPams GetPamAccesses();

        /// <summary>
        /// Add the specified PAM right to this role. Does nothing if right is already assigned
        /// </summary>
        /// <param name="pam">PAM right being added to role</param>
        void AddPamAccess(IPam pam);

        /// <summary>
        /// Remove the specified pam right to this role. Does nothing if the right is not assigned in the first place
        /// </summary>
        /// <param name="pam">PAM right to be removed from role</param>
        void RemovePamAccess(IPam pam);

        /// <summary>
        /// Returns the collection of SSH rights that are bundled in this role
        /// </summary>
        ISshs GetSshRights();

        /// <summary>
        /// Add the specified SSH right to this role. Does nothing if right is already assigned
        /// </summary>
        /// <param name="ssh">SSH right being added to role</param>
        void AddSsh(ISsh ssh);

        /// <summary>
        /// Remove the specified SSH right to this role. Does nothing if the right is not assigned in the first place
        /// </summary>
        /// <param name="ssh">SSH right to be removed from role</param>
        void RemoveSshRight(ISsh ssh);

        /// <summary>
        /// Returns the collection of commands that are bundled in this role
        /// </summary>
        ICommands GetCommands();

        /// <summary>
        /// Add the specified command to this role. Does nothing if command is already assigned
        /// </summary>
        /// <param name="command">command being added to role</param>
        void AddCommand(ICommand command);

        /// <summary>
        /// Remove the specified command to this role. Does nothing if the command is not assigned in the first place
        /// </summary>
        /// <param name="command">command to be removed from role</param>
        void RemoveCommand(ICommand command);

        /// <summary>
        /// Remove all Privilege and login rights from this role.
        /// </summary>
        void RemoveAllRights();


        /// <summary>
        /// Restrict role to certain days of the week and certain hours of day
        /// </summary>
        string ApplicableTimeHexString { get; set; }
        /// <summary>
        /// Allow/disallow role for certain days of the week
        /// </summary>
        /// <param name="dayOfWeek">day of week. 0=Sunday, 1=Monday,...etc</param>
        /// <param name="isApplicable">allowed or disallow for that day of the week</param>
        void SetApplicableDay(int dayOfWeek, bool isApplicable);
        /// <summary>
        /// Allow/disallow role for certain hours of certain days of the week
        /// </summary>
        /// <param name="dayOfWeek">day of week. 0=Sunday, 1=Monday,...etc</param>
        /// <param name="hourOfDay">hour of day. 0=midnight-1am,1=1am-2am,...,22=10pm-11pm,23=11pm-midnight</param>
        /// <param name="isApplicable">allowed or disallow for that hour of that day of the week</param>
        void SetApplicableHour(int dayOfWeek, int hourOfDay, bool isApplicable);
        /// <summary>
        /// Check whether role is allowed in particular day of a week and hour of day
        /// </summary>
        bool  IsApplicable(int dayOfWeek, int hourOfDay);

        /// <summary>
        /// Assign role to a particular account in the hierarchichal zone (assuming zone is specified, else it's role assignment in the global zone) 
        /// </summary>
        /// <param name="trustee">the account to be assigned the role</param>
        /// <param name="zone">hierarchichal zone where the role assignment is created</param>
        /// <returns>the assignment</returns>
        [ComVisible(false)]
        IRoleAssignment Assign(DirectoryEntry trustee, IZone zone);
        /// <summary>
        /// The zone overload targets a hierarchical zone, or the global zone when no zone is given;
        /// the IComputer overloads target a computer zone.
        /// </summary>
        [ComVisible(false)]
        IRoleAssignment Assign(SearchResult trustee, IZone zone);

        /// <summary>
        /// COM callers pass the trustee as a distinguished name string.
        /// </summary>
        IRoleAssignment Assign(string trusteeDn, IZone zone);

        /// <summary>
        /// Assign role to a particular account in the computer zone
        /// </summary>
        /// <param name="trustee">the account to be assigned the role</param>
        /// <param name="computer">computer where the role assignment is created</param>
        /// <returns>the assignment</returns>
        [ComVisible(false)]
        IRoleAssignment Assign(DirectoryEntry trustee, IComputer computer);
        [ComVisible(false)]
        IRoleAssignment Assign(SearchResult trustee, IComputer computer);

        IRoleAssignment Assign(string trusteeDn, IComputer computer);

        #region Object persistence methods
        /// <summary>
        /// Kept for compatibility only; always returns true.
        /// </summary>
        [Obsolete("always return true")]
        bool IsReadable { get; }
        [Obsolete("always return true")]
        bool IsWritable { get; }
        /// <summary>
        /// Delete role from Active Directory
        /// </summary>
        void Delete();
        /// <summary>
        /// Commit role to Active Directory
        /// </summary>
        void Commit();
        #endregion

        #region End Point Security
        /// <summary>
        /// Windows rights in this region follow the same add/remove rules as PAM, SSH and command
        /// rights.
        /// </summary>
        IWindowsDesktops GetWindowsDesktops();
        void AddWindowsDesktop(IWindowsDesktop windowsDesktop);
        void RemoveWindowsDesktop(IWindowsDesktop windowsDesktop);
        IWindowsApplications GetWindowsApplications();
        void AddWindowsApplication(IWindowsApplication windowsApplication);
        void RemoveWindowsApplication(IWindowsApplication windowsApplication);
        INetworkAccesses GetNetworkAccesses();
        void AddNetworkAccess(INetworkAccess networkAccess);
        void RemoveNetworkAccess(INetworkAccess networkAccess);
        #endregion
    }
}
