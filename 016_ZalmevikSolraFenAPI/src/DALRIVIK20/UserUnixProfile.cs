using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;


namespace Zalmevik.SolraFen.API.DALRIVIK20
{
	/// <summary>
	/// UserProfile class provides methods and properties to access users in zone.
	/// </summary>
	[System.Runtime.InteropServices.ProgId("Zalmevik.SolraFen.UserUnixProfile")]
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	[System.Runtime.InteropServices.ComVisible(true)]
	public class UserUnixProfile : IUserUnixProfile
	{
		// version
		internal const string CURRENT_VERSION_STRING = "$CimsUserVersion2";
		/// <summary>
		/// Schema version of this profile object; GetSearchFilter matches the "displayName"
		/// attribute against CURRENT_VERSION_STRING, not against this number.
		/// </summary>
		private const int VERSION = 2;

		// data members
		private Cims m_cims = null;
		private IZone m_zone = null;
		private IUser m_user = null;
		private bool m_isMarkedDelete = false;
		private CimsDataObject m_dataObject = null;

		// attribute names for this data object
		internal const string ATTRIBUTE_UID = "uid";
		internal const string ATTRIBUTE_SHELL = "shell";
		internal const string ATTRIBUTE_HOME = "home";
		internal const string ATTRIBUTE_GID = "gid";
		internal const string ATTRIBUTE_UNIX_ENABLED = "unix_enabled";
		internal const string ATTRIBUTE_ALT_GUID = "altGuid";
		internal const string ATTRIBUTE_ALT_IDX = "altIndex";

		// internal access only
		internal UserUnixProfile(Cims cims, IZone zone, IUser user, string name)
		{
			// The cast runs before the null checks, so a null zone gives a null dcZone; the zone
			// check comes first so that case reports ArgumentNullException rather than the
			// unsupported-type error.
			Zone dcZone = zone as Zone;
			if (cims == null)
			{
				throw new ArgumentNullException("cims", "The managing Cims object cannot be null");
			}

			if (zone == null)
			{
				throw new ArgumentNullException("zone", "The Zone object cannot be null");
			}

			if (dcZone == null)
			{
				throw new ArgumentException("Unsupported zone type.", "zone");
			}

			m_cims = cims;
			m_zone = dcZone;
			m_user = user;
			m_isMarkedDelete = false;

			// A new profile is created under the zone's users container. It has no directory entry
			// until Commit, which is how Commit tells Add from Update.
			m_dataObject = new CimsDataObject(
					CURRENT_VERSION_STRING,
					m_cims,
					dcZone.GetUsersContainer(),
					name);
		}

		// internal access only
		internal UserUnixProfile(Cims cims, IZone zone, IUser user, SearchResult result)
		{
			if (cims == null)
			{
				throw new ArgumentNullException("cims", "The managing Cims object cannot be null");
			}

			if (result == null)
			{
				throw new ArgumentNullException("result", "The SearchResult cannot be null");
			}

			m_cims = cims;
			// This constructor and the path-based one below do not check zone for null or type.
			// Zone will then rebuild it from the object's directory entry.
			m_zone = zone;
			m_user = user;
			m_isMarkedDelete = false;
			m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, m_cims, result);
		}

		// internal access only
		internal UserUnixProfile(Cims cims, IZone zone, string path)
		{
			if (cims == null)
			{
				throw new ArgumentNullException("cims", "The managing Cims object cannot be null");
			}

			if (path == null || path.Length <= 0)
			{
				throw new ArgumentException("LDAP path to the Unix user object cannot be empty");
			}

			m_cims = cims;
			m_zone = zone;
			m_user = null;
			m_isMarkedDelete = false;
			m_dataObject = new CimsDataObject(CURRENT_VERSION_STRING, cims, path);
		}

		// get all Unix users in the specified zone
		internal static IList Get(Cims cims, IZone zone, ISearchFilter filter)
		{
			DirectorySearcherEx searcher = new DirectorySearcherEx(
				zone.GetUsersContainer());
			// OneLevel scope: profiles are direct children of the users container.
			searcher.SearchScope = SearchScope.OneLevel;
			searcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
			searcher.SearchFilter = filter;
			ArrayList userList = new ArrayList();
			using (SearchResultCollection results = searcher.FindAll())
			{
				foreach (SearchResult result in results)
				{
					// The user is left null so each profile resolves its AD account lazily through
					// User or BindUser.
					userList.Add(new UserUnixProfile(cims, zone, null, result));
				}
			}
			return userList;
		}

		internal static ISearchFilter GetSearchFilter()
		{
			// Every profile query is ANDed with this version match, so objects of other schema
			// versions are never returned.
			return SearchFilter.EqualityMatch("displayName", CURRENT_VERSION_STRING);
		}

		internal static ISearchFilter GetSearchFilter(IUser user)
		{
			string usersDn = DirectoryServices.GetDNFromLdapPath(user.ADsPath);
			// Profiles can be linked to their AD user in two ways: by a managedBy DN or by a
			// "parentLink:<identifier>" token in keywords. Either one matches.
			string parentLink = string.Format("{0}:{1}", "parentLink", CimsDataObject.GetDirectoryObjectIdentifier(user.GetDirectoryEntry()));
			ISearchFilter managedByOrParentLink = SearchFilter.Or(SearchFilter.EqualityMatch("managedBy", usersDn), SearchFilter.EqualityMatch("keywords", parentLink));
			return SearchFilter.And(GetSearchFilter(), managedByOrParentLink);
		}

		internal static ISearchFilter GetSearchFilter(long uid)
		{
			// Attributes are stored as "name:value" tokens in keywords; for example, uid 1005 is
			// matched as "uid:1005".
			string attribute = string.Format("{0}:{1}", ATTRIBUTE_UID, uid.ToString());
			ISearchFilter attributeValue = SearchFilter.EqualityMatch("keywords", attribute);
			return SearchFilter.And(GetSearchFilter(), attributeValue);
		}

		internal static ISearchFilter GetSearchFilter(string name)
		{
			ISearchFilter attributeValue = SearchFilter.EqualityMatch("cn", name);
			return SearchFilter.And(GetSearchFilter(), attributeValue);
		}

		internal static ISearchFilter GetSearchFilterByGid(long gid)
		{
			string attribute = string.Format("{0}:{1}", ATTRIBUTE_GID, gid.ToString());
			ISearchFilter attributeValue = SearchFilter.EqualityMatch("keywords", attribute);
			return SearchFilter.And(GetSearchFilter(), attributeValue);
		}

		#region Private properties

		private CimsData Data
		{
			get
			{
				return m_dataObject.Data;
			}
		}
		#endregion

		// method to sync between data object and properties
		internal void Reload(SearchResult result)
		{
			m_dataObject.LoadData(result);
		}

		#region IUserUnixProfile Members

		/// <summary>
		/// Property Name
		/// </summary>
		public string Name
		{
			get { return m_dataObject.Name; }
			set { m_dataObject.Name = value; }
		}

		/// <summary>
		/// Property UID
		/// </summary>
		public int UID
		{
			get
			{
				// Narrowing casts: a UserId above int.MaxValue wraps to a negative int. On set, a
				// negative int such as -1 becomes 4294967295.
				return (int)this.UserId;
			}
			set
			{
				this.UserId = (uint)value;
			}
		}

		/// <summary>
		/// Property UserId
		/// </summary>
		public long UserId
		{
			get
			{
				// A missing or non-numeric value throws instead of returning a default, so any
				// caller reading UserId (including Validate) fails on undefined UIDs.
				string data = Data[ATTRIBUTE_UID].Value as string;
				if (!Validation.IsValidNumber(data))
				{
					string err = string.Format("UID is not defined for user '{0}' in zone '{1}' [Data='{2}']",
						this.Name, this.Zone, data);
					Trace.Warning(err);
					throw new ApplicationException(err);
				}
				return long.Parse(data);
			}
			set
			{
				Data[ATTRIBUTE_UID].Value = value.ToString();
			}
		}

		/// <summary>
		/// Property Shell
		/// </summary>
		public string Shell
		{
			get
			{
				return Data[ATTRIBUTE_SHELL].Value as string;
			}
			set
			{
				Data[ATTRIBUTE_SHELL].Value = value;
			}
		}

		/// <summary>
		/// Property HomeDirectory
		/// </summary>
		public string HomeDirectory
		{
			get
			{
				return Data[ATTRIBUTE_HOME].Value as string;
			}
			set
			{
				string newHome = value;
				if (newHome != null && Name != null)
				{
					// The "${user}" placeholder is expanded at assignment time with the current
					// Name. If Name is null it is stored unexpanded, and renaming later does not
					// update it.
					newHome = newHome.Replace("${user}", Name);
				}
				Data[ATTRIBUTE_HOME].Value = newHome;
			}
		}

		/// <summary>
		/// Property GID
		/// </summary>
		public int GID
		{
			get
			{
				return (int)this.PrimaryGroup;
			}
			set
			{
				this.PrimaryGroup = (uint)value;
			}
		}

		/// <summary>
		/// Property PrimaryGroup
		/// </summary>
		public long PrimaryGroup
		{
			get
			{
				if (!Validation.IsValidNumber(Data[ATTRIBUTE_GID].Value as string))
				{
					throw new ApplicationException(
						string.Format("Primary group is not defined for user '{0}' in zone '{1}'",
						this.Name, this.Zone));
				}
				return long.Parse(Data[ATTRIBUTE_GID].Value as string);
			}
			set
			{
				Data[ATTRIBUTE_GID].Value = value.ToString();
			}
		}

		/// <summary>
		/// Getting IGroupUnixProfile for Primary group referenced for
		/// this User object.
		/// </summary>
		public IGroupUnixProfile GetPrimaryGroup()
		{
			IGroupUnixProfile groupUnix = null;

			// PrimaryGroup throws when the gid is undefined, so this check only filters out
			// negative stored values.
			if (this.PrimaryGroup >= 0)
			{
				groupUnix = this.Zone.GetGroupUnixProfileByGid(this.PrimaryGroup);
			}

			if (groupUnix == null)
			{
				Trace.Warning("Cannot get the primary group object for {0} : {1}",
					this.Name,
					this.PrimaryGroup);
			}

			return groupUnix;
		}

		public UserProfileState ProfileState
		{
			get
			{
				throw new InvalidOperationException(string.Format("This property is not applicable to {0} user", Type.ToString()));
			}

			set
			{
				throw new InvalidOperationException(string.Format("This property is not applicable to {0} user", Type.ToString()));
			}
		}

		public UserUnixProfileType Type
		{
			get
			{
				string parentLink = Data["parentLink"].Value as string;
				// Profiles whose parentLink equals this fixed value are classified as MIT. Every
				// other value, including null, is Zalmevik.
				if (string.Equals(parentLink, "S-1-5-21-11-11-11-11", StringComparison.InvariantCultureIgnoreCase))
				{
					// MIT account
					return UserUnixProfileType.MIT;
				}
				return UserUnixProfileType.Zalmevik;
			}
		}

		public bool IsReadable
		{
			get { return m_dataObject.IsReadable; }
		}

		public bool IsWritable
		{
			get { return m_dataObject.IsWritable; }
		}

		public string ID
		{
			get { return m_dataObject.ID; }
		}

		public string Key
		{
			get
			{
				string key = string.Empty;
				// The key has the form "<ID>@<domain of ADsPath>". It is empty while the object
				// has no path or ID, for example before its first Commit.
				if (ADsPath != null && ID != null)
				{
					string domainName = DirectoryServices.GetDomainNameFromDN(ADsPath);
					key = string.Format("{0}@{1}", ID, domainName);
				}
				return key;
			}
		}

		public string ADsPath
		{
			get { return m_dataObject.ADsPath; }
		}

		public bool UnixEnabled
		{
			get
			{
				return CimsData.ParseBool(Data[ATTRIBUTE_UNIX_ENABLED].Value as string, "UnixEnabled");
			}
			set
			{
				Data[ATTRIBUTE_UNIX_ENABLED].Value = value.ToString();
			}
		}

		public IZone Zone
		{
			get
			{
				if (m_zone == null)
				{
					// Profiles sit in the users container one level below the zone. Taking the
					// parent DN twice therefore yields the zone's own DN.
					DirectoryEntry parent = m_dataObject.GetDirectoryEntry();
					if (parent != null)
					{
						string dn = (string)DirectoryEntryEx.GetProperties(parent, "distinguishedName").Value;
						string parentDn = DirectoryServices.GetParentDN(DirectoryServices.GetParentDN(dn));

						DirectoryEntry zoneEntry = DirectoryServices.GetDirectoryEntry(
							DirectoryServices.GetLdapPathFromDN(m_cims.GetDcOnDomain(DirectoryServices.GetDomainNameFromDN(parentDn)), parentDn),
							m_cims.UserName,
							m_cims.Password,
							Zalmevik.SolraFen.API.Zone.REQUIRED_ATTRIBUTES);
						m_zone = new Zone(zoneEntry, m_cims);
					}
				}
				return m_zone;
			}
		}

		public IUser User
		{
			get
			{
				if (m_user == null)
				{
					m_user = m_dataObject.AssociatedObject == null ? null :
						new User(m_cims, m_dataObject.AssociatedObject);
				}
				return m_user;
			}
		}

		// indicating this instance isn't associated with a valid AD user object.
		public bool IsOrphan
		{
			get
			{
				bool orphan = false;
				// We don't need to the related AD user account for an MIT profile,
				// which always available during login.
				if (m_user == null &&
					Type != UserUnixProfileType.MIT)
				{
					orphan = m_dataObject.IsOrphan;
				}
				return orphan;
			}
		}

		public bool IsForeign
		{
			get { return CimsData.ParseBool(Data["foreign"].Value as string, "Foreign"); }
		}

		// for NSS only
		public bool IsSFU
		{
			get { return false; }
		}

		public Cims Cims
		{
			get
			{
				return m_cims;
			}
		}

		public string PreferredServer
		{
			get
			{
				string preferredServer = null;
				if (!string.IsNullOrEmpty(ADsPath))
				{
					preferredServer = DirectoryServices.GetServer(ADsPath);
				}
				return preferredServer;
			}
		}

		public void Delete()
		{
			// Only flags the object. The directory is changed in Commit, and Refresh clears the
			// flag.
			m_isMarkedDelete = true;
		}

		public void Refresh()
		{
			m_isMarkedDelete = false;
			m_dataObject.Refresh();
		}

		public void Validate()
		{
			// can't validate if delete
			if (m_isMarkedDelete)
			{
				// just return, not error
				return;
			}

			// Unchanged objects are not validated, so stored data that breaks the rules below
			// passes silently until it is edited.
			if (!m_dataObject.IsDirty)
			{
				// don't validate nondirty user object
				return;
			}

			// ldap has 64 char limit
			if (!Validation.IsValidUnixUserName(Name))
			{
				throw new ApplicationException(
					string.Format("Illegal Unix name '{0}' in zone '{1}'. " +
					"Only letters, numbers, hyphens, underscores and periods are allowed. Length of name cannot exceed 64 characters.",
					this.Name, this.Zone));
			}

			// validate uid
			if (UserId < 0)
			{
				throw new ApplicationException(
					string.Format("UID is not defined in zone '{0}'",
					this.Zone));
			}

			// validate primary group
			if (PrimaryGroup < 0)
			{
				throw new ApplicationException(
					string.Format("Primary group is not specified in zone '{0}'",
					this.Zone));
			}

			// validate shell
			if (!Validation.IsValidUnixPath(Shell))
			{
				if (Shell == null ||
					Shell.Length <= 0)
				{
					throw new ApplicationException(
						string.Format("Shell is empty in zone '{0}'",
						this.Zone));
				}

				if (!Shell.StartsWith("/"))
				{
					throw new ApplicationException(
						string.Format("Invalid shell in zone '{0}'.  Shell must start with /",
						this.Zone));
				}

				if (Shell.Contains(" "))
				{
					throw new ApplicationException(
						string.Format("Invalid shell in zone '{0}'.  Shell cannot contain space",
						this.Zone));
				}

				// default error
				throw new ApplicationException(
						string.Format("Invalid shell in zone '{0}': {1}",
						this.Zone, this.Shell));
			}

			// validate home directory
			if (!Validation.IsValidUnixPath(HomeDirectory))
			{
				if (HomeDirectory == null ||
					HomeDirectory.Length <= 0)
				{
					throw new ApplicationException(
						string.Format("Home directory is empty in zone '{0}'",
						this.Zone));
				}

				if (!HomeDirectory.StartsWith("/"))
				{
					throw new ApplicationException(
						string.Format("Invalid home directory in zone '{0}'.  Home directory must start with a /",
						this.Zone));
				}

				if (HomeDirectory.Contains(" "))
				{
					throw new ApplicationException(
						string.Format("Invalid home directory in zone '{0}'.  Home directory cannot contain space",
						this.Zone));
				}

				// default error
				throw new ApplicationException(
						string.Format("Invalid home directory in zone '{0}': {1}",
						this.Zone, this.HomeDirectory));
			}

			// check duplicate name in zone
			Zone zone = this.Zone as Zone;
			if (zone == null)
			{
				throw new ApplicationException("Unsupported zone type");
			}
			// Any profile with the same cn that is not this very object (compared by Guid) is a
			// duplicate. For an unsaved profile, any match at all counts.
			ISearchFilter searchFilter = SearchFilter.And(
				SearchFilter.EqualityMatch("displayName", CURRENT_VERSION_STRING),
				SearchFilter.EqualityMatch("cn", this.Name));
			DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetUsersContainer());
			searcher.SearchScope = SearchScope.OneLevel;
			searcher.SearchFilter = searchFilter;
			using (SearchResultCollection results = searcher.FindAll())
			{
				foreach (SearchResult result in results)
				{
					DirectoryEntry de = result.GetDirectoryEntry();
					if ((this.m_dataObject.GetDirectoryEntry() == null) ||
						(this.m_dataObject.GetDirectoryEntry().Guid != de.Guid))
					{
						throw new ApplicationException(
							string.Format("Duplicated username '{0}' in zone '{1}'",
							this.Name, this.Zone.Name));
					}
				}
			}

			// If the user is supposed to be group member in AD, validate the primary group is correctly set.
			if (this.Zone.MustMaintainADGroupMembership)
			{
				IGroupUnixProfile group = GetPrimaryGroup();
				if (group != null && group.Group != null && this.User != null)
				{
					DirectoryEntry groupEntry = group.Group.GetDirectoryEntry();
					DirectoryEntry userEntry = this.User.GetDirectoryEntry();
					Validation.ValidateGroupMembership(groupEntry, userEntry);
				}
			}

			// If the AD account is assigned, validate the property value
			// and check crossing forest upn issue.
			if (this.User != null)
			{
				DirectoryEntry userEntry = this.User.GetDirectoryEntry();
				string upn = CimsDataObject.GetUpn(userEntry);
				if (string.IsNullOrEmpty(upn))
				{
					Trace.Warning("no upn for user: " + userEntry.Path);
					if (DirectoryServices.IsOnDifferentForest(userEntry, this.Zone.GetDirectoryEntry(), m_cims.GetConnection()))
					{
						throw new ApplicationException(string.Format(
							"The user is not allowed in zone because no user logon name (User Principal Name) was set for the corresponding Active Directory user account '{0}'.",
							DirectoryServices.GetCanonicalNameFromDN(userEntry.Path)));
					}
				}
			}
		}

		public void Commit()
		{
			// The operation type is fixed before any change, so a failure audit reports the
			// intended operation even if the object's state changes part-way.
			DcAuditTrail.OpType opType = m_isMarkedDelete ? DcAuditTrail.OpType.Delete :
				(this.GetDirectoryEntry() == null) ? DcAuditTrail.OpType.Create : DcAuditTrail.OpType.Update;
			try
			{
				// Mark delete
				if (m_isMarkedDelete)
				{
					m_dataObject.Delete();
					new DcAuditTrail.ZoneUserOperation().Success(opType, Zone.FullName, this.Name);
				}
				else
				{
					// If we have changed anything then commit to AD
					if (m_dataObject.IsDirty)
					{
						// Group membership is added before the profile is saved. Failures here are
						// logged and swallowed, so the profile is still committed.
						if (this.Zone.MustMaintainADGroupMembership)
						{
							IGroupUnixProfile group = GetPrimaryGroup();
							if (group != null && group.Group != null && this.User != null)
							{
								DirectoryEntry groupEntry = group.Group.GetDirectoryEntry();
								DirectoryEntry userEntry = this.User.GetDirectoryEntry();
								Trace.Information(
									"Adding user '{0}' as member of group '{1}'",
								   userEntry == null ? "null" : userEntry.Path,
								   groupEntry == null ? "null" : groupEntry.Path);

								try
								{
									// this is an idempotent operation, if the user is already
									// a member of the group this is fine, not an error
									DirectoryServices.AddMember(groupEntry, userEntry, m_cims.GetConnection());
								}
								catch (ApplicationException ae)
								{
									// Suppress error. Because we have to run this operation under
									// user's privilege, a privileged user might see task failed because
									// ordinary user doesn't have enough privilege to add member to group.
									// Also Results cache issue may occur when a user is added to a new group
									// just after it is created.
									Trace.Warning("Failed to add user to group", ae);
								}
								catch (Zalmevik.SolraFen.Util.UnwillingProcessRequestException ue)
								{
									// This exception is not expected if there is no bug there.
									// But just in case some other callers try to use this transaction
									// without checking user's privilege first.
									// Suppress this error.
									Trace.Warning("Failed to add user to group", ue);
								}
							}
						}

                        // set the associated object
						m_dataObject.AssociatedObject =
							this.User == null ? null : this.User.GetDirectoryEntry();

						if (this.User != null)
						{
							// if the object is new, generate alternative guid
							if (m_dataObject.GetDirectoryEntry() == null)
							{
								string userID = CimsDataObject.GetDirectoryObjectIdentifier(m_dataObject.AssociatedObject);
								int idx = m_cims.GetAvailableAltIndex(m_zone, m_dataObject.Name, userID);
								if (idx > 0)
								{
									// this will append the alt index to the name and create a
									// unique object in ldap that mirrors this one it MSAD.  we
									// do this so it can be uniquely identified by getent passwd
									Data[ATTRIBUTE_ALT_GUID].Value = System.Guid.NewGuid().ToString();
									Data[ATTRIBUTE_ALT_IDX].Value = idx.ToString("D");
								}
							}

							string userServer = DirectoryServices.GetServer(m_dataObject.AssociatedObject);
							string containerServer = DirectoryServices.GetServer(this.Zone.GetDirectoryEntry());
							Connection userConnection = m_cims.GetConnection(userServer);
							Connection containerConnection = m_cims.GetConnection(containerServer);
							// The UPN is copied into the profile only when the AD user and the
							// zone are in different forests.
							if (DirectoryServices.IsOnDifferentForest(
								userServer,
								userConnection,
								containerServer,
								containerConnection))
							{
								// set upn
								string upn = CimsDataObject.GetUpn(this.User.GetDirectoryEntry());
								Data["upn"].Value = upn;
							}
						}

						// finally save the data
						m_dataObject.Commit();
                        new DcAuditTrail.ZoneUserOperation().Success(opType, Zone.FullName, this.Name);
					}

                    // update zone next uid
					if (this.Zone.IsWritable)
					{
						// NextUID advances only when this profile took exactly that UID, for
						// example 10000 to 10001. A lower or higher UID leaves it alone. This runs
						// even when nothing was dirty.
						if (this.Zone.NextUID == UserId)
						{
							// The cached zone is dropped so Zone reloads it from the directory
							// before NextUID is changed and committed.
							m_zone = null;
							this.Zone.NextUID = UserId + 1;
							this.Zone.Commit();
						}
					}
				}
			}
			catch (Exception e)
			{
                // Every failure is audited with the same opType and then rethrown unchanged.
                new DcAuditTrail.ZoneUserOperation().Failure(opType, Zone.FullName, this.Name, e.Message);
				throw;
			}
		}

		public DirectoryEntry GetDirectoryEntry()
		{
			return m_dataObject.GetDirectoryEntry();
		}
		#endregion

		#region Internal methods/properties

		// Case 15270: If somebody modifies a user via ADUC snapin, the modified AD user account maybe
		// duplicate with the existing profile in LDAP store. In this case, we have to rebind AD user
		// object to getent_ldap_foreign profiles.
		internal bool IsAdUserLoaded()
		{
			return m_user != null;
		}

		// Assign the AD user to the Unix profiles
		internal void AssignUser(IUser user)
		{
			m_user = user;
		}

		// get the SID of the AD account to which this UnixUserProfile shoud be bound
		internal string GetUserSid()
		{
			return Data["parentLink"].Value as string;
		}

		// Income user object should have aded the specified attributes.
		// Call this method only to load more attributes, as the income user object
		// may already have the related AD user account. We should merge the
		// attribute values instead.
		internal void BindUser(string[] propertiesToLoad)
		{
			if (m_user == null)
			{
				// Without a loaded user, the AD account is bound from the profile's link.
				// Otherwise the extra properties are loaded into the existing User object.
				m_dataObject.BindAssociatedObject(propertiesToLoad);
				m_user = m_dataObject.AssociatedObject == null ? null :
					new User(m_cims, m_dataObject.AssociatedObject);
			}
			else
			{
				User userEntry = (User)m_user;
				userEntry.BindDirectoryEntry(propertiesToLoad);
			}
		}
		#endregion
	}
}
