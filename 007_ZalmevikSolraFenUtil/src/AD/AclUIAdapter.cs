using System;
using System.DirectoryServices;
using System.Security.Principal;
using Zalmevik.SolraFen.Interface;

namespace Zalmevik.SolraFen.Util.AD
{
    /// <summary>
    /// Adds one access rule to the security descriptor of a directory object, bound through a
    /// connection. Without a trustee SID the rule is granted to the account the connection binds
    /// with (the current account when the connection has no user name).
    /// </summary>
    public static class AclUIAdapter
    {
        public static void SetPermission(Connection conn, string path, AccessMask mask, AccessMode mode, InheritFlags inheritFlags)
        {
            SetPermission(conn, path, null, mask, mode, Guid.Empty, inheritFlags, Guid.Empty);
        }

        public static void SetPermission(Connection conn, string path, AccessMask mask, AccessMode mode, Guid objectType, InheritFlags inheritFlags, Guid inheritedObjectType)
        {
            SetPermission(conn, path, null, mask, mode, objectType, inheritFlags, inheritedObjectType);
        }

        public static void SetPermission(Connection conn, string path, string sid, AccessMask mask, AccessMode mode, InheritFlags inheritFlags)
        {
            SetPermission(conn, path, sid, mask, mode, Guid.Empty, inheritFlags, Guid.Empty);
        }

        public static void SetPermission(Connection conn, string path, string sid, AccessMask mask, AccessMode mode, Guid objectType, InheritFlags inheritFlags, Guid inheritedObjectType)
        {
            SecurityIdentifier trustee = sid != null ? new SecurityIdentifier(sid)
                : !string.IsNullOrEmpty(conn.UserName) ? (SecurityIdentifier)new NTAccount(conn.UserName).Translate(typeof(SecurityIdentifier))
                : WindowsIdentity.GetCurrent().User;
            using (DirectoryEntry entry = DirectoryServices.GetDirectoryEntry(path, conn.UserName, conn.Password))
            {
                ActiveDirectoryAccessRule rule = new ActiveDirectoryAccessRule(trustee,
                    AccessRightTransform.MapAccessMaskToActiveDirectoryRights(mask),
                    AccessRightTransform.MapAccessModeToAccessControlType(mode),
                    objectType, ToInheritance(inheritFlags), inheritedObjectType);
                entry.ObjectSecurity.AddAccessRule(rule);
                entry.CommitChanges();
            }
        }

        /// <summary>
        /// Inherit-only rules reach the descendants alone; container or object inheritance reaches
        /// the object and all below it.
        /// </summary>
        private static ActiveDirectorySecurityInheritance ToInheritance(InheritFlags flags)
        {
            if ((flags & InheritFlags.InheritOnly) != 0)
                return ActiveDirectorySecurityInheritance.Descendents;
            if ((flags & (InheritFlags.ContainerInherit | InheritFlags.ObjectInherit)) != 0)
                return ActiveDirectorySecurityInheritance.All;
            return ActiveDirectorySecurityInheritance.None;
        }
    }
}
