/*
 * Represents a role kept in Active Directory as an msDS-AzTask object whose role-definition flag
 * is set, and tracks changes to it in memory until they are written back. The Create and Open
 * factories fill the same private fields, taking them from a name, a search result, a cached or
 * freshly read directory entry, a RoleInfo, or a role DN that is first resolved to its zone store.
 * Name, description, application data and pending operation links are then edited in memory.
 * Commit writes them to the directory, records audit entries and updates the store time stamp;
 * Delete removes the object. A role is identified by a reference of the form "guid@domain", which
 * Equals, Guid and GetRoleEntry all depend on.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.API.EffectiveUsers;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.Azman
{
	internal class Role
	{
		private Role()
		{
		}

		public Guid Guid
		{
			get
			{
				Guid result = Guid.Empty;
				// A new, uncommitted role has no reference, so it reports Guid.Empty.
				if (!string.IsNullOrEmpty(this.m_roleRef))
				{
					string[] refParts = this.m_roleRef.Split(new char[]
					{
						'@'
					});
					result = new Guid(refParts[0]);
				}
				return result;
			}
		}

		public Store Store
		{
			get
			{
				return this.m_store;
			}
		}

		public string Key
		{
			get
			{
				return this.m_roleRef;
			}
		}

		public string Name
		{
			get
			{
				return this.m_name;
			}
			set
			{
				// Null and empty names are rejected here. Create and the Open factories assign the
				// field directly, so they bypass this check.
				if (string.IsNullOrEmpty(value))
				{
					throw new ArgumentException("Name cannot be null or empty");
				}
				this.m_name = value;
			}
		}

		public string Description
		{
			get
			{
				// Getter and setter both turn null into an empty string, so callers never see null
				// even though Open can store it.
				return this.m_desc ?? string.Empty;
			}
			set
			{
				this.m_desc = (value ?? string.Empty);
			}
		}

		/// <summary>
		/// The live dictionary is returned. Callers edit entries in place, and Commit serializes
		/// whatever is in it at that moment.
		/// </summary>
		public Dictionary<string, string> ApplicationData
		{
			get
			{
				return this.m_appdata;
			}
		}

		/// <summary>
		/// True from Create until the first successful Commit. Commit uses it to choose between
		/// creating and updating, and Delete does nothing while it is set.
		/// </summary>
		internal bool IsNewObject { get; private set; }

		/// <summary>
		/// Set at the start of Commit to Create or Update so that both the success and the failure
		/// audit paths report the same kind of operation.
		/// </summary>
		internal DcAuditTrail.OpType RoleOperationType { get; private set; }

		internal static Role Create(Store store, string name)
		{
			// The reference stays null until Commit assigns one from the new directory object.
			// Until then, Equals treats this role as unequal to every role, and GetRoleEntry
			// returns null.
			Role role = new Role
			{
				m_store = store,
				IsNewObject = true,
				m_roleRef = null
			};
			// Setting the old name equal to the new name means Commit will not try to rename on
			// first save; a new object is created directly under its name.
			role.m_oldname = (role.m_name = name);
			role.m_desc = string.Empty;
			return role;
		}

		internal static Role Open(Store store, SearchResult roleResult)
		{
			Role result = null;
			// Search results that lack the role-definition flag, or have it set to false, are
			// logged and produce a null result instead of an exception.
			if (!roleResult.Properties.Contains("msDS-AzTaskIsRoleDefinition") || !(bool)DirectoryEntryEx.GetProperties(roleResult, "msDS-AzTaskIsRoleDefinition")[0])
			{
				Trace.Warning(string.Format("{0} is not a DZ role object", roleResult.Path), new object[0]);
			}
			else if (roleResult.Properties.Contains("cn") && roleResult.Properties.Contains("objectGUID"))
			{
				// The objectGUID comes back as a byte array. It is converted to a Guid and joined
				// with the domain taken from the LDAP path to build the same "guid@domain"
				// reference that Commit produces.
				Guid guid = new Guid((byte[])DirectoryEntryEx.GetProperties(roleResult, "objectGUID")[0]);
				string domainNameFromLdapPath = DirectoryServices.GetDomainNameFromLdapPath(roleResult.Path);
				result = new Role
				{
					m_store = store,
					IsNewObject = false,
					m_roleRef = guid.ToString() + "@" + domainNameFromLdapPath,
					m_name = (string)DirectoryEntryEx.GetProperties(roleResult, "cn")[0]
				};
				result.m_oldname = result.m_name;
				if (roleResult.Properties.Contains("description"))
				{
					result.m_desc = (string)DirectoryEntryEx.GetProperties(roleResult, "description")[0];
				}
				// Application data is optional. When it is missing, the dictionary stays empty,
				// and a later Commit will clear the attribute only if it has a value.
				if (roleResult.Properties.Contains("msDS-AzApplicationData"))
				{
					Helper.ParseApplicationData(result.m_appdata, (string)DirectoryEntryEx.GetProperties(roleResult, "msDS-AzApplicationData")[0]);
				}
			}
			else
			{
				// An object flagged as a role but missing cn or objectGUID is logged and yields
				// null, so callers must handle a null role.
				Trace.Warning("Corrupted DZ role: missing rdn/objectGUID,\n\tpath: {0}", new object[]
				{
					roleResult.Path
				});
			}
			return result;
		}

		internal static Role Open(Store store, string roleDn)
		{
			Role role = null;
			bool isCached = false;
			EffectiveCache cache = CacheSession.Cache;
			// A cache is used only when a session cache exists; otherwise the method always reads
			// from the directory.
			if (cache != null)
			{
				EffectiveCache.RoleObjectCache cachedRole;
				// A hit may hold a null entry. In that case isCached is true but no role is built,
				// so the method returns null without querying the directory again.
				isCached = cache.TryGetRole(roleDn, out cachedRole);
				if (isCached && cachedRole != null)
				{
					role = new Role
					{
						m_store = store,
						IsNewObject = false,
						m_roleRef = cachedRole.Reference,
						m_name = cachedRole.Name,
						m_desc = cachedRole.Description
					};
					role.m_oldname = role.m_name;
					Helper.ParseApplicationData(role.m_appdata, cachedRole.AppData);
				}
			}
			if (!isCached)
			{
				// Only REQUIRED_ATTRIBUTES are loaded, using the store's server and credentials. A
				// null entry is turned into an ApplicationException.
				using (DirectoryEntry directoryEntry = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(store.Cims.Server, roleDn), store.Cims.UserName, store.Cims.Password, Role.REQUIRED_ATTRIBUTES))
				{
					if (directoryEntry == null)
					{
						throw new ApplicationException("Cannot found DZ role object");
					}
					EffectiveCache.RoleObjectCache roleObjectCache = EffectiveCache.RoleObjectCache.Get(directoryEntry);
					// Get can return null, for example when the entry is not a usable role; the
					// method then returns null.
					if (roleObjectCache != null)
					{
						role = new Role
						{
							m_store = store,
							IsNewObject = false,
							m_roleRef = roleObjectCache.Reference,
							m_name = roleObjectCache.Name,
							m_desc = roleObjectCache.Description
						};
						role.m_oldname = role.m_name;
						Helper.ParseApplicationData(role.m_appdata, roleObjectCache.AppData);
					}
					if (cache != null)
					{
						// The result is cached even when it is null, so later lookups of the same
						// DN in this session return the same outcome without going back to the
						// directory.
						cache.SetRole(roleDn, roleObjectCache);
					}
				}
			}
			return role;
		}

		internal static Role Open(Store store, RoleInfo roleInfo)
		{
			// Builds the role entirely from already loaded data with no directory access. The
			// description may be null here; the Description getter hides that.
			Role role = new Role();
			role.m_store = store;
			role.IsNewObject = false;
			role.m_roleRef = roleInfo.Ref;
			role.m_name = roleInfo.Cn;
			role.m_oldname = role.m_name;
			role.m_desc = roleInfo.Description;
			if (!string.IsNullOrEmpty(roleInfo.AppData))
			{
				Helper.ParseApplicationData(role.m_appdata, roleInfo.AppData);
			}
			return role;
		}

		internal static Role Open(Cims cims, string roleDn)
		{
			Store zoneStore = null;
			try
			{
				// The zone is taken to be four DN levels above the role: the parent is taken four
				// times in a row before the zone is looked up by path.
				string parentDN = DirectoryServices.GetParentDN(DirectoryServices.GetParentDN(DirectoryServices.GetParentDN(DirectoryServices.GetParentDN(roleDn))));
				IZone zoneByPath = cims.GetZoneByPath(parentDN);
				zoneStore = Store.Open((Zone)zoneByPath, zoneByPath.GetDirectoryEntry());
			}
			catch (InvalidOperationException ex)
			{
				// Both expected failure types are logged and wrapped in an ApplicationException
				// that carries the role DN, so callers catch one exception type.
				Trace.Warning("Invalid role path: " + roleDn, ex);
				throw new ApplicationException("Failed to get DZ store from role DN: " + roleDn, ex);
			}
			catch (ApplicationException ex2)
			{
				Trace.Warning("Failed to get DZ store from role DN: " + roleDn, ex2);
				throw new ApplicationException("Failed to get DZ store from role DN: " + roleDn, ex2);
			}
			// Once the store is resolved, this goes through the DN overload, so the session cache
			// applies.
			return Role.Open(zoneStore, roleDn);
		}

		public void AddOperation(Operation op)
		{
			// Adding cancels any pending removal of the same operation, and duplicates are
			// ignored, so whichever of add or remove is called last wins at Commit.
			this.m_opsToRemove.Remove(op);
			if (!this.m_opsToAdd.Contains(op))
			{
				this.m_opsToAdd.Add(op);
			}
		}

		public void RemoveOperation(Operation op)
		{
			// The reverse of AddOperation: a pending add is cancelled and the removal is queued
			// once.
			this.m_opsToAdd.Remove(op);
			if (!this.m_opsToRemove.Contains(op))
			{
				this.m_opsToRemove.Add(op);
			}
		}

		public void RemoveAllOperations()
		{
			// The flag tells Commit to ignore the operations already stored on the object.
			// Operations added after this call are still written, on an empty base.
			this.m_opsToAdd.Clear();
			this.m_opsToRemove.Clear();
			this.m_isClearOldOperations = true;
		}

		public void Commit()
		{
			DirectoryEntry directoryEntry = null;
			if (this.IsNewObject)
			{
				this.RoleOperationType = DcAuditTrail.OpType.Create;
				// A new role is created as an msDS-AzTask child of the store's task container and
				// marked as a role definition. Nothing is written until CommitChanges.
				using (DirectoryEntry container = this.m_store.GetContainer("AzTaskObjectContainer-", true))
				{
					directoryEntry = container.Children.Add(DirectoryServices.GetCNFromName(this.m_name), "msDS-AzTask");
					DirectoryEntryEx.GetProperties(directoryEntry, "msDS-AzTaskIsRoleDefinition").Value = true;
				}
			}
			else
			{
				this.RoleOperationType = DcAuditTrail.OpType.Update;
				// An existing role is found again by GUID. If it has been deleted,
				// ObjectNotFoundException is thrown before any audit record is written.
				SearchResult roleEntry = this.GetRoleEntry();
				if (roleEntry == null)
				{
					throw new ObjectNotFoundException<Role>(this);
				}
				directoryEntry = roleEntry.GetDirectoryEntry();
				// Refreshing loads the current attribute values, so the null checks and the merge
				// of existing operation links below see what is stored now.
				directoryEntry.RefreshCache(Role.REQUIRED_ATTRIBUTES);
			}
			if (directoryEntry != null)
			{
				try
				{
					// Rename applies only to existing objects whose name changed under ordinal
					// comparison. A change in letter case alone therefore counts as a rename.
					if (!this.IsNewObject && !this.m_name.Equals(this.m_oldname, StringComparison.Ordinal))
					{
						directoryEntry.Rename(DirectoryServices.GetCNFromName(this.m_name));
					}
					// An empty description clears the attribute, but only when a value is present,
					// so no change is sent for an attribute that is already empty.
					if (string.IsNullOrEmpty(this.m_desc))
					{
						if (DirectoryEntryEx.GetProperties(directoryEntry, "description").Value != null)
						{
							DirectoryEntryEx.GetProperties(directoryEntry, "description").Clear();
						}
					}
					else
					{
						DirectoryEntryEx.GetProperties(directoryEntry, "description").Value = this.m_desc;
					}
					// Application data follows the same rule: the composed string is written when
					// it is non-empty, and otherwise an existing value is cleared.
					string applicationData = Helper.ComposeApplicationData(this.m_appdata);
					if (string.IsNullOrEmpty(applicationData))
					{
						if (DirectoryEntryEx.GetProperties(directoryEntry, "msDS-AzApplicationData").Value != null)
						{
							DirectoryEntryEx.GetProperties(directoryEntry, "msDS-AzApplicationData").Clear();
						}
					}
					else
					{
						DirectoryEntryEx.GetProperties(directoryEntry, "msDS-AzApplicationData").Value = applicationData;
					}
					// The operation links are rewritten only when something is pending. Otherwise
					// the stored links stay untouched.
					if (this.m_isClearOldOperations || this.m_opsToAdd.Count > 0 || this.m_opsToRemove.Count > 0)
					{
						// DNs are matched case-insensitively. The dictionary is used as a set; its
						// values are never read.
						Dictionary<string, object> operationDns = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
						if (!this.IsNewObject)
						{
							IEnumerable<string> attributeMultiValues = DirectoryServices.GetAttributeMultiValues<string>(directoryEntry, "msDS-OperationsForAzTask");
							// Example: stored {A, B}, add C, remove A gives {B, C}. If
							// RemoveAllOperations was called, the start is empty and the result is
							// {C}.
							if (!this.m_isClearOldOperations && attributeMultiValues != null)
							{
								foreach (string key in attributeMultiValues)
								{
									operationDns.Add(key, null);
								}
							}
						}
						foreach (Operation operation in this.m_opsToAdd)
						{
							// Each pending operation is resolved to its current directory DN. One
							// missing operation aborts the whole commit before CommitChanges, so
							// no partial write happens.
							SearchResult operationEntry = operation.GetOperationEntry();
							if (operationEntry == null)
							{
								throw new ObjectNotFoundException<Operation>(operation);
							}
							string operationDn = DirectoryServices.GetDNFromLdapPath(operationEntry.Path);
							if (!operationDns.ContainsKey(operationDn))
							{
								operationDns.Add(operationDn, null);
							}
						}
						foreach (Operation operation in this.m_opsToRemove)
						{
							SearchResult operationEntry = operation.GetOperationEntry();
							if (operationEntry == null)
							{
								throw new ObjectNotFoundException<Operation>(operation);
							}
							string operationDn = DirectoryServices.GetDNFromLdapPath(operationEntry.Path);
							// Removing a DN that is not in the set does nothing.
							operationDns.Remove(operationDn);
						}
						PropertyValueCollection properties = DirectoryEntryEx.GetProperties(directoryEntry, "msDS-OperationsForAzTask");
						// An empty result clears the attribute when it holds a value; otherwise
						// the whole list replaces the stored values.
						if (operationDns.Count == 0)
						{
							if (properties.Value != null)
							{
								properties.Clear();
							}
						}
						else
						{
							string[] operationDnValues = new string[operationDns.Count];
							operationDns.Keys.CopyTo(operationDnValues, 0);
							properties.Value = operationDnValues;
						}
					}
					// All staged changes are sent together here. Everything after this line runs
					// only when the write succeeded.
					DirectoryEntryEx.CommitChanges(directoryEntry);
					string auditName = this.m_name;
					// Audit entries use the name without a leading "role-" prefix, matched
					// ignoring case, so "role-Admins" is reported as "Admins".
					if (auditName.StartsWith("role-", StringComparison.CurrentCultureIgnoreCase))
					{
						auditName = auditName.Substring("role-".Length);
					}
					new DcAuditTrail.RoleOperation().Success(this.RoleOperationType, this.m_store.Zone.FullName, auditName);
					// This must run before the pending lists are cleared below, because it reports
					// each queued add and remove.
					this.RightSuccessReportToEventsViewer(auditName);
					this.m_opsToAdd.Clear();
					this.m_opsToRemove.Clear();
					this.m_isClearOldOperations = false;
					this.m_oldname = this.m_name;
					if (this.IsNewObject)
					{
						// A newly created object now gets its "guid@domain" reference, which makes
						// Equals, Guid and GetRoleEntry usable, and later commits become updates.
						this.m_roleRef = directoryEntry.Guid.ToString() + "@" + DirectoryServices.GetDomainNameFromLdapPath(directoryEntry.Path);
						this.IsNewObject = false;
					}
					// The role time stamp on the store is updated only after a successful write.
					this.m_store.UpdateTimeStamp(Store.TimeStampType.Role);
				}
				catch (Exception ex)
				{
					string auditName = this.m_name;
					if (auditName.StartsWith("role-", StringComparison.CurrentCultureIgnoreCase))
					{
						auditName = auditName.Substring("role-".Length);
					}
					// On failure, the failure is audited for the role and for each pending
					// operation link, and the exception is rethrown. The pending lists and the
					// new-object state are kept as they were.
					new DcAuditTrail.RoleOperation().Failure(this.RoleOperationType, this.m_store.Zone.FullName, auditName, ex.Message);
					this.RightFailedReportToEventsViewer(auditName, ex.Message);
					throw;
				}
				finally
				{
					// The entry is disposed on both paths, whether it came from the container or
					// from the search result.
					directoryEntry.Dispose();
				}
			}
		}

		public void Delete()
		{
			// An uncommitted role exists only in memory, so Delete returns without touching the
			// directory or the audit trail.
			if (!this.IsNewObject)
			{
				try
				{
					// A missing object raises ObjectNotFoundException inside the try, so it is
					// also audited as a failed delete before being rethrown.
					SearchResult roleEntry = this.GetRoleEntry();
					if (roleEntry == null)
					{
						throw new ObjectNotFoundException<Role>(this);
					}
					using (DirectoryEntry directoryEntry = roleEntry.GetDirectoryEntry())
					{
						DirectoryEntryEx.Remove(directoryEntry);
					}
					string auditName = this.m_name;
					if (auditName.StartsWith("role-", StringComparison.CurrentCultureIgnoreCase))
					{
						auditName = auditName.Substring("role-".Length);
					}
					new DcAuditTrail.RoleOperation().Success(DcAuditTrail.OpType.Delete, this.m_store.Zone.FullName, auditName);
					this.m_store.UpdateTimeStamp(Store.TimeStampType.Role);
				}
				catch (Exception ex)
				{
					string auditName = this.m_name;
					if (auditName.StartsWith("role-", StringComparison.CurrentCultureIgnoreCase))
					{
						auditName = auditName.Substring("role-".Length);
					}
					new DcAuditTrail.RoleOperation().Failure(DcAuditTrail.OpType.Delete, this.m_store.Zone.FullName, auditName, ex.Message);
					throw;
				}
			}
		}

		/// <summary>
		/// Reports each queued add as Create and each queued remove as Delete. Only operations
		/// whose names start with pam-, pc-, desktop-, net- or winapp- (ignoring case) are
		/// reported, with that prefix removed; for example "net-Proxy" is reported as "Proxy".
		/// Other operations are skipped.
		/// </summary>
		private void RightSuccessReportToEventsViewer(string roleName)
		{
			foreach (Operation operation in this.m_opsToAdd)
			{
				if (operation.Name.StartsWith("pam-", StringComparison.CurrentCultureIgnoreCase))
				{
					// The role's zone name and the operation's own zone name are passed
					// separately, so a role can be linked to an operation from another zone.
					new DcAuditTrail.RoleOperation().RightSuccess(DcAuditTrail.OpType.Create, roleName, this.m_store.Zone.Name, operation.Name.Substring("pam-".Length), operation.Store.Zone.Name);
				}
				else if (operation.Name.StartsWith("pc-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightSuccess(DcAuditTrail.OpType.Create, roleName, this.m_store.Zone.Name, operation.Name.Substring("pc-".Length), operation.Store.Zone.Name);
				}
				else if (operation.Name.StartsWith("desktop-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightSuccess(DcAuditTrail.OpType.Create, roleName, this.m_store.Zone.Name, operation.Name.Substring("desktop-".Length), operation.Store.Zone.Name);
				}
				else if (operation.Name.StartsWith("net-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightSuccess(DcAuditTrail.OpType.Create, roleName, this.m_store.Zone.Name, operation.Name.Substring("net-".Length), operation.Store.Zone.Name);
				}
				else if (operation.Name.StartsWith("winapp-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightSuccess(DcAuditTrail.OpType.Create, roleName, this.m_store.Zone.Name, operation.Name.Substring("winapp-".Length), operation.Store.Zone.Name);
				}
			}
			foreach (Operation operation in this.m_opsToRemove)
			{
				if (operation.Name.StartsWith("pam-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightSuccess(DcAuditTrail.OpType.Delete, roleName, this.m_store.Zone.Name, operation.Name.Substring("pam-".Length), operation.Store.Zone.Name);
				}
				else if (operation.Name.StartsWith("pc-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightSuccess(DcAuditTrail.OpType.Delete, roleName, this.m_store.Zone.Name, operation.Name.Substring("pc-".Length), operation.Store.Zone.Name);
				}
				else if (operation.Name.StartsWith("desktop-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightSuccess(DcAuditTrail.OpType.Delete, roleName, this.m_store.Zone.Name, operation.Name.Substring("desktop-".Length), operation.Store.Zone.Name);
				}
				else if (operation.Name.StartsWith("net-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightSuccess(DcAuditTrail.OpType.Delete, roleName, this.m_store.Zone.Name, operation.Name.Substring("net-".Length), operation.Store.Zone.Name);
				}
				else if (operation.Name.StartsWith("winapp-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightSuccess(DcAuditTrail.OpType.Delete, roleName, this.m_store.Zone.Name, operation.Name.Substring("winapp-".Length), operation.Store.Zone.Name);
				}
			}
		}

		/// <summary>
		/// Same prefix filtering and stripping as the success report, with the exception message
		/// added to each failure entry.
		/// </summary>
		private void RightFailedReportToEventsViewer(string roleName, string warningMsg)
		{
			foreach (Operation operation in this.m_opsToAdd)
			{
				if (operation.Name.StartsWith("pam-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightFailure(DcAuditTrail.OpType.Create, roleName, this.m_store.Zone.Name, operation.Name.Substring("pam-".Length), operation.Store.Zone.Name, warningMsg);
				}
				else if (operation.Name.StartsWith("pc-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightFailure(DcAuditTrail.OpType.Create, roleName, this.m_store.Zone.Name, operation.Name.Substring("pc-".Length), operation.Store.Zone.Name, warningMsg);
				}
				else if (operation.Name.StartsWith("desktop-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightFailure(DcAuditTrail.OpType.Create, roleName, this.m_store.Zone.Name, operation.Name.Substring("desktop-".Length), operation.Store.Zone.Name, warningMsg);
				}
				else if (operation.Name.StartsWith("net-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightFailure(DcAuditTrail.OpType.Create, roleName, this.m_store.Zone.Name, operation.Name.Substring("net-".Length), operation.Store.Zone.Name, warningMsg);
				}
				else if (operation.Name.StartsWith("winapp-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightFailure(DcAuditTrail.OpType.Create, roleName, this.m_store.Zone.Name, operation.Name.Substring("winapp-".Length), operation.Store.Zone.Name, warningMsg);
				}
			}
			foreach (Operation operation in this.m_opsToRemove)
			{
				if (operation.Name.StartsWith("pam-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightFailure(DcAuditTrail.OpType.Delete, roleName, this.m_store.Zone.Name, operation.Name.Substring("pam-".Length), operation.Store.Zone.Name, warningMsg);
				}
				else if (operation.Name.StartsWith("pc-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightFailure(DcAuditTrail.OpType.Delete, roleName, this.m_store.Zone.Name, operation.Name.Substring("pc-".Length), operation.Store.Zone.Name, warningMsg);
				}
				else if (operation.Name.StartsWith("desktop-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightFailure(DcAuditTrail.OpType.Delete, roleName, this.m_store.Zone.Name, operation.Name.Substring("desktop-".Length), operation.Store.Zone.Name, warningMsg);
				}
				else if (operation.Name.StartsWith("net-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightFailure(DcAuditTrail.OpType.Delete, roleName, this.m_store.Zone.Name, operation.Name.Substring("net-".Length), operation.Store.Zone.Name, warningMsg);
				}
				else if (operation.Name.StartsWith("winapp-", StringComparison.CurrentCultureIgnoreCase))
				{
					new DcAuditTrail.RoleOperation().RightFailure(DcAuditTrail.OpType.Delete, roleName, this.m_store.Zone.Name, operation.Name.Substring("winapp-".Length), operation.Store.Zone.Name, warningMsg);
				}
			}
		}

		internal SearchResult GetRoleEntry()
		{
			// Returns null for a role that has not been committed, because there is no reference
			// to search by.
			SearchResult result = null;
			if (this.m_roleRef != null)
			{
				string[] refParts = this.m_roleRef.Split(new char[]
				{
					'@'
				});
				Guid guid = new Guid(refParts[0]);
				using (DirectorySearcherEx searcher = new DirectorySearcherEx(this.m_store.Cims.Server, this.m_store.Cims.UserName, this.m_store.Cims.Password))
				{
					// The search runs against the global catalog and matches the objectGUID bytes,
					// so the object can be found after a rename or a move.
					searcher.Target = DirectorySearcherEx.TargetType.GC;
					searcher.SearchFilter = SearchFilter.EqualityMatch("objectGUID", guid.ToByteArray());
					searcher.PropertiesToLoad.AddRange(Role.REQUIRED_ATTRIBUTES);
					result = searcher.FindOne();
				}
			}
			return result;
		}

		public override bool Equals(object obj)
		{
			bool result = false;
			if (obj is Role)
			{
				Role role = (Role)obj;
				// Two roles are equal only when both have a non-empty reference and the references
				// match ignoring case. Two unsaved roles are never equal, not even when they have
				// the same name.
				result = (!string.IsNullOrEmpty(this.m_roleRef) && !string.IsNullOrEmpty(role.m_roleRef) && this.m_roleRef.Equals(role.m_roleRef, StringComparison.OrdinalIgnoreCase));
			}
			return result;
		}

		public override int GetHashCode()
		{
			// Roles with a reference hash by that string; unsaved roles fall back to identity
			// hashing.
			if (!string.IsNullOrEmpty(this.m_roleRef))
			{
				return this.m_roleRef.GetHashCode();
			}
			return base.GetHashCode();
		}

		internal const string CLASS = "msDS-AzTask";

		internal const string ATTRIBUTE_ISROLE = "msDS-AzTaskIsRoleDefinition";

		internal const string ATTRIBUTE_APPDATA = "msDS-AzApplicationData";

		internal const string ATTRIBUTE_OPERATIONS = "msDS-OperationsForAzTask";

		internal const string ATTRIBUTE_DESC = "description";

		internal const string ATTRIBUTE_GUID = "objectGUID";

		internal const string ATTRIBUTE_CN = "cn";

		/// <summary>
		/// This attribute set is used to load the directory entry in Open, in the refresh before
		/// Commit, and in the GUID search in GetRoleEntry. The Open and Commit code reads these
		/// attributes.
		/// </summary>
		internal static string[] REQUIRED_ATTRIBUTES = new string[]
		{
			"msDS-AzTaskIsRoleDefinition",
			"msDS-AzApplicationData",
			"msDS-OperationsForAzTask",
			"description",
			"objectGUID",
			"cn"
		};

		private Store m_store;

		/// <summary>
		/// Holds "guid@domain" once the role exists in the directory, and null for a role from
		/// Create that has not yet been committed.
		/// </summary>
		private string m_roleRef;

		/// <summary>
		/// The name as last read or committed; Commit compares it with m_name to decide whether to
		/// rename.
		/// </summary>
		private string m_oldname;

		private string m_name;

		private string m_desc;

		/// <summary>
		/// Keys are compared ignoring case, so keys that differ only in case refer to the same
		/// entry.
		/// </summary>
		private Dictionary<string, string> m_appdata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Operations queued to link at the next Commit. The two lists never hold the same
		/// operation, because Add and Remove move it between them.
		/// </summary>
		private List<Operation> m_opsToAdd = new List<Operation>();

		private List<Operation> m_opsToRemove = new List<Operation>();

		/// <summary>
		/// Set by RemoveAllOperations and cleared after a successful Commit. When set, Commit does
		/// not keep the operation links already stored.
		/// </summary>
		private bool m_isClearOldOperations;
	}
}
