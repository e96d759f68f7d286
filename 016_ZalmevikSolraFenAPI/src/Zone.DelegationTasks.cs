/*
 * Grants Active Directory permissions for zone work and precreates Windows computer profiles in a
 * zone. Each grant follows one pattern: it builds a DelegationTask on the Cims connection, adds
 * Permission entries, and then calls Commit once for one trustee SID. A Permission entry pairs a
 * securable directory object with an access mask, an allow mode, inheritance flags and optional
 * object-type GUIDs. PrecreateWindowsComputerEx checks the computer, adds its profile to this zone
 * and then delegates write rights on that profile to the computer account itself. DelegateTask
 * resolves ZoneDelegationTasks values through GetDelegationTask, commits each task for every
 * trustee in turn and writes a success or failure audit record for each trustee. Two static
 * switches map the same enum values onto the trustee and effective-trustee queries of a
 * ZoneGetDelegation object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.DirectoryServices;
using System.Security.Principal;

using Zalmevik.SolraFen.Interface;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.AD.Delegation;
using Zalmevik.SolraFen.Util;

namespace Zalmevik.SolraFen.API
{
    public partial class Zone : IZoneImportXml, IHierarchicalZone, IZone
    {
        // Precreate worker of Computer Role container ("CN=Zalmevik SolraFen,%COMPUTER_PROFILE%") for MZ mode
        private void DelegateMzRoleAsgsMgmt(DALRIVIK50.HierarchicalZoneComputer mz, string trusteeSid)
        {
            // Grants one trustee the rights it needs to manage role assignments under the
            // container returned by mz.GetDzRolesContainer. It gets the extended-write mask on the
            // container, both on the container itself and inherited by child containers. It can
            // also create and delete msDs-AzRole children and write the application-data attribute
            // on role objects below the container. All five entries go into one task, and the
            // final Commit applies them for trusteeSid.
            Trace.Information("Precreate worker: delegating permission to manage role asgs");

            // The task is built on the same Cims connection that the rest of this zone uses; mz
            // supplies the container, so every entry targets it rather than the zone object.
            Connection conn = this.Cims.GetConnection();
            DirectoryEntry dzRolesContainer = mz.GetDzRolesContainer();

            // create computer task
            Zalmevik.SolraFen.API.DelegationTask task = new Zalmevik.SolraFen.API.DelegationTask(conn)
            {
                Description = TASK_MODIFY_COMPUTERS_DESC
            };

            // InheritFlags.None limits this entry to the container object itself. The next entry
            // repeats the same mask with ContainerInherit | InheritOnly, which passes it down to
            // child containers without adding a second copy on the container.
            var perm = new Zalmevik.SolraFen.Util.AD.Delegation.TaskBase.Permission(
                securableObject: dzRolesContainer,
                accessMask: unchecked((AccessMask)0x80000000),          // EXTENDED_WRITE
                accessMode: AccessMode.Allow,
                inheritFlags: InheritFlags.None);
            task.AddPermission(perm);

            perm = new Zalmevik.SolraFen.Util.AD.Delegation.TaskBase.Permission(
                securableObject: dzRolesContainer,
                accessMask: unchecked((AccessMask)0x80000000),          // EXTENDED_WRITE
                accessMode: AccessMode.Allow,
                inheritFlags: InheritFlags.ContainerInherit | InheritFlags.InheritOnly);
            task.AddPermission(perm);

            // objectType restricts CreateChild to the msDs-AzRole class, so the trustee can add
            // role objects here but no other kind of child.
            perm = new Zalmevik.SolraFen.Util.AD.Delegation.TaskBase.Permission(
                securableObject: dzRolesContainer,
                accessMask: (AccessMask)0x00000001,                     // CreateChild
                accessMode: AccessMode.Allow,
                inheritFlags: InheritFlags.None,
                objectType: DirectoryServices.SchemaGuids.MSDS_AZ_ROLE);              // msDs-AzRole
            task.AddPermission(perm);

            // DeleteChild is restricted the same way, so only msDs-AzRole children can be removed
            // through this grant.
            perm = new Zalmevik.SolraFen.Util.AD.Delegation.TaskBase.Permission(
                securableObject: dzRolesContainer,
                accessMask: (AccessMask)0x00000002,                     // DeleteChild
                accessMode: AccessMode.Allow,
                inheritFlags: InheritFlags.None,
                objectType: DirectoryServices.SchemaGuids.MSDS_AZ_ROLE);              // msDs-AzRole
            task.AddPermission(perm);

            // Here objectType names the attribute being written and inheritedObjectType names the
            // class that receives the entry. Combined with InheritOnly, the right to write
            // application data lands only on msDs-AzRole objects below the container and not on
            // the container itself.
            perm = new Zalmevik.SolraFen.Util.AD.Delegation.TaskBase.Permission(
                securableObject: dzRolesContainer,
                accessMask: (AccessMask)0x00000020,                     // WriteProperty
                accessMode: AccessMode.Allow,
                inheritFlags: InheritFlags.ContainerInherit | InheritFlags.InheritOnly,
                objectType: DirectoryServices.SchemaGuids.MSDS_AZ_APPLICATION_DATA,       // application data
                inheritedObjectType: DirectoryServices.SchemaGuids.MSDS_AZ_ROLE);              // role
            task.AddPermission(perm);

            // commit changes to the computer.
            task.Commit(trusteeSid);
        }

        /// <summary>
        /// Grants a trustee the extended-write mask and a write to the application-data attribute
        /// on the container returned by GetDzStoreContainer for the zone that mz belongs to.
        /// Neither entry inherits, so objects below the store gain nothing. The cast requires
        /// mz.Zone to be this concrete Zone class; any other IZone implementation makes it throw
        /// InvalidCastException before a task is built.
        /// </summary>
        private void DelegateMzUpdateAsgTime(DALRIVIK50.HierarchicalZoneComputer mz, string trusteeSid)
        {
            Trace.Information("Precreate worker: delegating permission to write azstore timestamp");

            Connection conn = this.Cims.GetConnection();
            DirectoryEntry dzStore = ((Zone)mz.Zone).GetDzStoreContainer();

            // create computer task
            Zalmevik.SolraFen.API.DelegationTask task = new Zalmevik.SolraFen.API.DelegationTask(conn)
            {
                Description = TASK_MODIFY_COMPUTERS_DESC
            };

            var perm = new Zalmevik.SolraFen.Util.AD.Delegation.TaskBase.Permission(
                securableObject: dzStore,
                accessMask: unchecked((AccessMask)0x80000000),          // EXTENDED_WRITE
                accessMode: AccessMode.Allow,
                inheritFlags: InheritFlags.None);
            task.AddPermission(perm);

            // Unlike the role-container grant, this uses objectType alone, so the write applies to
            // the application-data attribute of the store object itself.
            perm = new Zalmevik.SolraFen.Util.AD.Delegation.TaskBase.Permission(
                securableObject: dzStore,
                accessMask: (AccessMask) 0x00000020,                    // WritePropery
                accessMode: AccessMode.Allow,
                inheritFlags: InheritFlags.None,
                objectType: DirectoryServices.SchemaGuids.MSDS_AZ_APPLICATION_DATA);              // msds-AzApplicationData.
            task.AddPermission(perm);

            // commit changes to the computer.
            task.Commit(trusteeSid);
        }

        /// <summary>
        /// Precreate computer into given hierarchical zone. 
        /// </summary>
        /// <param name="adComputerEntry">AD computer entry</param>
        /// <returns>Computer profile object</returns>
        public IComputer PrecreateWindowsComputer(DirectoryEntry adComputerEntry)
        {
            return PrecreateWindowsComputerEx(adComputerEntry, false);
        }

        /// <summary>
        /// Precreate computer into given hierarchical zone. 
        /// </summary>
        /// <param name="adComputerEntry">AD computer entry</param>
        /// <param name="force">Should delete the computer profile if the computer already joined</param>
        /// <returns>Computer profile object</returns>
        public IComputer PrecreateWindowsComputerEx(DirectoryEntry adComputerEntry, bool force)
        {
            // Assigned only after the profile has been added. Every caught failure below is
            // rethrown, so the method never returns a half-made result through those paths.
            IComputer cmpProfile = null;
            try
            {
                // check if it's windows computer
                if (!Validation.IsWindowsOS(DirectoryEntryEx.GetProperties(adComputerEntry, "operatingSystem").Value as string))
                    throw new ApplicationException(
                        $"{DirectoryServices.GetCanonicalNameFromLdapPath(adComputerEntry.Path)} is not a Windows computer.");

                // check if the computer is joined into any zone already
                try
                {
                    // Searches for an existing profile of this AD computer. A null result or a
                    // ProfileNotFoundException both mean no profile exists, and the add below goes
                    // ahead.
                    var cmpProfiles = Cims.GetComputerByAdComputer(adComputerEntry);
                    if (cmpProfiles != null)
                    {
                        // With force the existing profile is deleted first, so the computer ends
                        // up with only the profile created here. Without force,
                        // MutliZonedComputerException stops the precreate before anything is
                        // added.
                        if (force)
                        {
                            // try to delete the computer profile
                            cmpProfiles.Delete();
                        }
                        else
                        {
                            throw new MutliZonedComputerException(
                                adComputerEntry.Path,
                                $"Computer {cmpProfiles.CanonicalName} is already joined to zone {(cmpProfiles.Zone != null ? cmpProfiles.Zone.FullName : string.Empty)}.");
                        }
                    }
                }
                catch (ProfileNotFoundException)
                {
                }
                catch (NoGcException)
                {
                    // Without a global catalog the existence check cannot run. Only a warning is
                    // logged, and the add below proceeds as if no profile exists.
                    Trace.Warning("No GC is available, assume there is no computer profiles found");
                }

                // The new profile is added to this zone. Its ProfileADsPath is then opened with
                // the Cims user name and password, so the ACL change runs under the same
                // credentials as the add.
                cmpProfile = Cims.AddWindowsComputer(adComputerEntry, this);

                // Delegate write rights to computer object in scp container
                var scp = DirectoryServices.GetDirectoryEntry(cmpProfile.ProfileADsPath, Cims.UserName, Cims.Password);
                // The computer account itself is the trustee, so it receives write rights on its
                // own profile object in the scp container.
                DelegateWindowsComputerPermission(adComputerEntry, scp, Cims.GetConnection());
            }
            catch (UnauthorizedAccessException e)
            {
                // UnauthorizedAccessException and COMException from the directory calls become
                // ApplicationException, and the original is kept as InnerException. Exception
                // types not listed in these handlers propagate unchanged.
                throw new ApplicationException($"Failed to precreate windows computer. {e.Message}", e);
            }
            catch (COMException e)
            {
                throw new ApplicationException($"Failed to precreate windows computer. {e.Message}", e);
            }
            catch (MutliZonedComputerException e)
            {
                throw new ApplicationException($"Failed to precreate windows computer. {e.Message}", e);
            }
            catch (ApplicationException e)
            {
                // The non-Windows check above throws its ApplicationException inside the try
                // block. That exception lands in this handler too, so the caller receives it
                // wrapped once more with the "Failed to precreate" prefix.
                throw new ApplicationException($"Failed to precreate windows computer. {e.Message}", e);
            }

            return cmpProfile;
        }

        /// <summary>
        /// Add permission to write keywords and displayName to computer account
        /// </summary>
        /// <param name="computerEntry">AD computer object to be allowed to</param>
        /// <param name="scp">computer profile container in AD</param>
        private void DelegateWindowsComputerPermission(DirectoryEntry computerEntry, DirectoryEntry scp, Connection conn)
        {
            // convert target AD computer to string SID
            var trustee = DirectoryServices.GetStringSid(computerEntry);

            // create computer task
            Zalmevik.SolraFen.API.DelegationTask task = new Zalmevik.SolraFen.API.DelegationTask(conn)
                {Description = TASK_MODIFY_COMPUTERS_DESC};

            // The computer gets the extended-write mask on its profile object, plus WriteProperty
            // limited by objectType first to keywords and then to displayName. No entry inherits,
            // so only the profile object changes. The final Commit applies all three entries for
            // the SID string taken from computerEntry.
            Zalmevik.SolraFen.Util.AD.Delegation.TaskBase.Permission perm;
            perm = new Zalmevik.SolraFen.Util.AD.Delegation.TaskBase.Permission(
                securableObject: scp,
                accessMask: unchecked((AccessMask)0x80000000),          // EXTENDED_WRITE
                accessMode: AccessMode.Allow,
                inheritFlags: InheritFlags.None);
            task.AddPermission(perm);

            perm = new Zalmevik.SolraFen.Util.AD.Delegation.TaskBase.Permission(
                securableObject: scp,
                accessMask: (AccessMask) 0x00000020,                    // WriteProperty
                accessMode: AccessMode.Allow,
                inheritFlags: InheritFlags.None,
                objectType: DirectoryServices.SchemaGuids.KEYWORDS);
            // Each attribute needs its own entry, because one Permission carries only a single
            // objectType.
            task.AddPermission(perm);

            perm = new Zalmevik.SolraFen.Util.AD.Delegation.TaskBase.Permission(
                           securableObject: scp,
                           accessMask: (AccessMask)0x00000020,                    // WriteProperty
                           accessMode: AccessMode.Allow,
                           inheritFlags: InheritFlags.None,
                           objectType: DirectoryServices.SchemaGuids.DISPLAY_NAME);
            task.AddPermission(perm);

            // commit changes to the computer.
            task.Commit(trustee);
        }

        /// <summary>
        /// Get predefined rights associated with this zone.
        /// </summary>
        /// <returns>IEnumerator collection of Right objects</returns>
        public IEnumerable<IRight> GetPredefinedRights()
        {
            // Passes this zone to Dz.PredefinedRights.GetAllRights and returns that result as is,
            // with no filtering or caching here.
            return Dz.PredefinedRights.GetAllRights(this);
        }
        
        /// <summary>
        /// Create "local listed" role in hierarchical zone. 
        /// </summary>
        /// <returns>Role</returns>
        public IRole CreatePredefinedLocalListedRole()
        {
            // Only hierarchical zones get past this check; any other zone type throws
            // InvalidOperationException before a role is created.
            if (!this.IsHierarchical) 
                throw new InvalidOperationException("Invalid zone type.");

            // Create "local listed"
            IRole listedRole = CreateRole("local listed");
            // These values are set on the role returned by CreateRole and saved by the single
            // Commit below. The role ends up with no system rights, with the visible right, and
            // with local users allowed.
            listedRole.Description = "Predefined system role for visible local users.";
            listedRole.SystemRights = SystemRight.None;
            listedRole.HasVisibleRight = true;
            listedRole.AllowLocalUser = true;
            listedRole.Commit();
            
            return listedRole;
        }

        /// <summary>
        /// Method to delegate zone admin tasks
        /// </summary>
        /// <param name="tasks">
        /// IEnumerable of ZoneDelegationTasks enum item.
        /// If ALL is included in this enumerable, all tasks will be assigned to the trustees
        /// </param>
        /// <param name="trustees">
        /// IEnumerable of trustee SecurityIdentifier object.
        /// </param>
        public void DelegateTask(IEnumerable<ZoneDelegationTasks> tasks, IEnumerable<System.Security.Principal.SecurityIdentifier> trustees)
        {
            // InitTasks supplies the full list of tasks used when ALL is requested. ValidateTasks
            // checks the requested values against that list and fills invalidTaskStr. On failure
            // that text is appended directly after the word "task" in the message thrown at the
            // end of this method.
            var tasksList = InitTasks();
            var invalidTaskStr = string.Empty;
            bool valid = ValidateTasks(tasks, tasksList, out invalidTaskStr);
            // Keys are the enum names from ToString. A value requested twice makes Dictionary.Add
            // throw ArgumentException, and that happens before any task is committed.
            Dictionary<string, ITask> delegationTasks = new Dictionary<string, ITask>();
            if (true == valid)
            {
                // When ALL is present, the other requested values are ignored, and every entry of
                // tasksList is built instead.
                if (tasks.Contains(ZoneDelegationTasks.ALL))
                {
                    foreach(var zoneTask in tasksList)
                    {
                        delegationTasks.Add(zoneTask.ToString(), this.GetDelegationTask(zoneTask));
                    }
                }
                else
                {
                    foreach (var zoneTask in tasks)
                    {
                        delegationTasks.Add(zoneTask.ToString(), this.GetDelegationTask(zoneTask));
                    }
                }
                // Holds the SID strings that committed successfully for the current task only. It
                // is cleared at the start of each task, so failure reporting covers just that
                // task's trustees.
                List<string> succeededUserList = new List<string>();
                foreach (var task in delegationTasks)
                {
                    succeededUserList.Clear();
                    try
                    {
                        // Trustees are committed in order. Example: with trustees A, B and C,
                        // suppose Commit fails for B. A already has a success record, while B and
                        // C get failure records. The exception then ends the method, so later
                        // tasks in the dictionary are never committed. Tasks committed earlier
                        // stay in place, because nothing is rolled back here.
                        foreach (var userSid in trustees)
                        {
                            // Commit takes the SID in string form, and the same string is stored
                            // in succeededUserList and used for the audit lookup.
                            task.Value.Commit(userSid.ToString());
                            succeededUserList.Add(userSid.ToString());
                            // A success record is written right after each trustee's commit,
                            // giving one record per trustee and task.
                            ReportToEventsViewer(true, task.Key, userSid.ToString(), null);
                        }
                    }
                    catch (Zalmevik.SolraFen.Util.AD.Delegation.LoadTaskException loaderr)
                    {
                        // The exception thrown to the caller names only the task key and sets no
                        // InnerException. The underlying message reaches only the failure records
                        // in the audit trail.
                        var errMsg = $"Failed to load delegation rights {task.Key}.";
                        var rawMsg = loaderr.Message;
                        // Removing "\r\n" stores the message as one line in the failure record.
                        // Example: "Access denied.\r\nRetry" becomes "Access denied.Retry".
                        if (rawMsg.Contains("\r\n"))
                        {
                            rawMsg = rawMsg.Replace("\r\n", string.Empty);
                        }
                        // trustees is enumerated again here, so it must yield the same SIDs as in
                        // the commit loop. Every SID string missing from succeededUserList gets a
                        // failure record, including the one whose commit threw.
                        var failedUsers = trustees.Cast<object>().Where(userSid => !succeededUserList.Contains(userSid.ToString()));
                        foreach (var failedUser in failedUsers)
                        {
                            ReportToEventsViewer(false, task.Key, failedUser.ToString(), rawMsg);
                        }
                        succeededUserList.Clear();

                        throw new ApplicationException(errMsg);
                    }
                    catch (System.ApplicationException exp)
                    {
                        // Any other ApplicationException is handled the same way. Exceptions of
                        // other types escape with no failure records written. LoadTaskException is
                        // caught by the handler above, so it never reaches this one.
                        var errMsg = $"Failed to load delegation rights {task.Key}.";
                        var rawMsg = exp.Message;
                        if (rawMsg.Contains("\r\n"))
                        {
                            rawMsg = rawMsg.Replace("\r\n", string.Empty);
                        }
                        var failedUsers = trustees.Cast<object>().Where(userSid => !succeededUserList.Contains(userSid.ToString()));
                        foreach (var failedUser in failedUsers)
                        {
                            ReportToEventsViewer(false, task.Key, failedUser.ToString(), rawMsg);
                        }
                        succeededUserList.Clear();

                        throw new ApplicationException(errMsg);
                    }
                }
            }
            else
            {
                // invalidTaskStr is inserted exactly as ValidateTasks produced it, with no
                // separator added here.
                throw new ApplicationException($"Cannot delegate invalid task{invalidTaskStr}.");
            }
        }

        /// <summary>
        /// Writes one audit record for a trustee and a task. It uses the zone's canonical name from
        /// ADsPath and the account name resolved from the SID against Cims.Server. Each call
        /// creates a fresh DcAuditTrail.ZoneDelegation and calls its Success or its Failiure
        /// method. warningMsg is null on success and is passed only to the failure record.
        /// </summary>
        private void ReportToEventsViewer(bool isSucceeded, string taskUi, string userSid, string warningMsg)
        {
            string path = DirectoryServices.GetCanonicalNameFromLdapPath(ADsPath);
            // The name lookup runs on every call, once for each trustee and task reported.
            string userName = DirectoryServices.GetAccountNameFromSid(userSid, Cims.Server);
            if (isSucceeded) 
            {
                new DcAuditTrail.ZoneDelegation().Success(userName, taskUi, path);
            }
            else
            {
                new DcAuditTrail.ZoneDelegation().Failiure(userName, taskUi, path, warningMsg);
            }
        }

        /// <summary>
        /// To convert ZoneDelegationTasks to a DelegationTask object.
        /// </summary>
        /// <param name="task">ZoneDelegationTasks item</param>
        /// <returns>DelegationTask object based on the enum input</returns>
        public ITask GetDelegationTask(ZoneDelegationTasks task)
        {
            // Each enum value maps to the ZoneDelegation builder with the matching name, called
            // with this zone. A value with no case, ALL included, leaves selectedTask null.
            ITask selectedTask = null;
            switch (task)
            {
                case ZoneDelegationTasks.AddGroups:
                    selectedTask = ZoneDelegation.GetAddGroupsTask(this); 
                    break;
                case ZoneDelegationTasks.AddRemoveNisEntry:
                    selectedTask = ZoneDelegation.GetAddRemoveNisEntryTask(this);
                    break;
                case ZoneDelegationTasks.AddUsers:
                    selectedTask = ZoneDelegation.GetAddUsersTask(this);
                    break;
                case ZoneDelegationTasks.AddComputerRoles:
                    selectedTask = ZoneDelegation.GetAddComputerRolesTask(this);
                    break;
                case ZoneDelegationTasks.ComputersAsNisServers:
                    selectedTask = ZoneDelegation.GetComputersAsNisServersTask(this);
                    break;
                case ZoneDelegationTasks.DeleteZones:
                    selectedTask = ZoneDelegation.GetDeleteZonesTask(this);
                    break;
                case ZoneDelegationTasks.EnforceRolesAndRights:
                    selectedTask = ZoneDelegation.GetEnforceRolesAndRightsTask(this);
                    break;
                case ZoneDelegationTasks.Import:
                    selectedTask = ZoneDelegation.GetImportTask(this);
                    break;
                case ZoneDelegationTasks.JoinComputers:
                    selectedTask = ZoneDelegation.GetJoinComputersTask(this);
                    break;
                case ZoneDelegationTasks.ManageRoleAssignments:
                    selectedTask = ZoneDelegation.GetManageRoleAssignmentsTask(this);
                    break;
                case ZoneDelegationTasks.ManageRolesAndRights:
                    selectedTask = ZoneDelegation.GetManageRolesAndRightsTask(this); 
                    break;
                case ZoneDelegationTasks.ModifyComputerRoles:
                    selectedTask = ZoneDelegation.GetModifyComputerRolesTask(this); 
                    break;
                case ZoneDelegationTasks.ModifyComputers:
                    selectedTask = ZoneDelegation.GetModifyComputersTask(this); 
                    break;
                case ZoneDelegationTasks.ModifyGroups:
                    selectedTask = ZoneDelegation.GetModifyGroupsTask(this); 
                    break;
                case ZoneDelegationTasks.ModifyNisEntry:
                    selectedTask = ZoneDelegation.GetModifyNisEntryTask(this);
                    break;
                case ZoneDelegationTasks.ModifyUsers:
                    selectedTask = ZoneDelegation.GetModifyUsersTask(this); 
                    break;
                case ZoneDelegationTasks.ModifyZone:
                    selectedTask = ZoneDelegation.GetModifyZoneTask(this); 
                    break;
                case ZoneDelegationTasks.RemoveComputers:
                    selectedTask = ZoneDelegation.GetRemoveComputersTask(this);
                    break;
                case ZoneDelegationTasks.RemoveGroups:
                    selectedTask = ZoneDelegation.GetRemoveGroupsTask(this);
                    break;
                case ZoneDelegationTasks.RemoveNisMap:
                    selectedTask = ZoneDelegation.GetRemoveNisMapTask(this);
                    break;
                case ZoneDelegationTasks.RemoveUsers:
                    selectedTask = ZoneDelegation.GetRemoveUsersTask(this);
                    break;
                case ZoneDelegationTasks.CreateComputerZonesComputerRoles:
                    selectedTask = ZoneDelegation.GetCreateComputerZonesComputerRolesTask(this);
                    break;
                case ZoneDelegationTasks.RemoveComputerZonesComputerRoles:
                    selectedTask = ZoneDelegation.GetRemoveComputerZonesComputerRolesTask(this);
                    break;
                case ZoneDelegationTasks.AddProfilesToComputers:
                    selectedTask = ZoneDelegation.GetAddProfilesToComputersTask(this);
                    break;
                case ZoneDelegationTasks.RemoveProfilesFromComputers:
                    selectedTask = ZoneDelegation.GetRemoveProfilesFromComputersTask(this);
                    break;
                case ZoneDelegationTasks.ModifyProfilesInComputers:
                    selectedTask = ZoneDelegation.GetModifyProfilesInComputersTask(this);
                    break;
                // Here the enum name and the builder name differ, so the two must be paired by
                // hand when either is renamed.
                case ZoneDelegationTasks.ManageRoleAssignmentsInZoneComputerZonesComputerRoles:
                    selectedTask = ZoneDelegation.GetManageAssignmentsInZoneCompZonesCompRolesTask(this);
                    break;
                case ZoneDelegationTasks.DelegateMachineOverridePermissions:
                    selectedTask = ZoneDelegation.GetDelegateMachineOverridePermissionsTask(this);
                    break;
                // The builder for CreateNismap has no Task suffix, unlike the other builders in
                // this switch.
                case ZoneDelegationTasks.CreateNismap:
                    selectedTask = ZoneDelegation.GetCreateNismap(this);
                    break;
                case ZoneDelegationTasks.AddLocalUsers:
                    selectedTask = ZoneDelegation.GetAddLocalUsersTask(this);
                    break;
                case ZoneDelegationTasks.AddLocalGroups:
                    selectedTask = ZoneDelegation.GetAddLocalGroupsTask(this);
                    break;
                case ZoneDelegationTasks.ModifyLocalUsers:
                    selectedTask = ZoneDelegation.GetModifyLocalUsersTask(this);
                    break;
                case ZoneDelegationTasks.ModifyLocalGroups:
                    selectedTask = ZoneDelegation.GetModifyLocalGroupsTask(this);
                    break;
                case ZoneDelegationTasks.RemoveLocalUsers:
                    selectedTask = ZoneDelegation.GetRemoveLocalUsersTask(this);
                    break;
                case ZoneDelegationTasks.RemoveLocalGroups:
                    selectedTask = ZoneDelegation.GetRemoveLocalGroupsTask(this);
                    break;
            }
            // Null is returned for any value that has no case above.
            return selectedTask;
        }

        /// <summary>
        /// Covers the same set of cases as GetDelegationTask and returns whatever the matching
        /// GetTrusteeOn method of zoneGetDelegation produces. Unlisted values, ALL included, return
        /// null rather than an empty sequence.
        /// </summary>
        private static
            IEnumerable<SecurityIdentifier> GetTrusteesOnDelegationTask(ZoneDelegationTasks task, ZoneGetDelegation zoneGetDelegation)
        {
            IEnumerable<SecurityIdentifier> trustees = null;
            switch (task)
            {
                case ZoneDelegationTasks.AddGroups:
                    trustees = zoneGetDelegation.GetTrusteeOnAddGroupsTask();
                    break;
                case ZoneDelegationTasks.AddRemoveNisEntry:
                    trustees = zoneGetDelegation.GetTrusteeOnAddRemoveNisEntryTask();
                    break;
                case ZoneDelegationTasks.AddUsers:
                    trustees = zoneGetDelegation.GetTrusteeOnAddUsersTask();
                    break;
                case ZoneDelegationTasks.AddComputerRoles:
                    trustees = zoneGetDelegation.GetTrusteeOnAddComputerRolesTask();
                    break;
                case ZoneDelegationTasks.ComputersAsNisServers:
                    trustees = zoneGetDelegation.GetTrusteeOnComputersAsNisServersTask();
                    break;
                case ZoneDelegationTasks.DeleteZones:
                    trustees = zoneGetDelegation.GetTrusteeOnDeleteZonesTask();
                    break;
                case ZoneDelegationTasks.EnforceRolesAndRights:
                    trustees = zoneGetDelegation.GetTrusteeOnEnforceRolesAndRightsTask();
                    break;
                case ZoneDelegationTasks.Import:
                    trustees = zoneGetDelegation.GetTrusteeOnImportTask();
                    break;
                case ZoneDelegationTasks.JoinComputers:
                    trustees = zoneGetDelegation.GetTrusteeOnJoinComputersTask();
                    break;
                case ZoneDelegationTasks.ManageRoleAssignments:
                    trustees = zoneGetDelegation.GetTrusteeOnManageRoleAssignmentsTask();
                    break;
                case ZoneDelegationTasks.ManageRolesAndRights:
                    trustees = zoneGetDelegation.GetTrusteeOnManageRolesAndRightsTask();
                    break;
                case ZoneDelegationTasks.ModifyComputerRoles:
                    trustees = zoneGetDelegation.GetTrusteeOnModifyComputerRolesTask();
                    break;
                case ZoneDelegationTasks.ModifyComputers:
                    trustees = zoneGetDelegation.GetTrusteeOnModifyComputersTask();
                    break;
                case ZoneDelegationTasks.ModifyGroups:
                    trustees = zoneGetDelegation.GetTrusteeOnModifyGroupsTask();
                    break;
                case ZoneDelegationTasks.ModifyNisEntry:
                    trustees = zoneGetDelegation.GetTrusteeOnModifyNisEntryTask();
                    break;
                case ZoneDelegationTasks.ModifyUsers:
                    trustees = zoneGetDelegation.GetTrusteeOnModifyUsersTask();
                    break;
                case ZoneDelegationTasks.ModifyZone:
                    trustees = zoneGetDelegation.GetTrusteeOnModifyZoneTask();
                    break;
                case ZoneDelegationTasks.RemoveComputers:
                    trustees = zoneGetDelegation.GetTrusteeOnRemoveComputersTask();
                    break;
                case ZoneDelegationTasks.RemoveGroups:
                    trustees = zoneGetDelegation.GetTrusteeOnRemoveGroupsTask();
                    break;
                case ZoneDelegationTasks.RemoveNisMap:
                    trustees = zoneGetDelegation.GetTrusteeOnRemoveNisMapTask();
                    break;
                case ZoneDelegationTasks.RemoveUsers:
                    trustees = zoneGetDelegation.GetTrusteeOnRemoveUsersTask();
                    break;
                case ZoneDelegationTasks.CreateComputerZonesComputerRoles:
                    trustees = zoneGetDelegation.GetTrusteeOnCreateComputerZonesComputerRolesTask();
                    break;
                case ZoneDelegationTasks.RemoveComputerZonesComputerRoles:
                    trustees = zoneGetDelegation.GetTrusteeOnRemoveComputerZonesComputerRolesTask();
                    break;
                case ZoneDelegationTasks.AddProfilesToComputers:
                    trustees = zoneGetDelegation.GetTrusteeOnAddProfilesToComputersTask();
                    break;
                case ZoneDelegationTasks.RemoveProfilesFromComputers:
                    trustees = zoneGetDelegation.GetTrusteeOnRemoveProfilesFromComputersTask();
                    break;
                case ZoneDelegationTasks.ModifyProfilesInComputers:
                    trustees = zoneGetDelegation.GetTrusteeOnModifyProfilesInComputersTask();
                    break;
                case ZoneDelegationTasks.ManageRoleAssignmentsInZoneComputerZonesComputerRoles:
                    // As in GetDelegationTask, this enum value pairs with a method whose name is
                    // shortened.
                    trustees = zoneGetDelegation.GetTrusteeOnManageAssignmentsInZoneCompZonesCompRolesTask();
                    break;
                case ZoneDelegationTasks.DelegateMachineOverridePermissions:
                    trustees = zoneGetDelegation.GetTrusteeOnDelegateMachineOverridePermissionsTask();
                    break;
                case ZoneDelegationTasks.CreateNismap:
                    trustees = zoneGetDelegation.GetTrusteeOnCreateNismapTask();
                    break;
                case ZoneDelegationTasks.AddLocalUsers:
                    trustees = zoneGetDelegation.GetTrusteeOnAddLocalUsersTask();
                    break;
                case ZoneDelegationTasks.AddLocalGroups:
                    trustees = zoneGetDelegation.GetTrusteeOnAddLocalGroupsTask();
                    break;
                case ZoneDelegationTasks.ModifyLocalUsers:
                    trustees = zoneGetDelegation.GetTrusteeOnModifyLocalUsersTask();
                    break;
                case ZoneDelegationTasks.ModifyLocalGroups:
                    trustees = zoneGetDelegation.GetTrusteeOnModifyLocalGroupsTask();
                    break;
                case ZoneDelegationTasks.RemoveLocalUsers:
                    trustees = zoneGetDelegation.GetTrusteeOnRemoveLocalUsersTask();
                    break;
                case ZoneDelegationTasks.RemoveLocalGroups:
                    trustees = zoneGetDelegation.GetTrusteeOnRemoveLocalGroupsTask();
                    break;
            }
            // Null is returned for any value that has no case above.
            return trustees;
        }

        /// <summary>
        /// Same switch again, but it passes the given trustee entries to the matching
        /// GetEffectiveTrusteeOn method of zoneGetDelegation. This method,
        /// GetTrusteesOnDelegationTask and GetDelegationTask cover the same values. A new enum
        /// value needs a case in each of the three, otherwise it yields null here.
        /// </summary>
        private static IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveTrusteesOnDelegationTask(DirectoryEntry[] trustees, ZoneDelegationTasks task, ZoneGetDelegation zoneGetDelegation)
        {
            IEnumerable<ZoneDelegationEffectiveTrustee> effectiveTrustees = null;
            switch (task)
            {
                case ZoneDelegationTasks.AddGroups:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnAddGroupsTask(trustees);
                    break;
                case ZoneDelegationTasks.AddRemoveNisEntry:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnAddRemoveNisEntryTask(trustees);
                    break;
                case ZoneDelegationTasks.AddUsers:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnAddUsersTask(trustees);
                    break;
                case ZoneDelegationTasks.AddComputerRoles:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnAddComputerRolesTask(trustees);
                    break;
                case ZoneDelegationTasks.ComputersAsNisServers:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnComputersAsNisServersTask(trustees);
                    break;
                case ZoneDelegationTasks.DeleteZones:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnDeleteZonesTask(trustees);
                    break;
                case ZoneDelegationTasks.EnforceRolesAndRights:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnEnforceRolesAndRightsTask(trustees);
                    break;
                case ZoneDelegationTasks.Import:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnImportTask(trustees);
                    break;
                case ZoneDelegationTasks.JoinComputers:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnJoinComputersTask(trustees);
                    break;
                case ZoneDelegationTasks.ManageRoleAssignments:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnManageRoleAssignmentsTask(trustees);
                    break;
                case ZoneDelegationTasks.ManageRolesAndRights:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnManageRolesAndRightsTask(trustees);
                    break;
                case ZoneDelegationTasks.ModifyComputerRoles:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnModifyComputerRolesTask(trustees);
                    break;
                case ZoneDelegationTasks.ModifyComputers:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnModifyComputersTask(trustees);
                    break;
                case ZoneDelegationTasks.ModifyGroups:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnModifyGroupsTask(trustees);
                    break;
                case ZoneDelegationTasks.ModifyNisEntry:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnModifyNisEntryTask(trustees);
                    break;
                case ZoneDelegationTasks.ModifyUsers:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnModifyUsersTask(trustees);
                    break;
                case ZoneDelegationTasks.ModifyZone:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnModifyZoneTask(trustees);
                    break;
                case ZoneDelegationTasks.RemoveComputers:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnRemoveComputersTask(trustees);
                    break;
                case ZoneDelegationTasks.RemoveGroups:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnRemoveGroupsTask(trustees);
                    break;
                case ZoneDelegationTasks.RemoveNisMap:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnRemoveNisMapTask(trustees);
                    break;
                case ZoneDelegationTasks.RemoveUsers:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnRemoveUsersTask(trustees);
                    break;
                case ZoneDelegationTasks.CreateComputerZonesComputerRoles:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnCreateComputerZonesComputerRolesTask(trustees);
                    break;
                case ZoneDelegationTasks.RemoveComputerZonesComputerRoles:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnRemoveComputerZonesComputerRolesTask(trustees);
                    break;
                case ZoneDelegationTasks.AddProfilesToComputers:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnAddProfilesToComputersTask(trustees);
                    break;
                case ZoneDelegationTasks.RemoveProfilesFromComputers:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnRemoveProfilesFromComputersTask(trustees);
                    break;
                case ZoneDelegationTasks.ModifyProfilesInComputers:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnModifyProfilesInComputersTask(trustees);
                    break;
                case ZoneDelegationTasks.ManageRoleAssignmentsInZoneComputerZonesComputerRoles:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnManageAssignmentsInZoneCompZonesCompRolesTask(trustees);
                    break;
                case ZoneDelegationTasks.DelegateMachineOverridePermissions:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnDelegateMachineOverridePermissionsTask(trustees);
                    break;
                case ZoneDelegationTasks.CreateNismap:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnCreateNismapTask(trustees);
                    break;
                case ZoneDelegationTasks.AddLocalUsers:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnAddLocalUsersTask(trustees);
                    break;
                case ZoneDelegationTasks.AddLocalGroups:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnAddLocalGroupsTask(trustees);
                    break;
                case ZoneDelegationTasks.ModifyLocalUsers:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnModifyLocalUsersTask(trustees);
                    break;
                case ZoneDelegationTasks.ModifyLocalGroups:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnModifyLocalGroupsTask(trustees);
                    break;
                case ZoneDelegationTasks.RemoveLocalUsers:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnRemoveLocalUsersTask(trustees);
                    break;
                case ZoneDelegationTasks.RemoveLocalGroups:
                    effectiveTrustees = zoneGetDelegation.GetEffectiveTrusteeOnRemoveLocalGroupsTask(trustees);
                    break;
            }
            // Null is returned for any value that has no case above.
            return effectiveTrustees;
        }
    }
}
