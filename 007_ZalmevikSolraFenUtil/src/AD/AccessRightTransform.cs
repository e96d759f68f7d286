using System.DirectoryServices;
using Zalmevik.SolraFen.Interface;
using System;
using System.Collections.Generic;
using System.Security.AccessControl;

namespace Zalmevik.SolraFen.Util.AD
{
    /// <summary>
    /// AccessRight transformation layer
    /// 
    /// This file defines conversion method between AccessRight in Commons and
    /// AccessRight in Zalmevik.SolraFen.Util.AD. AccessRight in Commons is
    /// part of SDK access right model, which has the same meaning as me.
    /// 
    /// </summary>
    public static class AccessRightTransform
    {
        /// <summary>
        /// Dictionary that maps AccessMask in SDK model
        /// to ActiveDirectoryRights in AD-like AccessRule.
        /// </summary>
        private static readonly Dictionary<AccessMask, ActiveDirectoryRights> g_MASK_DICT
                             = new Dictionary<AccessMask, ActiveDirectoryRights>();

        /// <summary>
        /// Standard AccessMode to AccessControlType dictionary.
        /// Only maps Allow and Deny modes.
        /// </summary>
        private static readonly Dictionary<AccessMode, AccessControlType> g_MODE_DICT
                             = new Dictionary<AccessMode, AccessControlType>();

        /// <summary>
        /// Algorithm from inherit flags to QueryScope
        /// 
        /// SDK Model only cares about whether the data is going to be inherited.
        /// We are not concern about the specific inherited scope because we amkes the
        /// sensible inheritance when delegating.
        /// </summary>
        private static readonly Dictionary<InheritFlags, QueryScope> g_INHERIT_DICT
                             = new Dictionary<InheritFlags, QueryScope>();

        /// <summary>
        /// Static constructor of AccessRightTransform
        /// </summary>
        static AccessRightTransform()
        {
            // Following definition drives the two-way conversion between
            // SDK and internal model: it defines the mapping of basic 
            // access rights. Breaking the bit mask will result in 
            // exceptions breaking the operations of ARC delegation.
            // While changing the enum entry name is safe because
            // the conversion method is based on the binary, the enum 
            // entries must uniquely present its meaning and the behavior
            // must strongly match.

            // Standard Access Right
            g_MASK_DICT.Add(AccessMask.Standard_Delete, ActiveDirectoryRights.Delete);
            // Every AccessMask value must have an entry here, because the mask conversion indexes
            // this dictionary for each enum value and a missing key throws KeyNotFoundException.
            g_MASK_DICT.Add(AccessMask.Standard_Read_Control, ActiveDirectoryRights.ReadControl);
            g_MASK_DICT.Add(AccessMask.Standard_Dac, ActiveDirectoryRights.WriteDacl);
            g_MASK_DICT.Add(AccessMask.Standard_Write_Owner, ActiveDirectoryRights.WriteOwner);
            g_MASK_DICT.Add(AccessMask.Standard_Synchronize, ActiveDirectoryRights.Synchronize);

            // Generic rights are carried over as generic rights, not expanded into their specific
            // bits.
            g_MASK_DICT.Add(AccessMask.Generic_Read, ActiveDirectoryRights.GenericRead);
            g_MASK_DICT.Add(AccessMask.Generic_Write, ActiveDirectoryRights.GenericWrite);
            g_MASK_DICT.Add(AccessMask.Generic_Execute, ActiveDirectoryRights.GenericExecute);
            g_MASK_DICT.Add(AccessMask.Generic_All, ActiveDirectoryRights.GenericAll);
            // Object Access Right
            g_MASK_DICT.Add(AccessMask.Object_Create, ActiveDirectoryRights.CreateChild);
            g_MASK_DICT.Add(AccessMask.Object_Delete, ActiveDirectoryRights.DeleteChild);
            g_MASK_DICT.Add(AccessMask.Object_List, ActiveDirectoryRights.ListChildren);
            g_MASK_DICT.Add(AccessMask.Property_Self, ActiveDirectoryRights.Self);

            g_MASK_DICT.Add(AccessMask.Property_Read, ActiveDirectoryRights.ReadProperty);
            g_MASK_DICT.Add(AccessMask.Property_Write, ActiveDirectoryRights.WriteProperty);
            g_MASK_DICT.Add(AccessMask.Object_Delete_Tree, ActiveDirectoryRights.DeleteTree);
            g_MASK_DICT.Add(AccessMask.Driectory_List_Object, ActiveDirectoryRights.ListObject);
            // Fine grained rights
            g_MASK_DICT.Add(AccessMask.Right_All, ActiveDirectoryRights.ExtendedRight);

            // AccessMode
            g_MODE_DICT.Add(AccessMode.Allow, AccessControlType.Allow);
            // Only Allow and Deny are mapped, so every other mode makes
            // MapAccessModeToAccessControlType throw.
            g_MODE_DICT.Add(AccessMode.Deny, AccessControlType.Deny);

            // InheritFlags
            g_INHERIT_DICT.Add(InheritFlags.None, QueryScope.ThisObjectOnly);
        }

        /// <summary>
        /// Convert an AccessMask value to ActiveDirectoryRights value.
        /// </summary>
        /// <param name="mask">Rights in SDK model.</param>
        /// <returns>Rights in AD-like model.</returns>
        internal static ActiveDirectoryRights MapAccessMaskToActiveDirectoryRights(AccessMask mask)
        {
            int result = (int)0;
            // Every enum value is tested against the mask, so combined masks map to the OR of all
            // their parts.
            foreach (AccessMask eachMask in Enum.GetValues(typeof(AccessMask)))
            {
                // A member counts only if all of its bits are set in mask, so a member worth 0
                // always matches.
                if ((eachMask & mask) == eachMask)
                {
                    // If two members share bits, the narrower one also matches whenever the wider
                    // one is set, and both rights are added.
                    result |= (int)g_MASK_DICT[eachMask];
                }
            }
            // ToObject keeps bits that have no named ActiveDirectoryRights member rather than
            // failing.
            return (ActiveDirectoryRights)Enum.ToObject(typeof(ActiveDirectoryRights), result);
        }

        /// <summary>
        /// Convert a Commons.AccessMode to 
        ///  System.DirectoryServices.ActiveDirectoryAccessRule.AccessMode
        /// Will throw an exception containing a relative help link when
        /// the mode is not Allow or Deny.
        /// </summary>
        /// <param name="mode">Mode in SDK model.</param>
        /// <returns></returns>
        internal static AccessControlType MapAccessModeToAccessControlType(AccessMode mode)
        {
            if (g_MODE_DICT.ContainsKey(mode))
            {
                return g_MODE_DICT[mode];
            }

            // Any mode outside the dictionary raises AccessModeNotMatchException.
            throw new AccessModeNotMatchException(mode);
        }

        /// <summary>
        /// Convert a permission entry to access right.
        /// This works same as PermissionMapper.MapAce.
        /// </summary>
        /// <param name="permission"></param>
        /// <param name="scope"></param>
        /// <returns></returns>
        public static AccessRight FromPermission(IPermission permission, QueryScope scope)
        {
            // Throws if the mask holds an enum member that has no dictionary entry.
            ActiveDirectoryRights rights = MapAccessMaskToActiveDirectoryRights(permission.AccessMask);
            Guid objectType = permission.ObjectTypeGuid;
            Guid inheritType = permission.InheritObjectTypeGuid;
            AccessRight rule = AccessRight.Get(rights, objectType, inheritType, scope);
            return rule;
        }

        /// <summary>
        /// Convert a task to access right str.
        /// This is to help track task grant status
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        public static AccessRight FromTask(ITask task)
        {
            List<AccessRight> rights = new List<AccessRight>();
            foreach (IPermission ace in task.PermissionList)
            {
                // Scope is always None for task rights, whatever the inheritance of the individual
                // permissions.
                rights.Add(FromPermission(ace, QueryScope.None));
            }
            // A task with no permissions passes an empty array to And.
            return AccessRight.And(rights.ToArray());
        }

        /// <summary>
        /// Mode do not match exception.
        /// Throws when a AccessMask failed to convert.
        /// </summary>
        [Serializable]
        public class AccessModeNotMatchException : ApplicationException
        {
            AccessMode m_mode;

            public AccessModeNotMatchException(AccessMode mode)
            {
                this.m_mode = mode;
            }

            protected AccessModeNotMatchException(
              System.Runtime.Serialization.SerializationInfo info,
              System.Runtime.Serialization.StreamingContext context)
                : base(info, context)
            {
                m_mode = (AccessMode)info.GetValue("accessMode", typeof(AccessMode));
            }

            public override void GetObjectData(
              System.Runtime.Serialization.SerializationInfo info,
              System.Runtime.Serialization.StreamingContext context)
            {
                base.GetObjectData(info, context);
                info.AddValue("accessMode", m_mode);
            }

            /// <summary>
            /// This hides the base Message rather than overriding it, so it is used only through
            /// this type.
            /// </summary>
            public String Message
            {
                get
                {
                    return string.Format(
                        "Unrecognized AccessMode: {0}(Hex: {1})", m_mode.ToString(), (int)m_mode
                        );
                }
            }
        }

        /// <summary>
        /// Right do not match exception.
        /// Throws when a AccessRight failed to convert.
        /// </summary>
        [Serializable]
        public class AccessMaskNotMatchException : ApplicationException
        {
            AccessMask m_right;

            public AccessMaskNotMatchException(AccessMask right)
            {
                this.m_right = right;
            }

            protected AccessMaskNotMatchException(
              System.Runtime.Serialization.SerializationInfo info,
              System.Runtime.Serialization.StreamingContext context)
                : base(info, context)
            {
                m_right = (AccessMask)info.GetValue("accessRight", typeof(AccessMask));
            }

            public override void GetObjectData(
              System.Runtime.Serialization.SerializationInfo info,
              System.Runtime.Serialization.StreamingContext context)
            {
                base.GetObjectData(info, context);
                info.AddValue("accessRight", m_right);
            }

            /// <summary>
            /// This hides the base Message rather than overriding it.
            /// </summary>
            public String Message
            {
                get
                {
                    return string.Format(
                        "Unrecognized AccessRight: {0}(Hex: {1})", m_right.ToString(), (int)m_right
                        );
                }
            }
        }
    }
}
