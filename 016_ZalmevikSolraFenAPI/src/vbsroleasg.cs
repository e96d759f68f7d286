/*
 * Wraps role assignments for COM: a collection, a general assignment, three zone-specific kinds
 * and a read-only inherited assignment. The collection enumerator and VbsInheritAssignment.Source
 * share one dispatch rule. It picks the most specific wrapper by testing the inner object against
 * IHzRoleAssignment, IAzRoleAssignment and IMzRoleAssignment in that order, then falls back to
 * VbsRoleAssignment. The editable wrappers forward role, trustee, time and lifecycle members to
 * their inner assignment. They convert roles between VbsRole and IRole at the boundary and pass
 * the shared m_cims to every wrapper they create.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.API;

namespace Zalmevik.SolraFen.API
{
	///////////////////////////////////////////////////////////////////////////
	// Container Interface
	//
	[ClassInterface( ClassInterfaceType.None )]
	[ComVisible( true )]
	public class VbsRoleAssignments
	{
		readonly IRoleAssignments m_asgs;
		readonly VbsCims          m_cims;

		// internal use only:
		internal VbsRoleAssignments( VbsCims cims, IRoleAssignments asgs )
		{
			m_cims = cims;
			m_asgs = asgs;
		}

		/// <summary>
		/// Unwraps to the inner collection for other code in this assembly; being internal, COM
		/// clients do not see it.
		/// </summary>
		internal IRoleAssignments RoleAssignments
		{
			get { return m_asgs; }
		}

		/// <summary>
		/// As with the role collection, COM clients enumerate through this public GetEnumerator
		/// that returns IEnumerator.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return new Enumerator( m_cims, m_asgs.GetEnumerator() );
		}

		class Enumerator : System.Collections.IEnumerator
		{
			readonly VbsCims     m_cims;
			readonly IEnumerator m_itr;

			public Enumerator( VbsCims cims, IEnumerator itr )
			{
				m_cims = cims;
				m_itr  = itr;
			}

			#region IEnumerator Members

			public object Current
			{
				get
				{
					// "as" leaves asg null when the item is null or is not an IRoleAssignment, so
					// both cases fall through every test and return null instead of throwing.
					IRoleAssignment asg = m_itr.Current as IRoleAssignment;
					// The order decides the wrapper when an object implements more than one of
					// these interfaces. An object that is both IHzRoleAssignment and
					// IMzRoleAssignment, for example, becomes a VbsHzRoleAssignment. Any other
					// IRoleAssignment gets the plain wrapper.
					if( asg is IHzRoleAssignment )
						return new VbsHzRoleAssignment( m_cims, (IHzRoleAssignment) asg );
					else if( asg is IAzRoleAssignment )
							 return new VbsAzRoleAssignment( m_cims, (IAzRoleAssignment) asg );
					else if( asg is IMzRoleAssignment )
							 return new VbsMzRoleAssignment( m_cims, (IMzRoleAssignment) asg );
					else if( asg != null )
						return new VbsRoleAssignment( m_cims, asg );
					else
						return null;
				}
			}

			public bool MoveNext()
			{
				return m_itr.MoveNext();
			}

			public void Reset()
			{
				m_itr.Reset();
			}

			#endregion // IEnumerator Members

		} // class Enumerator
	}


	///////////////////////////////////////////////////////////////////////////
	// Item Interface
	//
	[ClassInterface( ClassInterfaceType.None )]
	[ComVisible( true )]
	public class VbsRoleAssignment
	{
		/// <summary>
		/// Properties read and write the inner assignment directly, so the wrapper caches no values
		/// of its own.
		/// </summary>
		readonly IRoleAssignment m_asg;
		readonly VbsCims         m_cims;

		// internal use only:
		internal VbsRoleAssignment( VbsCims cims, IRoleAssignment asg )
		{
			m_cims = cims;
			m_asg  = asg;
		}

		/// <summary>
		/// Exposes the inner assignment to code in this assembly; like the other internal
		/// accessors, COM clients cannot see it.
		/// </summary>
		internal IRoleAssignment Assignment
		{
			get { return m_asg; }
		}

		// Role
		public VbsRole Role
		{
			get { IRole r = m_asg.Role;
				return (r == null) ? null : new VbsRole( m_cims, r ); }

			// Any value that is not a VbsRole, null included, raises ArgumentException naming
			// "Role", so this setter cannot clear the role.
			set { VbsRole r = value as VbsRole;
				if( r == null ) {
					throw new ArgumentException( "Role object is expected.", "Role" );
				}
				m_asg.Role = r.Role; }
		}

		public bool   IsRoleOrphaned { get { return m_asg.IsRoleOrphaned; } }

		// Trustee
		public string TrusteeDn { get { return m_asg.TrusteeDn; } set { m_asg.TrusteeDn = value; } }
		public bool   IsTrusteeOrphaned  { get { return m_asg.IsTrusteeOrphaned;      } }
		public string LocalTrustee       { get { return m_asg.LocalTrustee;           } set { m_asg.LocalTrustee = value; } }
		public TrusteeType TrusteeType   { get { return m_asg.TrusteeType;            } set { m_asg.TrusteeType = value; } }

		/// <summary>
		/// Converted with ToString, so COM clients receive a string whatever type Id has on the
		/// inner assignment.
		/// </summary>
		public string Id                 { get { return m_asg.Id.ToString();           } }
		public object GetTrustee()
		{
			// Gives the COM client the NativeObject value of the trustee object rather than a
			// wrapper from this file.
			return m_asg.GetTrustee().NativeObject;
		}

		// Time-based assignment
		public DateTime StartTime { get { return m_asg.StartTime; } set { m_asg.StartTime = value; } }
		/// <summary>
		/// StartTime and EndTime pass through unchanged in both directions; any ordering rule
		/// between them is left to the inner assignment.
		/// </summary>
		public DateTime EndTime   { get { return m_asg.EndTime;   } set { m_asg.EndTime = value;   } }

		// Common object manipulation methods:
		public void Delete()
		{
			m_asg.Delete();
		}

		public void Commit()
		{
			m_asg.Commit();
		}

		/// <summary>
		/// Forwards to the inner Validate; whatever it checks or throws reaches the caller
		/// unchanged.
		/// </summary>
		public void Validate()
		{
			m_asg.Validate();
		}
	} // class VbsRoleAssignment

	// Hierarchy zone role assignment
	[ClassInterface( ClassInterfaceType.None )]
	[ComVisible( true )]
	public class VbsHzRoleAssignment
	{
		/// <summary>
		/// Typed as IHzRoleAssignment so that Zone is available; the enumerator builds this wrapper
		/// only after an is-test on that interface.
		/// </summary>
		readonly IHzRoleAssignment m_asg;
		readonly VbsCims           m_cims;

		// internal use only:
		internal VbsHzRoleAssignment( VbsCims cims, IHzRoleAssignment asg )
		{
			m_cims = cims;
			m_asg  = asg;
		}

		internal IHzRoleAssignment Assignment
		{
			get { return m_asg; }
		}

		// Zone
		public VbsZone Zone
		{
			// A new VbsZone on each read; null when the inner assignment has no zone.
			get { IZone z = m_asg.Zone;
				return (z == null) ? null : new VbsZone( m_cims, z ); }
		}

		// Role
		public VbsRole Role
		{
			get { IRole r = m_asg.Role;
				return (r == null) ? null : new VbsRole( m_cims, r); }

			// Same rule as VbsRoleAssignment.Role: a non-VbsRole value, null included, raises
			// ArgumentException.
			set { VbsRole r = value as VbsRole;
				if( r == null ) {
					throw new ArgumentException( "Role object is expected.", "Role" );
				}
				m_asg.Role = r.Role; }
		}

		public bool   IsRoleOrphaned { get { return m_asg.IsRoleOrphaned; } }

		// Trustee
		public string TrusteeDn { get { return m_asg.TrusteeDn; } set { m_asg.TrusteeDn = value; } }
		public bool   IsTrusteeOrphaned  { get { return m_asg.IsTrusteeOrphaned;      } }
		public string LocalTrustee       { get { return m_asg.LocalTrustee;           } set{ m_asg.LocalTrustee = value; } }
		public TrusteeType TrusteeType   { get { return m_asg.TrusteeType;            } set{ m_asg.TrusteeType = value; } }

		public string Id                 { get { return m_asg.Id.ToString();           } }
		public object GetTrustee()
		{
			return m_asg.GetTrustee().NativeObject;
		}

		// Time-based assignment
		public DateTime StartTime { get { return m_asg.StartTime; } set { m_asg.StartTime = value; } }
		public DateTime EndTime   { get { return m_asg.EndTime;   } set { m_asg.EndTime = value;   } }

		// Common object manipulation methods:
		public void Delete()
		{
			m_asg.Delete();
		}

		/// <summary>
		/// Calls Commit through IRoleAssignment by explicit cast, while Delete and Validate are
		/// called on IHzRoleAssignment directly; the object must therefore implement
		/// IRoleAssignment too, as it does when the enumerator built this wrapper from one.
		/// </summary>
		public void Commit()
		{
			((IRoleAssignment) m_asg).Commit();
		}

		public void Validate()
		{
			m_asg.Validate();
		}
	}

	// Machine zone role assignment
	[ClassInterface( ClassInterfaceType.None )]
	[ComVisible( true )]
	public class VbsMzRoleAssignment
	{
		/// <summary>
		/// Machine-zone variant; apart from the shared members, it adds only GetComputer.
		/// </summary>
		readonly IMzRoleAssignment m_asg;
		readonly VbsCims           m_cims;

		// internal use only:
		internal VbsMzRoleAssignment( VbsCims cims, IMzRoleAssignment asg )
		{
			m_cims = cims;
			m_asg  = asg;
		}

		internal IMzRoleAssignment Assignment
		{
			get { return m_asg; }
		}

		// Computer
		public VbsComputer GetComputer()
		{
			// Exposed as a method instead of a property; a missing computer gives null, and each
			// call builds a new VbsComputer.
			IComputer c = m_asg.GetComputer();
			return (c == null) ? null : new VbsComputer( m_cims, c );
		}

		// Role
		public VbsRole Role
		{
			get { IRole r = m_asg.Role;
				return (r == null) ? null : new VbsRole( m_cims, r); }

			set { VbsRole r = value as VbsRole;
				if( r == null ) {
					throw new ArgumentException( "Role object is expected.", "Role" );
				}
				m_asg.Role = r.Role; }
		}

		public bool   IsRoleOrphaned { get { return m_asg.IsRoleOrphaned; } }

		// Trustee
		public string TrusteeDn { get { return m_asg.TrusteeDn; } set { m_asg.TrusteeDn = value; } }
		public bool   IsTrusteeOrphaned  { get { return m_asg.IsTrusteeOrphaned;      } }
		public string LocalTrustee       { get { return m_asg.LocalTrustee;           } set{ m_asg.LocalTrustee = value; } }
		public TrusteeType TrusteeType   { get { return m_asg.TrusteeType;            } set{ m_asg.TrusteeType = value; } }

		public string Id                 { get { return m_asg.Id.ToString();           } }
		public object GetTrustee()
		{
			return m_asg.GetTrustee().NativeObject;
		}

		// Time-based assignment
		public DateTime StartTime { get { return m_asg.StartTime; } set { m_asg.StartTime = value; } }
		public DateTime EndTime   { get { return m_asg.EndTime;   } set { m_asg.EndTime = value;   } }

		// Common object manipulation methods:
		public void Delete()
		{
			m_asg.Delete();
		}

		/// <summary>
		/// Uses the same explicit IRoleAssignment cast for Commit as VbsHzRoleAssignment does.
		/// </summary>
		public void Commit()
		{
			((IRoleAssignment) m_asg).Commit();
		}

		public void Validate()
		{
			m_asg.Validate();
		}
	}

	// App zone role assignment
	[ClassInterface( ClassInterfaceType.None )]
	[ComVisible( true )]
	public class VbsAzRoleAssignment
	{
		readonly IAzRoleAssignment m_asg;
		readonly VbsCims           m_cims;

		// internal use only:
		internal VbsAzRoleAssignment( VbsCims cims, IAzRoleAssignment asg )
		{
			m_cims = cims;
			m_asg = asg;
		}

		internal IAzRoleAssignment Assignment
		{
			get { return m_asg; }
		}

		// ComputerRole
		public VbsComputerRole GetComputerRole()
		{
			// A null computer role gives null; otherwise each call builds a new VbsComputerRole.
			IComputerRole cr = m_asg.GetComputerRole();
			return (cr == null) ? null : new VbsComputerRole( m_cims, cr );
		}

		// Role
		public VbsRole Role
		{
			get { IRole r = m_asg.Role;
				return (r == null) ? null : new VbsRole( m_cims, r ); }

			set { VbsRole r = value as VbsRole;
				if( r == null ) {
					throw new ArgumentException( "Role object is expected.", "Role" );
				}
				m_asg.Role = r.Role; }
		}

		public bool   IsRoleOrphaned { get { return m_asg.IsRoleOrphaned; } }

		// Trustee
		public string TrusteeDn { get { return m_asg.TrusteeDn; } set { m_asg.TrusteeDn = value; } }
		public bool   IsTrusteeOrphaned  { get { return m_asg.IsTrusteeOrphaned;      } }
		public string LocalTrustee       { get { return m_asg.LocalTrustee;           } set{ m_asg.LocalTrustee = value; } }
		public TrusteeType TrusteeType   { get { return m_asg.TrusteeType;            } set{ m_asg.TrusteeType = value; } }

		public string Id                 { get { return m_asg.Id.ToString();           } }
		public object GetTrustee()
		{
			return m_asg.GetTrustee().NativeObject;
		}

		// Time-based assignment
		public DateTime StartTime { get { return m_asg.StartTime; } set { m_asg.StartTime = value; } }
		public DateTime EndTime   { get { return m_asg.EndTime;   } set { m_asg.EndTime = value;   } }

		// Common object manipulation methods:
		public void Delete()
		{
			m_asg.Delete();
		}

		/// <summary>
		/// Commit again goes through the IRoleAssignment cast, like the other zone-specific
		/// wrappers.
		/// </summary>
		public void Commit()
		{
			((IRoleAssignment) m_asg).Commit();
		}

		public void Validate()
		{
			m_asg.Validate();
		}
	}


	[ClassInterface( ClassInterfaceType.None )]
	[ComVisible( true )]
	public class VbsInheritAssignment
	{
        /// <summary>
        /// A read-only view. There are no setters and no Delete, Commit or Validate, so COM clients
        /// can inspect an inherited assignment but cannot change it through this wrapper.
        /// </summary>
        readonly IInheritedRoleAsg m_asg;
		readonly VbsCims           m_cims;

		// internal use only:
		internal VbsInheritAssignment( VbsCims cims, IInheritedRoleAsg asg )
		{
			m_cims = cims;
			m_asg  = asg;
		}

        internal IInheritedRoleAsg Assignment
		{
			get { return m_asg; }
		}

		// Role
		public VbsRole Role
		{
			// Getter only; unlike the editable assignment wrappers, there is no Role setter here.
			get { IRole r = m_asg.Role;
				return (r == null) ? null : new VbsRole( m_cims, r ); }
		}

		public bool   IsRoleOrphaned { get { return m_asg.IsRoleOrphaned; } }

		// Time-based assignment
		public DateTime StartTime { get { return m_asg.StartTime; } }
		public DateTime EndTime   { get { return m_asg.EndTime;   } }

		// Source
		public object Source{
			get {
				// Uses the same dispatch order as the collection enumerator: Hz, then Az, then Mz,
				// then the plain wrapper, and null when there is no source assignment.
				IRoleAssignment asg = m_asg.Source;
				if (asg is IHzRoleAssignment)
					return new VbsHzRoleAssignment( m_cims, (IHzRoleAssignment) asg );
				else if (asg is IAzRoleAssignment)
						 return new VbsAzRoleAssignment( m_cims, (IAzRoleAssignment) asg );
				else if (asg is IMzRoleAssignment)
						 return new VbsMzRoleAssignment( m_cims, (IMzRoleAssignment) asg );
                else if( asg != null )
					return new VbsRoleAssignment( m_cims, asg );
				else
					return null;
			}
		}

		// Trustee
		public string TrusteeDn { get { return m_asg.TrusteeDn; } }
		public bool   IsTrusteeOrphaned  { get { return m_asg.IsTrusteeOrphaned; } }
	}
}
