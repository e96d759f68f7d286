/*
 * Exposes a role and a collection of roles to COM clients by wrapping inner IRole and IRoles
 * objects. Every member forwards to the wrapped interface. Objects that come back are wrapped in
 * their matching Vbs class, and the shared m_cims is handed on so each new wrapper works with the
 * same session object; a null inner result becomes null. Arguments arrive typed as object, so each
 * Add, Remove and Assign method unwraps the expected wrapper type with "as" and raises
 * ArgumentException when the cast fails. The role collection hands out a fresh VbsRole for each
 * item its enumerator reaches.
 */
namespace Zalmevik.SolraFen.API
{
	using System;
	using System.Collections;
	using System.Security.Principal;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Summary description for VbsRole.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class VbsRole
	{
		/// <summary>
		/// Only ever passed into the wrappers this class creates, so every child object shares it;
		/// nothing here reads it otherwise.
		/// </summary>
		readonly private VbsCims   m_cims;
		/// <summary>
		/// The wrapped role holds all the state; the wrapper keeps nothing besides these two
		/// references.
		/// </summary>
		readonly private IRole     m_role;
		
		/// <summary>
		/// Internal, so only code in this assembly can wrap a role; instances reach COM clients
		/// through other wrappers, such as the VbsRoles enumerator and the assignment Role getters.
		/// </summary>
		internal VbsRole( VbsCims cims, IRole role )
		{
			m_cims = cims;
			m_role = role;
		}

		/// <summary>
		/// Lets other wrappers unwrap a VbsRole back to its IRole, as the assignment classes' Role
		/// setters do.
		/// </summary>
		internal IRole Role
		{
			get { return m_role; }
		}

		public Guid   Guid                  { get{ return m_role.Guid; } }
		public string Name        { get{ return m_role.Name;        } set { m_role.Name        = value; } }
		public string Description { get{ return m_role.Description; } set { m_role.Description = value; } }

		/// <summary>
		/// Builds a new VbsZone on every read, so two reads give distinct wrapper objects over the
		/// same zone; a role with no zone yields null.
		/// </summary>
		public VbsZone    Zone { get
		                         {
			                         IZone zone = m_role.Zone;
			                         return(zone == null) ? null : new VbsZone( m_cims, zone );
		                         } }

		public SystemRight SystemRights { get { return m_role.SystemRights; } set { m_role.SystemRights = value; } }
		public bool        AllowLocalUser { get { return m_role.AllowLocalUser; } set { m_role.AllowLocalUser = value; } }

		// PAM Accesses
		public VbsPams GetPamAccesses()
		{
			IPams pams = m_role.GetPamAccesses();
			return (pams == null) ? null : new VbsPams( m_cims, pams );
		}
		/// <summary>
		/// The parameter is object so late-bound callers can pass any value; a null or non-VbsPam
		/// value fails the as-cast and raises ArgumentException before the role is touched.
		/// </summary>
		public void AddPamAccess( object pam )
		{
			VbsPam vbsPam = pam as VbsPam;
			if( vbsPam == null ) {
				throw new ArgumentException( "PAM object is expected.", "pam" );
			}
			m_role.AddPamAccess( vbsPam.Pam );
		}
		public void RemovePamAccess( object pam )
		{
			VbsPam vbsPam = pam as VbsPam;
			if( vbsPam == null ) {
				throw new ArgumentException( "PAM object is expected.", "pam" );
			}
			m_role.RemovePamAccess( vbsPam.Pam );
		}
		
		// SSH Rights
		public VbsSshs GetSshRights()
		{
			ISshs rights = m_role.GetSshRights();
			return (rights == null) ? null : new VbsSshs( m_cims, rights );
		}
		/// <summary>
		/// Same unwrap-and-forward pattern as the PAM methods, passing the wrapper's inner Ssh to
		/// the role.
		/// </summary>
		public void AddSsh( object ssh )
		{
			VbsSsh right = ssh as VbsSsh;
			if( right == null ) {
				throw new ArgumentException( "SSH object is expected.", "ssh" );
			}
			m_role.AddSsh( right.Ssh );
		}
		public void RemoveSshRight( object ssh )
		{
			VbsSsh right = ssh as VbsSsh;
			if( right == null ) {
				throw new ArgumentException( "SSH object is expected.", "ssh" );
			}
			m_role.RemoveSshRight( right.Ssh );
		}
		
		// Commands
		public VbsCommands GetCommands()
		{
			ICommands commands = m_role.GetCommands();
			return (commands == null) ? null : new VbsCommands( m_cims, commands );
		}
		public void AddCommand( object command )
		{
			VbsCommand cmd = command as VbsCommand;
			if( cmd == null ) {
				throw new ArgumentException( "Command object is expected.", "command" );
			}
			m_role.AddCommand( cmd.Command );
		}
		public void RemoveCommand( object command )
		{
			VbsCommand cmd = command as VbsCommand;
			if( cmd == null ) {
				throw new ArgumentException( "Command object is expected.", "command" );
			}
			m_role.RemoveCommand( cmd.Command );
		}

		/// <summary>
		/// Forwarded as a single call to the role; what it clears is decided by IRole, not by the
		/// Remove methods here.
		/// </summary>
		public void RemoveAllRights()
		{
			m_role.RemoveAllRights();
		}

		// Applicable time
		public string ApplicableTimeHexString { get { return m_role.ApplicableTimeHexString; } set { m_role.ApplicableTimeHexString = value; } }
		/// <summary>
		/// Both values go to the role unchecked, so any range rules for day and hour, and the
		/// errors they raise, come from IRole.
		/// </summary>
		public void SetApplicableDay( int dayOfWeek, bool isApplicable )
		{
			m_role.SetApplicableDay( dayOfWeek, isApplicable );
		}
		public void SetApplicableHour( int dayOfWeek, int hourOfDay, bool isApplicable )
		{
			m_role.SetApplicableHour( dayOfWeek, hourOfDay, isApplicable );
		}
		public bool IsApplicable( int dayOfWeek, int hourOfDay )
		{
			return m_role.IsApplicable( dayOfWeek, hourOfDay );
		}

		// Assignment
		public VbsRoleAssignment AssignInZone( string trusteeDn, object zone )
		{
			// AssignInZone and AssignInComputer differ only in which wrapper they unwrap; each
			// calls the matching Assign overload on the role and passes the trustee DN through as
			// given.
			VbsZone vbsZone = zone as VbsZone;
			if( vbsZone == null ) {
				throw new ArgumentException( "Zone object is expected.", "zone" );
			}
			IRoleAssignment asg = m_role.Assign( trusteeDn, vbsZone.Zone );
			// The result is wrapped as a plain VbsRoleAssignment, even when the inner assignment
			// is one of the zone-specific kinds that the VbsRoleAssignments enumerator tells
			// apart.
			return (asg == null) ? null : new VbsRoleAssignment( m_cims, asg );
		}
		public VbsRoleAssignment AssignInComputer( string trusteeDn, object computer )
		{
			VbsComputer vbsComputer = computer as VbsComputer;
			if( vbsComputer == null ) {
				throw new ArgumentException( "Computer object is expected.", "computer" );
			}
			IRoleAssignment asg = m_role.Assign( trusteeDn, vbsComputer.Computer );
			return (asg == null) ? null : new VbsRoleAssignment( m_cims, asg );
		}

		// Common object manipulation methods:
		public bool IsReadable { get { return m_role.IsReadable; } }
		public bool IsWritable { get { return m_role.IsWritable; } }

		public void Delete()
		{
			m_role.Delete();
		}

		public void Commit()
		{
			m_role.Commit();
		}

		// WindowsDesktop Interface
		public VbsWindowsDesktops GetWindowsDesktops()
		{
			IWindowsDesktops desktops = m_role.GetWindowsDesktops();
			return (desktops == null) ? null : new VbsWindowsDesktops( m_cims, desktops );
		}
		/// <summary>
		/// Same unwrap pattern; the ArgumentException names windowsDesktop as the bad parameter.
		/// </summary>
		public void AddWindowsDesktop(object windowsDesktop)
		{
			VbsWindowsDesktop vbsDesktop = windowsDesktop as VbsWindowsDesktop;
			if (vbsDesktop == null) {
				throw new ArgumentException("WindowsDesktop object is expected.", "windowsDesktop");
			}
			m_role.AddWindowsDesktop(vbsDesktop.WindowsDesktop);
		}
		public void RemoveWindowsDesktop(object windowsDesktop)
		{
			VbsWindowsDesktop vbsDesktop = windowsDesktop as VbsWindowsDesktop;
			if (vbsDesktop == null) {
				throw new ArgumentException("WindowsDesktop object is expected.", "windowsDesktop");
			}
			m_role.RemoveWindowsDesktop(vbsDesktop.WindowsDesktop);
		}
		public VbsWindowsApplications GetWindowsApplications()
		{
			IWindowsApplications applications = m_role.GetWindowsApplications();
			return (applications == null) ? null : new VbsWindowsApplications( m_cims, applications );
		}
		public void AddWindowsApplication(object windowsApplication)
		{
			VbsWindowsApplication app = windowsApplication as VbsWindowsApplication;
			if (app == null) {
				throw new ArgumentException("WindowsApplication object is expected.", "windowsApplication");
			}
			m_role.AddWindowsApplication(app.WindowsApplication);
		}
		public void RemoveWindowsApplication(object windowsApplication)
		{
			VbsWindowsApplication app = windowsApplication as VbsWindowsApplication;
			if (app == null) {
				throw new ArgumentException("WindowsApplication object is expected.", "windowsApplication");
			}
			m_role.RemoveWindowsApplication(app.WindowsApplication);
		}
		// NetworkAccess Interface
		public VbsNetworkAccesses GetNetworkAccesses()
		{
			INetworkAccesses accesses = m_role.GetNetworkAccesses();
			return (accesses == null) ? null : new VbsNetworkAccesses(m_cims, accesses);
		}
		public void AddNetworkAccess(object networkAccess)
		{
			VbsNetworkAccess acc = networkAccess as VbsNetworkAccess;
			if (acc == null) {
				throw new ArgumentException("NetworkAccess object is expected.", "networkAccess");
			}
			m_role.AddNetworkAccess(acc.NetworkAccess);
		}
		public void RemoveNetworkAccess(object networkAccess)
		{
			VbsNetworkAccess acc = networkAccess as VbsNetworkAccess;
			if (acc == null) {
				throw new ArgumentException("NetworkAccess object is expected.", "networkAccess");
			}
			m_role.RemoveNetworkAccess(acc.NetworkAccess);
		}
	}

	[ClassInterface( ClassInterfaceType.None )]
	[ComVisible( true )]
	public class VbsRoles
	{
		/// <summary>
		/// The wrapped role collection; GetEnumerator asks it for the inner enumerator.
		/// </summary>
		readonly IRoles  m_roles;
		readonly VbsCims m_cims;

		// internal use only:
		internal VbsRoles( VbsCims cims, IRoles roles )
		{
			m_cims  = cims;
			m_roles = roles;
		}

		internal IRoles Roles
		{
			get { return m_roles; }
		}

		/// <summary>
		/// COM interop exposes a public GetEnumerator that returns IEnumerator as the collection's
		/// enumeration member, and this is what lets COM clients iterate over the roles.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return new Enumerator( m_cims, m_roles.GetEnumerator() );
		}

		/// <summary>
		/// Adapts the inner enumerator by turning each item into a VbsRole; position and Reset
		/// behaviour belong entirely to the inner enumerator.
		/// </summary>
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
				// Builds a new VbsRole on every read, so repeated reads at one position give
				// distinct objects; a non-IRole item throws InvalidCastException here, and a null
				// item gives a VbsRole that wraps null.
				get { return new VbsRole( m_cims, (IRole) m_itr.Current ); }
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
}
