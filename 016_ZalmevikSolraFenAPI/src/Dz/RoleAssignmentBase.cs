/*
 * Wraps an authorization-store role assignment (m_assignment) behind IRoleAssignment. It checks
 * values before passing them on and turns COM and not-found exceptions into ApplicationException
 * with readable messages. Start and end times are kept as file-time strings in the assignment's
 * application data. Commit and Delete forward to the underlying assignment and then write a
 * success or failure audit record, chosen by the assignment's scope. Commit and Validate first
 * search for another assignment with the same role, trustee and scope. Trustee lookups read the
 * directory through the store's domain controller and connection credentials, and
 * InternalGetTrustee consults the cache session first.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using Zalmevik.SolraFen.API.Azman;
using static Zalmevik.SolraFen.API.DALRIVIK50.EffectiveCache;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API.Properties;

namespace Zalmevik.SolraFen.API.Dz
{
	/// <summary>
	///  Represent a role assignment
	/// </summary>
	internal class RoleAssignmentBase : IRoleAssignment
	{
        /// <summary>
        /// Every member of this class dereferences this field without a null check, so it must be
        /// assigned before any property or method is used.
        /// </summary>
        protected RoleAssignment m_assignment;
        internal string RoleId { get; set; }
        /// <summary>
        /// Keys in m_assignment.ApplicationData under which StartTime and EndTime store their
        /// values as decimal strings of UTC file times.
        /// </summary>
        private const string APPDATA_START = @"start";
        private const string APPDATA_END = @"end";
        /// <summary>
        /// The same characters appear as literal prefixes that GetAssignee strips from LocalTrustee
        /// for local users and groups.
        /// </summary>
        private const char GROUP_TYPE_FLAG = '%';
        private const char USER_TYPE_FLAG = '#';

        /// <summary>
        /// Backing store for TrusteeRequiredAttributes; it stays null until the first read builds
        /// it.
        /// </summary>
        static string[] g_trusteeAttributes;
        internal static string[] TrusteeRequiredAttributes
        {
            get
            {
                // Built once and then reused. The list starts with the user attributes in their
                // own order and appends each group attribute not already present. For example,
                // user {a, b} and group {b, c} give {a, b, c}, so one directory read can serve
                // either kind of trustee.
                if( g_trusteeAttributes == null )
                {
                    List<string> attributes = new List<string>( User.RequiredAttributes );
                    foreach( string userAttribute in Group.RequiredAttributes )
                    {
                        if( !attributes.Contains( userAttribute ) )
                        {
                            attributes.Add( userAttribute );
                        }
                    }

                    g_trusteeAttributes = attributes.ToArray();
                }

                return g_trusteeAttributes;
            }
        }

        /// <summary>
        /// Resolves the trustee DN into a cached user or group object, or returns null when the DN
        /// is empty. It also returns null when no entry comes back, or when the entry's objectClass
        /// holds neither "user" nor "group". The cache session is tried first. On a miss, the entry
        /// is read with only TrusteeRequiredAttributes, and the result, null included, is handed to
        /// the cache under the same DN.
        /// </summary>
        internal DALRIVIK50.EffectiveCache.AdObject InternalGetTrustee()
        {
            DALRIVIK50.EffectiveCache.AdObject adObject = null;

            if( !string.IsNullOrEmpty( m_assignment.TrusteeDn ) )
            {
                bool hitCache = false;
                DALRIVIK50.EffectiveCache cache = CacheSession.Cache;
                if( cache != null )
                {
                    hitCache = cache.TryGetTrustee( m_assignment.TrusteeDn, out adObject );
                }

                if( !hitCache )
                {
                    // The domain derived from the DN selects both the domain controller to query
                    // and the credentials used to bind.
                    string domain = DirectoryServices.GetDomainNameFromDN( m_assignment.TrusteeDn );
                    string dc = m_assignment.Store.Cims.GetDcOnDomain( domain );
                    Connection connection = m_assignment.Store.Cims.GetConnection( domain );
                    using (DirectoryEntry entry = DirectoryServices.GetDirectoryEntry( DirectoryServices.GetLdapPathFromDN( dc, m_assignment.TrusteeDn ),
                        connection.UserName, connection.Password, TrusteeRequiredAttributes ))
                    {

                        if( entry != null )
                        {
                            PropertyValueCollection objClass = DirectoryEntryEx.GetProperties( entry, @"objectClass" );
                            if( objClass != null && 0 < objClass.Count )
                            {
                                // "user" is tested before "group", so an entry whose objectClass
                                // lists both is built as a user.
                                if( objClass.Contains( "user" ) )
                                {
                                    adObject = DALRIVIK50.EffectiveCache.User.Get( entry );
                                }
                                else if( objClass.Contains( "group" ) )
                                {
                                    adObject = DALRIVIK50.EffectiveCache.Group.Get( entry );
                                }
                            }
                        }

                        // Runs only on a cache miss and sits inside the using block, so the entry
                        // is still open while the cache is updated.
                        if( cache != null )
                        {
                            cache.SetTrustee( m_assignment.TrusteeDn, adObject );
                        }
                    }
                }

            }

            return adObject;
        }
        /// <summary>
        /// The server currently being used
        /// </summary>
        public string PreferredServer { get { return m_assignment.Store.Cims.Server; } }

        /// <summary>
		/// Get or set role assigned to the trustee
		/// </summary>
		public IRole Role 
		{ 
			get 
			{
                // No role gives null; otherwise each read wraps the underlying role through
                // Dz.Role.Create.
                if( m_assignment.Role == null )
                {
                    return null;
                }

                return Dz.Role.Create( m_assignment.Role );
			} 
			set 
			{
                // Only a Role instance passes the zone check. Any other IRole, or null, leaves
                // role null, so the assignment's role is cleared at the final assignment.
                Role role = value as Role;
                if( role != null )
                {
                    try
                    {
                        // The role must be usable in this store's zone; COM errors raised while
                        // checking are wrapped with the reason text.
                        if (!Dz.Role.CanAssignToZone(role, this.m_assignment.Store.Zone))
                        {
                            throw new ApplicationException( "The assigned role must come from current or parent zone" );
                        }
                    }
                    catch( System.Runtime.InteropServices.COMException e )
                    {
                        throw new ApplicationException( string.Format( "Failed to update assigned role. Reason: {0}", e.Message ), e );
                    }
                }

                m_assignment.Role = ( role != null ) ? role.InternalRole : null;
			}
		}

        /// <summary>
        /// True if the role this assignment uses is deleted, false otherwise.
        /// </summary>
        public bool IsRoleOrphaned
        {
            get { return m_assignment.IsRoleOrphaned; }
        }

		/// <summary>
		/// Trustee's DN. Must be set for assgining builtin/ad user/ad group. Must not be set for unix group or local group. 
		/// You can only set the property to a non-null value for builtin/ad user/ad group.
		/// </summary>
		public string TrusteeDn
		{
            get { return m_assignment.TrusteeDn; 
            }
            set
            {
                // The DN cannot be cleared through this setter; null and empty are rejected before
                // the underlying assignment is touched.
                if( string.IsNullOrEmpty( value ))
                {
                    throw new ArgumentException( "TrusteeDn cannot be null or empty" );
                }

                try
                {
                    m_assignment.TrusteeDn = value;
                }
                catch( System.Runtime.InteropServices.COMException e )
                {
                    throw new ApplicationException( string.Format( "Failed to update role assignment trustee. Reason: {0}", e.Message ), e );
                }
            }

		}

        /// <summary>
        /// True if the trustee this assignment uses is deleted, false otherwise.
        /// </summary>
        public bool IsTrusteeOrphaned
        {
            get { return m_assignment.IsTrusteeOrphaned; }
        }
        /// <summary>
        /// Trustee's local attributes. Local trustee must be non-null,
        /// and local trustee attribute key is place holder then the attribute is not well specified, must reset to non-place holder value before calling
        /// </summary>
        public string LocalTrustee
        {
            get { return m_assignment.LocalTrustee; }
            set
            {
                // Same rule as TrusteeDn: null and empty are refused, and COM failures from the
                // underlying setter become ApplicationException.
                if( string.IsNullOrEmpty( value ))
                {
                    throw new ArgumentException( "Local trustee cannot be null or empty" );
                }

                try
                {
                    m_assignment.LocalTrustee = value;
                }
                catch( System.Runtime.InteropServices.COMException e )
                {
                    throw new ApplicationException( string.Format( "Failed to update role assignment local trustee. Reason: {0}", e.Message ), e );
                }
            }
        }

		/// <summary>
		/// Assignee type. 
        /// You can only set the property to TrusteeType.AllADUsers, TrusteeType.AllUnixUser and TrusteeType.AllWindowsUsers at most cases
        /// To set:
        /// If TrusteeType is TrusteeType.AllADUsers, TrusteeDn must be null
        /// If TrusteeType is TrusteeType.AllUnixUser, TrusteeDn must be null, LocalTrustee must be non-null
        /// If TrusteeType is TrusteeType.AllWindowsUsers, TrsuteeDn must be null
		/// </summary>
		public TrusteeType TrusteeType
		{
            get
            {
                return m_assignment.TrusteeType;
            }
            set
            {
                // Only the three "all accounts" types may be set directly. Individual user, group
                // and local types are rejected, and the message points callers to TrusteeDn and
                // LocalTrustee instead.
                switch( value )
                {
                    case TrusteeType.AllADUsers:
                    case TrusteeType.AllUnixUser :
                    case TrusteeType.AllWindowsUsers:
                        m_assignment.TrusteeType = value; return;
                }

                throw new ArgumentException( @"You can only set TrusteeType to TrusteeType.AllADUsers, TrusteeType.AllUnixUser or TrusteeType.AllWindowsUsers.To set trustee to any AD or local account, use the TrusteeDn and LocalTrustee property." );
            }
		}

        /// <summary>
        /// Get id of the role assignment
        /// </summary>
        public Guid Id { get { return m_assignment.Id; } }

        /// <summary>
        /// Get key of the role assignment
        /// </summary>
        public string Key { get { return m_assignment.Key; } }

        /// <summary>
        /// Get or set the start time of the assignment.
        /// Assignment is effective after start time. If it's not set the assignment is always effective.
        /// </summary>
        public DateTime StartTime
        {
            get
            {
                // Defaults to the earliest DateTime when the key is missing, cannot be parsed, or
                // is outside the file-time range; the last two cases are logged. For example, a
                // stored "116444736000000000" reads back as 1970-01-01 00:00 UTC.
                DateTime startTimeUtc = DateTime.MinValue.ToUniversalTime();
                string startTimeStr;
                if (m_assignment.ApplicationData.TryGetValue(APPDATA_START, out startTimeStr))
                {
                    long startTimeLong = 0;
                    if (Int64.TryParse(startTimeStr, out startTimeLong))
                    {
                        try
                        {
                            startTimeUtc = DateTime.FromFileTimeUtc(startTimeLong);
                        }
                        catch( ArgumentOutOfRangeException )
                        {
                            Trace.Warning( "'{0}' out of range: {1:d}", APPDATA_START, startTimeLong);
                        }
                    }
                    else
                    {
                        Trace.Warning("Invalid '{0}' in assignment application data: {1}", APPDATA_START, startTimeStr);
                    }
                }

                return startTimeUtc;
            }
            set
            {
                // A value at or below the minimum removes the key, meaning no start limit. Any
                // other value is converted to UTC and stored as its file time, so 1970-01-01 UTC
                // is saved as "116444736000000000".
                if (value <= DateTime.MinValue.ToUniversalTime())
                {
                    this.m_assignment.ApplicationData.Remove(APPDATA_START);
                }
                else
                {
                    DateTime startTimeUtc = value.ToUniversalTime();
                    long startTimeLong;
                    try
                    {
                        startTimeLong = startTimeUtc.ToFileTimeUtc();
                        this.m_assignment.ApplicationData[APPDATA_START] = startTimeLong.ToString();
                    }
                    catch( ArgumentOutOfRangeException )
                    {
                        // ToFileTimeUtc throws for dates before the file-time epoch; that error is
                        // reported to the caller as ArgumentException.
                        throw new ArgumentException("Time cannot be earlier than 12:00 midnight January 1, 1601 C.E. UTC.");
                    }
                }
            }
        }

        /// <summary>
        /// Get or set the end time of the assignment.
        /// Assignment is effective before end time. If it's not set the assignment is always effective.
        /// </summary>
        public DateTime EndTime
        {
            get
            {
                // Mirror of StartTime: a missing, unparsable or out-of-range value reads as the
                // latest DateTime, meaning no end limit.
                DateTime endTimeUtc = DateTime.MaxValue.ToUniversalTime();
                string endTimeStr;
                if (m_assignment.ApplicationData.TryGetValue(APPDATA_END, out endTimeStr))
                {
                    long endTimeLong = 0;
                    if (Int64.TryParse(endTimeStr, out endTimeLong))
                    {
                        try
                        {
                            endTimeUtc = DateTime.FromFileTimeUtc(endTimeLong);
                        }
                        catch( ArgumentOutOfRangeException )
                        {
                            Trace.Warning( "'{0}' out of range: {1:d}", APPDATA_END, endTimeLong);
                        }
                    }
                    else
                    {
                        Trace.Warning("Invalid '{0}' in assignment application data: {1}", APPDATA_END, endTimeStr);
                    }
                }

                return endTimeUtc;
            }
            set
            {
                // A value at or above the maximum removes the key; any other value is stored as
                // its UTC file-time string.
                if (value >= DateTime.MaxValue.ToUniversalTime())
                {
                    this.m_assignment.ApplicationData.Remove(APPDATA_END);
                }
                else
                {
                    DateTime endTimeUtc = value.ToUniversalTime();
                    long endTimeLong;
                    try
                    {
                        endTimeLong = endTimeUtc.ToFileTimeUtc();
                        this.m_assignment.ApplicationData[APPDATA_END] = endTimeLong.ToString();
                    }
                    catch( ArgumentOutOfRangeException )
                    {
                        throw new ArgumentException("Time cannot be earlier than 12:00 midnight January 1, 1601 C.E. UTC.");
                    }
                }
            }
        }

        /// <summary>
        /// Get the DirectoryEntry of trustee object for builtin/ad user or builtin/ad group
        /// </summary>
        /// <returns></returns>
        public DirectoryEntry GetTrustee()
        {
            // Unlike InternalGetTrustee, this skips the cache and requests no attribute list. It
            // returns null for an empty DN and throws when the entry cannot be found. The returned
            // DirectoryEntry is not disposed here, so it is left to the caller.
            DirectoryEntry entry = null;
            if (!string.IsNullOrEmpty(m_assignment.TrusteeDn))
            {
                string domain = DirectoryServices.GetDomainNameFromDN(m_assignment.TrusteeDn);
                string dc = m_assignment.Store.Cims.GetDcOnDomain(domain);
                Connection connection = m_assignment.Store.Cims.GetConnection( domain );
                entry = DirectoryServices.GetDirectoryEntry( DirectoryServices.GetLdapPathFromDN( dc, m_assignment.TrusteeDn ), connection.UserName, connection.Password );
                if( entry == null )
                {
                    throw new ApplicationException( "Failed to get the trustee object" );
                }
            }
            return entry; 
        }

		/// <summary>
		/// Delete the role assignment
		/// </summary>
		public void Delete()
		{
            // Audit runs only after the delete succeeds. Each failure path records a failure audit
            // before throwing. Not-found and COM errors are wrapped in ApplicationException, and
            // any other exception is rethrown unchanged.
            try
            {
                this.m_assignment.Delete();
                this.ReportToEventsViewerSuccess();
            }
            catch(ObjectNotFoundException<RoleAssignment> e)
			{
                string message = "Cannot find the role assignment. It may be deleted already.";
                this.ReportToEventsViewerFailed( message );
                throw new ApplicationException( message, e );
			}
			catch(ObjectNotFoundException<Store> e)
			{
                // The zone name comes from the store carried by the exception, not from this
                // assignment.
                string message = string.Format( "Cannot find authorization data for zone {0}. It may be deleted already.", e.Object.Zone.FullName );
                this.ReportToEventsViewerFailed( message );
                throw new ApplicationException(message, e );
			}
			catch( System.Runtime.InteropServices.COMException e )
			{
                this.ReportToEventsViewerFailed( e.Message );
				throw new ApplicationException(string.Format("Failed to delete the role assignment. Reason: {0}", e.Message), e);
			}
            catch (Exception e)
            {
                this.ReportToEventsViewerFailed(e.Message);
                throw;
            }
		}

        /// <summary>
        /// Searches the store for another assignment with the same role, trustee and scope. AD
        /// users and groups are matched by DN, local accounts by LocalTrustee, and the "all
        /// accounts" types by the type itself. Any other trustee type throws.
        /// </summary>
        private bool CheckIsDuplicate()
        {
            Store.AssignmentFilter filter = null;
            if( m_assignment.TrusteeType == TrusteeType.User || m_assignment.TrusteeType == TrusteeType.Group )
            {
                filter = m_assignment.Store.GetAssignmentFilter().AssignedToRole( m_assignment.Role ).ExplicitlyAssignedToPrincipal( m_assignment.TrusteeDn );
            }
            else if( m_assignment.TrusteeType == TrusteeType.LocalUser || m_assignment.TrusteeType == TrusteeType.LocalGroup
                || m_assignment.TrusteeType == TrusteeType.LocalWindowsUser|| m_assignment.TrusteeType == TrusteeType.LocalWindowsGroup)
            {
                filter = m_assignment.Store.GetAssignmentFilter().AssignedToRole( m_assignment.Role ).
                    ExplicitlyAssignedToLocalAccount( m_assignment.LocalTrustee );
            }
            else if( m_assignment.TrusteeType == TrusteeType.AllUnixUser || m_assignment.TrusteeType == TrusteeType.AllADUsers
                || m_assignment.TrusteeType == TrusteeType.AllWindowsUsers )
            {
                filter = m_assignment.Store.GetAssignmentFilter().AssignedToRole( m_assignment.Role ).AssignedToPrincipal( m_assignment.TrusteeType );
            }
            else
            {
                throw new ApplicationException( "Invalid role assignment type" );
            }

            // With no scope, only zone-wide assignments are matched, so a computer-scoped
            // assignment never counts against a zone-wide one.
            if( m_assignment.Scope != null )
            {
                filter = filter.InScope( m_assignment.Scope );
            }
            else
            {
                filter = filter.GlobalOnly();
            }

            RoleAssignment existingAssginment = filter.FindOne();
            // A match counts as a duplicate only when it is a different assignment. Committing an
            // already saved assignment with unchanged values therefore finds itself and passes.
            if (existingAssginment != null && !m_assignment.Equals(existingAssginment)) //if equal, no need to compare anymore
            {
                return true;
            }
            return false;
        }

        private readonly DateTime ZERO_DATETIME = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Chooses the audit record from the scope. A scope whose display name contains
        /// "$CimsAccessZone" gives a computer-role record with the full scope name. Any other scope
        /// gives a computer record with the name cut at the first dot, so "host1.corp.local"
        /// becomes "host1". No scope gives a zone record. Orphaned roles or trustees are written as
        /// resource placeholder texts instead of being read through Role or GetAssignee.
        /// </summary>
        private void ReportToEventsViewerSuccess()
        {
            string RoleName = m_assignment.IsRoleOrphaned ? Resources.OrphanRole : this.Role.Name;
            string RoleZone = m_assignment.IsRoleOrphaned ? Resources.OrphanRoleZone : this.Role.Zone.Name;
            string Assignee = m_assignment.IsTrusteeOrphaned ? Resources.OrphanAccount : GetAssignee(this.TrusteeType);
            if (m_assignment.Scope != null)
            {
                if (m_assignment.Scope.DisplayName.Contains("$CimsAccessZone"))
                {
                    new DcAuditTrail.ComputerRoleAssgOperation().Success(m_assignment.OperationType, RoleName, RoleZone, Assignee, m_assignment.Scope.Name, m_assignment.Store.Zone.FullName);
                }
                else
                {
                    string ComputerOrSet = m_assignment.Scope.Name;
                    if ( ComputerOrSet.Contains(".") )
                    {
                        ComputerOrSet = ComputerOrSet.Substring(0, ComputerOrSet.IndexOf('.'));
                    }
                    new DcAuditTrail.ComputerAssgOperation().Success(m_assignment.OperationType, RoleName, RoleZone, Assignee, ComputerOrSet, m_assignment.Store.Zone.FullName);
                }
            }
            else
            {
                new DcAuditTrail.ZoneAssgOperation().Success(m_assignment.OperationType, RoleName, RoleZone, Assignee, m_assignment.Store.Zone.FullName);
            }
        }

        /// <summary>
        /// Same record selection as ReportToEventsViewerSuccess, with the failure text passed
        /// through to the audit entry.
        /// </summary>
        private void ReportToEventsViewerFailed( String warningMsg )
        {
            string RoleName = m_assignment.IsRoleOrphaned ? Resources.OrphanRole : this.Role.Name;
            string RoleZone = m_assignment.IsRoleOrphaned ? Resources.OrphanRoleZone : this.Role.Zone.Name;
            string Assignee = m_assignment.IsTrusteeOrphaned ? Resources.OrphanAccount : GetAssignee(this.TrusteeType);
            if (m_assignment.Scope != null)
            {
                if (m_assignment.Scope.DisplayName.Contains("$CimsAccessZone"))
                {
                    new DcAuditTrail.ComputerRoleAssgOperation().Failure(m_assignment.OperationType, RoleName, RoleZone, Assignee, m_assignment.Scope.Name, m_assignment.Store.Zone.FullName,warningMsg);
                }
                else
                {
                    string ComputerOrSet = m_assignment.Scope.Name;
                    if (ComputerOrSet.Contains("."))
                    {
                        ComputerOrSet = ComputerOrSet.Substring(0, ComputerOrSet.IndexOf('.'));
                    }
                    new DcAuditTrail.ComputerAssgOperation().Failure(m_assignment.OperationType, RoleName, RoleZone, Assignee, ComputerOrSet, m_assignment.Store.Zone.FullName, warningMsg);
                }
            }
            else
            {
                new DcAuditTrail.ZoneAssgOperation().Failure(m_assignment.OperationType, RoleName, RoleZone, Assignee, m_assignment.Store.Zone.FullName, warningMsg);
            }
        }


        /// <summary>
        /// Save all changes
        /// </summary>
        /// <exception cref="Zalmevik.SolraFen.API.Azman.ObjectNotFoundException{RoleAssignment}">
		/// The object does not exists, it may be deleted
		/// </exception>
		/// <exception cref="Zalmevik.SolraFen.API.Azman.ObjectNotFoundException{Store}">
		/// There is no store for current zone, it may be deleted
		/// </exception>
		/// <exception cref="System.Runtime.InteropServices.COMException">
		/// Failed to commit change
		/// </exception>
        /// <exception cref="ApplicationException">
        /// Role assignment already exists
        /// </exception>
		public void Commit()
		{
            // Always runs the duplicate check; use Commit(false) to skip it.
            Commit(true);
		}

        /// <summary>
        /// The duplicate ApplicationException is not one of the specific types caught below. It
        /// therefore reaches the general catch, is audited as a failure and is rethrown unchanged.
        /// Not-found and COM errors are audited and wrapped.
        /// </summary>
        public void Commit(bool checkForDuplicates)
        {
            try
            {
                if (checkForDuplicates && CheckIsDuplicate())
                {
                    throw new ApplicationException( "Role assignment already exists" );
                }

                m_assignment.Commit();
                this.ReportToEventsViewerSuccess();
            }
            catch (ObjectNotFoundException<RoleAssignment> e)
            {
                string message = "Cannot find the role assignment. It may be deleted already.";
                this.ReportToEventsViewerFailed(message);
                throw new ApplicationException(message, e);
            }
            catch (ObjectNotFoundException<Role> e)
            {
                // The role's display name and zone come from the role carried by the exception,
                // and are reported as "name/zone".
                string roleName = Dz.Role.GetDisplayName(e.Object.Name);
                string message = string.Format("Cannot find the assigned role {0}/{1}. It may be deleted already.",
                    roleName, e.Object.Zone.FullName );                    
                this.ReportToEventsViewerFailed(message);
                throw new ApplicationException(message, e);
            }
            catch (ObjectNotFoundException<Store> e)
            {
                string message = string.Format("Cannot find authorization data for zone {0}. It may be deleted already.", e.Object.Zone.FullName  );
                this.ReportToEventsViewerFailed(message);
                throw new ApplicationException(message, e);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                this.ReportToEventsViewerFailed(e.Message);
                string message = string.Format("Failed to commit role assignment. Reason: {0}", e.Message);
                throw new ApplicationException(message, e );
            }
            catch (Exception e)
            {
                this.ReportToEventsViewerFailed(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Validate if the role assignment is ready to be saved. You can use it in the custom role assignment UI. 
        /// </summary>
        /// <exception cref="Zalmevik.SolraFen.API.Azman.ObjectNotFoundException{RoleAssignment}">
        /// The object does not exists, it may be deleted
        /// </exception>
        /// <exception cref="Zalmevik.SolraFen.API.Azman.ObjectNotFoundException{Store}">
        /// There is no store for current zone, it may be deleted
        /// </exception>
        /// <exception cref="System.Runtime.InteropServices.COMException">
        /// Failed to commit change
        /// </exception>
        /// <exception cref="ApplicationException">
        /// Role assignment already exists
        /// </exception>
        public void Validate()
        {
            // Runs the checks a save would run, plus two more: a role must be set and the end time
            // must fall after the start time. It writes nothing and records no audit.
            // ApplicationExceptions raised here are not caught and reach the caller as thrown;
            // only not-found and COM errors are rewrapped.
            try
            {

                if (m_assignment.Role == null)
                {
                    throw new ApplicationException("Role cannot be null");
                }

                if (CheckIsDuplicate())
                {
                    throw new ApplicationException("Role assignment already exists");
                }

                // Equal times are rejected. With neither time set, the end reads as the latest
                // DateTime and the start as the earliest, so the check passes.
                if (this.EndTime <= this.StartTime)
                {
                    throw new ApplicationException("Please specify an end time later than the start time.");
                }
            }
            catch (ObjectNotFoundException<RoleAssignment> e)
            {
                throw new ApplicationException( "Cannot find the role assignment. It may be deleted already.", e);
            }
            catch (ObjectNotFoundException<Role> e)
            {
                string message = string.Format("Cannot find the assigned role {0}/{1}. It may be deleted already.",
                    Dz.Role.GetDisplayName(e.Object.Name), e.Object.Zone.Name);
                throw new ApplicationException(message, e);
            }
            catch (ObjectNotFoundException<Store> e)
            {
                // The zone is named by the canonical name derived from its ADsPath, not by
                // FullName as in Commit and Delete.
                string message = string.Format("Cannot find authorization data for zone {0}. It may be deleted already.",
                    DirectoryServices.GetCanonicalNameFromLdapPath(e.Object.Zone.ADsPath));
                throw new ApplicationException(message, e);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                string message = string.Format("Failed to commit role assignment. Reason: {0}", e.Message);
                throw new ApplicationException(message, e);
            }
        }

        /// <summary>
        /// Builds the trustee text used in audit records. Every case not matched below returns an
        /// empty string.
        /// </summary>
        private string GetAssignee( TrusteeType trusteeType  )
        {
            string Assignee = string.Empty;
            switch( trusteeType )
            {
                case TrusteeType.User:
                case TrusteeType.Group:
                    // Joins with "@" the name taken from the DN's first attribute and the domain
                    // derived from the DN.
                    Assignee = string.Format(@"{0}@{1}", DirectoryServices.GetNameFromCN(DirectoryServices.GetFirstDNAttribute(m_assignment.TrusteeDn)), 
                                                         DirectoryServices.GetDomainNameFromDN(m_assignment.TrusteeDn));
                    break;
                case TrusteeType.LocalUser:
                case TrusteeType.LocalGroup:
                    if (!String.IsNullOrEmpty(m_assignment.LocalTrustee))
                    {
                        int AtIndex = m_assignment.LocalTrustee.IndexOf('@');
                        int Offset = 0;
                        // A leading '#' or '%' is skipped, and the text up to the '@' is kept. For
                        // "#alice@host", '@' is at 6, giving offset 1 and length 5, so the result
                        // is "alice". "bob@h" gives "bob".
                        if (m_assignment.LocalTrustee[0] == '#' || m_assignment.LocalTrustee[0] == '%')
                        {
                            Offset++;
                            AtIndex--;
                        }
                        Assignee = m_assignment.LocalTrustee.Substring(Offset, AtIndex);
                    }
                    break;
                case TrusteeType.AllADUsers:
                    Assignee = Resources.AllADAccounts;
                    break;
                case TrusteeType.AllUnixUser:
                    Assignee = Resources.AllLocalUnixAccounts;
                    break;
                case TrusteeType.LocalWindowsUser:
                case TrusteeType.LocalWindowsGroup:
                    // Drops the first character, so "#admin" becomes "admin". An empty or
                    // one-character value leaves the result empty.
                    String s = m_assignment.LocalTrustee;
                    if (!String.IsNullOrEmpty(s) && s.Length >= 2)
                    {
                        Assignee = s.Substring(1);
                    }
                    break;
                case TrusteeType.AllWindowsUsers:
                    Assignee = Resources.AllLocalWindowsAccounts;
                    break;
                default:
                    break;
            }
            return Assignee;
        }
    }
}
