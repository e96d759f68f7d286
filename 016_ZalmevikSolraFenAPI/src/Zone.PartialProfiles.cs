/*
 * Exposes a zone's hierarchical settings and the operations that attach Unix profiles, roles and
 * access groups to directory users and groups. Default user and group settings are read and
 * written as text in the zone's Data attribute table, mostly behind AssertNGZone checks. Profile
 * operations branch on IsSFU: SFU zones build Sfu profile objects or empty collections, and other
 * zones build UserUnixProfile, GroupUnixProfile or local profile objects. Overloads taking
 * IADsUser or IADsGroup turn the object into an unbound DirectoryEntry and re-enter through the
 * interface. String overloads treat the text as a DN and bind through a domain controller of that
 * DN's domain. Primary user lookup consults the session EffectiveCache before searching the
 * directory, and writes what it finds back.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.DirectoryServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.Dz;

using Zalmevik.SolraFen.Interface;
namespace Zalmevik.SolraFen.API
{
	public partial class Zone : IZoneImportXml, IHierarchicalZone, IZone
	{
		//
		// IHierarchicalZone members.
		//

		public bool IsBlockGroupInheritance
		{
			get
			{
				// The text passed to AssertNGZone only labels the operation being checked.
				this.AssertNGZone("IsBlockGroupInheritance");

				String value = Data[ATTRIBUTE_DEFAULT_BLOCK_PARENT_ZGROUP].Value as String;
                // A missing or non-string value yields false without parsing; otherwise the text
                // and the attribute name both go to CimsData.ParseBool.
                return value != null && CimsData.ParseBool(value, ATTRIBUTE_DEFAULT_BLOCK_PARENT_ZGROUP);
            }
			set
			{
				this.AssertNGZone("IsBlockGroupInheritance");

				// The flag is stored as bool.ToString() text ("True" or "False"), which the getter
				// parses back through ParseBool.
				Data[ATTRIBUTE_DEFAULT_BLOCK_PARENT_ZGROUP].Value = value.ToString();
			}
		}

		public string UserDefaultName 
		{
			get
			{
				this.AssertNGZone("Defautl User Name Macro");

				return Data[ATTRIBUTE_DEFAULT_USER_NAME].Value as string;
			}
			set
			{
				this.AssertNGZone("Defautl User Name Macro");

				Data[ATTRIBUTE_DEFAULT_USER_NAME].Value = value;
			}
		}

		public int UserDefaultGid
		{
			get
			{
				// Going through the interface applies the same empty-value and format checks as
				// UserDefaultPrimaryGroup; the long result is then narrowed with an explicit cast
				// to int.
				return (int)((this as IHierarchicalZone).UserDefaultPrimaryGroup);
			}

			// The int is widened to long and stored by the UserDefaultPrimaryGroup setter as
			// decimal text.
			set
			{
				(this as IHierarchicalZone).UserDefaultPrimaryGroup = value;
			}
		}

		public long UserDefaultPrimaryGroup
		{
			get
			{
				// Neither accessor of this property calls AssertNGZone. A missing or empty value
				// throws, so callers test IsUserDefaultPrimaryGroupDefined before reading.
				String value = Data[ATTRIBUTE_DEFAULT_GID].Value as String;
				if (string.IsNullOrEmpty(value))
				{
					throw new InvalidOperationException("Check IsUserDefaultPrimaryGroupDefined before access UserDefaultPrimaryGroup");
				}

				long gid = 0;
				// Validation has two stages: Validation.IsValidNumber must accept the text, then
				// long.TryParse must succeed. For example "10000" returns 10000, while text
				// IsValidNumber accepts but that lies outside the long range fails TryParse and
				// throws FormatException.
				if (Validation.IsValidNumber(value))
				{
					if (!long.TryParse(value, out gid))
					{
						throw new FormatException($"Invalid defaultgid {value} in zone {FullName}");
					}
				}
				else
				{
					throw new FormatException($"Invalid defaultgid {value} in zone {FullName}");
				}

				return gid;
			}

			set
			{
				// Stored as decimal text, so 10000 becomes "10000" and reads back through the
				// getter's checks.
				Data[ATTRIBUTE_DEFAULT_GID].Value = value.ToString();
			}
		}

		public string UserDefaultGecos
		{
			get
			{
				this.AssertNGZone("Defautl User GECOS");

				return Data[ATTRIBUTE_DEFAULT_GECOS].Value as string;
			}
			set
			{
				this.AssertNGZone("Defautl User GECOS");

				Data[ATTRIBUTE_DEFAULT_GECOS].Value = value;
			}
		}

		public IRole UserDefaultRole
		{
			get
			{
				this.AssertNGZone("Defautl User Role");

				// The role is resolved once from its stored name and kept in m_userDefaultRole;
				// later reads reuse it. If no name is stored, whatever the field already holds is
				// returned.
				String roleName = Data[ATTRIBUTE_DEFAULT_ROLE].Value as string;
				if (!string.IsNullOrEmpty(roleName) && m_userDefaultRole == null)
				{
					m_userDefaultRole = LookupUserDefaultRole(roleName);
				}

				return m_userDefaultRole;
			}

			set
			{
				this.AssertNGZone("Defautl User Role");

				// Only the role name is persisted, and null clears the attribute; the field is
				// updated at the same time so the getter does not look the name up again.
				Data[ATTRIBUTE_DEFAULT_ROLE].Value = value == null ? null : value.Name;
				m_userDefaultRole = value;
			}
		}

		/// <summary>
		/// Walks from this zone up through Parent and returns the first role found under that name,
		/// so the nearest definition wins. If a parent and a grandparent both define the name, the
		/// parent's role is returned; null if no zone in the chain has it.
		/// </summary>
		private IRole LookupUserDefaultRole(String name)
		{
			this.AssertNGZone("Defautl User Role");

			IRole role = null;
			IHierarchicalZone zone = this;
			while (zone != null)
			{
				role = zone.GetRole(name);

				if (role != null)
				{
					break;
				}

				zone = zone.Parent;
			}

			return role;
		}

		public string TrustedCloudUrl 
        {
			get
			{
				this.AssertNGZone("Trusted Cloud Url");

				return Data[ATTRIBUTE_CLOUD_URL].Value as string;
			}
			set
			{
				this.AssertNGZone("Trusted Cloud Url");

				Data[ATTRIBUTE_CLOUD_URL].Value = value;
			}
		}

		public string GroupDefaultName
		{
			get
			{
				this.AssertNGZone("Defautl GroupName Macro");

				return Data[ATTRIBUTE_DEFAULT_GROUP_NAME].Value as string;
			}
			set
			{
				this.AssertNGZone("Defautl Group Name Macro");

				Data[ATTRIBUTE_DEFAULT_GROUP_NAME].Value = value;
			}
		}

		//
		// IComputerRoleContainer members.
		//

		public IComputerRole AddComputerRole(String name)
		{
			// Creation and storage of the role are left entirely to ComputerRole.Create.
			return ComputerRole.Create(this, name);
		}

		public IComputerRole GetComputerRole(String name)
		{
			IComputerRole computerRole;

			// A missing authorization store and COM failures are both rethrown as
			// ApplicationException with the original as inner exception. The store case names the
			// zone that the store reports, in canonical form.
			try
			{
				computerRole = ComputerRole.CreateInstance(this, name);
			}
			catch (Azman.ObjectNotFoundException<Zalmevik.SolraFen.API.Azman.Store> e)
			{
				throw new ApplicationException(String.Format("Cannot find authorization data for zone {0}. It may be deleted already.", 
					DirectoryServices.GetCanonicalNameFromLdapPath(e.Object.Zone.ADsPath)), e);
			}
			catch (COMException e)
			{
				throw new ApplicationException(String.Format("Failed to get access zone {0}. Reason: {1}", name, e.Message), e);
			}

			return computerRole;
		}

		public IComputerRoles GetComputerRoles()
		{
			// We are using a filter because all computer roles are stored in $CimsAccessZones layer.

			Store.ScopeFilter filter = null;
			// GetDzStore can throw ApplicationException for a zone that has no store. That
			// exception is swallowed, so the filter stays null and ComputerRoles is built with no
			// filter.
			Store dzStore = null;

			try
			{
				// May throw a initialization error if partial zone with no store created.
				dzStore = GetDzStore(false);
			}
			catch (ApplicationException){}

			if (dzStore != null)
			{
				// Only scopes whose display name starts with "$CimsAccessZone" pass the filter.
				filter = dzStore.GetScopeFilter().DisplayNameStartsWith("$CimsAccessZone");
			}

			return new ComputerRoles(filter);
		}
		
		//
		// IUserUnixProfileContainer members.
		//

		public IHierarchicalUser AddUserPartialProfile(DirectoryEntry user)
		{
			this.AssertNGZone("Add Partial User Profile");

			if (user == null)
			{
				throw new ArgumentNullException("user");
			}

			// In non-SFU zones the entry is wrapped in a User and given a UserUnixProfile for this
			// zone. SFU zones instead build SfuUserUnixProfile from the raw entry and the zone's
			// NIS domain.
			User cimsUser = new User(m_cims, user);

			if (!this.IsSFU)
			{
				return new UserUnixProfile(m_cims, this, cimsUser);
			}

			return new SfuUserUnixProfile(m_cims, user, this.NISDomain, this);
		}

		public IHierarchicalUser AddUserPartialProfile(SearchResult user)
		{
			this.AssertNGZone("Add Partial User Profile");

			if (user == null)
			{
				throw new ArgumentNullException("user");
			}

			User cimsUser = new User(m_cims, user);

			if (!this.IsSFU)
			{
				return new UserUnixProfile(m_cims, this, cimsUser);
			}

			return new SfuUserUnixProfile(m_cims, user.GetDirectoryEntry(), this.NISDomain, this);
		}

		public IHierarchicalUser AddUserPartialProfile(IADsUser user)
		{
			this.AssertNGZone("Add Partial User Profile");

			if (user == null)
			{
				throw new ArgumentNullException("user");
			}

			// The cast selects the interface's DirectoryEntry overload; the entry is created
			// without binding to the directory.
			return (this as IHierarchicalZone).AddUserPartialProfile(DirectoryServices.GetDirectoryEntryNoBind(user));
		}

		public IHierarchicalUser AddUserPartialProfile(string user)
		{
			this.AssertNGZone("Add Partial User Profile");

			if (string.IsNullOrEmpty(user))
			{
				throw new ArgumentNullException("user");
			}

			// The DN yields its domain name, m_cims picks a domain controller in that domain, and
			// the two form the LDAP path that User binds to.
			string domain = DirectoryServices.GetDomainNameFromDN(user);
			string ldapPath = DirectoryServices.GetLdapPathFromDN(m_cims.GetDcOnDomain(domain), user);

			User cimsUser = new User(m_cims, ldapPath);

			if (!this.IsSFU)
			{
				return new UserUnixProfile(m_cims, this, cimsUser);
			}

			return new SfuUserUnixProfile(m_cims, cimsUser.GetDirectoryEntry(), this.NISDomain, this);
		}

		public IHierarchicalUser AddLocalUserPartialProfile(string userName)
		{
			this.AssertNGZone("Add Partial Local User Profile");

			if (string.IsNullOrEmpty(userName))
				throw new ArgumentNullException("userName");

			if (this.IsSFU)
				throw new InvalidOperationException("Local users are not supported by SFU zone.");


			// Local users are refused in SFU zones; otherwise the profile is keyed only by the
			// local user name.
			return new LocalUserUnixProfile(m_cims, this, userName);
		}

		public IHierarchicalUser GetPrimaryUser(DirectoryEntry user)
		{
			this.AssertNGZone("Get Primary User Profile");

			if (user == null)
			{
				throw new ArgumentNullException("user");
			}

			// SFU zones have no primary or secondary distinction, so the zone's single profile for
			// the user is returned, cast to IHierarchicalUser.
			if (this.IsSFU)
			{
                return (IHierarchicalUser)GetUserUnixProfile(new User(m_cims, user));
			}

			User u = new User(m_cims, user);
			return GetPrimaryUser(u, DirectoryServices.GetStringSid(user));
		}

		public IHierarchicalUser GetPrimaryUser(SearchResult user)
		{
			this.AssertNGZone("Get Primary User Profile");

			if (user == null)
			{
				throw new ArgumentNullException("user");
			}

			if (this.IsSFU)
			{
                return (IHierarchicalUser)GetUserUnixProfile(new User(m_cims, user));
            }

            // The SearchResult must have loaded objectSid; the first value is taken as the binary
            // SID and converted to string form for the lookup.
            byte[] sidBytes = (byte[])user.GetProperties("objectSid")[0];
			User u = new User(m_cims, user);
			return GetPrimaryUser(u, DirectoryServices.GetStringSid(sidBytes));
		}

		public IHierarchicalUser GetPrimaryUser(IADsUser user)
		{
			this.AssertNGZone("Get Primary User Profile");

			if (user == null)
			{
				throw new ArgumentNullException("user");
			}

			return (this as IHierarchicalZone).GetPrimaryUser(DirectoryServices.GetDirectoryEntryNoBind(user));
		}

		public IHierarchicalUser GetPrimaryUser(string user)
		{
			this.AssertNGZone("Get Primary User Profile");

			if (string.IsNullOrEmpty(user))
			{
				throw new ArgumentNullException("user");
			}

			if (this.IsSFU)
            {
                return (IHierarchicalUser)GetUserUnixProfile(new User(m_cims, user));
            }

            string domain = DirectoryServices.GetDomainNameFromDN(user);
			string ldapPath = DirectoryServices.GetLdapPathFromDN(m_cims.GetDcOnDomain(domain), user);

			// Binds with the stored credentials and loads User.RequiredAttributes; a null entry is
			// reported as nonexistent, and the entry is disposed once the lookup returns.
			using (DirectoryEntry de = DirectoryServices.GetDirectoryEntry(
				ldapPath,
				m_cims.UserName,
				m_cims.Password,
				User.RequiredAttributes))
			{
				if (de == null)
				{
					throw new ArgumentNullException(string.Format("{0} does not exist", user));
				}

				User u = new User(m_cims, de);
				return GetPrimaryUser(u, DirectoryServices.GetStringSid(de));
			}
		}

		/// <summary>
		/// Looks up the profile in this zone that is primary for the given SID and wraps it around
		/// the supplied user object; returns null when none exists.
		/// </summary>
		internal IHierarchicalUser GetPrimaryUser(IUser user, String sid)
		{
			IHierarchicalUser primaryUser = null;
			bool isSearchNeeded = false;
			// With no session cache, every call searches the directory.
			EffectiveCache cache = CacheSession.Cache;
			if (cache != null)
			{
				// try query in cache first
				EffectiveCache.UserProfile profile;
				// A true return means the cache answered, and the directory search is skipped; the
				// profile it yields, possibly null, is then the result.
				isSearchNeeded = cache.TryGetPrimaryUser(this, sid, out profile);
				if (profile != null)
				{
					primaryUser = new UserUnixProfile(m_cims, this, user, profile);
				}
			}

			// The search result is written to the cache even when null, so a failed lookup is
			// recorded along with a found one.
			if (isSearchNeeded == false) // no matter there is result or not
			{
				// query ad if not found in cache, and then update the cache
				SearchResult searchResult = UserUnixProfile.FindPrimaryUser(this, sid);
				if (searchResult != null)
				{
					primaryUser = new UserUnixProfile(m_cims, this, user, searchResult);
				}
				if (cache != null)
				{
					cache.SetPrimaryUser(this, sid, searchResult);
				}
			}
			return primaryUser;
		}

		public IUserUnixProfiles GetSecondaryUsers(DirectoryEntry user)
		{
			this.AssertNGZone("Get Secondary User Profiles");

			if (user == null)
			{
				throw new ArgumentNullException("user");
			}

			if (this.IsSFU)
			{
				// SFU zones have no secondary profiles, so an empty collection is returned.
				return new EmptyUserProfileCollection();
			}

            String sid = DirectoryServices.GetStringSid(user);
            // The filter is built from the user's string SID and this zone's Schema; the
            // collection is scoped to this zone.
            ISearchFilter filter = UserUnixProfile.GetSecondarySearchFilter(sid, this.Schema);
			return new UserUnixProfiles(m_cims, this, filter);
		}

		public IUserUnixProfiles GetSecondaryUsers(SearchResult user)
		{
			this.AssertNGZone("Get Secondary User Profiles");

			if (user == null)
			{
				throw new ArgumentNullException("user");
			}

			if (this.IsSFU)
			{
				return new EmptyUserProfileCollection();
			}

            byte[] sidBytes = (byte[])user.GetProperties("objectSid")[0];
            ISearchFilter filter = UserUnixProfile.GetSecondarySearchFilter(
                DirectoryServices.GetStringSid(sidBytes), this.Schema);
			return new UserUnixProfiles(m_cims, this, filter);
		}

		public IUserUnixProfiles GetSecondaryUsers(IADsUser user)
		{
			this.AssertNGZone("Get Secondary User Profiles");

			if (user == null)
			{
				throw new ArgumentNullException("user");
			}

			return (this as IHierarchicalZone).GetSecondaryUsers(DirectoryServices.GetDirectoryEntryNoBind(user));
		}

		public IUserUnixProfiles GetSecondaryUsers(string user)
		{
			this.AssertNGZone("Get Secondary User Profiles");

			if (user == null)
			{
				throw new ArgumentNullException("user");
			}

			if (this.IsSFU)
			{
				return new EmptyUserProfileCollection();
			}

			string domain = DirectoryServices.GetDomainNameFromDN(user);
			string ldapPath = DirectoryServices.GetLdapPathFromDN(m_cims.GetDcOnDomain(domain), user);

			using (DirectoryEntry de = DirectoryServices.GetDirectoryEntry(
				ldapPath,
				m_cims.UserName,
				m_cims.Password,
				User.RequiredAttributes))
			{
				if (de == null)
				{
					throw new ArgumentNullException(string.Format("{0} does not exist", user));
				}

                ISearchFilter filter = UserUnixProfile.GetSecondarySearchFilter(
                    DirectoryServices.GetStringSid(de), this.Schema);
				return new UserUnixProfiles(m_cims, this, filter);
            }
		}

		public IUserUnixProfiles GetUserProfiles(DirectoryEntry user)
		{
			this.AssertNGZone("Get User Profiles");

			if (user == null)
			{
				throw new ArgumentNullException("user");
			}

			if (this.IsSFU)
			{
				// In SFU zones the user belongs here only if msSFU30NisDomain matches the zone's
				// NISDomain, ignoring case. For example, zone "corp" with attribute "CORP" gives a
				// one-profile collection, and a missing attribute gives an empty one.
				PropertyValueCollection pvc = user.GetProperties("msSFU30NisDomain");

				if (pvc != null && pvc.Count > 0)
				{
					string objectNisDomain = pvc.Value.ToString();

					if (string.Compare(this.NISDomain, objectNisDomain, true) == 0)
					{
						return new SfuUserProfileCollection(new SfuUserUnixProfile(m_cims, user));
					}
					else
					{
						return new EmptyUserProfileCollection();
					}
				}
				else
				{
					return new EmptyUserProfileCollection();
				}
            }

            String sid = DirectoryServices.GetStringSid(user);
            // Profiles are matched by an exact "keywords" value made of ATTRIBUTE_PARENT_LINK, a
            // colon and the user's SID, so every profile object carrying that link for the user is
            // included.
            String s = ATTRIBUTE_PARENT_LINK + ":" + sid;
            ISearchFilter filter = SearchFilter.EqualityMatch("keywords", s);
            return new UserUnixProfiles(m_cims, this, filter);
        }

        public IUserUnixProfiles GetUserProfiles(SearchResult user)
        {
            this.AssertNGZone("Get User Profiles");

            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            if (this.IsSFU)
            {
                ResultPropertyValueCollection pvc = user.GetProperties("msSFU30NisDomain");
                // A missing attribute leaves objectNisDomain null, which compares unequal to any
                // non-null zone NISDomain, so the empty collection results.
                string objectNisDomain = (pvc != null && pvc.Count > 0) ? pvc[0].ToString() : null;

                if (string.Compare(this.NISDomain, objectNisDomain, true) == 0)
                {
                    return new SfuUserProfileCollection(new SfuUserUnixProfile(m_cims, user));
                }
                else
                {
                    return new EmptyUserProfileCollection();
                }
            }

            byte[] sidBytes = (byte[])user.GetProperties("objectSid")[0];
            string sid = DirectoryServices.GetStringSid(sidBytes);
            string s = ATTRIBUTE_PARENT_LINK + ":" + sid;
            ISearchFilter filter = SearchFilter.EqualityMatch("keywords", s);
            return new UserUnixProfiles(m_cims, this, filter);
        }

        public IUserUnixProfiles GetUserProfiles(IADsUser user)
        {
            this.AssertNGZone("Get User Profiles");

            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            // Calls this class's DirectoryEntry overload directly, with an entry created without
            // binding.
            return GetUserProfiles(DirectoryServices.GetDirectoryEntryNoBind(user));
        }

        public IUserUnixProfiles GetUserProfiles(string user)
        {
            this.AssertNGZone("Get User Profiles");

            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            // In SFU zones this overload returns an empty collection without reading the user's
            // NIS domain.
            if (this.IsSFU)
            {
                return new EmptyUserProfileCollection();
            }

            string domain = DirectoryServices.GetDomainNameFromDN(user);
            string ldapPath = DirectoryServices.GetLdapPathFromDN(m_cims.GetDcOnDomain(domain), user);

            using (DirectoryEntry de = DirectoryServices.GetDirectoryEntry(
                ldapPath,
                m_cims.UserName,
                m_cims.Password,
                User.RequiredAttributes))
            {
                if (de == null)
                {
                    throw new ArgumentNullException(string.Format("{0} does not exist", user));
                }

                String sid = DirectoryServices.GetStringSid(de);
                String s = ATTRIBUTE_PARENT_LINK + ":" + sid;
                ISearchFilter filter = SearchFilter.EqualityMatch("keywords", s);
                return new UserUnixProfiles(m_cims, this, filter);
            }
        }


        /// <summary>
        /// Same rules as the directory overloads, but the NIS domain and SID come from the cached
        /// user, so the user object is not read from the directory.
        /// </summary>
        internal IUserUnixProfiles GetUserProfiles(EffectiveCache.User userCache)
        {
            this.AssertNGZone("Get User Profiles");

            if (userCache == null)
            {
                throw new ArgumentNullException("userCache");
            }

            if (this.IsSFU)
            {
                if (String.Compare(this.NISDomain, userCache.NisDomain, true) == 0)
                {
                    return new SfuUserProfileCollection(new SfuUserUnixProfile(m_cims, userCache));
                }
                else
                {
                    return new EmptyUserProfileCollection();
                }
            }

            // The SecurityIdentifier renders in string form, for example "S-1-5-…", to match the
            // keyword built by the other overloads.
            SecurityIdentifier sid = userCache.Sid;

            String s = ATTRIBUTE_PARENT_LINK + ":" + sid.ToString();
            ISearchFilter filter = SearchFilter.EqualityMatch("keywords", s);
            return new UserUnixProfiles(m_cims, this, filter);
        }
        
		public IRoleAssignments GetUserRoleAssignments()
		{
			this.AssertNGZone("Get User Role Assignments");

			// Without a user, the assignments returned cover all users in the zone.
			return RoleAssignments.CreateHzUserAsgs(this);
		}

		public IRoleAssignments GetUserRoleAssignments(DirectoryEntry user)
		{
			this.AssertNGZone("Get User Role Assignments");

			if (user == null)
			{
				throw new ArgumentNullException("user");
			}

			// The DN is extracted from the entry's LDAP path; the overloads below do the same with
			// their own path properties.
			string userDn = DirectoryServices.GetDNFromLdapPath(user.Path);

			return RoleAssignments.CreateHzUserAsgs(this, userDn);
		}

		public IRoleAssignments GetUserRoleAssignments(SearchResult user)
		{
			this.AssertNGZone("Get User Role Assignments");

			if (user == null)
			{
				throw new ArgumentNullException("user");
			}

			string userDn = DirectoryServices.GetDNFromLdapPath(user.Path);

			return RoleAssignments.CreateHzUserAsgs(this, userDn);
		}

		public IRoleAssignments GetUserRoleAssignments(IADsUser user)
		{
			this.AssertNGZone("Get User Role Assignments");

			if (user == null)
			{
				throw new ArgumentNullException("user");
			}

			string userDn = DirectoryServices.GetDNFromLdapPath(user.ADsPath);

			return RoleAssignments.CreateHzUserAsgs(this, userDn);
		}

		public IRoleAssignments GetUserRoleAssignments(IUser user)
		{
			this.AssertNGZone("Get User Role Assignments");

			if (user == null)
			{
				throw new ArgumentNullException("user");
			}

			string userDn = DirectoryServices.GetDNFromLdapPath(user.ADsPath);
			
			return RoleAssignments.CreateHzUserAsgs(this, userDn);
		}

		public IRoleAssignments GetUserRoleAssignments(string userDn)
		{
			this.AssertNGZone("Get User Role Assignments");

			// The string is taken as the user's DN as it stands, with no directory lookup.
			if (string.IsNullOrEmpty(userDn))
			{
				throw new ArgumentNullException("userDn");
			}

			return RoleAssignments.CreateHzUserAsgs(this, userDn);
		}

		//
		// IGroupUnixProfileContainer members.
		//

		public IHierarchicalGroup AddGroupPartialProfile(DirectoryEntry group)
		{
			this.AssertNGZone("Add Partial Group Profile");

			if (group == null)
			{
				throw new ArgumentNullException("group");
			}

			// Non-SFU zones wrap the entry in a Group for this zone; SFU group profiles are built
			// from the entry and NIS domain only, without the zone.
			if (!this.IsSFU)
			{
				return new GroupUnixProfile(m_cims, this, new Group(m_cims, group));
			}

			return new SfuGroupUnixProfile(m_cims, group, this.NISDomain);
		}

		public IHierarchicalGroup AddGroupPartialProfile(IADsGroup group)
		{
			this.AssertNGZone("Add Partial Group Profile");

			if (group == null)
			{
				throw new ArgumentNullException("group");
			}

			if (!this.IsSFU)
			{
				return new GroupUnixProfile(m_cims, this, new Group(m_cims, DirectoryServices.GetDirectoryEntryNoBind(group)));
			}

			return new SfuGroupUnixProfile(m_cims, DirectoryServices.GetDirectoryEntryNoBind(group), this.NISDomain);
		}

		public IHierarchicalGroup AddGroupPartialProfile(SearchResult group)
		{
			this.AssertNGZone("Add Partial Group Profile");

			if (group == null)
			{
				throw new ArgumentNullException("group");
			}

			if (!this.IsSFU)
			{
				return new GroupUnixProfile(m_cims, this, new Group(m_cims, group));
			}

			return new SfuGroupUnixProfile(m_cims, group.GetDirectoryEntry(), this.NISDomain);
		}

		/// <summary>
		/// Unlike the other overloads, this one does not call AssertNGZone. It binds with the
		/// stored credentials and requests no specific attributes.
		/// </summary>
		public IHierarchicalGroup AddGroupPartialProfile(string group)
		{
			if (string.IsNullOrEmpty(group))
			{
				throw new ArgumentNullException("group");
			}

			string domain = DirectoryServices.GetDomainNameFromDN(group);
			string ldapPath = DirectoryServices.GetLdapPathFromDN(m_cims.GetDcOnDomain(domain), group);

			DirectoryEntry de = DirectoryServices.GetDirectoryEntry(
				ldapPath,
				m_cims.UserName,
				m_cims.Password);

			if (de == null)
			{
				throw new ArgumentNullException(string.Format("{0} does not exist", group));
			}

			if (!this.IsSFU)
			{
				return new GroupUnixProfile(m_cims, this, new Group(m_cims, de));
			}

			return new SfuGroupUnixProfile(m_cims, de, this.NISDomain);
		}

		public IHierarchicalGroup AddLocalGroupPartialProfile(string groupName)
		{
			this.AssertNGZone("Add Partial Local Group Profile");

			if (string.IsNullOrEmpty(groupName))
				throw new ArgumentNullException("groupName");

			if (this.IsSFU)
				throw new InvalidOperationException("Local groups are not supported by SFU zone.");


			// Local groups are refused in SFU zones; otherwise the profile is keyed only by the
			// local group name.
			return new LocalGroupUnixProfile(m_cims, this, groupName);
		}

		//
		// IZagContainer members.
		//

		public IHzRoleAssignment AddAccessGroup(DirectoryEntry group)
		{
			this.AssertNGZone("Add Zag");

			if (group == null)
			{
				throw new ArgumentNullException("group");
			}

			// The DN is read before the class check because the error message is built from it.
			string dn = group.GetProperties("distinguishedName").Value as string;

		    // The object must list "group" among its objectClass values; anything else is
		    // rejected, with its canonical name in the message.
		    if (!group.GetProperties("objectClass").Contains("group"))
		    {
				string domain = DirectoryServices.GetCanonicalNameFromDN(dn);
				throw new ApplicationException(String.Format("Cannot create access group because {0} is not a group.", domain));

			}

			// The assignment is created with the group's DN as trustee and a null second argument.
			return HzRoleAssignment.Create(
				this,
				null,
				dn, 
				TrusteeType.Group);
		}

		public IHzRoleAssignment AddAccessGroup(SearchResult group)
		{
			this.AssertNGZone("Add Zag");

			if (group == null)
			{
				throw new ArgumentNullException("group");
			}

			string dn = group.GetProperties("distinguishedName")[0].ToString();

		    if (!group.GetProperties("objectClass").Contains("group"))
		    {
				string domain = DirectoryServices.GetCanonicalNameFromDN(dn);
				throw new ApplicationException(String.Format("Cannot create access group because {0} is not a group.", domain));
			}

			return HzRoleAssignment.Create(
				this,
				null,
				dn, 
				TrusteeType.Group);
		}

		public IHzRoleAssignment AddAccessGroup(IADsGroup group)
		{
			this.AssertNGZone("Add Zag");

			if (group == null)
			{
				throw new ArgumentNullException("group");
			}

			return (this as IHierarchicalZone).AddAccessGroup(DirectoryServices.GetDirectoryEntryNoBind(group));
		}

		public IHzRoleAssignment AddAccessGroup(string group)
		{
			this.AssertNGZone("Add Zag");

			if (string.IsNullOrEmpty(group))
			{
				throw new ArgumentNullException("group");
			}

			IHzRoleAssignment res = null;
			string domain = DirectoryServices.GetDomainNameFromDN(group);
			string ldapPath = DirectoryServices.GetLdapPathFromDN(m_cims.GetDcOnDomain(domain), group);

			// Credentials come from the connection registered for the group's domain, not from
			// m_cims directly as in the other string overloads.
			Connection conn = m_cims.GetConnection(domain);
			using (DirectoryEntry de = DirectoryServices.GetDirectoryEntry(ldapPath, conn.UserName, conn.Password))
			{
				if (de == null)
				{
					throw new ApplicationException(String.Format("Failed to create role assignment. Cannot find group {0}", 
						DirectoryServices.GetCanonicalNameFromDN(group)));
				}
				else
				{
					// DirectoryEntry binds lazily, so reading NativeObject forces the bind here. A
					// DN that cannot be resolved then fails at this point, before any role
					// assignment is created.
					object obj = de.NativeObject; // bind immediately
					res = (this as IHierarchicalZone).AddAccessGroup(de);
				}
			}

			return res;
		}

		public IHzRoleAssignment GetAccessGroup(IRole role, DirectoryEntry group)
		{
			if (role == null)
			{
				throw new ArgumentNullException("role");
			}

			if (group == null)
			{
				throw new ArgumentNullException("group");
			}

			// The entry's DN is read and passed to the interface's (role, DN) overload, which does
			// the lookup; the overloads below convert their input the same way.
			string dn = group.GetProperties("distinguishedName").Value.ToString();

			return (this as IHierarchicalZone).GetAccessGroup(role, dn);
		}

		public IHzRoleAssignment GetAccessGroup(IRole role, SearchResult group)
		{
			if (role == null)
			{
				throw new ArgumentNullException("role");
			}

			if (group == null)
			{
				throw new ArgumentNullException("group");
			}

			string dn = group.GetProperties("distinguishedName")[0].ToString() ;

			return (this as IHierarchicalZone).GetAccessGroup(role, dn);
		}

		public IHzRoleAssignment GetAccessGroup(IRole role, IADsGroup group)
		{
			if (role == null)
			{
				throw new ArgumentNullException("role");
			}

			if (group == null)
			{
				throw new ArgumentNullException("group");
			}

			return (this as IHierarchicalZone).GetAccessGroup(role, DirectoryServices.GetDirectoryEntryNoBind(group));
		}
	}
}
