/*
 * Builds delegation tasks: each public method returns an ITask listing the directory access grants
 * needed to manage users, groups, role assignments or a computer's own zone objects for one zone
 * computer. Each public method writes a Begin trace line, asks the computer for the container it
 * needs, builds a DelegationTask on the connection from computer.Zone.Cims, adds Permission
 * objects one at a time through AddPermission, writes a Complete trace line and returns the task
 * to the caller. The users and groups methods hand the shared grants to a private overload that
 * takes the container entry. The Local variants pass the local container instead, then append one
 * more grant: a write on the DESCRITPION attribute. The class holds no state, so the methods can
 * be called in any order.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.Interface;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using SchemaGuids = Zalmevik.SolraFen.Util.AD.DirectoryServices.SchemaGuids;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Most operations come as a pair: a private overload that takes a container entry, and a
    /// public method that fetches the entry from the computer and calls it. The Add and Remove
    /// overloads differ only in the access mask of their first grant.
    /// </summary>
    [CLSCompliant(false)]
    public static class ComputerDelegation
    {
        /// <summary>
        /// Adds two grants to the users container. Both use ContainerInherit without InheritOnly,
        /// so they apply to the container itself and to its child containers. The first allows
        /// creating only SERVICE_CONNECTION_POINT objects. The second allows create and delete with
        /// no class GUID. The result always holds 2 grants.
        /// </summary>
        private static ITask GetAddUsersToComputerTask(
            HierarchicalZoneComputer computer,
            DirectoryEntry usersEntry)
        {
            // The task is bound to the connection from the zone's Cims object, the same source
            // every method here uses.
            var task = new DelegationTask(computer.Zone.Cims.GetConnection());
            //Top level object Add serviceConnectionPoint
            IPermission permission = new Util.AD.Delegation.TaskBase.Permission(usersEntry, AccessMask.Object_Create, AccessMode.Allow,
                InheritFlags.ContainerInherit, SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(permission);


            // The permission variable is reused for this grant. It carries no class GUID, so its
            // create and delete rights are not limited to one child class.
            permission = new Util.AD.Delegation.TaskBase.Permission(usersEntry, (AccessMask.Object_Create | AccessMask.Object_Delete), AccessMode.Allow,
                InheritFlags.ContainerInherit);
            task.AddPermission(permission);
            
            return task;
        }

        /// <summary>
        /// Targets the computer's users container; the task holds only the 2 grants from the
        /// overload.
        /// </summary>
        public static ITask GetAddUsersToComputerTask(HierarchicalZoneComputer computer)
        {
            // If GetUsersContainer or the overload throws, only this Begin line is written and the
            // Complete line never appears; the same holds in every public method here.
            Trace.Information("AddUsersToComputerTask.GetDelegationTasks Begin...");
            DirectoryEntry usersEntry = computer.GetUsersContainer();
            ITask task = GetAddUsersToComputerTask(computer, usersEntry);
            Trace.Information("AddUsersToComputerTask.GetDelegationTasks Complete.");
            return task;
        }

        /// <summary>
        /// Local users variant. Example: the overload supplies 2 grants and the description write
        /// adds a third, so the task holds 3.
        /// </summary>
        public static ITask GetAddLocalUsersToComputerTask(HierarchicalZoneComputer computer)
        {
            Trace.Information("AddLocalUsersToComputerTask.GetDelegationTasks Begin...");
            DirectoryEntry usersEntry = computer.GetLocalUsersContainer();
            ITask task = GetAddUsersToComputerTask(computer, usersEntry);
            // Added after the overload returns, so it goes into the same task. Because InheritOnly
            // is absent, the description write applies to the local users container itself as well
            // as to its child containers.
            IPermission permission = new Util.AD.Delegation.TaskBase.Permission(usersEntry, AccessMask.Property_Write,
                AccessMode.Allow, InheritFlags.ContainerInherit, SchemaGuids.DESCRITPION);
            task.AddPermission(permission);
            Trace.Information("AddLocalUsersToComputerTask.GetDelegationTasks Complete.");

            return task;
        }

        /// <summary>
        /// Groups counterpart of the users overload. It puts the same two grants, with the same
        /// inheritance, on the given groups container, and returns 2 grants.
        /// </summary>
        private static ITask GetAddGroupsToComputerTask(
            HierarchicalZoneComputer computer,
            DirectoryEntry groupsEntry)
        {
            var task = new DelegationTask(computer.Zone.Cims.GetConnection());
            //Top level object Add serviceConnectionPoint
            IPermission permission = new Util.AD.Delegation.TaskBase.Permission(groupsEntry, AccessMask.Object_Create, AccessMode.Allow,
                InheritFlags.ContainerInherit, SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(permission);


            permission = new Util.AD.Delegation.TaskBase.Permission(groupsEntry, (AccessMask.Object_Create | AccessMask.Object_Delete), AccessMode.Allow,
                InheritFlags.ContainerInherit);
            task.AddPermission(permission);
            
            return task;
        }

        /// <summary>
        /// Targets the computer's groups container; the task holds the overload's 2 grants.
        /// </summary>
        public static ITask GetAddGroupsToComputerTask(HierarchicalZoneComputer computer)
        {
            Trace.Information("AddGroupsToComputerTask.GetDelegationTasks Begin...");
            DirectoryEntry groupsEntry = computer.GetGroupsContainer();
            ITask task = GetAddGroupsToComputerTask(computer, groupsEntry);
            Trace.Information("AddGroupsToComputerTask.GetDelegationTasks Complete.");
            return task;
        }

        /// <summary>
        /// Local groups variant: 2 grants from the overload plus the description write, 3 in all.
        /// </summary>
        public static ITask GetAddLocalGroupsToComputerTask(HierarchicalZoneComputer computer)
        {
            Trace.Information("AddLocalGroupsToComputerTask.GetDelegationTasks Begin...");
            DirectoryEntry groupsEntry = computer.GetLocalGroupsContainer();
            ITask task = GetAddGroupsToComputerTask(computer, groupsEntry);
            IPermission permission = new Util.AD.Delegation.TaskBase.Permission(groupsEntry, AccessMask.Property_Write,
                AccessMode.Allow, InheritFlags.ContainerInherit, SchemaGuids.DESCRITPION);
            task.AddPermission(permission);
            Trace.Information("AddLocalGroupsToComputerTask.GetDelegationTasks Complete.");

            return task;
        }

        /// <summary>
        /// Grants for editing existing user entries. Every grant uses (InheritFlags.ContainerInherit | InheritFlags.InheritOnly), so
        /// none applies to the users container itself. Name, cn and keywords are paired with the
        /// service connection point class. POSIX attributes are added only for the RFC 2307 schema.
        /// </summary>
        private static ITask GetModifyUsersInComputerTask(
            HierarchicalZoneComputer computer, DirectoryEntry usersEntry)
        {
            // Unlike the Add and Remove overloads, this one types the local as ITask.
            // AddPermission is the only member it uses.
            ITask task = new DelegationTask(computer.Zone.Cims.GetConnection());

            // Create and delete with no class GUID. Because of InheritOnly, these rights take
            // effect on child containers below the users container and not on the container
            // itself.
            IPermission permission = new Util.AD.Delegation.TaskBase.Permission(usersEntry, (AccessMask.Object_Create | AccessMask.Object_Delete),
                AccessMode.Allow, (InheritFlags.ContainerInherit | InheritFlags.InheritOnly));
            task.AddPermission(permission);

            // The six-argument form takes the attribute GUID first and the class GUID second. Here
            // NAME may be written only on SERVICE_CONNECTION_POINT objects below the container.
            permission = new Util.AD.Delegation.TaskBase.Permission(usersEntry, AccessMask.Property_Write, 
                AccessMode.Allow, (InheritFlags.ContainerInherit | InheritFlags.InheritOnly), SchemaGuids.NAME,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(permission);
            permission = new Util.AD.Delegation.TaskBase.Permission(usersEntry, AccessMask.Property_Write,
                AccessMode.Allow, (InheritFlags.ContainerInherit | InheritFlags.InheritOnly), SchemaGuids.CN,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(permission);

            permission = new Util.AD.Delegation.TaskBase.Permission(usersEntry, AccessMask.Property_Write, AccessMode.Allow,
                (InheritFlags.ContainerInherit | InheritFlags.InheritOnly), SchemaGuids.KEYWORDS, SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(permission);

            // Only zones using DALRIVIK_RFC_2307_3 get the POSIX account attribute grants. For any
            // other schema value the task holds just the four grants above.
            if (computer.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                // Six writes follow, each on one POSIX attribute of POSIX_ACCOUNT objects: UID,
                // UID_NUMBER, GID_NUMBER, LOGIN_SHELL, GECOS and UNIX_HOME_DIRECTORY. Together
                // with the first four grants, the task then holds 10.
                permission = new Util.AD.Delegation.TaskBase.Permission(usersEntry, AccessMask.Property_Write,
                    AccessMode.Allow, (InheritFlags.ContainerInherit | InheritFlags.InheritOnly), SchemaGuids.UID,
                    SchemaGuids.POSIX_ACCOUNT);
                task.AddPermission(permission);

                permission = new Util.AD.Delegation.TaskBase.Permission(usersEntry, AccessMask.Property_Write,
                    AccessMode.Allow, (InheritFlags.ContainerInherit | InheritFlags.InheritOnly),
                    SchemaGuids.UID_NUMBER, SchemaGuids.POSIX_ACCOUNT);
                task.AddPermission(permission);

                permission = new Util.AD.Delegation.TaskBase.Permission(usersEntry, AccessMask.Property_Write,
                    AccessMode.Allow, (InheritFlags.ContainerInherit | InheritFlags.InheritOnly),
                    SchemaGuids.GID_NUMBER, SchemaGuids.POSIX_ACCOUNT);
                task.AddPermission(permission);

                permission = new Util.AD.Delegation.TaskBase.Permission(usersEntry, AccessMask.Property_Write,
                    AccessMode.Allow, (InheritFlags.ContainerInherit | InheritFlags.InheritOnly),
                    SchemaGuids.LOGIN_SHELL, SchemaGuids.POSIX_ACCOUNT);
                task.AddPermission(permission);

                permission = new Util.AD.Delegation.TaskBase.Permission(usersEntry, AccessMask.Property_Write,
                    AccessMode.Allow, (InheritFlags.ContainerInherit | InheritFlags.InheritOnly), SchemaGuids.GECOS, SchemaGuids.POSIX_ACCOUNT);
                task.AddPermission(permission);
                
                permission = new Util.AD.Delegation.TaskBase.Permission(usersEntry, AccessMask.Property_Write,
                    AccessMode.Allow, (InheritFlags.ContainerInherit | InheritFlags.InheritOnly), SchemaGuids.UNIX_HOME_DIRECTORY,
                    SchemaGuids.POSIX_ACCOUNT);
                task.AddPermission(permission);
            }

            // Returns 4 grants or, for DALRIVIK_RFC_2307_3 zones, 10. The public wrappers may
            // append one more.
            return task;
        }

        /// <summary>
        /// Targets the computer's users container; the grant count matches the overload, 4 or 10.
        /// </summary>
        public static ITask GetModifyUsersInComputerTask(HierarchicalZoneComputer computer)
        {
            Trace.Information("ModifyUsersInComputerTask.GetDelegationTasks Begin...");
            DirectoryEntry usersEntry = computer.GetUsersContainer();
            ITask task = GetModifyUsersInComputerTask(computer, usersEntry);
            Trace.Information("ModifyUsersInComputerTask.GetDelegationTasks Complete.");

            return task;
        }

        /// <summary>
        /// Local users variant. Example: an RFC 2307 zone gets 10 grants from the overload plus the
        /// description write, 11 in all; any other schema gets 4 + 1 = 5.
        /// </summary>
        public static ITask GetModifyLocalUsersInComputerTask(HierarchicalZoneComputer computer)
        {
            Trace.Information("ModifyLocalUsersInComputerTask.GetDelegationTasks Begin...");
            DirectoryEntry usersEntry = computer.GetLocalUsersContainer();
            ITask task = GetModifyUsersInComputerTask(computer, usersEntry);
            // This grant uses ContainerInherit without InheritOnly, unlike every grant from the
            // overload, so the description write also reaches the local users container itself.
            IPermission permission = new Util.AD.Delegation.TaskBase.Permission(usersEntry, AccessMask.Property_Write,
                AccessMode.Allow, InheritFlags.ContainerInherit, SchemaGuids.DESCRITPION);
            task.AddPermission(permission);
            Trace.Information("ModifyLocalUsersInComputerTask.GetDelegationTasks Complete.");

            return task;
        }

        /// <summary>
        /// Groups counterpart of the users modify overload. It adds the same four inherit-only
        /// grants (child create/delete, and writes to NAME, CN and KEYWORDS on
        /// SERVICE_CONNECTION_POINT objects), then at most one POSIX grant.
        /// </summary>
        private static ITask GetModifyGroupsInComputerTask(
            HierarchicalZoneComputer computer,
            DirectoryEntry groupsEntry)
        {
            ITask task = new DelegationTask(computer.Zone.Cims.GetConnection());

            IPermission permission = new Util.AD.Delegation.TaskBase.Permission(groupsEntry, (AccessMask.Object_Create | AccessMask.Object_Delete),
                AccessMode.Allow, (InheritFlags.ContainerInherit | InheritFlags.InheritOnly));
            task.AddPermission(permission);

            permission = new Util.AD.Delegation.TaskBase.Permission(groupsEntry, AccessMask.Property_Write,
                AccessMode.Allow, (InheritFlags.ContainerInherit | InheritFlags.InheritOnly), SchemaGuids.NAME,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(permission);
            permission = new Util.AD.Delegation.TaskBase.Permission(groupsEntry, AccessMask.Property_Write,
                AccessMode.Allow, (InheritFlags.ContainerInherit | InheritFlags.InheritOnly), SchemaGuids.CN,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(permission);

            permission = new Util.AD.Delegation.TaskBase.Permission(groupsEntry, AccessMask.Property_Write, AccessMode.Allow,
                (InheritFlags.ContainerInherit | InheritFlags.InheritOnly), SchemaGuids.KEYWORDS, SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(permission);

            // For DALRIVIK_RFC_2307_3 zones, only GID_NUMBER on POSIX_GROUP objects is added,
            // giving 5 grants. Other schemas stop at 4. No other POSIX attribute is granted for
            // groups.
            if (computer.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                permission = new Util.AD.Delegation.TaskBase.Permission(groupsEntry, AccessMask.Property_Write,
                    AccessMode.Allow, (InheritFlags.ContainerInherit | InheritFlags.InheritOnly), SchemaGuids.GID_NUMBER, SchemaGuids.POSIX_GROUP);
                task.AddPermission(permission);
            }

            return task;
        }

        /// <summary>
        /// Targets the computer's groups container; the task holds 4 or 5 grants.
        /// </summary>
        public static ITask GetModifyGroupsInComputerTask(HierarchicalZoneComputer computer)
        {
            Trace.Information("ModifyGroupsInComputerTask.GetDelegationTasks Begin...");
            DirectoryEntry groupsEntry = computer.GetGroupsContainer();
            ITask task = GetModifyGroupsInComputerTask(computer, groupsEntry);
            Trace.Information("ModifyGroupsInComputerTask.GetDelegationTasks Complete.");

            return task;
        }

        /// <summary>
        /// Local groups variant: the overload's 4 or 5 grants plus the description write give 5 or
        /// 6.
        /// </summary>
        public static ITask GetModifyLocalGroupsInComputerTask(HierarchicalZoneComputer computer)
        {
            Trace.Information("ModifyLocalGroupsInComputerTask.GetDelegationTasks Begin...");
            DirectoryEntry groupsEntry = computer.GetLocalGroupsContainer();
            ITask task = GetModifyGroupsInComputerTask(computer, groupsEntry);
            IPermission permission = new Util.AD.Delegation.TaskBase.Permission(groupsEntry, AccessMask.Property_Write,
                AccessMode.Allow, InheritFlags.ContainerInherit, SchemaGuids.DESCRITPION);
            task.AddPermission(permission);
            Trace.Information("ModifyLocalGroupsInComputerTask.GetDelegationTasks Complete.");

            return task;
        }

        /// <summary>
        /// The first grant allows only deleting SERVICE_CONNECTION_POINT objects. The second is the
        /// same unrestricted create and delete grant that the Add overload ends with, so both tasks
        /// share that last grant. The result holds 2 grants.
        /// </summary>
        private static ITask GetRemoveUsersFromComputerTask(
            HierarchicalZoneComputer computer, DirectoryEntry usersEntry)
        {
            var task = new DelegationTask(computer.Zone.Cims.GetConnection());
            IPermission permission =
                new Util.AD.Delegation.TaskBase.Permission(usersEntry, AccessMask.Object_Delete, AccessMode.Allow,
                    InheritFlags.ContainerInherit, SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(permission);


            permission = new Util.AD.Delegation.TaskBase.Permission(usersEntry, (AccessMask.Object_Create | AccessMask.Object_Delete), AccessMode.Allow,
                InheritFlags.ContainerInherit);
            task.AddPermission(permission);

            return task;
        }

        /// <summary>
        /// Targets the computer's users container; the task holds the overload's 2 grants.
        /// </summary>
        public static ITask GetRemoveUsersFromComputerTask(HierarchicalZoneComputer computer)
        {
            Trace.Information("RemoveUsersFromComputerTask.GetDelegationTasks Begin...");
            DirectoryEntry usersEntry = computer.GetUsersContainer();
            ITask task = GetRemoveUsersFromComputerTask(computer, usersEntry);
            Trace.Information("RemoveUsersFromComputerTask.GetDelegationTasks Complete.");
            return task;
        }

        /// <summary>
        /// Local users variant: 2 grants from the overload plus the description write, 3 in all.
        /// </summary>
        public static ITask GetRemoveLocalUsersFromComputerTask(HierarchicalZoneComputer computer)
        {
            Trace.Information("RemoveLocalUsersFromComputerTask.GetDelegationTasks Begin...");
            DirectoryEntry usersEntry = computer.GetLocalUsersContainer();
            ITask task = GetRemoveUsersFromComputerTask(computer, usersEntry);
            // Same description write as in the other Local methods, with ContainerInherit only, so
            // it covers the container and its child containers.
            IPermission permission =
                new Util.AD.Delegation.TaskBase.Permission(usersEntry, AccessMask.Property_Write, AccessMode.Allow,
                    InheritFlags.ContainerInherit, SchemaGuids.DESCRITPION);
            task.AddPermission(permission);
            Trace.Information("RemoveLocalUsersFromComputerTask.GetDelegationTasks Complete.");

            return task;
        }

        /// <summary>
        /// Groups counterpart of the remove users overload: delete limited to
        /// SERVICE_CONNECTION_POINT, then unrestricted create and delete, 2 grants.
        /// </summary>
        private static ITask GetRemoveGroupsFromComputerTask(
            HierarchicalZoneComputer computer,
            DirectoryEntry groupsEntry)
        {
            var task = new DelegationTask(computer.Zone.Cims.GetConnection());
            IPermission permission =
                new Util.AD.Delegation.TaskBase.Permission(groupsEntry, AccessMask.Object_Delete, AccessMode.Allow,
                    InheritFlags.ContainerInherit, SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(permission);


            permission = new Util.AD.Delegation.TaskBase.Permission(groupsEntry, (AccessMask.Object_Create | AccessMask.Object_Delete), AccessMode.Allow,
                InheritFlags.ContainerInherit);
            task.AddPermission(permission);

            return task;
        }

        /// <summary>
        /// Targets the computer's groups container; the task holds 2 grants.
        /// </summary>
        public static ITask GetRemoveGroupsFromComputerTask(HierarchicalZoneComputer computer)
        {
            Trace.Information("RemoveGroupsFromComputerTask.GetDelegationTasks Begin...");
            DirectoryEntry groupsEntry = computer.GetGroupsContainer();
            ITask task = GetRemoveGroupsFromComputerTask(computer, groupsEntry);
            Trace.Information("RemoveGroupsFromComputerTask.GetDelegationTasks Complete.");
            return task;
        }

        /// <summary>
        /// Local groups variant; the appended description write brings the count to 3.
        /// </summary>
        public static ITask GetRemoveLocalGroupsFromComputerTask(HierarchicalZoneComputer computer)
        {
            Trace.Information("RemoveLocalGroupsFromComputerTask.GetDelegationTasks Begin...");
            DirectoryEntry groupsEntry = computer.GetLocalGroupsContainer();
            ITask task = GetRemoveGroupsFromComputerTask(computer, groupsEntry);
            IPermission permission =
                new Util.AD.Delegation.TaskBase.Permission(groupsEntry, AccessMask.Property_Write, AccessMode.Allow,
                    InheritFlags.ContainerInherit, SchemaGuids.DESCRITPION);
            task.AddPermission(permission);
            Trace.Information("RemoveLocalGroupsFromComputerTask.GetDelegationTasks Complete.");

            return task;
        }

        /// <summary>
        /// Removing a computer's zone touches two objects: the scope container from the computer,
        /// and the entry at the computer's zone ADsPath. Each gets one grant with the same mask and
        /// ContainerInherit, so the task holds 2 grants.
        /// </summary>
        public static ITask GetRemoveComputerZoneTask(HierarchicalZoneComputer computer)
        {
            Trace.Information("RemoveComputerZoneTask.GetDelegationTasks Begin...");
            // The connection is kept in a local because it feeds both the task and the new Cims
            // object that supplies binding credentials.
            Connection connection = computer.Zone.Cims.GetConnection();
            // The Cims object is used only for its UserName and Password, which bind the zone
            // entry below.
            var cims = new Cims(connection);
            DirectoryEntry dzScopeContainer = computer.GetDzScopeContainer();
            ITask task = new DelegationTask(connection);
            // The flags combine by bitwise OR. Standard_Delete and Object_Delete_Tree add deletion
            // of the object itself and of its whole subtree to the create and delete of children.
            IPermission permission =
                new Util.AD.Delegation.TaskBase.Permission(dzScopeContainer,
                    (AccessMask.Object_Create | AccessMask.Object_Delete) | AccessMask.Standard_Delete | AccessMask.Object_Delete_Tree,
                    AccessMode.Allow, InheritFlags.ContainerInherit);
            task.AddPermission(permission);
            // The path is read through IHierarchicalZoneComputer and bound with the Cims
            // credentials. The entry is disposed when the using block ends, which is after its
            // grant has been added to the task.
            using (DirectoryEntry zoneProfileEntry = DirectoryServices.GetDirectoryEntry(
                ((IHierarchicalZoneComputer)computer).ComputerZoneADsPath, cims.UserName, cims.Password))
            {
                permission =
                    new Util.AD.Delegation.TaskBase.Permission(zoneProfileEntry,
                        (AccessMask.Object_Create | AccessMask.Object_Delete) | AccessMask.Standard_Delete | AccessMask.Object_Delete_Tree,
                        AccessMode.Allow, InheritFlags.ContainerInherit);
                task.AddPermission(permission);
            }
            Trace.Information("RemoveComputerZoneTask.GetDelegationTasks Complete.");
            return task;
        }

        ///<summary>
        /// Get zone assignments task for unix computer.
        ///</summary>
        public static ITask GetManageRoleAssignmentsInComputerTask(HierarchicalZoneComputer computer)
        {
            // Serves zone computers; GetManageRoleAssignmentsInWindowsComputerTask adds the same
            // grants for Windows computers.
            Trace.Information("ManageRoleAssignmentsInComputerTask.GetDelegationTasks Begin...");
            Connection connection = computer.Zone.Cims.GetConnection();
            // Two containers are involved: the computer's roles container gets five grants and the
            // zone's store container gets two, 7 in all.
            DirectoryEntry dzRolesContainer = computer.GetDzRolesContainer();

            var task = new DelegationTask(connection);
            // Inherit-only create and delete with no class GUID: child containers below the roles
            // container receive it, but the roles container itself does not.
            IPermission permission = new Util.AD.Delegation.TaskBase.Permission(dzRolesContainer, (AccessMask.Object_Create | AccessMask.Object_Delete),
                AccessMode.Allow, (InheritFlags.ContainerInherit | InheritFlags.InheritOnly));
            task.AddPermission(permission);

            // Create and delete of MSDS_AZ_ROLE children are granted separately and without
            // InheritOnly, so they act on the roles container itself.
            permission = new Util.AD.Delegation.TaskBase.Permission(dzRolesContainer, AccessMask.Object_Create, AccessMode.Allow,
                InheritFlags.ContainerInherit, SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);
            permission = new Util.AD.Delegation.TaskBase.Permission(dzRolesContainer, AccessMask.Object_Delete, AccessMode.Allow,
                InheritFlags.ContainerInherit, SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);
            // Attribute GUID first, class GUID second: MSDS_AZ_APPLICATION_DATA and, in the next
            // grant, MSDS_TASKS_FOR_AZ_ROLE may be written only on MSDS_AZ_ROLE objects below the
            // container.
            permission = new Util.AD.Delegation.TaskBase.Permission(dzRolesContainer, AccessMask.Property_Write, AccessMode.Allow,
                (InheritFlags.ContainerInherit | InheritFlags.InheritOnly), SchemaGuids.MSDS_AZ_APPLICATION_DATA, SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);
            permission = new Util.AD.Delegation.TaskBase.Permission(dzRolesContainer, AccessMask.Property_Write, AccessMode.Allow,
                (InheritFlags.ContainerInherit | InheritFlags.InheritOnly), SchemaGuids.MSDS_TASKS_FOR_AZ_ROLE, SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);

            // computer.Zone is cast to Zone to reach GetDzStoreContainer; if it is another
            // implementation, the cast throws InvalidCastException after five grants have been
            // added but before the task is returned. The store then gets a write on
            // MSDS_AZ_APPLICATION_DATA and unrestricted create and delete, both ContainerInherit.
            DirectoryEntry zoneStoreContainer = ((Zone)computer.Zone).GetDzStoreContainer();
            //Add child root store
            permission = new Util.AD.Delegation.TaskBase.Permission(zoneStoreContainer, AccessMask.Property_Write, AccessMode.Allow,
                InheritFlags.ContainerInherit, SchemaGuids.MSDS_AZ_APPLICATION_DATA);
            task.AddPermission(permission);
            //New child Root store
            permission = new Util.AD.Delegation.TaskBase.Permission(zoneStoreContainer, (AccessMask.Object_Create | AccessMask.Object_Delete), AccessMode.Allow,
                InheritFlags.ContainerInherit);
            task.AddPermission(permission);
            Trace.Information("ManageRoleAssignmentsInComputerTask.GetDelegationTasks Complete.");

            return task;
        }

        /// <summary>
        /// Windows counterpart of GetRemoveComputerZoneTask. It applies the same mask and
        /// inheritance to the scope container, but the second target is the entry at the computer's
        /// ProfileADsPath. The attribute only silences the CA1305 analyzer rule and has no effect
        /// at run time.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1305")]
        public static ITask GetRemoveWindowsComputerTask(WindowsComputer computer)
        {
            Trace.Information("RemoveWindowsComputerTask.GetDelegationTasks Begin...");
            // As in the zone computer variant, the connection feeds both the task and the Cims
            // object whose credentials bind the profile entry.
            Connection connection = computer.Zone.Cims.GetConnection();
            var cims = new Cims(connection);
            DirectoryEntry dzScopeContainer = computer.GetDzScopeContainer();
            ITask task = new DelegationTask(connection);
            IPermission permission =
                new Util.AD.Delegation.TaskBase.Permission(dzScopeContainer,
                    (AccessMask.Object_Create | AccessMask.Object_Delete) | AccessMask.Standard_Delete | AccessMask.Object_Delete_Tree,
                    AccessMode.Allow, InheritFlags.ContainerInherit);
            task.AddPermission(permission);
            // The profile entry is bound with the Cims credentials and disposed at the end of the
            // block, after its grant has been added.
            using (DirectoryEntry windowsProfileEntry = DirectoryServices.GetDirectoryEntry(
                computer.ProfileADsPath, cims.UserName, cims.Password))
            {
                permission =
                    new Util.AD.Delegation.TaskBase.Permission(windowsProfileEntry,
                    (AccessMask.Object_Create | AccessMask.Object_Delete) | AccessMask.Standard_Delete | AccessMask.Object_Delete_Tree,
                        AccessMode.Allow, InheritFlags.ContainerInherit);
                task.AddPermission(permission);
            }
            Trace.Information("RemoveWindowsComputerTask.GetDelegationTasks Complete.");
            return task;
        }

        /// <summary>Get role assignments task for windows computer.</summary>
        public static ITask GetManageRoleAssignmentsInWindowsComputerTask(WindowsComputer computer)
        {
            // Adds the same 7 grants in the same order as GetManageRoleAssignmentsInComputerTask
            // and differs only in taking a WindowsComputer. Its Begin and Complete trace text is
            // the same as that method's.
            Trace.Information("ManageRoleAssignmentsInComputerTask.GetDelegationTasks Begin...");
            Connection connection = computer.Zone.Cims.GetConnection();
            DirectoryEntry dzRolesContainer = computer.GetDzRolesContainer();

            var task = new DelegationTask(connection);
            // Inherit-only, as in the zone computer variant, so only child containers of the roles
            // container receive this create and delete right.
            IPermission permission = new Util.AD.Delegation.TaskBase.Permission(dzRolesContainer, (AccessMask.Object_Create | AccessMask.Object_Delete),
                AccessMode.Allow, (InheritFlags.ContainerInherit | InheritFlags.InheritOnly));
            task.AddPermission(permission);

            permission = new Util.AD.Delegation.TaskBase.Permission(dzRolesContainer, AccessMask.Object_Create, AccessMode.Allow,
                InheritFlags.ContainerInherit, SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);
            permission = new Util.AD.Delegation.TaskBase.Permission(dzRolesContainer, AccessMask.Object_Delete, AccessMode.Allow,
                InheritFlags.ContainerInherit, SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);
            permission = new Util.AD.Delegation.TaskBase.Permission(dzRolesContainer, AccessMask.Property_Write, AccessMode.Allow,
                (InheritFlags.ContainerInherit | InheritFlags.InheritOnly), SchemaGuids.MSDS_AZ_APPLICATION_DATA, SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);
            permission = new Util.AD.Delegation.TaskBase.Permission(dzRolesContainer, AccessMask.Property_Write, AccessMode.Allow,
                (InheritFlags.ContainerInherit | InheritFlags.InheritOnly), SchemaGuids.MSDS_TASKS_FOR_AZ_ROLE, SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);

            // Same Zone cast as in the zone computer variant; it throws InvalidCastException if
            // computer.Zone is not a Zone.
            DirectoryEntry zoneStoreContainer = ((Zone)computer.Zone).GetDzStoreContainer();
            //Add child root store
            permission = new Util.AD.Delegation.TaskBase.Permission(zoneStoreContainer, AccessMask.Property_Write, AccessMode.Allow,
                InheritFlags.ContainerInherit, SchemaGuids.MSDS_AZ_APPLICATION_DATA);
            task.AddPermission(permission);
            //New child Root store
            permission = new Util.AD.Delegation.TaskBase.Permission(zoneStoreContainer, (AccessMask.Object_Create | AccessMask.Object_Delete), AccessMode.Allow,
                InheritFlags.ContainerInherit);
            task.AddPermission(permission);
            Trace.Information("ManageRoleAssignmentsInComputerTask.GetDelegationTasks Complete.");

            return task;
        }
    }
}
