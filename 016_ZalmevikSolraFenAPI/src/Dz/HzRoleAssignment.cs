/*
 * Wraps a store role assignment that has no scope and is tied to the zone whose authorization
 * store holds it. Create adds a new assignment to that zone's store, the second overload wraps an
 * existing one, and Zone reads the zone back from the assignment's store.
 */
using System;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.API.Azman;
using static Zalmevik.SolraFen.API.Azman.Store;
using Cims = Zalmevik.SolraFen.API.Cims;
using Trace = Zalmevik.SolraFen.Util.Trace;
using Adsi = Zalmevik.SolraFen.Util.AD.DirectoryServices;
using ZalmevikCims = Zalmevik.SolraFen.API.Cims;

namespace Zalmevik.SolraFen.API.Dz
{
	/// <summary>
	/// Represents role assignments
	/// </summary>
	internal class HzRoleAssignment : RoleAssignmentBase, IHzRoleAssignment, IRoleAssignment	
	{

		#region IRoleAssignment Members

		internal static HzRoleAssignment Create(Zone zone, Role role, string trusteeDn, TrusteeType type)
		{
			HzRoleAssignment ra = new HzRoleAssignment();

			Store store	= zone.GetDzStore(true);
			// No scope is looked up or created before the assignment is added. Unlike the scoped
			// variants, errors from the store or from CreateAssignment are not wrapped here and
			// reach the caller as thrown.
			ra.m_assignment = store.CreateAssignment(null, (role == null) ? null : role.InternalRole, trusteeDn, type);
			ra.RoleId = (role != null) ? role.Guid.ToString("D") : null;

			return ra;
		}

		/// <summary>
		/// Internal method to create object based on Zalmevik.SolraFen.API.Azman.RoleAssignment
		/// </summary>
		/// <param name="azAssignment"></param>
		/// <returns></returns>
		internal static HzRoleAssignment Create(Zalmevik.SolraFen.API.Azman.RoleAssignment azAssignment)
		{
			return new HzRoleAssignment()
			{
				m_assignment = azAssignment,
				RoleId = (azAssignment.Role != null) ? azAssignment.Role.Guid.ToString("D") : null
			};
		}

		#endregion

		#region IHzRoleAssignment Members

		/// <summary>
		/// Retrieve zone associated with a role assignment 
		/// </summary>
		/// <returns>Zone object</returns>
		public IZone Zone
		{
			get
			{
				// Derived on every read from the assignment's store, so nothing is cached on this
				// object.
				return m_assignment.Store.Zone;
			}
		}

		#endregion

    }
}
