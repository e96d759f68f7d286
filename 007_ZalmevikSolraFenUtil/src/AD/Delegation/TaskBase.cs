/*
 * Base for delegation tasks: a task holds a description and a collection of permission records,
 * and a derived class applies them for a set of trustee SIDs in Commit. Permission is a plain,
 * settable record of target entry, access mask, mode, inherit flags and two object-type GUIDs, and
 * OwnerRightPermission is a subtype that leaves both GUIDs empty. Callers fill the list through
 * AddPermission or PermissionList, then commit with either one SID or a list of them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Cryptography.X509Certificates;

using Zalmevik.SolraFen.Interface;
using Zalmevik.SolraFen.Util.ActiveDirectory;

namespace Zalmevik.SolraFen.Util.AD.Delegation
{
    public abstract class TaskBase : ITask
    {
        #region Nested Types

        /// <summary>
        /// Plain data record; all six values can be changed after construction, and the shorter
        /// constructors chain to the full one.
        /// </summary>
        public class Permission : IPermission
        {
            /// <summary>
            /// Both object-type GUIDs default to Guid.Empty through the constructor chain.
            /// </summary>
            public Permission(DirectoryEntry securableObject, AccessMask accessMask, AccessMode accessMode, InheritFlags inheritFlags) :
                this(securableObject, accessMask, accessMode, inheritFlags, Guid.Empty)
            {
            }

            /// <summary>
            /// Only the inherited object type defaults to Guid.Empty here.
            /// </summary>
            public Permission(DirectoryEntry securableObject, AccessMask accessMask, AccessMode accessMode, InheritFlags inheritFlags, Guid objectType) :
                this(securableObject, accessMask, accessMode, inheritFlags, objectType, Guid.Empty)
            {
            }

            public Permission(DirectoryEntry securableObject, AccessMask accessMask, AccessMode accessMode, InheritFlags inheritFlags, Guid objectType, Guid inheritedObjectType)
            {
                m_targetObject = securableObject;
                m_accessMask = accessMask;
                m_accessMode = accessMode;
                m_inheritFlags = inheritFlags;
                m_objectTypeGuid = objectType;
                m_inheritObjectTypeGuid = inheritedObjectType;
            }

            public DirectoryEntry TargetObject
            {
                get
                {
                    return m_targetObject;
                }

                set
                {
                    m_targetObject = value;
                }
            }

            public AccessMask AccessMask
            {
                get
                {
                    return m_accessMask;
                }

                set
                {
                    m_accessMask = value;
                }
            }

            public AccessMode AccessMode
            {
                get
                {
                    return m_accessMode;
                }

                set
                {
                    m_accessMode = value;
                }
            }

            public InheritFlags InheritFlags
            {
                get
                {
                    return m_inheritFlags;
                }

                set
                {
                    m_inheritFlags = value;
                }
            }

            public Guid ObjectTypeGuid
            {
                get
                {
                    return m_objectTypeGuid;
                }

                set
                {
                    m_objectTypeGuid = value;
                }
            }

            public Guid InheritObjectTypeGuid
            {
                get
                {
                    return m_inheritObjectTypeGuid;
                }

                set
                {
                    m_inheritObjectTypeGuid = value;
                }
            }

            DirectoryEntry m_targetObject;
            AccessMask m_accessMask;
            AccessMode m_accessMode;
            InheritFlags m_inheritFlags;
            Guid m_objectTypeGuid;
            Guid m_inheritObjectTypeGuid;
        };

        /// <summary>
        /// A permission granted to whoever owns the target object (the OWNER RIGHTS trustee) rather
        /// than to the task's trustees.
        /// </summary>
        public class OwnerRightPermission : Permission
        {
            /// <summary>
            /// Only the four-value form exists, so an owner-rights permission always has Guid.Empty
            /// for both object types.
            /// </summary>
            public OwnerRightPermission(DirectoryEntry securableObject, AccessMask accessMask, AccessMode accessMode, InheritFlags inheritFlags) :
                base(securableObject, accessMask, accessMode, inheritFlags)
            {
            }
        }
        #endregion

        #region Properties

        public string Description
        {
            get
            {
                return m_description;
            }

            set
            {
                m_description = value;
            }
        }

        /// <summary>
        /// The setter replaces the collection itself, so later AddPermission calls go to whichever
        /// collection was set last.
        /// </summary>
        public ICollection<IPermission> PermissionList
        {
            get
            {
                return m_permissionList;
            }

            set
            {
                m_permissionList = value;
            }
        }
        #endregion

        #region Interface implementation
        /// <summary>
        /// This class never creates m_permissionList. A derived class or the PermissionList setter
        /// must assign it before the first call.
        /// </summary>
        public void AddPermission(IPermission permission)
        {
            m_permissionList.Add(permission);
        }

        /// <summary>
        /// Derived classes decide how the permissions in the list are written for the given SIDs.
        /// </summary>
        public abstract void Commit(ArrayList userSids);

        /// <summary>
        /// Wraps the one SID in a new single-item ArrayList and forwards it to the abstract
        /// overload, so derived classes implement only the list form.
        /// </summary>
        public void Commit(string userSid)
        {
            ArrayList sids = new ArrayList();
            sids.Add(userSid);
            Commit(sids);
        }
        #endregion

        #region Member variables

        protected string m_description;

        protected ICollection<IPermission> m_permissionList;

        protected Connection m_conn;
        #endregion
    }
}
