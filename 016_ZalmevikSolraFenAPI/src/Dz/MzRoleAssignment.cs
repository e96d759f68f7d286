/*
 * Wraps a store role assignment scoped to one computer and keyed by that computer's host name.
 * Create works out the host name, finds or creates the scope of that name in the zone store, and
 * adds the assignment. The other overloads wrap an existing assignment, and one also seeds the
 * cached computer. GetComputer returns the cache, or reads the host name back from the scope name
 * and tries in turn: the zone's computer profile and scp objects, the zone's computer-zone
 * objects, then GC searches by DNS host name, stopping at the first stage that matches.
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
	internal class MzRoleAssignment : RoleAssignmentBase, IMzRoleAssignment, IRoleAssignment
	{
		/// <summary>
		/// Cached computer. It is set by the overload taking an IHierarchicalZoneComputer or by the
		/// first successful GetComputer, after which every search is skipped.
		/// </summary>
		private IComputer m_comp = null;

		#region IRoleAssignment Members

		internal static MzRoleAssignment Create(IComputer computer, Role role, 
			string trustee, TrusteeType type)
		{
			MzRoleAssignment ra = new MzRoleAssignment();

			Zone zone = (Zone)computer.Zone;
			// The host name source depends on the computer type. A hierarchical zone computer uses
			// its DnsHostName; any other computer uses the first DN component of ProfileADsPath,
			// passed through GetNameFromCN.
			DALRIVIK50.HierarchicalZoneComputer hzc = computer as DALRIVIK50.HierarchicalZoneComputer;
			string host = null;
			if (hzc == null)
			{
				//WindowsComputer
				host = Zalmevik.SolraFen.Util.AD.DirectoryServices.GetNameFromCN(
								Zalmevik.SolraFen.Util.AD.DirectoryServices.GetFirstDNAttribute(
								computer.ProfileADsPath));
			}
			else
			{
				//HierarchicalZoneComputer
				host = hzc.DnsHostName;
			}

			// A null host name stops here, before the store is opened, so no scope or assignment
			// is created.
			if (host == null) throw new ApplicationException("Failed to get the computer host name");

			try
			{
				Store store = zone.GetDzStore(true);

				// Only a scope whose display name starts with "$CimsComputerZone" and whose name
				// equals the host is reused. A missing one is created with display name
				// "$CimsComputerZone1" and committed before the assignment is added.
				Scope scope = store.GetScopeFilter().DisplayNameStartsWith(new string[] { "$CimsComputerZone" }).NameEquals(host).FindOne();

				if (scope == null)
				{
					scope = store.CreateScope(host, "$CimsComputerZone1");
					scope.Commit();
				}

				ra.m_assignment = store.CreateAssignment(scope, (role == null) ? null : role.InternalRole, trustee, type);
				ra.RoleId = (role != null) ? role.Guid.ToString("D") : null;
			}
			catch (ObjectNotFoundException<Store> ex)
			{
				throw new ApplicationException(string.Format("Cannot find authorization data for zone {0}. It may be deleted already.",
					Zalmevik.SolraFen.Util.AD.DirectoryServices.GetCanonicalNameFromLdapPath(ex.Object.Zone.ADsPath)),
					ex);
			}
			catch (COMException ex)
			{
				throw new ApplicationException(string.Format("Failed to create role assignment. Reason: {0}", ex.Message), ex);
			}

			return ra;
		}

		/// <summary>
		/// Internal method to create object based on Zalmevik.SolraFen.API.Azman.RoleAssignment
		/// </summary>
		/// <param name="azAssignment"></param>
		/// <returns></returns>
		internal static MzRoleAssignment Create(Zalmevik.SolraFen.API.Azman.RoleAssignment azAssignment)
		{
			return new MzRoleAssignment()
			{
				m_assignment = azAssignment,
				RoleId = (azAssignment.Role != null) ? azAssignment.Role.Guid.ToString("D") : null
			};
		}

		internal static MzRoleAssignment Create(
			IHierarchicalZoneComputer comp,
			Zalmevik.SolraFen.API.Azman.RoleAssignment azAssignment)
		{
			return new MzRoleAssignment()
			{
				m_assignment = azAssignment,
				RoleId = (azAssignment.Role != null) ? azAssignment.Role.Guid.ToString("D") : null,
				m_comp = comp
			};
		}

		#endregion
		#region IMZRoleAssignment Members

		/// <summary>
		/// Retrieve computer associated with a role assignment 
		/// </summary>
		/// <returns>Computer object</returns>
		public IComputer GetComputer()
		{
			if (m_comp != null) return m_comp;

			try
			{
				// The scope name is the host name that Create stored, so it is the search key for
				// every stage below.
				string dns = m_assignment.Scope.Name;

				System.DirectoryServices.SearchResult comp = null;

				//Search by server scp
				if (comp == null)
				{
					if (m_comp == null)
					{
						using (Zalmevik.SolraFen.Util.AD.DirectorySearcherEx finder
							= new Zalmevik.SolraFen.Util.AD.DirectorySearcherEx(
								m_assignment.Store.Zone.GetComputersContainer()))
						{
							// Searches one level under the zone's computers container for objects
							// that match any of the three filters and are named exactly the host.
							finder.SearchScope = System.DirectoryServices.SearchScope.OneLevel;
							finder.SearchFilter = Zalmevik.SolraFen.Util.AD.SearchFilter.And(new Zalmevik.SolraFen.Util.AD.ISearchFilter[] {
								Zalmevik.SolraFen.Util.AD.SearchFilter.Or(
									new Zalmevik.SolraFen.Util.AD.ISearchFilter[] {
										Computers.GetSearchFilter(),
										DALRIVIK50.HierarchicalComputers.GetScpSearchFilter(), 
										DALRIVIK50.WindowsComputers.GetScpSearchFilter()
									}),
								Zalmevik.SolraFen.Util.AD.SearchFilter.EqualityMatch(
									"name", 
									dns)
							});
									
							using (System.DirectoryServices.SearchResultCollection results = finder.FindAll())
							{
								// One match is resolved by profile path, more than one throws, and
								// none falls through to the next stage.
								if (results.Count == 1)
								{
									comp = results[0];
									m_comp
										= m_assignment.Store.Cims.GetComputerByProfilePath(
										comp.Path);
								}
								else if (results.Count > 1)
								{
									Trace.Warning("Multiple computer scps have same DNS host name: " + dns);
									throw new ApplicationException("Multiple computer scps have same DNS host name: " + dns);
								}
							}
						}
					}
				}

				//Search mz computer zone only
				if (comp == null)
				{
					// Each stage runs only while comp is still null, so a later stage runs only if
					// every earlier one matched nothing.
					if (m_comp == null)
					{
						using (Zalmevik.SolraFen.Util.AD.DirectorySearcherEx finder2
							= new Zalmevik.SolraFen.Util.AD.DirectorySearcherEx(
								m_assignment.Store.Zone.GetComputersContainer()))
						{
							finder2.SearchScope = System.DirectoryServices.SearchScope.OneLevel;
							// Computer-zone objects are named with ":zone" appended to the host,
							// so host "h1" is looked up as "h1:zone"; a single match is resolved
							// through GetComputerByComputerZone.
							finder2.SearchFilter = Zalmevik.SolraFen.Util.AD.SearchFilter.And(new Zalmevik.SolraFen.Util.AD.ISearchFilter[] {
								DALRIVIK50.HierarchicalComputers.GetComputerZoneSearchFilter(), 
								Zalmevik.SolraFen.Util.AD.SearchFilter.EqualityMatch("name", dns + ":zone")
							});

							using (System.DirectoryServices.SearchResultCollection results = finder2.FindAll())
							{
								if (results.Count == 1)
								{
									comp = results[0];
									m_comp
										= m_assignment.Store.Cims.GetComputerByComputerZone(
										comp.Path);
								}
								else if (results.Count > 1)
								{
									Trace.Warning("Multiple computer zones have same DNS host name: " + dns);
									throw new ApplicationException("Multiple computer zones have same DNS host name: " + dns);
								}
							}
						}
					}
				}

				// The last attempts search the whole directory by DNS host name, trying DALRIVIK
				// computers before plain AD computers. In each search exactly one match is
				// accepted, and a second match throws.
				if (comp == null)
				{
					if (m_comp == null)
					{
						//Failed to find the computer by scp and mz computer zone; Try finding al computer objects
						System.Collections.Generic.IEnumerable<System.DirectoryServices.SearchResult> results
							= Zalmevik.SolraFen.Util.AD.DirectoryServices.GetComputersByDnsHostName(
							m_assignment.Store.Cims.Server,
							m_assignment.Store.Cims.UserName,
							m_assignment.Store.Cims.Password,
							Zalmevik.SolraFen.Util.AD.DirectorySearcherEx.TargetType.GC,
							dns);

						// Results are read one at a time. The first is resolved with
						// GetComputerByPath straight away, and a second one makes the method throw
						// even though the first was already resolved. The search runs against the
						// Cims server with its stored user name and password.
						bool first = true;
						foreach (System.DirectoryServices.SearchResult res in results)
						{
							if (first)
							{
								first = false;
								comp = res;
								m_comp
									= m_assignment.Store.Cims.GetComputerByPath(
									comp.Path);
							}
							else
							{
								Trace.Warning("Multiple computers have same DNS host name: " + dns);
								throw new ApplicationException("Multiple computers have same DNS host name: " + dns);
							}
						}

						// Runs only when the first search returned no entry at all.
						if (comp == null)
						{
							//Failed to find the computer by scp and computer zone; Try finding al windows computer objects
							System.Collections.Generic.IEnumerable<System.DirectoryServices.SearchResult> results2
								= Zalmevik.SolraFen.Util.AD.DirectoryServices.GetComputersByDnsHostName(
								m_assignment.Store.Cims.Server,
								m_assignment.Store.Cims.UserName,
								m_assignment.Store.Cims.Password,
								Zalmevik.SolraFen.Util.AD.DirectorySearcherEx.TargetType.GC,
								dns);

							first = true;
							foreach (System.DirectoryServices.SearchResult res in results2)
							{
								if (first)
								{
									first = false;
									comp = res;
									m_comp
										= m_assignment.Store.Cims.GetComputerByPath(
										comp.Path);
								}
								else
								{
									Trace.Warning("Multiple computers have same DNS host name: " + dns);
									throw new ApplicationException("Multiple computers have same DNS host name: " + dns);
								}
							}
						}
					}
				}

				// This is also reached when a stage matched but its resolver returned null. In
				// that case comp is already set, so later stages are skipped and this throw
				// follows.
				if (m_comp == null)
				{
					throw new ApplicationException("Failed to find the AD computer: " + dns);
				}
			}
			catch (COMException ex)
			{
				// COM errors from any search or resolution become ApplicationException.
				// ApplicationExceptions, including those thrown above, are traced and rethrown as
				// they are.
				Trace.Warning("Failed to get Computer profile from role assignment", ex);
				throw new ApplicationException("Failed to get computer profile from role assignment", ex);
			}
			catch (ApplicationException ex)
			{
				Trace.Warning("Failed to get Computer profile from role assignment", ex);
				throw;
			}

			return m_comp;
		}

		#endregion
	}
}
