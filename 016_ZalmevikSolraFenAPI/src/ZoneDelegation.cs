/*
 * Builds delegation tasks that describe which directory rights to grant over the parts of a zone,
 * without applying them. Each internal method takes a Zone, opens a DelegationTask on the zone's
 * connection, finds one or more of the zone's containers, and adds Permission entries (and
 * sometimes OwnerRightPermission entries) pairing a container with an access mask, an allow mode,
 * inheritance flags and up to two schema GUIDs; the filled task is returned to the caller. Local
 * users and local groups variants reuse the private builder for the ordinary container and then
 * add one description-write permission. Builders for features only hierarchical zones have return
 * null for other zones, and the NIS builders first find or create the NisMaps container through
 * GetStoreDirectoryEntry, so they can write to the directory. The class holds no mutable state,
 * only constants.
 */
using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.Interface;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.AD.Delegation;
using DALRIVIK = Zalmevik.SolraFen;
using Permission = Zalmevik.SolraFen.Util.AD.Delegation.TaskBase.Permission;
using OwnerRightPermission = Zalmevik.SolraFen.Util.AD.Delegation.TaskBase.OwnerRightPermission;
using SchemaGuids = Zalmevik.SolraFen.Util.AD.DirectoryServices.SchemaGuids;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Marks the class as not CLS-compliant, so the compiler does not check its public surface
    /// against the Common Language Specification.
    /// </summary>
    [CLSCompliant(false)]
    public static class ZoneDelegation
    {
        #region private fields
        /// <summary>
        /// Object-type GUID used by GetEnforceRolesAndRightsTask as the target of its Object_List
        /// grant on the zone entry. Nothing else in this class reads it.
        /// </summary>
        private static readonly Guid AZ_ADMIN_MANAGER_GUID = new Guid("cfee1051-5f28-4bae-a863-5d0cc18a8ed1");
        /// <summary>
        /// LDAP attribute names and the value matched by the NIS store search. SCHEMA_CLASS is used
        /// three times: as the objectCategory value, as the objectClass value, and as the class of
        /// the child created when no match is found. Changing it changes both the search and the
        /// creation, so the two stay in step.
        /// </summary>
        private const string ATTRIBUTE_SCHEMA = "objectCategory";
        private const string ATTRIBUTE_SCHEMA_CLASS = "objectClass";
        private const string ATTRIBUTE_NAME = "CN";
        private const string SCHEMA_CLASS = "container";
        /// <summary>
        /// Common name of the NIS map store container. The same constant feeds the search filter
        /// and the name of a newly created child, so a store created here is found by the next
        /// search.
        /// </summary>
        private const string CONTAINER_NAME = "NisMaps";
        #endregion

        #region private methods
        /// <summary>
        /// Returns the NisMaps container directly under the zone, creating and committing it if the
        /// search finds none. This is a side effect of calling any NIS delegation builder. Every
        /// path either assigns the result or throws ApplicationException, so a return value is
        /// never null. The errors are: zone not found (one specific COM error from the search),
        /// domain controller read-only, or a failed create. The searcher is disposed here; the
        /// returned DirectoryEntry is handed to the caller.
        /// </summary>
        private static DirectoryEntry GetStoreDirectoryEntry(Zone zoneObj)
        {
            DirectoryEntry de = null;
            // The zone's own entry plays three roles: search root, parent for the new container,
            // and source of the canonical path used in every error message.
            DirectoryEntry zoneDe = zoneObj.GetDirectoryEntry();
            using (DirectorySearcherEx container = new DirectorySearcherEx(zoneDe))
            {
                // All three clauses must match: the common name equals CONTAINER_NAME, and both
                // objectCategory and objectClass equal SCHEMA_CLASS. A child named NisMaps of some
                // other class does not match, and the code then goes on to create a container with
                // the same name.
                container.SearchFilter = SearchFilter.And(new ISearchFilter[]{
                                    SearchFilter.EqualityMatch(ATTRIBUTE_NAME, CONTAINER_NAME),
                                    SearchFilter.EqualityMatch(ATTRIBUTE_SCHEMA, SCHEMA_CLASS),
                                    SearchFilter.EqualityMatch(ATTRIBUTE_SCHEMA_CLASS, SCHEMA_CLASS),
                                });
                // Only whether an entry exists matters, because the result is only turned into a
                // DirectoryEntry. So attribute values are not requested.
                container.PropertyNamesOnly = true;
                // OneLevel looks only at direct children of the zone entry. A NisMaps container
                // deeper in the tree is not found, and one is created directly under the zone.
                container.SearchScope = SearchScope.OneLevel;
                // Stays null when FindOne finds no match. The second try block reads that null as
                // the signal to create the container.
                SearchResult sr = null;
                try
                {
                    // A search failure surfaces here as COMException, and it is logged before any
                    // translation.
                    sr = container.FindOne();
                }
                catch (COMException ex)
                {
                    Zalmevik.SolraFen.Util.Trace.Error("Failed to locate NIS map store", ex);
                    // Only this one HRESULT, whose hex form is noted beside it, becomes an
                    // ApplicationException naming the zone by canonical path, with the COM error
                    // kept as inner exception. Every other COM error is rethrown with a bare
                    // throw, which keeps the original stack trace.
                    if (ex.ErrorCode == -2147016656)//0x80072030
                    {
                        string zonePath = DirectoryServices.GetCanonicalNameFromLdapPath(zoneDe.Path);
                        throw new ApplicationException(string.Format("Cannot find zone '{0}' on the server.", zonePath), ex);
                    }
                    throw;
                }

                // This block covers both using an existing store and creating a new one. Its catch
                // clauses therefore turn any directory or access failure in either branch into the
                // same access-rights message.
                try
                {
                    if (sr != null)
                    {
                        // Existing store: the search result is converted into a bindable entry and
                        // returned as is.
                        de = sr.GetDirectoryEntry();
                    }
                    else
                    {
                        // Before creating, the code resolves the server the zone entry is bound to
                        // and asks whether it is a read-only domain controller, using the zone's
                        // stored user name and password. A write there could not succeed.
                        string host = DirectoryServices.GetServer(zoneDe);
                        if (DirectoryServices.IsDcReadonly(host, zoneObj.Cims.UserName, zoneObj.Cims.Password))
                        {
                            string zonePath = DirectoryServices.GetCanonicalNameFromLdapPath(zoneDe.Path);
                            // This ApplicationException does not derive from any of the three
                            // caught types, so it leaves the method unchanged rather than being
                            // rewrapped as an access-rights error.
                            throw new ApplicationException(string.Format("Cannot create NIS map container in zone '{0}'. Domain controller {1} is read-only.", zonePath, host));
                        }

                        // Children.Add only stages the new object under the zone entry. Nothing
                        // exists on the server until CommitChanges below runs; without that call
                        // the returned entry would point at an object that was never written.
                        de = zoneDe.Children.Add(DirectoryServices.GetCNFromName(CONTAINER_NAME), SCHEMA_CLASS);
                        DirectoryEntryEx.CommitChanges(de);
                    }
                }
                catch (DirectoryServicesCOMException ex)
                {
                    string zonePath = DirectoryServices.GetCanonicalNameFromLdapPath(zoneDe.Path);
                    Zalmevik.SolraFen.Util.Trace.Error(string.Format("Insufficient access rights to create NIS map container in zone {0}.", zonePath), ex);
                    throw new ApplicationException(string.Format("Insufficient access rights to create NIS map container in zone {0}.", zonePath), ex);
                }
                catch (COMException ex)
                {
                    string zonePath = DirectoryServices.GetCanonicalNameFromLdapPath(zoneDe.Path);
                    Zalmevik.SolraFen.Util.Trace.Error(string.Format("Insufficient access rights to create NIS map container in zone {0}.", zonePath), ex);
                    throw new ApplicationException(string.Format("Insufficient access rights to create NIS map container in zone {0}.", zonePath), ex);
                }
                catch (UnauthorizedAccessException ex)
                {
                    string zonePath = DirectoryServices.GetCanonicalNameFromLdapPath(zoneDe.Path);
                    Zalmevik.SolraFen.Util.Trace.Error(string.Format("Insufficient access rights to create NIS map container in zone {0}.", zonePath), ex);
                    throw new ApplicationException(string.Format("Insufficient access rights to create NIS map container in zone {0}.", zonePath), ex);
                }
            }
            // Non-null whenever control gets here: either the found entry or the newly committed
            // one.
            return de;
        }
        #endregion

        #region internal methods
        /// <summary>
        /// Shared builder for the add tasks of users, local users, groups and local groups. It
        /// grants two non-inherited rights on the given container: create children of the service
        /// connection point class, and read plus list the container's contents.
        /// GetJoinComputersTask builds the same pair inline for the computers container.
        /// </summary>
        private static ITask GetCreateScpTask(Zone zone, DirectoryEntry container)
        {
            // Every task is bound to the connection from the zone's Cims, so it targets the same
            // directory session that resolved the containers.
            ITask task = new DelegationTask(zone.Cims.GetConnection());

            // With a single GUID and Object_Create, the right covers only creating child objects
            // of the SERVICE_CONNECTION_POINT class, not children of other classes.
            Permission permission = new Permission(
                container,
                AccessMask.Object_Create,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(permission);

            // No GUID, so read and list apply to the container as a whole. InheritFlags.None keeps
            // both rights on the container itself.
            permission = new Permission(
                container,
                AccessMask.Generic_Read | AccessMask.Object_List,
                AccessMode.Allow,
                InheritFlags.None);
            task.AddPermission(permission);

            return task;
        }
        #region users

        /// <summary>
        /// Add-users task: just the shared SCP-creation grant on the zone's users container.
        /// </summary>
        internal static ITask GetAddUsersTask(Zone zone)
        {
            DirectoryEntry usersEntry = zone.GetUsersContainer();
            return GetCreateScpTask(zone, usersEntry);
        }

        /// <summary>
        /// Same as the add-users task, but on the local users container. It also grants, without
        /// inheritance, the right to write the container's own description attribute. That extra
        /// grant is the only difference between the local and ordinary variants here and in the
        /// modify and remove builders below.
        /// </summary>
        internal static ITask GetAddLocalUsersTask(Zone zone)
        {
            DirectoryEntry localUsersEntry = zone.GetLocalUsersContainer();
            ITask task = GetCreateScpTask(zone, localUsersEntry);
            // InheritFlags.None: the description right covers the local users container itself,
            // not the objects inside it.
            Permission descriptionPermission = new Permission(
                localUsersEntry,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.DESCRITPION
                );
            task.AddPermission(descriptionPermission);
            return task;

        }
        #endregion
        #region groups

        /// <summary>
        /// Add-groups task: the shared SCP-creation grant on the zone's groups container.
        /// </summary>
        internal static ITask GetAddGroupsTask(Zone zone)
        {
            DirectoryEntry groupsEntry = zone.GetGroupsContainer();
            return GetCreateScpTask(zone, groupsEntry);
        }

        /// <summary>
        /// Local groups counterpart of GetAddLocalUsersTask: the shared SCP grants plus a
        /// non-inherited description write on the local groups container.
        /// </summary>
        internal static ITask GetAddLocalGroupsTask(Zone zone)
        {
            DirectoryEntry localGroupsEntry = zone.GetLocalGroupsContainer();
            ITask task = GetCreateScpTask(zone, localGroupsEntry);
            Permission descriptionPermission = new Permission(
                    localGroupsEntry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.None,
                    SchemaGuids.DESCRITPION
                    );
            task.AddPermission(descriptionPermission);
            return task;

        }
        #endregion
        #region ComputerRoles

        /// <summary>
        /// Only hierarchical zones get a task here. For any other zone the initial null is returned
        /// unchanged, so callers must handle null. The three grants touch two containers: read and
        /// list of MSDS_AZ_SCOPE objects, plus unrestricted child creation, on the application
        /// container; and write of the application data attribute on the store container.
        /// </summary>
        internal static ITask GetAddComputerRolesTask(Zone zone)
        {
            ITask task = null;
            // The check comes before any container lookup, so a non-hierarchical zone causes no
            // connection or directory calls at all.
            if (zone.IsHierarchical)
            {
                Connection connection = zone.Cims.GetConnection();
                DirectoryEntry appEntry = zone.GetDzApplicationContainer();
                DirectoryEntry storeEntry = zone.GetDzStoreContainer();
                task = new DelegationTask(connection);


                // The GUID limits read and list to objects of the MSDS_AZ_SCOPE class under the
                // application container.
                Permission permission = new Permission(
                    appEntry,
                    AccessMask.Generic_Read | AccessMask.Object_List,
                    AccessMode.Allow,
                    InheritFlags.None,
                    SchemaGuids.MSDS_AZ_SCOPE);
                task.AddPermission(permission);

                // No GUID on this Object_Create, so children of any class may be created in the
                // application container, not only scopes.
                permission = new Permission(
                    appEntry,
                    AccessMask.Object_Create,
                    AccessMode.Allow,
                    InheritFlags.None);
                task.AddPermission(permission);

                // This grant targets the store container, not the application container. It lets
                // the delegate update that one attribute on the store itself.
                permission = new Permission(
                    storeEntry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.None,
                    SchemaGuids.MSDS_AZ_APPLICATION_DATA);
                task.AddPermission(permission);
            }
            return task;
        }

        #endregion
        #region modify zone

        /// <summary>
        /// Grants rights on the zone entry itself, never on its children: write of description,
        /// name and cn, then delete, read, write and change-permissions on the whole object. Every
        /// grant uses InheritFlags.None, so no grant reaches objects inside the zone.
        /// </summary>
        internal static ITask GetModifyZoneTask(Zone zone)
        {
            Connection connection = zone.Cims.GetConnection();
            DirectoryEntry zoneEntry = zone.GetDirectoryEntry();

            ITask task = new DelegationTask(connection);

            // The variable name is reused for the name and cn grants below. Each new Permission is
            // added before the variable is overwritten, so all three reach the task.
            Permission modifyDescription = new Permission(
            zoneEntry,
            AccessMask.Property_Write,
            AccessMode.Allow,
            InheritFlags.None,
            SchemaGuids.DESCRITPION);
            task.AddPermission(modifyDescription);

            modifyDescription = new Permission(
                zoneEntry,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.NAME);
            task.AddPermission(modifyDescription);

            modifyDescription = new Permission(
                zoneEntry,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.CN);
            task.AddPermission(modifyDescription);

            // One combined mask is added on top of the three single-attribute grants. Standard_Dac
            // lets the delegate change the zone's access list, and Property_Write without a GUID
            // covers every attribute.
            Permission modifyGroup = new Permission(
                zoneEntry,
                AccessMask.Standard_Delete | AccessMask.Property_Read | AccessMask.Property_Write | AccessMask.Standard_Dac,
                AccessMode.Allow,
                InheritFlags.None);
            task.AddPermission(modifyGroup);
            return task;
        }

        #endregion
        #region modify users

        /// <summary>
        /// Modifies the users task.
        /// </summary>
        /// <param name="zone">The zone.</param>
        /// <returns>ITask</returns>
        /// <param name="usersEntry">The users entry.</param>
        private static ITask GetModifyUsersTask(Zone zone, DirectoryEntry usersEntry)
        {
            // Shared builder for the modify tasks of ordinary and local users. It grants rights
            // that reach objects inside the given container, then adds POSIX attribute writes only
            // for the three DALRIVIK RFC 2307 schema values.
            ITask task = new DelegationTask(zone.Cims.GetConnection());

            // ContainerInherit carries delete, read, write and change-permissions down to the
            // objects inside the users container, not just the container itself.
            Permission deletePermision = new Permission(
                usersEntry,
                AccessMask.Standard_Delete | AccessMask.Property_Read | AccessMask.Property_Write | AccessMask.Standard_Dac,
                AccessMode.Allow,
                InheritFlags.ContainerInherit);
            task.AddPermission(deletePermision);

            // In the two-GUID form used throughout this file, the first GUID is an attribute and
            // the second a class. Here the delegate may write the name attribute on inheriting
            // objects of the service connection point class.
            Permission modifyScp = new Permission(
                usersEntry,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.NAME,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(modifyScp);
            // The same pattern for cn, then for keywords: three separate grants, one attribute
            // each, all limited to service connection point objects.
            modifyScp = new Permission(
                usersEntry,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.CN,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(modifyScp);
            modifyScp = new Permission(
                usersEntry,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.KEYWORDS,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(modifyScp);

            // This switch only writes trace lines naming the schema; it adds no permission. Schema
            // values without a case, such as DALRIVIK_RFC_2307_3, log nothing here.
            switch (zone.Schema)
            {
                case ZoneSchema.DALRIVIK_RFC_2307:
                    Trace.Information("ModifyUsersTask.GetDelegationTasks ZoneSchema is 2307");
                    break;
                case ZoneSchema.DALRIVIK_RFC_2307_2:
                    Trace.Information("ModifyUsersTask.GetDelegationTasks ZoneSchema is 2307_2");
                    break;
                case ZoneSchema.SFU_3_0:
                    Trace.Information("ModifyUsersTask.GetDelegationTasks ZoneSchema is SFU_3_0");
                    break;
                case ZoneSchema.Dynamic_Schema_1_0:
                    Trace.Information("ModifyUsersTask.GetDelegationTasks ZoneSchema is Dynamic_Schema_1_0");
                    break;
                case ZoneSchema.Dynamic_Schema_2_0:
                    Trace.Information("ModifyUsersTask.GetDelegationTasks ZoneSchema is Dynamic_Schema_2_0");
                    break;
                case ZoneSchema.Dynamic_Schema_3_0:
                    Trace.Information("ModifyUsersTask.GetDelegationTasks ZoneSchema is Dynamic_Schema_3_0");
                    break;
                case ZoneSchema.Unknown:
                    Trace.Information("ModifyUsersTask.GetDelegationTasks ZoneSchema is Unknown");
                    break;
            }
            // The POSIX grants depend only on this test. For example, a zone with SFU_3_0 or
            // Dynamic_Schema_2_0 gets just the first four permissions. A zone with
            // DALRIVIK_RFC_2307_3 gets those four plus the six below, ten in all.
            if(zone.Schema == ZoneSchema.DALRIVIK_RFC_2307 || zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_2
                || zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                // modify extended POSIX attributes
                Trace.Information("ModifyUsersTask.GetDelegationTasks setting extended permissions");
                // Each of the six grants allows one Unix attribute (uid, uidNumber, gidNumber,
                // login shell, gecos, home directory) to be written. Each is limited to inheriting
                // objects of the POSIX_ACCOUNT class.
                modifyScp = new Permission(
                    usersEntry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.UID,
                    SchemaGuids.POSIX_ACCOUNT);
                task.AddPermission(modifyScp);
                modifyScp = new Permission(
                    usersEntry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.UID_NUMBER,
                    SchemaGuids.POSIX_ACCOUNT);
                task.AddPermission(modifyScp);
                modifyScp = new Permission(
                    usersEntry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.GID_NUMBER,
                    SchemaGuids.POSIX_ACCOUNT);
                task.AddPermission(modifyScp);
                modifyScp = new Permission(
                    usersEntry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.LOGIN_SHELL,
                    SchemaGuids.POSIX_ACCOUNT);
                task.AddPermission(modifyScp);
                modifyScp = new Permission(
                    usersEntry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.GECOS,
                    SchemaGuids.POSIX_ACCOUNT);
                task.AddPermission(modifyScp);
                modifyScp = new Permission(
                    usersEntry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.UNIX_HOME_DIRECTORY,
                    SchemaGuids.POSIX_ACCOUNT);
                task.AddPermission(modifyScp);
            }
            return task;
        }

        /// <summary>
        /// Modify task for the zone's ordinary users container, built entirely by the private
        /// overload.
        /// </summary>
        internal static ITask GetModifyUsersTask(Zone zone)
        {
            DirectoryEntry usersEntry = zone.GetUsersContainer();
            return GetModifyUsersTask(zone, usersEntry);
        }
        /// <summary>
        /// Local users modify task: the shared modify grants on the local users container plus one
        /// non-inherited description write on that container.
        /// </summary>
        internal static ITask GetModifyLocalUsersTask(Zone zone)
        {
            DirectoryEntry localUsersEntry = zone.GetLocalUsersContainer();
            ITask task = GetModifyUsersTask(zone, localUsersEntry);
            Permission descriptionPermission = new Permission(
                                    localUsersEntry,
                                    AccessMask.Property_Write,
                                    AccessMode.Allow,
                                    InheritFlags.None,
                                    SchemaGuids.DESCRITPION
                                    );
            task.AddPermission(descriptionPermission);
            return task;
        }
        #endregion
        #region modify groups


        /// <summary>
        /// Modifies the groups task.
        /// </summary>
        /// <param name="zone">The zone.</param>
        /// <returns>ITask</returns>
        /// <param name="groupsEntry">The groups entry.</param>
        private static ITask GetModifyGroupsTask(Zone zone, DirectoryEntry groupsEntry)
        {
            // Group counterpart of the users modify builder. It makes the same inherited combined
            // grant and the same three SCP attribute writes. For the RFC 2307 schemas it adds one
            // more grant, gidNumber on POSIX_GROUP objects, instead of the six account attributes.
            ITask task = new DelegationTask(zone.Cims.GetConnection());

            // Inherited by objects in the groups container, so the delegate can delete and
            // re-permission group objects as well as change their attributes.
            Permission deletePermision = new Permission(
                groupsEntry,
                AccessMask.Standard_Delete | AccessMask.Property_Read | AccessMask.Property_Write | AccessMask.Standard_Dac,
                AccessMode.Allow,
                InheritFlags.ContainerInherit);
            task.AddPermission(deletePermision);

            Permission modifyScp = new Permission(
                groupsEntry,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.NAME,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(modifyScp);
            modifyScp = new Permission(
                groupsEntry,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.CN,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(modifyScp);
            modifyScp = new Permission(
                groupsEntry,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.KEYWORDS,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(modifyScp);


            // The schema test matches the users builder, but there is no trace output. For RFC
            // 2307 zones the task ends with five permissions; for other zones, four.
            if(zone.Schema == ZoneSchema.DALRIVIK_RFC_2307 || zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_2
                || zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                // modify extended POSIX attributes
                modifyScp = new Permission(
                    groupsEntry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.GID_NUMBER,
                    SchemaGuids.POSIX_GROUP);
                task.AddPermission(modifyScp);
            }
            return task;
        }

        /// <summary>
        /// Modify task for the ordinary groups container, built by the private overload.
        /// </summary>
        internal static ITask GetModifyGroupsTask(Zone zone)
        {
            DirectoryEntry groupsEntry = zone.GetGroupsContainer();
            return GetModifyGroupsTask(zone, groupsEntry);
        }

        /// <summary>
        /// Local groups modify task: shared group grants plus a non-inherited description write on
        /// the local groups container.
        /// </summary>
        internal static ITask GetModifyLocalGroupsTask(Zone zone)
        {
            DirectoryEntry localGroupsEntry = zone.GetLocalGroupsContainer();
            ITask task = GetModifyGroupsTask(zone, localGroupsEntry);
            Permission descriptionPermission = new Permission(
                    localGroupsEntry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.None,
                    SchemaGuids.DESCRITPION
                    );
            task.AddPermission(descriptionPermission);
            return task;
        }
        #endregion
        #region modify computers

        /// <summary>
        /// Grants on the computers container that reach the objects inside it. The combined delete,
        /// read, write and permission mask is inherited, followed by writes of keywords, display
        /// name, cn and name on service connection point objects. Hierarchical zones get a further
        /// description write.
        /// </summary>
        internal static ITask GetModifyComputersTask(Zone zone)
        {
            Connection connection = zone.Cims.GetConnection();
            DirectoryEntry computersEntry = zone.GetComputersContainer();

            ITask task = new DelegationTask(connection);

            Permission deletePermision = new Permission(
                computersEntry,
                AccessMask.Standard_Delete | AccessMask.Property_Read | AccessMask.Property_Write | AccessMask.Standard_Dac,
                AccessMode.Allow,
                InheritFlags.ContainerInherit);
            task.AddPermission(deletePermision);

            Permission modifyScp = new Permission(
                computersEntry,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.KEYWORDS,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(modifyScp);

            modifyScp = new Permission(
                computersEntry,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.DISPLAY_NAME,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(modifyScp);
            modifyScp = new Permission(
                computersEntry,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.CN,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(modifyScp);
            modifyScp = new Permission(
                computersEntry,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.NAME,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(modifyScp);
            // Only hierarchical zones get this grant. It applies to objects of the container class
            // under the computers container rather than to service connection points.
            if (zone.IsHierarchical)
            {
                modifyScp = new Permission(
                    computersEntry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.DESCRITPION,
                    SchemaGuids.CONTAINER_CLASS);
                task.AddPermission(modifyScp);
            }
            return task;
        }

        /// <summary>
        /// Hierarchical zones only; any other zone gets null. The inherited combined mask on the
        /// application container is followed by writes of application data, scope name and
        /// description, each limited to MSDS_AZ_SCOPE objects.
        /// </summary>
        internal static ITask GetModifyComputerRolesTask(Zone zone)
        {
            if (zone.IsHierarchical == false)
            {
                return null;
            }
            Connection connection = zone.Cims.GetConnection();
            DirectoryEntry appEntry = zone.GetDzApplicationContainer();
            ITask task = new DelegationTask(connection);

            // ContainerInherit means the delete, read, write and permission rights reach the scope
            // objects under the application container as well as the container.
            Permission deletePermision = new Permission(
                appEntry,
                AccessMask.Standard_Delete | AccessMask.Property_Read | AccessMask.Property_Write | AccessMask.Standard_Dac,
                AccessMode.Allow,
                InheritFlags.ContainerInherit);
            task.AddPermission(deletePermision);

            Permission modifyScp = new Permission(
                appEntry,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.MSDS_AZ_APPLICATION_DATA,
                SchemaGuids.MSDS_AZ_SCOPE);
            task.AddPermission(modifyScp);

            modifyScp = new Permission(
                appEntry,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.MSDS_AZ_SCOPE_NAME,
                SchemaGuids.MSDS_AZ_SCOPE);
            task.AddPermission(modifyScp);

            modifyScp = new Permission(
                appEntry,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.DESCRITPION,
                SchemaGuids.MSDS_AZ_SCOPE);
            task.AddPermission(modifyScp);
            return task;

        }
        #endregion

        #region remove users/groups/computers
        /// <summary>
        /// Shared builder for removing users, local users, groups and local groups. It grants two
        /// non-inherited rights on the container: Standard_Delete tied to the SCP class GUID, and
        /// delete-child plus delete without a GUID. GetRemoveComputersTask repeats the same pair
        /// inline.
        /// </summary>
        private static ITask GetRemoveScpTask(Zone zone, DirectoryEntry container)
        {
            ITask task = new DelegationTask(zone.Cims.GetConnection());

            Permission removeScp = new Permission(
                container,
                AccessMask.Standard_Delete,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(removeScp);

            // No GUID, so the delete-child right on the container is not limited to one child
            // class.
            Permission removeChild = new Permission(
                container,
                AccessMask.Object_Delete | AccessMask.Standard_Delete,
                AccessMode.Allow,
                InheritFlags.None);
            task.AddPermission(removeChild);

            return task;


        }

        /// <summary>
        /// Remove task for the ordinary users container.
        /// </summary>
        internal static ITask GetRemoveUsersTask(Zone zone)
        {
            DirectoryEntry usersEntry = zone.GetUsersContainer();
            return GetRemoveScpTask(zone, usersEntry);
       }
        /// <summary>
        /// Local users remove task: the shared removal rights plus a non-inherited description
        /// write on the local users container.
        /// </summary>
        internal static ITask GetRemoveLocalUsersTask(Zone zone)
        {
            DirectoryEntry localUsersEntry = zone.GetLocalUsersContainer();
            ITask task = GetRemoveScpTask(zone, localUsersEntry);
            Permission descriptionPermission = new Permission(
                                    localUsersEntry,
                                    AccessMask.Property_Write,
                                    AccessMode.Allow,
                                    InheritFlags.None,
                                    SchemaGuids.DESCRITPION
                                    );
            task.AddPermission(descriptionPermission);
            return task;
        }
        /// <summary>
        /// Remove task for the ordinary groups container.
        /// </summary>
        internal static ITask GetRemoveGroupsTask(Zone zone)
        {
            DirectoryEntry groupsEntry = zone.GetGroupsContainer();
            return GetRemoveScpTask(zone, groupsEntry);
        }

        /// <summary>
        /// Local groups remove task: the shared removal rights plus a non-inherited description
        /// write on the local groups container.
        /// </summary>
        internal static ITask GetRemoveLocalGroupsTask(Zone zone)
        {
            DirectoryEntry localGroupsEntry = zone.GetLocalGroupsContainer();
            ITask task = GetRemoveScpTask(zone, localGroupsEntry);
            Permission descriptionPermission = new Permission(
                                    localGroupsEntry,
                                    AccessMask.Property_Write,
                                    AccessMode.Allow,
                                    InheritFlags.None,
                                    SchemaGuids.DESCRITPION
                                    );
            task.AddPermission(descriptionPermission);
            return task;
        }

        /// <summary>
        /// Builds, on the computers container, the same two permissions that GetRemoveScpTask
        /// builds for a container passed in.
        /// </summary>
        internal static ITask GetRemoveComputersTask(Zone zone)
        {
            Connection connection = zone.Cims.GetConnection();
            DirectoryEntry computersEntry = zone.GetComputersContainer();

            ITask task = new DelegationTask(connection);

            Permission removeScp = new Permission(
                computersEntry,
                AccessMask.Standard_Delete,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(removeScp);

            Permission removeChild = new Permission(
                computersEntry,
                AccessMask.Object_Delete | AccessMask.Standard_Delete,
                AccessMode.Allow,
                InheritFlags.None);
            task.AddPermission(removeChild);
            return task;
        }

        /// <summary>
        /// A single non-inherited grant on the zone entry: read, delete-child and delete.
        /// </summary>
        internal static ITask GetDeleteZonesTask(Zone zone)
        {
            Connection connection = zone.Cims.GetConnection();
            DirectoryEntry deleteEntry = zone.GetDirectoryEntry();

            ITask task = new DelegationTask(connection);

            Permission removeTree = new Permission(
                deleteEntry,
                AccessMask.Generic_Read | AccessMask.Object_Delete | AccessMask.Standard_Delete,
                AccessMode.Allow,
                InheritFlags.None);

            task.AddPermission(removeTree);

            return task;
        }
        #endregion remove users/groups/computers
        #region join and import

        /// <summary>
        /// Same two grants as GetCreateScpTask, applied to the computers container: create service
        /// connection point children, and read plus list the container.
        /// </summary>
        internal static ITask GetJoinComputersTask(Zone zone)
        {
            Connection connection = zone.Cims.GetConnection();
            DirectoryEntry computersEntry = zone.GetComputersContainer();

            ITask task = new DelegationTask(connection);

            Permission joinMachinePermision = new Permission(
                computersEntry,
                AccessMask.Object_Create,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(joinMachinePermision);

            Permission joinContainerPermision = new Permission(
                computersEntry,
                AccessMask.Generic_Read | AccessMask.Object_List,
                AccessMode.Allow,
                InheritFlags.None);
            task.AddPermission(joinContainerPermision);

            return task;
        }

        /// <summary>
        /// Builds the same permission block for both the users and the groups container, then adds
        /// POSIX grants for RFC 2307 zones. Example count: the loop adds 7 permissions per
        /// container, 14 in total. An RFC 2307 zone adds 6 account grants on users and 1 group
        /// grant on groups, for 21; other schemas stay at 14.
        /// </summary>
        internal static ITask GetImportTask(Zone zone)
        {
            Connection connection = zone.Cims.GetConnection();
            DirectoryEntry usersEntry = zone.GetUsersContainer();
            DirectoryEntry groupsEntry = zone.GetGroupsContainer();

            ITask task = new DelegationTask(connection);

            // A two-element array lets one loop body serve both containers. Each iteration creates
            // new Permission objects bound to the entry for that iteration.
            foreach (DirectoryEntry entry in new DirectoryEntry[] {usersEntry, groupsEntry})
            {

                // The inherited combined mask on each container, as in the modify builders.
                Permission permission = new Permission(
                    entry,
                    AccessMask.Standard_Delete | AccessMask.Property_Read | AccessMask.Property_Write | AccessMask.Standard_Dac,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit);
                task.AddPermission(permission);
                // Child creation is not inherited: it applies only on the container itself and
                // only for the SCP class. The attribute writes that follow are inherited.
                permission = new Permission(
                    entry,
                    AccessMask.Object_Create,
                    AccessMode.Allow,
                    InheritFlags.None,
                    SchemaGuids.SERVICE_CONNECTION_POINT);
                task.AddPermission(permission);
                permission = new Permission(
                    entry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.KEYWORDS,
                    SchemaGuids.SERVICE_CONNECTION_POINT);
                task.AddPermission(permission);
                permission = new Permission(
                    entry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.CN,
                    SchemaGuids.SERVICE_CONNECTION_POINT);
                task.AddPermission(permission);
                permission = new Permission(
                    entry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.NAME,
                    SchemaGuids.SERVICE_CONNECTION_POINT);
                task.AddPermission(permission);
                permission = new Permission(
                    entry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.DISPLAY_NAME,
                    SchemaGuids.SERVICE_CONNECTION_POINT);
                task.AddPermission(permission);
                // Only the import task gets the managed-by write. Like the other attribute grants
                // in the loop, it is limited to service connection point objects.
                permission = new Permission(
                    entry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.MANAGED_BY,
                    SchemaGuids.SERVICE_CONNECTION_POINT);
                task.AddPermission(permission);
            }
            // Uses the same three-schema test as the modify builders, and writes the same trace
            // text as the users modify builder.
            if (zone.Schema == ZoneSchema.DALRIVIK_RFC_2307 || zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_2
                || zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                // modify extended POSIX attributes
                Trace.Information("ModifyUsersTask.GetDelegationTasks setting extended permissions");
                // Account attributes go only to the users container, captured before the loop.
                Permission permission = new Permission(
                    usersEntry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.UID,
                    SchemaGuids.POSIX_ACCOUNT);
                task.AddPermission(permission);
                permission = new Permission(
                    usersEntry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.UID_NUMBER,
                    SchemaGuids.POSIX_ACCOUNT);
                task.AddPermission(permission);
                permission = new Permission(
                    usersEntry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.GID_NUMBER,
                    SchemaGuids.POSIX_ACCOUNT);
                task.AddPermission(permission);
                permission = new Permission(
                    usersEntry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.LOGIN_SHELL,
                    SchemaGuids.POSIX_ACCOUNT);
                task.AddPermission(permission);
                permission = new Permission(
                    usersEntry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.GECOS,
                    SchemaGuids.POSIX_ACCOUNT);
                task.AddPermission(permission);
                permission = new Permission(
                    usersEntry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.UNIX_HOME_DIRECTORY,
                    SchemaGuids.POSIX_ACCOUNT);
                task.AddPermission(permission);

                // The single POSIX group grant goes only to the groups container.
                permission = new Permission(
                    groupsEntry,
                    AccessMask.Property_Write,
                    AccessMode.Allow,
                    InheritFlags.ContainerInherit,
                    SchemaGuids.GID_NUMBER,
                    SchemaGuids.POSIX_GROUP);
                task.AddPermission(permission);
            }
            return task;
        }
        #endregion
        #region NIS

        /// <summary>
        /// Targets the zone's NIS servers group, not a container. If the group is missing, the code
        /// first tries to create it.
        /// </summary>
        internal static ITask GetComputersAsNisServersTask(Zone zone)
        {
            Connection connection = zone.Cims.GetConnection();
            DirectoryEntry groupNisServers = zone.GetNisServersGroup();

            // A null from GetNisServersGroup means the group does not exist yet. Creating it is a
            // directory write that happens while the task is being built.
            if (groupNisServers == null)
            {
                try
                {
                    // Only UnauthorizedAccessException is caught. Any other failure from the
                    // create call leaves the method unchanged.
                    groupNisServers = zone.CreateNisServersGroup();
                }
                catch (UnauthorizedAccessException ex)
                {
                    // The access error is logged at warning level with the original exception. The
                    // caller receives a LoadTaskException that carries the zone's ADsPath and a
                    // message naming the zone's full name.
                    Zalmevik.SolraFen.Util.Trace.Warning("Access denied when NIS Server delegation creating NIS Servers group.", ex);
                    string msg = string.Format("Failed to locate zone_nis_servers group in zone {0}.", zone.FullName);
                    throw new LoadTaskException(zone.ADsPath, msg);
                }
            }

            ITask task = new DelegationTask(connection);

            // Non-inherited rights on the group object itself: delete, read, write and change
            // permissions.
            Permission permision = new Permission(
                groupNisServers,
                AccessMask.Standard_Delete | AccessMask.Property_Read | AccessMask.Property_Write | AccessMask.Standard_Dac,
                AccessMode.Allow,
                InheritFlags.None);
            task.AddPermission(permision);

            // A separate write right on the member attribute of the group, with no inheritance.
            permision = new Permission(
                groupNisServers,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.MEMBER);
            task.AddPermission(permision);

            return task;
        }
        #endregion
        #region manage zone roles

        /// <summary>
        /// Gets the enforce roles and rights task.
        /// </summary>
        /// <param name="zone">The zone.</param>
        /// <returns>
        /// The ITask
        /// </returns>
        internal static ITask GetEnforceRolesAndRightsTask(Zone zone)
        {
            // Two grants on the zone entry, both not inherited: change permissions on the zone
            // itself, and list access tied to the AZ_ADMIN_MANAGER_GUID object type.
            Connection connection = zone.Cims.GetConnection();
            DirectoryEntry zoneEntry = zone.GetDirectoryEntry();

            ITask task = new DelegationTask(connection);

            // Standard_Dac alone allows changing the zone entry's access list, not its attributes.
            Permission permission = new Permission(
                zoneEntry,
                AccessMask.Standard_Dac,
                AccessMode.Allow,
                InheritFlags.None);
            task.AddPermission(permission);

            permission = new Permission(
                zoneEntry,
                AccessMask.Object_List,
                AccessMode.Allow,
                InheritFlags.None,
                AZ_ADMIN_MANAGER_GUID);
            task.AddPermission(permission);

            return task;
        }

        /// <summary>
        /// Hierarchical zones only. All grants go on the store container: permission changes and
        /// role object list, delete and attribute writes inherited down the tree, plus
        /// non-inherited application data write and the combined mask on the store itself.
        /// </summary>
        internal static ITask GetManageRoleAssignmentsTask(Zone zone)
        {
            if (zone.IsHierarchical == false)
            {
                return null;
            }
            Connection connection = zone.Cims.GetConnection();
            DirectoryEntry dzStoreContainer = zone.GetDzStoreContainer();
            ITask task = new DelegationTask(connection);

            // ContainerInherit together with InheritOnly gives the permission-change right to
            // descendants of the store but not to the store itself. The store's own permission
            // right comes from the combined mask at the end of the method.
            Permission permission = new Permission(
                dzStoreContainer,
                AccessMask.Standard_Dac,
                AccessMode.Allow,
                (InheritFlags.ContainerInherit | InheritFlags.InheritOnly));
            task.AddPermission(permission);

            // A single GUID with ContainerInherit: list access is tied to the MSDS_AZ_ROLE class
            // GUID and passed down the store tree.
            permission = new Permission(
                dzStoreContainer,
                AccessMask.Object_List,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);

            permission = new Permission(
                dzStoreContainer,
                AccessMask.Object_Delete,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);

            // Each of these four grants allows one attribute (application data, tasks, members,
            // display name) to be written on inheriting MSDS_AZ_ROLE objects.
            permission = new Permission(
                dzStoreContainer,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.MSDS_AZ_APPLICATION_DATA,
                SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);

            permission = new Permission(
                dzStoreContainer,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.MSDS_TASKS_FOR_AZ_ROLE,
                SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);

            permission = new Permission(
                dzStoreContainer,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.MSDS_MEMBERS_FOR_AZ_ROLE,
                SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);

            permission = new Permission(
                dzStoreContainer,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.DISPLAY_NAME,
                SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);

            // Not inherited: the application data attribute of the store itself, separate from the
            // role-level grant of the same attribute above.
            permission = new Permission(
                dzStoreContainer,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.MSDS_AZ_APPLICATION_DATA);
            task.AddPermission(permission);

            // The combined mask on the store itself, not inherited. It supplies the
            // permission-change right that the inherit-only grant at the top leaves out.
            permission = new Permission(
                dzStoreContainer,
                AccessMask.Standard_Delete | AccessMask.Property_Read | AccessMask.Property_Write | AccessMask.Standard_Dac,
                AccessMode.Allow,
                InheritFlags.None);
            task.AddPermission(permission);
            return task;
        }

        /// <summary>
        /// Hierarchical zones only. It covers three containers in turn, all resolved from the zone:
        /// tasks, operations and store. Tasks and operations get the same pattern: inherit-only
        /// permission changes, list and delete of their own object class, and inherited writes of
        /// application data, name, cn and description. Tasks also get the operations attribute, and
        /// the store gets two grants on itself.
        /// </summary>
        internal static ITask GetManageRolesAndRightsTask(Zone zone)
        {
            if (zone.IsHierarchical == false)
            {
                return null;
            }
            Connection connection = zone.Cims.GetConnection();
            DirectoryEntry task_container = zone.GetDzTasksContainer();

            ITask task = new DelegationTask(connection);

            // Inherit-only, so permission changes apply to objects below the tasks container and
            // not to the container itself.
            Permission permission = new Permission(
                task_container,
                AccessMask.Standard_Dac,
                AccessMode.Allow,
                (InheritFlags.ContainerInherit | InheritFlags.InheritOnly));
            task.AddPermission(permission);

            // List and delete of MSDS_AZ_TASK objects are not inherited: they apply on the tasks
            // container itself, not further down.
            permission = new Permission(
                task_container,
                AccessMask.Object_List,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.MSDS_AZ_TASK);
            task.AddPermission(permission);

            permission = new Permission(
                task_container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.MSDS_AZ_APPLICATION_DATA,
                SchemaGuids.MSDS_AZ_TASK);
            task.AddPermission(permission);

            permission = new Permission(
                task_container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.NAME,
                SchemaGuids.MSDS_AZ_TASK);
            task.AddPermission(permission);

            permission = new Permission(
                task_container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.CN,
                SchemaGuids.MSDS_AZ_TASK);
            task.AddPermission(permission);

            permission = new Permission(
                task_container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.DESCRITPION,
                SchemaGuids.MSDS_AZ_TASK);
            task.AddPermission(permission);

            permission = new Permission(
                task_container,
                AccessMask.Object_Delete,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.MSDS_AZ_TASK);
            task.AddPermission(permission);


            // Only tasks receive this attribute. It lets the delegate change which operations a
            // task refers to.
            permission = new Permission(
                task_container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.MSDS_OPERATION_FOR_AZ_TASK,
                SchemaGuids.MSDS_AZ_TASK);
            task.AddPermission(permission);

            // Resolved halfway through the build. Any failure here surfaces after the task grants
            // have been added, and the partly built task is not returned.
            DirectoryEntry operations_container = zone.GetDzOperationsContainer();
            // The same inherit-only permission-change pattern as on the tasks container, now
            // applied to operation objects.
            permission = new Permission(
                operations_container,
                AccessMask.Standard_Dac,
                AccessMode.Allow,
                (InheritFlags.ContainerInherit | InheritFlags.InheritOnly));
            task.AddPermission(permission);

            permission = new Permission(
                operations_container,
                AccessMask.Object_List,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.MSDS_AZ_OPERATION);
            task.AddPermission(permission);

            permission = new Permission(
                operations_container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.MSDS_AZ_APPLICATION_DATA,
                SchemaGuids.MSDS_AZ_OPERATION);
            task.AddPermission(permission);

            permission = new Permission(
                operations_container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.NAME,
                SchemaGuids.MSDS_AZ_OPERATION);
            task.AddPermission(permission);

            permission = new Permission(
                operations_container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.CN,
                SchemaGuids.MSDS_AZ_OPERATION);
            task.AddPermission(permission);

            permission = new Permission(
                operations_container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.DESCRITPION,
                SchemaGuids.MSDS_AZ_OPERATION);
            task.AddPermission(permission);

            permission = new Permission(
                operations_container,
                AccessMask.Object_Delete,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.MSDS_AZ_OPERATION);
            task.AddPermission(permission);

            // The store grants match the last two of GetManageRoleAssignmentsTask: a non-inherited
            // application data write and the non-inherited combined mask on the store itself.
            DirectoryEntry store_container = zone.GetDzStoreContainer();

            permission = new Permission(
                store_container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.MSDS_AZ_APPLICATION_DATA);
            task.AddPermission(permission);

            permission = new Permission(
                store_container,
                AccessMask.Standard_Delete | AccessMask.Property_Read | AccessMask.Property_Write | AccessMask.Standard_Dac,
                AccessMode.Allow,
                InheritFlags.None);
            task.AddPermission(permission);
            return task;
        }
        #endregion
        #region manage nis

        /// <summary>
        /// GetStoreDirectoryEntry may create the NisMaps container before any permission is built,
        /// so this builder can throw the read-only, zone-not-found or access-rights exceptions
        /// described there. The grants on the store are inherited permission changes, creation of
        /// CLASS_STORE children within container-class objects, and read plus write of name and cn
        /// on CLASS_STORE objects.
        /// </summary>
        internal static ITask GetAddRemoveNisEntryTask(Zone zone)
        {
            Connection connection = zone.Cims.GetConnection();
            DirectoryEntry nisStore = GetStoreDirectoryEntry(zone);

            ITask task = new DelegationTask(connection);

            Permission permission = new Permission(
                nisStore,
                AccessMask.Standard_Dac,
                AccessMode.Allow,
                InheritFlags.ContainerInherit);
            task.AddPermission(permission);

            // Two GUIDs with Object_Create: the first is the child class that may be created, the
            // second the class of objects that inherit the grant. Under this grant, CLASS_STORE
            // entries are created inside container-class objects below the store.
            permission = new Permission(
                nisStore,
                AccessMask.Object_Create,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.CLASS_STORE,
                SchemaGuids.CONTAINER_CLASS);
            task.AddPermission(permission);

            // Read and write together, each limited to one attribute of CLASS_STORE objects.
            permission = new Permission(
                nisStore,
                AccessMask.Property_Read | AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.NAME,
                SchemaGuids.CLASS_STORE);
            task.AddPermission(permission);

            permission = new Permission(
                nisStore,
                AccessMask.Property_Read | AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.CN,
                SchemaGuids.CLASS_STORE);
            task.AddPermission(permission);
            return task;
        }

        /// <summary>
        /// Resolves or creates the store the same way, then lets the delegate write description,
        /// admin description and www home page attributes on CLASS_STORE objects, with inherited
        /// permission changes.
        /// </summary>
        internal static ITask GetModifyNisEntryTask(Zone zone)
        {
            Connection connection = zone.Cims.GetConnection();
            DirectoryEntry nisStore = GetStoreDirectoryEntry(zone);

            ITask task = new DelegationTask(connection);

            Permission permission = new Permission(
                nisStore,
                AccessMask.Standard_Dac,
                AccessMode.Allow,
                InheritFlags.ContainerInherit);
            task.AddPermission(permission);

            permission = new Permission(
                nisStore,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.DESCRITPION,
                SchemaGuids.CLASS_STORE);
            task.AddPermission(permission);

            permission = new Permission(
                nisStore,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.ADMIN_DESCRITPION,
                SchemaGuids.CLASS_STORE);
            task.AddPermission(permission);

            permission = new Permission(
                nisStore,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.WWW_HOMEPAGE,
                SchemaGuids.CLASS_STORE);
            task.AddPermission(permission);
            return task;
        }

        /// <summary>
        /// Inherited permission changes on the store, plus delete-child and delete on
        /// container-class objects below it.
        /// </summary>
        internal static ITask GetRemoveNisMapTask(Zone zone)
        {
            Connection connection = zone.Cims.GetConnection();
            DirectoryEntry nisStore = GetStoreDirectoryEntry(zone);

            ITask task = new DelegationTask(connection);

            Permission permission = new Permission(
                nisStore,
                AccessMask.Standard_Dac,
                AccessMode.Allow,
                InheritFlags.ContainerInherit);
            task.AddPermission(permission);

            // Guid.Empty fills the first GUID slot so the second argument can name the inheriting
            // class. Delete is therefore not limited to one child class, only to objects of the
            // container class.
            permission = new Permission(
                nisStore,
                AccessMask.Object_Delete | AccessMask.Standard_Delete,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                Guid.Empty,
                SchemaGuids.CONTAINER_CLASS);
            task.AddPermission(permission);
            return task;
        }
        #endregion
        #region zone CompZones CompRoles

        /// <summary>
        /// Hierarchical zones only. It spans three containers: computers, store and application. On
        /// computers and application it allows creating children, reading and listing them, and
        /// setting owners through OwnerRightPermission. On the store it grants only an application
        /// data write.
        /// </summary>
        internal static ITask GetCreateComputerZonesComputerRolesTask(Zone zone)
        {

            if (zone.IsHierarchical == false)
            {
                return null;
            }
            ITask task = new DelegationTask(zone.Cims.GetConnection());
            Permission permission;
            DirectoryEntry container = zone.GetComputersContainer();

            // Unrestricted child creation on the computers container itself, not inherited.
            permission = new Permission(
                container,
                AccessMask.Object_Create,
                AccessMode.Allow,
                InheritFlags.None);
            task.AddPermission(permission);

            permission = new Permission(
                container,
                AccessMask.Generic_Read | AccessMask.Object_List,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.CONTAINER_CLASS);
            task.AddPermission(permission);

            // Creation inside container-class objects below the computers container, so nested
            // containers can themselves receive children.
            permission = new Permission(
                container,
                AccessMask.Object_Create,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                Guid.Empty,
                SchemaGuids.CONTAINER_CLASS);
            task.AddPermission(permission);

            // Both GUIDs are the container class: read access on inheriting container-class
            // objects.
            permission = new Permission(
                container,
                AccessMask.Generic_Read,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.CONTAINER_CLASS,
                SchemaGuids.CONTAINER_CLASS);
            task.AddPermission(permission);

            permission = new Permission(
                container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                Guid.Empty,
                SchemaGuids.CONTAINER_CLASS);
            task.AddPermission(permission);

            DirectoryEntry storeContainer = zone.GetDzStoreContainer();
            permission = new Permission(
                storeContainer,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.MSDS_AZ_APPLICATION_DATA);
            task.AddPermission(permission);

            DirectoryEntry roleContainer = zone.GetDzApplicationContainer();
            permission = new Permission(
                roleContainer,
                AccessMask.Object_Create,
                AccessMode.Allow,
                InheritFlags.None);
            task.AddPermission(permission);

            permission = new Permission(
                roleContainer,
                AccessMask.Generic_Read | AccessMask.Object_List,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.MSDS_AZ_SCOPE);
            task.AddPermission(permission);

            permission = new Permission(
                roleContainer,
                AccessMask.Generic_Read,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.CONTAINER_CLASS,
                SchemaGuids.MSDS_AZ_SCOPE);
            task.AddPermission(permission);

            // OwnerRightPermission entries with Standard_Write_Owner, inherited, one for the
            // computers container and one for the application container. They are added last,
            // after every Permission.
            task.AddPermission(new OwnerRightPermission(container, AccessMask.Standard_Write_Owner, AccessMode.Allow, InheritFlags.ContainerInherit));
            task.AddPermission(new OwnerRightPermission(roleContainer, AccessMask.Standard_Write_Owner, AccessMode.Allow, InheritFlags.ContainerInherit));
            return task;

        }

        /// <summary>
        /// Hierarchical zones only. Two inherited read and delete grants: one on container-class
        /// objects below the computers container, one on scope objects below the application
        /// container. The containers are resolved inline.
        /// </summary>
        internal static ITask GetRemoveComputerZonesComputerRolesTask(Zone zone)
        {
            if (zone.IsHierarchical == false)
            {
                return null;
            }
            ITask task = new DelegationTask(zone.Cims.GetConnection());

            Permission permission = new Permission(
                zone.GetComputersContainer(),
                AccessMask.Generic_Read | AccessMask.Object_Delete | AccessMask.Standard_Delete,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                Guid.Empty,
                SchemaGuids.CONTAINER_CLASS);
            task.AddPermission(permission);

            permission = new Permission(
                zone.GetDzApplicationContainer(),
                AccessMask.Generic_Read | AccessMask.Object_Delete | AccessMask.Standard_Delete,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                Guid.Empty,
                SchemaGuids.MSDS_AZ_SCOPE);
            task.AddPermission(permission);

            return task;
        }
        #endregion
        #region CompZones CompRoles
        /// <summary>
        /// Hierarchical zones only. All grants go on the computers container: inherited child
        /// creation and description write for container-class objects, read of service connection
        /// points within them, and an inherited owner-setting grant.
        /// </summary>
        internal static ITask GetAddProfilesToComputersTask(Zone zone)
        {

            if (zone.IsHierarchical == false)
            {
                return null;
            }
            ITask task = new DelegationTask(zone.Cims.GetConnection());
            Permission permission;
            DirectoryEntry container = zone.GetComputersContainer();
            

            permission = new Permission(
                container,
                AccessMask.Object_Create,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                Guid.Empty,
                SchemaGuids.CONTAINER_CLASS);
            task.AddPermission(permission);

            permission = new Permission(
                container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.DESCRITPION,
                SchemaGuids.CONTAINER_CLASS);
            task.AddPermission(permission);

            // Read access on service connection point objects, inherited only through
            // container-class objects.
            permission = new Permission(
                container,
                AccessMask.Generic_Read,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.SERVICE_CONNECTION_POINT,
                SchemaGuids.CONTAINER_CLASS);
            task.AddPermission(permission);

            task.AddPermission(new OwnerRightPermission(container, AccessMask.Standard_Write_Owner, AccessMode.Allow, InheritFlags.ContainerInherit));
            return task;

        }

        /// <summary>
        /// Hierarchical zones only. It matches the add-profiles builder in its first two grants.
        /// The third deletes service connection points inside container-class objects instead of
        /// reading them, and there is no owner grant.
        /// </summary>
        internal static ITask GetRemoveProfilesFromComputersTask(Zone zone)
        {
            if (zone.IsHierarchical == false)
            {
                return null;
            }
            ITask task = new DelegationTask(zone.Cims.GetConnection());

            DirectoryEntry container = zone.GetComputersContainer();
            Permission permission = new Permission(
                container,
                AccessMask.Object_Create,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                Guid.Empty,
                SchemaGuids.CONTAINER_CLASS);
            task.AddPermission(permission);

            permission = new Permission(
                container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.DESCRITPION,
                SchemaGuids.CONTAINER_CLASS);
            task.AddPermission(permission);

            // Object_Delete with the SCP GUID first and the container class second: the delegate
            // may delete service connection point children of inheriting container-class objects.
            permission = new Permission(
                container,
                AccessMask.Object_Delete,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.SERVICE_CONNECTION_POINT,
                SchemaGuids.CONTAINER_CLASS);
            task.AddPermission(permission);
            return task;
        }

        /// <summary>
        /// Hierarchical zones only. Writes on the computers container, inherited: description on
        /// container-class objects; delete plus name, cn and keywords on service connection points;
        /// and the six POSIX account attributes plus gidNumber on POSIX groups. Unlike the users
        /// and groups modify builders, the POSIX grants here do not depend on the zone schema.
        /// </summary>
        internal static ITask GetModifyProfilesInComputersTask(Zone zone)
        {
            if (zone.IsHierarchical == false)
            {
                return null;
            }
            ITask task = new DelegationTask(zone.Cims.GetConnection());

            DirectoryEntry container = zone.GetComputersContainer();
            Permission permission = new Permission(
                container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.DESCRITPION,
                SchemaGuids.CONTAINER_CLASS);
            task.AddPermission(permission);

            // Guid.Empty leaves the first slot unset, so the delete right applies to inheriting
            // service connection point objects as a whole.
            permission = new Permission(
                container,
                AccessMask.Standard_Delete,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                Guid.Empty,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(permission);

            permission = new Permission(
                container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.NAME,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(permission);

            permission = new Permission(
                container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.CN,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(permission);

            permission = new Permission(
                container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.KEYWORDS,
                SchemaGuids.SERVICE_CONNECTION_POINT);
            task.AddPermission(permission);

            // These seven POSIX grants are added for every hierarchical zone, with no schema
            // check. For example, a hierarchical SFU_3_0 zone still receives them, for 12
            // permissions in total.
            permission = new Permission(
                container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.UID,
                SchemaGuids.POSIX_ACCOUNT);
            task.AddPermission(permission);

            permission = new Permission(
                container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.UID_NUMBER,
                SchemaGuids.POSIX_ACCOUNT);
            task.AddPermission(permission);

            permission = new Permission(
                container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.GID_NUMBER,
                SchemaGuids.POSIX_ACCOUNT);
            task.AddPermission(permission);

            permission = new Permission(
                container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.LOGIN_SHELL,
                SchemaGuids.POSIX_ACCOUNT);
            task.AddPermission(permission);

            permission = new Permission(
                container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.GECOS,
                SchemaGuids.POSIX_ACCOUNT);
            task.AddPermission(permission);

            permission = new Permission(
                container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.UNIX_HOME_DIRECTORY,
                SchemaGuids.POSIX_ACCOUNT);
            task.AddPermission(permission);

            permission = new Permission(
                container,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.GID_NUMBER,
                SchemaGuids.POSIX_GROUP);
            task.AddPermission(permission);
            return task;
        }

        /// <summary>
        /// Hierarchical zones only. All grants go on the store container: non-inherited permission
        /// changes and application data write on the store, then read, list, delete and attribute
        /// writes for scope and role objects below it, and an inherited owner-setting grant.
        /// </summary>
        internal static ITask GetManageAssignmentsInZoneCompZonesCompRolesTask(Zone zone)
        {
            if (zone.IsHierarchical == false)
            {
                return null;
            }
            ITask task = new DelegationTask(zone.Cims.GetConnection());

            DirectoryEntry storeContainer = zone.GetDzStoreContainer();
            // Not inherited: permission changes on the store itself only, unlike the inherit-only
            // form in GetManageRoleAssignmentsTask.
            Permission permission = new Permission(
                storeContainer,
                AccessMask.Standard_Dac,
                AccessMode.Allow,
                InheritFlags.None);
            task.AddPermission(permission);

            permission = new Permission(
                storeContainer,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.MSDS_AZ_APPLICATION_DATA);
            task.AddPermission(permission);

            // Read access on container-class objects, inherited only through MSDS_AZ_SCOPE
            // objects.
            permission = new Permission(
                storeContainer,
                AccessMask.Generic_Read,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.CONTAINER_CLASS,
                SchemaGuids.MSDS_AZ_SCOPE);
            task.AddPermission(permission);

            permission = new Permission(
                storeContainer,
                AccessMask.Object_List | AccessMask.Property_Read,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);

            // Guid.Empty with the role class: delete applies to the inheriting role objects
            // themselves.
            permission = new Permission(
                storeContainer,
                AccessMask.Object_Delete,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                Guid.Empty,
                SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);

            permission = new Permission(
                storeContainer,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.MSDS_AZ_APPLICATION_DATA,
                SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);

            permission = new Permission(
                storeContainer,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.MSDS_TASKS_FOR_AZ_ROLE,
                SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);

            permission = new Permission(
                storeContainer,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.MSDS_MEMBERS_FOR_AZ_ROLE,
                SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);

            permission = new Permission(
                storeContainer,
                AccessMask.Property_Write,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                SchemaGuids.DISPLAY_NAME,
                SchemaGuids.MSDS_AZ_ROLE);
            task.AddPermission(permission);

            
            // The owner-setting grant is the last entry of this task, inherited across the store
            // tree.
            task.AddPermission(new OwnerRightPermission(storeContainer, AccessMask.Standard_Write_Owner, AccessMode.Allow, InheritFlags.ContainerInherit));

            return task;
        }

        /// <summary>
        /// Hierarchical zones only. Grants owner-setting plus permission changes in four places:
        /// container-class objects under computers, the store itself without inheritance, and both
        /// container-class and scope objects under the application container.
        /// </summary>
        internal static ITask GetDelegateMachineOverridePermissionsTask(Zone zone)
        {
            if (zone.IsHierarchical == false)
            {
                return null;
            }
            ITask task = new DelegationTask(zone.Cims.GetConnection());
            Permission permission;

            DirectoryEntry computerContainer = zone.GetComputersContainer();
            permission = new Permission(
                computerContainer,
                AccessMask.Standard_Write_Owner | AccessMask.Standard_Dac,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                Guid.Empty,
                SchemaGuids.CONTAINER_CLASS);
            task.AddPermission(permission);

            DirectoryEntry dzStoreContainer = zone.GetDzStoreContainer();
            permission = new Permission(
                dzStoreContainer,
                AccessMask.Standard_Write_Owner | AccessMask.Standard_Dac,
                AccessMode.Allow,
                InheritFlags.None);
            task.AddPermission(permission);

            DirectoryEntry dzAppContainer = zone.GetDzApplicationContainer();
            // Two grants on the application container with the same mask, differing only in the
            // inheriting class: container class here, MSDS_AZ_SCOPE in the next one.
            permission = new Permission(
                dzAppContainer,
                AccessMask.Standard_Write_Owner | AccessMask.Standard_Dac,
                AccessMode.Allow, InheritFlags.ContainerInherit,
                Guid.Empty,
                SchemaGuids.CONTAINER_CLASS);
            task.AddPermission(permission);


            permission = new Permission(
                dzAppContainer,
                AccessMask.Standard_Write_Owner | AccessMask.Standard_Dac,
                AccessMode.Allow,
                InheritFlags.ContainerInherit,
                Guid.Empty,
                SchemaGuids.MSDS_AZ_SCOPE);
            task.AddPermission(permission);

            return task;
        }

        /// <summary>
        /// Not limited to hierarchical zones. GetStoreDirectoryEntry may create the NisMaps
        /// container first. The task then grants non-inherited permission changes and
        /// container-class read on the store, plus an inherited owner-setting grant.
        /// </summary>
        internal static ITask GetCreateNismap(Zone zone)
        {
            ITask task = new DelegationTask(zone.Cims.GetConnection());
            Permission permission;
            DirectoryEntry container = GetStoreDirectoryEntry(zone);

            permission = new Permission(
                container,
                AccessMask.Standard_Dac,
                AccessMode.Allow,
                InheritFlags.None);
            task.AddPermission(permission);

            // Generic read limited by the single GUID to the container class, not inherited.
            permission = new Permission(
                container,
                AccessMask.Generic_Read,
                AccessMode.Allow,
                InheritFlags.None,
                SchemaGuids.CONTAINER_CLASS);
            task.AddPermission(permission);


            // Owner-setting is inherited below the store, unlike the two Permission grants above
            // it.
            task.AddPermission(new OwnerRightPermission(container, AccessMask.Standard_Write_Owner, AccessMode.Allow, InheritFlags.ContainerInherit));
            return task;

        }
        #endregion
        #endregion
    }
}
