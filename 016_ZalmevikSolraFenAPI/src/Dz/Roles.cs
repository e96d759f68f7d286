/*
 * Holds lists of role filters and assignment filters, and enumerates the distinct roles they
 * produce. Each GetEnumerator call is a new iterator that queries the store lazily: every role
 * filter first, then the role of each assignment returned by the assignment filters. Any role
 * already returned under the same zone-and-name key is skipped. Missing store, scope or role
 * errors and COM failures raised while stepping a query are rethrown as ApplicationException
 * naming the missing object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zalmevik.SolraFen.API.Azman;
using static Zalmevik.SolraFen.API.Azman.Store;
using Adsi = Zalmevik.SolraFen.Util.AD.DirectoryServices;

namespace Zalmevik.SolraFen.API.Dz
{
	/// <summary>
	/// Represents a collection of Roles
	/// Each time IEnumerator.Next() is called, the roles are retrieved from 
	/// AzMan Store
	/// </summary>
	public class Roles : IRoles
	{
		/// <summary>
		/// Filters whose FindAll results are yielded directly as roles.
		/// </summary>
		private System.Collections.Generic.List<RoleFilter> m_roles = new System.Collections.Generic.List<RoleFilter>();

		/// <summary>
		/// Filters whose assignments contribute their roles. They are read only after every role
		/// filter has been enumerated.
		/// </summary>
		private System.Collections.Generic.List<AssignmentFilter> m_assignments
			= new List<AssignmentFilter>();

		/// <summary>
		/// Instances come only from the static factories, which copy the given filters into these
		/// lists.
		/// </summary>
		private Roles()
		{
		}

		#region Member functions for creating "Roles"

		/// <summary>
		/// Return an empty role object
		/// </summary>
		/// <returns></returns>
		internal static Roles CreateEmpty()
		{
			return new Roles();
		}

		/// <summary>
		/// Create object for other candiate Roles
		/// </summary>
		/// <param name="filter"></param>
		/// <returns></returns>
		internal static Roles Create(RoleFilter filter)
		{
			return Create(new RoleFilter[] { filter });
		}

		/// <summary>
		/// Create roles object from 0, 1 or multiple roles
		/// </summary>
		/// <param name="filters"></param>
		/// <returns></returns>
		internal static Roles Create(RoleFilter[] filters)
		{
			// An empty array gives a Roles object that enumerates nothing, the same as
			// CreateEmpty.
			Roles ret = new Roles();
			foreach(RoleFilter r1 in filters)
			{
				ret.m_roles.Add(r1);
			}
			return ret;
		}

		internal static Roles Create(AssignmentFilter[] filters)
		{
			Roles ret = new Roles();
			foreach (AssignmentFilter r1 in filters)
			{
				ret.m_assignments.Add(r1);
			}
			return ret;
		}
		#endregion

		#region Member functions to support IEnumerable, IRoles

		/// <summary>
		/// Retrieve an Enumerator which contains the roles
		/// The enumerator retrieves roles from multiple filters.
		/// </summary>
		/// <returns>A enumerator containing roles (if none, empty)</returns>
		public IEnumerator GetEnumerator()
		{
			// Used as a set of GetRoleKey keys; the values are always null. It lives for one
			// enumeration, so each new GetEnumerator call starts empty and can return the same
			// role again.
			Dictionary<string, object> returnedRoles = new Dictionary<string, object>();
			foreach(RoleFilter filter in m_roles)
			{
				IEnumerator<global::Zalmevik.SolraFen.API.Azman.Role> e 
					= filter.FindAll().GetEnumerator();

				bool moveNextSucceed;
				// MoveNext is called by hand inside try/catch because C# does not allow yield
				// return inside a try block that has a catch clause. The yield stays outside, and
				// only the store query is guarded.
				try
				{
					moveNextSucceed = e.MoveNext();
				}
				catch (ObjectNotFoundException<Store> ex)
				{
					throw new ApplicationException(
						string.Format(
							"Cannot find authorization data for zone {0}. It may be deleted already.",
							global::Zalmevik.SolraFen.Util.AD.DirectoryServices.GetCanonicalNameFromLdapPath(ex.Object.Zone.ADsPath)
							),
							ex);
				}
				catch (System.Runtime.InteropServices.COMException ex)
				{
					throw new ApplicationException(
						string.Format(
							"Failed to load the roles. Reason: {0}",
							ex.Message),
							ex);
				}

				while (moveNextSucceed)
				{
					global::Zalmevik.SolraFen.API.Azman.Role r = e.Current;

					string key = GetRoleKey(r);
					if (!returnedRoles.ContainsKey(key))
					{
						returnedRoles.Add(key, null);
						// Execution pauses here until the caller asks for the next item. So store
						// errors surface during iteration, not when GetEnumerator is called.
						yield return Role.Create(r);
					}

					try
					{
						moveNextSucceed = e.MoveNext();
					}
					catch (ObjectNotFoundException<Store> ex)
					{
						throw new ApplicationException(
							string.Format(
								"Cannot find authorization data for zone {0}. It may be deleted already.",
								global::Zalmevik.SolraFen.Util.AD.DirectoryServices.GetCanonicalNameFromLdapPath(ex.Object.Zone.ADsPath)),
							ex);
					}
					catch (System.Runtime.InteropServices.COMException ex)
					{
						throw new ApplicationException(
							string.Format(
								"Failed to load the roles. Reason: {0}",
								ex.Message),
							ex);
					}
				}
			}

			foreach (AssignmentFilter filter in m_assignments)
			{
				IEnumerator<global::Zalmevik.SolraFen.API.Azman.RoleAssignment> e
					= filter.FindAll().GetEnumerator();

				bool moveNextSucceed;
				try
				{
					moveNextSucceed = e.MoveNext();
				}
				catch (ObjectNotFoundException<Scope> ex)
				{
					throw new ApplicationException(
								string.Format(
									"Cannot find scope {0} in zone {1}. It may be deleted already.",
									ex.Object.Name,
									ex.Object.Store.Zone.Name),
								ex);
				}
				catch (ObjectNotFoundException<global::Zalmevik.SolraFen.API.Azman.Role> ex)
				{
					throw new ApplicationException(
								string.Format(
									"Cannot find role {0}/{1}. It may be deleted already.",
									Role.GetDisplayName(ex.Object.Name),
									ex.Object.Store.Zone.Name),
								ex);
				}
				catch (ObjectNotFoundException<Store> ex)
				{
					throw new ApplicationException(
								string.Format(
									"Cannot find authorization data for zone {0}. It may be deleted already.",
									global::Zalmevik.SolraFen.Util.AD.DirectoryServices.GetCanonicalNameFromLdapPath(ex.Object.Zone.ADsPath)),
								ex);
				}
				catch (System.Runtime.InteropServices.COMException ex)
				{
					throw new ApplicationException(
						string.Format(
							"Failed to load the roles. Reason: {0}",
							ex.Message),
							ex);
				}

				while (moveNextSucceed)
				{
					global::Zalmevik.SolraFen.API.Azman.RoleAssignment a = e.Current;

					// A role reached through several assignments, or already yielded by a role
					// filter, is returned only once.
					global::Zalmevik.SolraFen.API.Azman.Role r = a.Role;

					string key = GetRoleKey(r);
					if (!returnedRoles.ContainsKey(key))
					{
						returnedRoles.Add(key, null);
						yield return Role.Create(r);
					}

					try
					{
						moveNextSucceed = e.MoveNext();
					}
					catch (ObjectNotFoundException<Scope> ex)
					{
						throw new ApplicationException(
									string.Format(
										"Cannot find scope {0} in zone {1}. It may be deleted already.",
										ex.Object.Name,
										ex.Object.Store.Zone.Name),
									ex);
					}
					catch (ObjectNotFoundException<global::Zalmevik.SolraFen.API.Azman.Role> ex)
					{
						throw new ApplicationException(
									string.Format(
										"Cannot find role {0}/{1}. It may be deleted already.",
										Role.GetDisplayName(ex.Object.Name),
										ex.Object.Store.Zone.Name),
									ex);
					}
					catch (ObjectNotFoundException<Store> ex)
					{
						throw new ApplicationException(
									string.Format(
										"Cannot find authorization data for zone {0}. It may be deleted already.",
										global::Zalmevik.SolraFen.Util.AD.DirectoryServices.GetCanonicalNameFromLdapPath(ex.Object.Zone.ADsPath)),
									ex);
					}
					catch (System.Runtime.InteropServices.COMException ex)
					{
						throw new ApplicationException(
							string.Format(
								"Failed to load roles. Reason: {0}",
								ex.Message),
								ex);
					}
				}
			}
		}

		/// <summary>
		/// Joins the zone's full name and the role name with a newline. For example, zone "Z1" and
		/// role "R" give "Z1\nR", so equal role names in different zones stay distinct.
		/// </summary>
		private string GetRoleKey(global::Zalmevik.SolraFen.API.Azman.Role role)
		{
			return role.Store.Zone.FullName + "\n" + role.Name;
		}

		#endregion
	}
}
