/*
 * Exposes an SSH right and a collection of them to COM clients. VbsSsh forwards name, description,
 * application and lifecycle members to its inner ISsh and wraps its zone. VbsSshs enumerates the
 * inner ISshs, wraps each item in a new VbsSsh and hands on the shared m_cims.
 */
namespace Zalmevik.SolraFen.API
{
	using System.Collections;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Summary description for VbsSsh.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class VbsSsh
	{
		readonly private VbsCims   m_cims;
		readonly private ISsh      m_ssh;
		
		internal VbsSsh( VbsCims cims, ISsh ssh )
		{
			m_cims = cims;
			m_ssh = ssh;
		}

		/// <summary>
		/// VbsRole.AddSsh and RemoveSshRight use this to unwrap their argument back to ISsh.
		/// </summary>
		internal ISsh Ssh
		{
			get { return m_ssh; }
		}

		public string Name        { get{ return m_ssh.Name;        } set { m_ssh.Name        = value; } }
		public string Description { get{ return m_ssh.Description; } set { m_ssh.Description = value; } }

		/// <summary>
		/// A new VbsZone on each read; null when the right has no zone.
		/// </summary>
		public VbsZone    Zone { get
		                         {
			                         IZone zone = m_ssh.Zone;
			                         return(zone == null) ? null : new VbsZone( m_cims, zone );
		                         } }

		// Common object manipulation methods:
		public bool IsReadable { get { return m_ssh.IsReadable; } }
		public bool IsWritable { get { return m_ssh.IsWritable; } }

		public void Delete()
		{
			m_ssh.Delete();
		}

		public void Commit()
		{
			m_ssh.Commit();
		}

		public string Application { get { return m_ssh.Application; } set { m_ssh.Application = value; } }

	} // class VbsSsh

	[ClassInterface( ClassInterfaceType.None )]
	[ComVisible( true )]
	public class VbsSshs
	{
		readonly ISshs   m_sshs;
		readonly VbsCims m_cims;

		// internal use only:
		internal VbsSshs( VbsCims cims, ISshs sshs )
		{
			m_cims  = cims;
			m_sshs = sshs;
		}

		internal ISshs Sshs
		{
			get { return m_sshs; }
		}

		public IEnumerator GetEnumerator()
		{
			// COM clients iterate through this public GetEnumerator; the inner collection supplies
			// the underlying enumerator.
			return new Enumerator( m_cims, m_sshs.GetEnumerator() );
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
				// A hard cast, so a non-ISsh item throws InvalidCastException; each read creates a
				// fresh VbsSsh.
				get { return new VbsSsh( m_cims, (ISsh) m_itr.Current ); }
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
