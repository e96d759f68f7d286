/*
 * Builds delegation tasks for a computer role. Each method gets a connection from the role's zone,
 * creates a DelegationTask on it, and adds a fixed set of allow-only, non-inherited permissions on
 * the role's directory containers before returning it as ITask. Managing role assignments grants
 * rights on the roles container and on the zone's store container. Modifying grants read plus
 * writes to three properties of the scope container. Removing grants read and delete rights on the
 * scope container. The methods are static, keep no state between calls, and can be called in any
 * order.
 */
using System;
using System.DirectoryServices;
using System.Security.Principal;

using Zalmevik.SolraFen.Interface;
using Zalmevik.SolraFen.Util.AD;
using static Zalmevik.SolraFen.Util.AD.Delegation.TaskBase;
using static Zalmevik.SolraFen.Util.AD.DirectoryServices;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.API.DALRIVIK50;
namespace Zalmevik.SolraFen.API
{
    [System.CLSCompliant(false)]
    public static class ComputerRoleDelegation
    {
        /// <summary>
        /// Seven permissions are added: five on the roles container and two on the zone's store
        /// container. The create and delete entries carry the role class GUID, so they cover only
        /// objects of that class rather than every child type.
        /// </summary>
        public static ITask GetManageRoleAssignmentsInComputerRoleTask(ComputerRole computerRole)
        {
            Trace.Information("ManageRoleAssignmentsInComputerRoleTask.GetDelegationTasks Begin...");
            Connection cn = computerRole.Zone.Cims.GetConnection();
            DirectoryEntry deDzRps = computerRole.GetDzRolesContainer();
            DelegationTask task = new DelegationTask(cn);
            IPermission perm = new Permission(deDzRps, AccessMask.Generic_Read, AccessMode.Allow, InheritFlags.None);
            task.AddPermission(perm);
            perm = new Permission(deDzRps, AccessMask.Object_Create, AccessMode.Allow, InheritFlags.None, SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(perm);
            perm = new Permission(deDzRps, AccessMask.Object_Delete, AccessMode.Allow, InheritFlags.None, SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(perm);
            // The two application-data and role-tasks writes each pass the role class GUID as a
            // second GUID, alongside the property being written, matching the class used by the
            // create and delete entries above.
            perm = new Permission(deDzRps, AccessMask.Property_Write, AccessMode.Allow, InheritFlags.None, SchemaGuids.MSDS_AZ_APPLICATION_DATA, SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(perm);
            perm = new Permission(deDzRps, AccessMask.Property_Write, AccessMode.Allow, InheritFlags.None, SchemaGuids.MSDS_TASKS_FOR_AZ_ROLE, SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(perm);
            // Casting through object makes this a runtime type check, so it throws
            // InvalidCastException if the role's Zone is not this Zone type.
            DirectoryEntry deDzStore = ((Zone)(object)computerRole.Zone).GetDzStoreContainer();
            perm = new Permission(deDzStore, AccessMask.Property_Write, AccessMode.Allow, InheritFlags.None, SchemaGuids.MSDS_AZ_APPLICATION_DATA);
            task.AddPermission(perm);
            perm = new Permission(deDzStore, AccessMask.Generic_Read, AccessMode.Allow, InheritFlags.None);
            task.AddPermission(perm);
            Trace.Information("ManageRoleAssignmentsInComputerRoleTask.GetDelegationTasks Complete.");
            return task;
        }

        /// <summary>
        /// Write access is limited to three named properties; every other attribute of the scope
        /// stays read-only under Generic_Read.
        /// </summary>
        public static ITask GetModifyComputerRoleTask(ComputerRole computerRole)
        {
            Trace.Information("ModifyComputerRoleTask.GetDelegationTasks Begin...");
            Connection cn = computerRole.Zone.Cims.GetConnection();
            DirectoryEntry deDzScope = computerRole.GetDzScopeContainer();
            DelegationTask task = new DelegationTask(cn);
            IPermission perm = new Permission(deDzScope, AccessMask.Property_Write, AccessMode.Allow, InheritFlags.None, SchemaGuids.MSDS_AZ_APPLICATION_DATA);
            task.AddPermission(perm);
            perm = new Permission(deDzScope, AccessMask.Property_Write, AccessMode.Allow, InheritFlags.None, SchemaGuids.MSDS_AZ_SCOPE_NAME);
            task.AddPermission(perm);
            perm = new Permission(deDzScope, AccessMask.Property_Write, AccessMode.Allow, InheritFlags.None, SchemaGuids.DESCRITPION);
            task.AddPermission(perm);
            perm = new Permission(deDzScope, AccessMask.Generic_Read, AccessMode.Allow, InheritFlags.None);
            task.AddPermission(perm);
            Trace.Information("ModifyComputerRoleTask.GetDelegationTasks Complete.");
            return task;
        }
        public static ITask GetRemoveComputerRoleTask(ComputerRole computerRole)
        {
            Trace.Information("RemoveAccessZonesTask.GetDelegationTasks Begin...");
            Connection cn = computerRole.Zone.Cims.GetConnection();
            DirectoryEntry deDzScope = computerRole.GetDzScopeContainer();
            DelegationTask task = new DelegationTask(cn);
            // The rights are OR-ed into one permission, so a single entry carries read, delete of
            // the scope itself, and delete-tree so the container can be removed together with its
            // children.
            IPermission perm = new Permission(deDzScope, AccessMask.Generic_Read | AccessMask.Standard_Delete | AccessMask.Object_Delete_Tree, AccessMode.Allow, InheritFlags.None);
            task.AddPermission(perm);
            Trace.Information("RemoveAccessZonesTask.GetDelegationTasks Complete.");
            return task;
        }        
    }
}
