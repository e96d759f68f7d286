using System.Security.Principal;
using Zalmevik.Cfw.DirectoryServices;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// The pseudo groups that roles are assigned to for all users: all Active Directory users
    /// (S-1-5-37-38) and all local Windows users (S-1-5-37-37).
    /// </summary>
    public static class SidUtilities
    {
        public static readonly SecurityIdentifier AllAdUsersSid = new SecurityIdentifier("S-1-5-37-38");

        public static readonly SecurityIdentifier AllWindowsUsersSid = new SecurityIdentifier("S-1-5-37-37");

        /// <summary>
        /// The "all users" pseudo group the user belongs to: local accounts to all Windows users,
        /// directory accounts to all Active Directory users.
        /// </summary>
        public static SecurityIdentifier GetAllUsersSid(SecurityIdentifier userSid)
        {
            return Account.IsSidLocalAccount(userSid) ? AllWindowsUsersSid : AllAdUsersSid;
        }
    }
}
