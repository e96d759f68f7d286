/*
 * Exposes a user with its Unix profiles, together with imported user records and their collection,
 * to COM clients. VbsUser forwards profile, identity and commit members to an inner IUser and
 * unwraps zone arguments from VbsZone. VbsUserInfos wraps an IUserInfos with count, lookup and
 * enumeration. Each VbsUserInfo wraps one IUserInfo whose fields can be edited, committed, paired
 * with a VbsUser through Import, or matched to a candidate directory user. The shared m_cims
 * supplies the server name and credentials that UpdateStatus uses to open a directory entry.
 */
using Zalmevik.SolraFen.Interface;
namespace Zalmevik.SolraFen.API
{
	using System;
	using System.Collections;
	using System.Security.Principal;
	using System.Runtime.InteropServices;
	using System.DirectoryServices;
	using Zalmevik.SolraFen.API.Import;

	/// <summary>
	/// Summary description for VbsUnix.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class VbsUser
	{
		/// <summary>
		/// Handed to the profile wrappers created here, so they share the same session object.
		/// </summary>
		private readonly VbsCims   m_cims;
		private readonly IUser     m_user;

		internal VbsUser( VbsCims cims, IUser user )
		{
			m_cims = cims;
			m_user = user;
		}

		internal IUser User { get { return m_user; } }

		//
		// IUser properties
		//
		public VbsUserProfiles UnixProfiles
		{
			get
			{
				// A null profile collection gives null; otherwise each read builds a new
				// VbsUserProfiles.
				IUserUnixProfiles profiles = m_user.UnixProfiles;
				return (profiles == null) ? null : new VbsUserProfiles( m_cims, profiles );
			}
		}

		/// <summary>
		/// zone must be a VbsZone. uid, name, shell, homeDir and primaryGroup pass through
		/// unchecked, so validation and duplicate handling are left to IUser.AddUnixProfile.
		/// </summary>
		public VbsUserProfile AddUnixProfile( object zone, int uid, string name, string shell, string homeDir, int primaryGroup )
		{
			VbsZone vbsZone = zone as VbsZone;
			if( vbsZone == null ) {
				throw new ArgumentException( "Zone object is expected.", "zone" );
			}
			IUserUnixProfile profile = m_user.AddUnixProfile( vbsZone.Zone, uid, name, shell, homeDir, primaryGroup );
			return (profile == null) ? null : new VbsUserProfile( m_cims, profile );
		}

		/// <summary>
		/// Obsolete raises a compile-time warning for .NET callers only; late-bound COM callers can
		/// still call this without notice.
		/// </summary>
		[
		Obsolete( "Cannot handle multi profiles in one zone - first one will be used." )
		]
		public VbsUserProfile SetUnixProfile( object zone, int uid, string name, string shell, string homeDir, int primaryGroup )
		{
			VbsZone vbsZone = zone as VbsZone;
			if( vbsZone == null ) {
				throw new ArgumentException( "Zone object is expected.", "zone" );
			}
			IUserUnixProfile profile = m_user.SetUnixProfile( vbsZone.Zone, uid, name, shell, homeDir, primaryGroup );
			return (profile == null) ? null : new VbsUserProfile( m_cims, profile );
		}

		/// <summary>
		/// Carries the same compile-time-only warning; removal is by zone alone and is forwarded to
		/// IUser.
		/// </summary>
		[
		Obsolete( "Cannot handle multi profiles in one zone - first one will be used." )
		]
		public void RemoveUnixProfile( object zone )
		{
			VbsZone vbsZone = zone as VbsZone;
			if( vbsZone == null ) {
				throw new ArgumentException( "Zone object is expected.", "zone" );
			}
			m_user.RemoveUnixProfile( vbsZone.Zone );
		}

		public string ID              { get { return m_user.ID;              } }
		public string ADsPath         { get { return m_user.ADsPath;         } }
		/// <summary>
		/// Returns the ADSI user interface as IUser gives it, so COM clients can use ADSI members
		/// directly.
		/// </summary>
		public IADsUser AdsiInterface { get { return m_user.AdsiInterface; } }

		//
		// IItem methods
		//
		public void Commit()
		{
			m_user.Commit();
		}

		/// <summary>
		/// Unlike Commit, this calls the inner CommitWithoutCheck; IUser decides which checks are
		/// skipped.
		/// </summary>
		public void CommitWithoutCheck()
		{
			m_user.CommitWithoutCheck();
		}

		public void Refresh()
		{
			m_user.Refresh();
		}
	} // class VbsUser

	[ClassInterface( ClassInterfaceType.None )]
	[ComVisible( true )]
	public class VbsUserInfos
	{
		private readonly VbsCims m_cims;
        private readonly IUserInfos m_infos;

		/// <summary>
		/// The parameters come in (infos, cims) order, the reverse of VbsUser's constructor;
		/// VbsUserInfo uses the same order.
		/// </summary>
		internal VbsUserInfos(IUserInfos infos, VbsCims cims)
		{
			m_infos = infos;
            m_cims = cims;
		}
        internal IUserInfos UserInfos { get { return m_infos; } }

        public bool IsEmpty
        {
            get
            {
                return m_infos.IsEmpty;
            }
        }
        public int Count
        {
            get 
            { 
                return m_infos.Count; 
            }
        }
        
        /// <summary>
        /// A null result from the inner Find becomes null here; otherwise each call builds a new
        /// VbsUserInfo.
        /// </summary>
        public VbsUserInfo Find( string id )
        {
            IUserInfo info = m_infos.Find( id );
            return( info != null ) ? new VbsUserInfo(info, m_cims) : null;
        }
        public IEnumerator GetEnumerator()
		{
            return new Enumerator( m_infos.GetEnumerator(), m_cims );
		}

        class Enumerator : System.Collections.IEnumerator
        {
            readonly IEnumerator m_itr;
            readonly VbsCims m_cims;

            public Enumerator( IEnumerator itr, VbsCims cims )
            {
                m_itr = itr; m_cims = cims;
            }

            #region IEnumerator Members

            public object Current
            {
                // A hard cast to IUserInfo, so a non-IUserInfo item throws InvalidCastException;
                // each read builds a fresh wrapper.
                get { return new VbsUserInfo( (IUserInfo) m_itr.Current, m_cims ); }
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
    
    //
    // A unix environment user, imported from another CIMS source
	//
	[ClassInterface( ClassInterfaceType.None )]
    [ComVisible( true )]
    public class VbsUserInfo 
    {
		/// <summary>
		/// UpdateStatus(string) reads its Server, UserName and Password to open the search root.
		/// </summary>
		private readonly VbsCims m_cims;
        private readonly IUserInfo m_info;

        internal VbsUserInfo(IUserInfo info, VbsCims cims)
		{
			m_info = info;
            m_cims = cims;
		}
        internal IUserInfo UserInfo{ get { return m_info; } }

        /// <summary>
        /// ID, Source, TimeStamp, CandidateDN, Status and StatusDescription have getters only; the
        /// Unix fields below can also be set and forward straight to the inner record.
        /// </summary>
        public string ID
        {
            get { return m_info.ID; }
        }
        public string Source
        {
            get { return m_info.Source; }
        }
        public DateTime TimeStamp
        {
            get { return m_info.TimeStamp; }
        }
        public string CandidateDN
        {
            get { return m_info.CandidateDN; }
        }
        public StatusType Status
        {
            get { return m_info.Status; }
        }
        public string StatusDescription
        {
            get { return m_info.StatusDescription; }
        }
        public int UID
        {
            get { return m_info.UID; }
            set { m_info.UID = value; }
        }
        public string Name
        {
            get { return m_info.Name; }
            set { m_info.Name = value; }
        }
        public int PrimaryGroupID
        {
            get { return m_info.PrimaryGroupID; }
            set { m_info.PrimaryGroupID = value; }
        }
        public string HomeDirectory
        {
            get { return m_info.HomeDirectory; }
            set { m_info.HomeDirectory = value; }
        }
        public string Shell
        {
            get { return m_info.Shell; }
            set { m_info.Shell = value; }
        }
        public string Gecos
        {
            get { return m_info.Gecos; }
            set { m_info.Gecos = value; }
        }
        public void Commit()
        {
            m_info.Commit();
        }
        public void UpdateStatus()
        {
            // Passes no search root. The cast fixes the argument as a DirectoryEntry for overload
            // resolution, and the inner UpdateStatus decides what a null root means.
            m_info.UpdateStatus( (DirectoryEntry) null );
        }
        public void UpdateStatus( string searchRootDn )
        {
            // Turns searchRootDn into an LDAP path on the session's server, opens that path with
            // the session's user name and password, and passes the entry to the inner
            // UpdateStatus.
            string ldapPath = Zalmevik.SolraFen.Util.AD.DirectoryServices.GetLdapPathFromDN(m_cims.Server, searchRootDn);      
            m_info.UpdateStatus( Zalmevik.SolraFen.Util.AD.DirectoryServices.GetDirectoryEntry( ldapPath, m_cims.UserName, m_cims.Password ) );
        }
        public void Import( object user )
        {
			// Uses the same object-typed argument check as the other wrappers; the
			// ArgumentException names "User".
			VbsUser vbsUser = user as VbsUser;
			if( vbsUser == null ) {
				throw new ArgumentException( "User object is expected.", "User" );
			}
            m_info.Import( vbsUser.User );
        }
        public void Delete()
        {
            m_info.Delete();
        }
        public IADsUser GetCandidate()
        {
            DirectoryEntry candidate = m_info.GetCandidate();
            // Returns null when there is no candidate, and also when the candidate's native object
            // does not implement IADsUser, since "as" yields null then.
            return( candidate != null ) ? ( candidate.NativeObject as IADsUser ) : null;
        }
        public void SetCandidate( VbsUser user )
        {
            // Takes a VbsUser directly rather than object. It wraps the user's ADSI interface in a
            // new DirectoryEntry bound to that existing object before passing it on.
            m_info.SetCandidate( new DirectoryEntry(user.User.AdsiInterface) );
        }
	} // class VbsUserInfo
}
