/*
 * Wraps a store role assignment scoped to a computer role, either by creating it in the zone's
 * authorization store or by wrapping an existing one, and turns store and COM failures into
 * ApplicationException. The first Create finds or creates the scope named after the computer role
 * and adds the assignment there. The other two overloads wrap an existing assignment, and one of
 * them also seeds the cached computer role. GetComputerRole returns that cache, or finds the scope
 * object in the directory and walks up from it to the zone that holds the role, keeping the result
 * for later calls.
 */
using System;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.API.Azman;
using static Zalmevik.SolraFen.API.Azman.Store;
using Trace = Zalmevik.SolraFen.Util.Trace;
using Adsi = Zalmevik.SolraFen.Util.AD.DirectoryServices;

namespace Zalmevik.SolraFen.API.Dz
{
	/// <summary>
	/// Represents role assignments
	/// </summary>
	internal class AzRoleAssignment : RoleAssignmentBase, IAzRoleAssignment, IRoleAssignment
	{
		/// <summary>
		/// Cached computer role. It is set by the overload taking an IComputerRole or by the first
		/// successful GetComputerRole; once set, no directory search runs again.
		/// </summary>
		private IComputerRole m_cr = null;

		#region IRoleAssignment Members

		internal static AzRoleAssignment Create(
			DALRIVIK50.ComputerRole az,
			Role role,
			string trusteeDn,
			TrusteeType type)
		{
			AzRoleAssignment ra = new AzRoleAssignment();

			// The cast needs the computer role's Zone to be the concrete Zone type, and sits
			// outside the try, so a failed cast is not wrapped.
			Zone zone = (Zone)az.Zone;
			try
			{
				Store store = zone.GetDzStore(true);

				// Only a scope whose display name starts with "$CimsAccessZone" and whose name
				// equals the computer role's name is reused, so a same-named scope of another kind
				// is ignored.
				Scope scope = store.GetScopeFilter().DisplayNameStartsWith(
					new string[] { "$CimsAccessZone" }).NameEquals(az.Name).FindOne();
				
				if (scope == null)
				{
					// New scopes get the display name "$CimsAccessZone1", which the prefix test
					// above matches on later calls. The scope is committed before the assignment
					// refers to it.
					scope = store.CreateScope(az.Name, "$CimsAccessZone1");
					scope.Commit();
				}

				ra.m_assignment = store.CreateAssignment(scope, 
					(role == null) ? null : role.InternalRole,
					trusteeDn, 
					type);
				// A null role yields a null internal role and a null RoleId; otherwise RoleId is
				// the role GUID in "D" form, 32 hex digits hyphenated 8-4-4-4-12.
				ra.RoleId = (role != null) ? role.Guid.ToString("D") : null;
			}
			catch (ObjectNotFoundException<Store> ex)
			{
				// Names the zone by its canonical name, read from the zone ADsPath carried on the
				// exception's store.
				throw new ApplicationException(
					string.Format(
						"Cannot find authorization data for zone {0}. It may be deleted already.",
					    Adsi.GetCanonicalNameFromLdapPath(ex.Object.Zone.ADsPath)),
						ex);
			}
			catch (COMException ex)
			{
				throw new ApplicationException(
					string.Format(
						"Failed to create role assignment. Reason: {0}", ex.Message),
						ex);
			}

			return ra;
		}

		/// <summary>
		/// Internal method to create object based on Zalmevik.SolraFen.API.Azman.RoleAssignment
		/// </summary>
		/// <param name="azAssignment"></param>
		/// <returns></returns>
		internal static AzRoleAssignment Create(Zalmevik.SolraFen.API.Azman.RoleAssignment azAssignment)
		{
			return new AzRoleAssignment()
			{
				m_assignment = azAssignment,
				RoleId = (azAssignment.Role != null) ? azAssignment.Role.Guid.ToString("D") : null
			};
		}

		internal static AzRoleAssignment Create(IComputerRole cr, Zalmevik.SolraFen.API.Azman.RoleAssignment azAssignment)
		{
			return new AzRoleAssignment()
			{
				m_assignment = azAssignment,
				RoleId = (azAssignment.Role != null) ? azAssignment.Role.Guid.ToString("D") : null,
				m_cr = cr
			};
		}

		#endregion

		#region IAZRoleAssignment Members

		/// <summary>
		/// Turns an msDS-AzScope search-result path into its zone: three GetParentDN steps drop the
		/// scope's own DN component and two more, so components S,P1,P2,Z,... become Z,..., rebuilt
		/// as an LDAP path on the same server. The zone found there must be an IHierarchicalZone,
		/// and the role is looked up by scope name.
		/// </summary>
		private static IComputerRole GetComputerRole(Cims cims, string scopeName, string scopePath)
		{
			string dn = Adsi.GetDNFromLdapPath(scopePath);

			string server = Adsi.GetServer(scopePath);

			dn = Adsi.GetParentDN(dn);

			dn = Adsi.GetParentDN(dn);

			dn = Adsi.GetParentDN(dn);

			string zonePath = Adsi.GetLdapPathFromDN(server, dn);

			return (cims.GetZoneByPath(zonePath) as IHierarchicalZone).GetComputerRole(scopeName);
		}

		/// <summary>
		/// Retrieve computer role associated with a role assignment 
		/// </summary>
		/// <returns>IComputerRole object</returns>
		public IComputerRole GetComputerRole()
		{
			if (m_cr != null) return m_cr;

			try
			{
				string scopeName = m_assignment.Scope.Name;
				using (Zalmevik.SolraFen.Util.AD.DirectorySearcherEx finder
						= new Zalmevik.SolraFen.Util.AD.DirectorySearcherEx(
							m_assignment.Store.GetApplicationEntry().GetDirectoryEntry()))
				{
					// Searches one level below the application entry only, for scope objects whose
					// msDS-AzScopeName equals this assignment's scope name.
					finder.SearchScope = System.DirectoryServices.SearchScope.OneLevel;
					finder.SearchFilter = Zalmevik.SolraFen.Util.AD.SearchFilter.And(new Zalmevik.SolraFen.Util.AD.ISearchFilter[] {
						Zalmevik.SolraFen.Util.AD.SearchFilter.EqualityMatch("objectCategory", "msDS-AzScope"), 
						Zalmevik.SolraFen.Util.AD.SearchFilter.EqualityMatch("msDS-AzScopeName", scopeName)
					});

					System.DirectoryServices.SearchResult comp = null;

					using (System.DirectoryServices.SearchResultCollection results = finder.FindAll())
					{
						// Exactly one match resolves the role. Zero matches leave m_cr null, so
						// the check below throws. Two or more matches throw at once.
						if (results.Count == 1)
						{
							comp = results[0];
							m_cr = GetComputerRole(m_assignment.Store.Cims, scopeName, comp.Path);
						}
						else if (results.Count > 1)
						{
							Trace.Warning("Multiple access zones have same name: " + scopeName);
							throw new ApplicationException("Multiple access zones have same name: " + scopeName);
						}
					}

					if (m_cr == null)
					{
						throw new ApplicationException("Failed to find the AD computer: " + scopeName);
					}
				}
			}
			catch (ObjectNotFoundException<Store> ex)
			{
				throw new ApplicationException(
					string.Format(
						"Cannot find authorization data for zone {0}. It may be deleted already.",
					    Adsi.GetCanonicalNameFromLdapPath(ex.Object.Zone.ADsPath)),
						ex);
			}
			catch (COMException ex)
			{
				Trace.Warning("Failed to get Computer profile from role assignment", ex);
				throw new ApplicationException("Failed to get computer profile from role assignment", ex);
			}
			catch (ApplicationException ex)
			{
				// ApplicationExceptions, including the ones raised above, are traced and then
				// rethrown unchanged with their original stack.
				Trace.Warning("Failed to get access zone profile from role assignment", ex);
				throw;
			}

			return m_cr;
		}

		#endregion
	}
}
