using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.Util.ActiveDirectory;
using Zalmevik.SolraFen.API.Dz;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

using DZ = Zalmevik.SolraFen.API.Dz;

using Zalmevik.SolraFen.Interface;
namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Provides access to the GalteVex user object. This class is the entry 
    /// point for accessing and modifying all information relating to 
    /// a user.
    /// </summary>
    [ProgId("Zalmevik.SolraFen.User"), ClassInterface(ClassInterfaceType.None), ComVisible(true)]
    public class User : IUser
    {
        #region LDAP schema information
        /// <summary>
        /// Describes the GalteVex user object.
        /// </summary>
        internal const string SCHEMA_CLASS_NAME = "user";
        internal const string MACRO_HOMEDIRECTORY_USERNAME = "${user}";

        // Attributes for user preload
        internal const string ATTRIBUTE_OBJECTGUID = "objectGUID";
        internal const string ATTRIBUTE_OBJECTSID = "objectSid";
        internal const string ATTRIBUTE_OBJECTCLASS = "objectClass";
        internal const string ATTRIBUTE_DN = "distinguishedName";
        internal const string ATTRIBUTE_SAMACCOUNTNAME = "sAMAccountName";
        internal const string ATTRIBUTE_UPN = "userPrincipalName";
        internal const string ATTRIBUTE_DISPLAYNAME = "displayName";
        internal const string ATTRIBUTE_DESCRIPTION = "description";
        internal const string ATTRIBUTE_USERACCOUNTCONTROL = "userAccountControl";

        #endregion

        #region Member Variables

        /// <summary>
        /// The cims object that was used to obtain an instance of this object.
        /// </summary>
        private Cims m_cims;

        /// <summary>
        /// The ADSI path for the object (LDAP path if the object was 
        /// constructed with an LDAP path, </summary>
        /// <remarks>
        /// Was c_path prior to v3.1.
        /// </remarks>
        private string m_adObjectPath;

        /// <summary>
        /// Our DirectoryEntry, if initialized from a DirectoryEntry, or null if created
        /// from an ADsPath. We will instantiate the DirectoryEntry when GetDirectoryEntry()
        /// is called, if it's not already been set as a result of constructing this object
        /// from a DirectoryEntry.
        /// </summary>
        private DirectoryEntry m_de;

        /// <summary>
        /// Unix settings of the user
        /// </summary>
        private UserUnixProfiles m_unixProfiles;

        private bool m_adPropertiesPreloaded;
        #region cached AD properties

        /// <summary>
        /// Optimization - store the value to m_id instead of 
        /// querying from directory entry every time. Enhance 
        /// the performance.
        /// </summary>
        string m_id;
        string m_samAccountName;
        string m_upn;
        string m_displayName;
        string m_description;
        int? m_userAccountControl;
        System.Security.Principal.SecurityIdentifier m_sid;

        #endregion
        #endregion


        #region Constructors
        /// <summary>
        /// Internal Constructor
        /// </summary>
        /// <param name="cims"></param>
        /// <param name="path"></param>
        /// <exception cref="ArgumentNullException">If <paramref name="cims"/> is <code>null</code></exception>
        /// <exception cref="ArgumentException">If <paramref name="path"/> is <code>null</code> or empty</exception>
        internal User(Cims cims, string path)
        {
            // The path is validated before cims, so when both are invalid the ArgumentException
            // for the path is reported first.
            if (path == null || path.Length <= 0)
            {
                throw new ArgumentException("Path to the user object cannot be empty", "path");
            }

            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }

            // Convert GC path to Ldap path if needed
            path = cims.GcToLdap(path);
            m_cims = cims;
            m_de = null;
            m_adObjectPath = path;
            m_unixProfiles = null;
        }

        /// <summary>
        /// Internal Constructor
        /// </summary>
        /// <param name="cims"></param>
        /// <param name="de"></param>
        /// <exception cref="ArgumentNullException">If <paramref name="cims"/> is null</exception>
        /// <exception cref="ArgumentException">If <paramref name="de"/> is null</exception>
        internal User(Cims cims, DirectoryEntry de)
        {
            if (de == null)
            {
                throw new ArgumentNullException("de", "DirectoryEntry to the user object cannot be null.");
            }

            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }
            m_cims = cims;

            // The entry itself may be replaced by its LDAP equivalent. The stored path is then
            // taken from the converted entry so the two agree.
            m_de = m_cims.GcToLdap(de);
            m_adObjectPath = m_de.Path;
            m_unixProfiles = null;
        }

        internal User(Cims cims, SearchResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result", "SaerchResult to the user object cannot be null.");
            }

            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }

            // The flag is set before any attribute is read. From then on the lazy getters for
            // name, UPN, display name, description and SID never query the directory, even when
            // the search result lacked the attribute; the getter returns null instead.
            m_adPropertiesPreloaded = true;
            ResultPropertyValueCollection attributes = DirectoryEntryEx.GetProperties(result, ATTRIBUTE_OBJECTGUID);
            if (attributes != null && attributes.Count > 0)
            {
                // objectGUID comes back as a raw 16-byte array. It is converted to the same string
                // form that ID produces from DirectoryEntry.Guid.
                Guid id = new Guid((byte[])attributes[0]);
                m_id = id.ToString();
            }

            attributes = DirectoryEntryEx.GetProperties(result, ATTRIBUTE_SAMACCOUNTNAME);
            if (attributes != null && attributes.Count > 0)
            {
                m_samAccountName = attributes[0] as string;
            }

            attributes = DirectoryEntryEx.GetProperties(result, ATTRIBUTE_UPN);
            if (attributes != null && attributes.Count > 0)
            {
                m_upn = attributes[0] as string;
            }
             
            attributes = DirectoryEntryEx.GetProperties(result, ATTRIBUTE_DISPLAYNAME);
            if (attributes != null && attributes.Count > 0)
            {
                m_displayName = attributes[0] as string;
            }

            attributes = DirectoryEntryEx.GetProperties(result, ATTRIBUTE_DESCRIPTION);
            if (attributes != null && attributes.Count > 0)
            {
                m_description = attributes[0] as string;
            }

            attributes = DirectoryEntryEx.GetProperties(result, ATTRIBUTE_USERACCOUNTCONTROL);
            if (attributes != null && attributes.Count > 0)
            {
                // userAccountControl is cached only when it arrives as an int. Otherwise it stays
                // null, and IsEnabled reads it from the directory instead.
                if (attributes[0] is int)
                {
                    m_userAccountControl = (int)attributes[0];
                }
            }

            attributes = DirectoryEntryEx.GetProperties(result, ATTRIBUTE_OBJECTSID);
            if (attributes != null && attributes.Count > 0)
            {
                if (attributes[0] is byte[])
                {
                    m_sid = new System.Security.Principal.SecurityIdentifier((byte[])attributes[0], 0);
                }
            }

            m_cims = cims;
            m_de = null;
            // Search results may carry GC paths. The path is stored in LDAP form so later binds
            // and DN extraction use the LDAP provider.
            m_adObjectPath = m_cims.GcToLdap(result.Path);

            m_unixProfiles = null;
        }

        internal User(Cims cims, EffectiveUsers.UserInfo cache)
        {
            // This constructor has no null checks, unlike the others. A null cache or cims fails
            // with NullReferenceException on first use.
            m_adPropertiesPreloaded = true;
            // The description is not copied from this cache, and the preloaded flag is set.
            // Description therefore always returns null for users built this way.
            m_id = cache.Guid.ToString();
            m_samAccountName = cache.SamAccountName;
            m_upn = cache.UserPrincipalName;
            m_displayName = cache.DisplayName;
            m_userAccountControl = cache.UserAccountControl;
            m_sid = cache.Sid;

            m_cims = cims;
            m_de = null;
            m_adObjectPath = m_cims.GcToLdap(cache.Dn);

            m_unixProfiles = null;
        }

        internal User(Cims cims, Zalmevik.SolraFen.API.DALRIVIK50.EffectiveCache.User cache)
        {
            if (cache == null)
            {
                throw new ArgumentNullException("cache", "User cache cannot be null.");
            }

            if (cims == null)
            {
                throw new ArgumentNullException("cims", "Cims object cannot be null");
            }

            // Each field is copied only when the cache holds a value. Because preloading is
            // marked, a missing value stays null and is never fetched later.
            m_adPropertiesPreloaded = true;
            if (cache.Id != null)
            {
                m_id = cache.Id.ToString();
            }

            if (cache.SamAccountName != null)
            {
                m_samAccountName = cache.SamAccountName;
            }

            if (cache.DisplayName != null)
            {
                m_displayName = cache.DisplayName;
            }

            if (cache.Description != null)
            {
                m_description = cache.Description;
            }

            if (cache.Upn != null)
            {
                m_upn = cache.Upn;
            }

            if (cache.UserAccountControl != null)
            {
                m_userAccountControl = (int)cache.UserAccountControl;
            }

            if (cache.Sid != null)
            {
                m_sid = cache.Sid;
            }

            m_cims = cims;
            m_de = null;
            m_adObjectPath = m_cims.GcToLdap(cache.Dn);

            m_unixProfiles = null;
        }
        #endregion

        #region IUser implementation

        #region Internals

        public IUserUnixProfiles UnixProfiles
        {
            get { return this.InternalUnixProfiles; }
        }

        /// <summary>
        /// The profile collection is created on first access and then reused. Commit and Refresh
        /// touch this same instance.
        /// </summary>
        private UserUnixProfiles InternalUnixProfiles
        {
            get
            {
                if (m_unixProfiles == null)
                {
                    m_unixProfiles = new UserUnixProfiles(m_cims, this);
                }
                return m_unixProfiles;
            }
        }
        #endregion

        #region Unix settings operations

        public IUserUnixProfile AddUnixProfile(IZone zone, int uid, string name, string shell, string homeDir, int primaryGroup)
        {
            // The int overload casts through uint so a negative int keeps its 32-bit pattern. For
            // example, -2 becomes 4294967294 rather than -2, so IDs above int.MaxValue passed from
            // COM callers survive the widening to long.
            return this.AddUnixProfile(zone, (long)(uint)uid, name, shell, homeDir, (long)(uint)primaryGroup);
        }

        public IUserUnixProfile AddUnixProfile(IZone zone, long uid, string name, string shell, string homeDir, long primaryGroup)
        {
            if (zone == null)
            {
                throw new ArgumentNullException("zone", "Zone cannot be null");
            }
            Trace.Information("Add Unix information to user '{0}' for zone '{1}' : ({2}, {3}, {4}, {5}, {6})", 
                m_adObjectPath, zone.FullName, uid, name, shell, homeDir, primaryGroup);

            IUserUnixProfile profile;
            // The profile class depends on the zone's schema. SFU zones are checked first, before
            // the schema comparisons, and split again on whether the zone is hierarchical. Any
            // schema not listed here throws NotSupportedException.
            if (zone.IsSFU)
            {
                string nisDomain = zone.NISDomain;
                profile = zone.IsHierarchical ? new DALRIVIK50.SfuUserUnixProfile(m_cims, GetDirectoryEntry(), nisDomain, zone)
                    : (IUserUnixProfile)new UserSfuProfile(m_cims, GetDirectoryEntry(), nisDomain, zone);
            }
            else if (ZoneSchema.Dynamic_Schema_2_0 == zone.Schema || ZoneSchema.Dynamic_Schema_3_0 == zone.Schema)
            {
                profile = new DALRIVIK20.UserUnixProfile(m_cims, zone, this, name);
            }
            else if (ZoneSchema.DALRIVIK_RFC_2307 == zone.Schema || ZoneSchema.DALRIVIK_RFC_2307_2 == zone.Schema)
            {
                profile = new DALRIVIK30.UserUnixProfile(m_cims, zone, this, name);
            }
            else if (ZoneSchema.DALRIVIK_RFC_2307_3 == zone.Schema || ZoneSchema.Dynamic_Schema_5_0 == zone.Schema)
            {
                // The as-cast yields null if the zone does not implement IHierarchicalZone. That
                // null goes straight into the profile constructor without a check here.
                IHierarchicalZone iZone = zone as IHierarchicalZone;
                profile = new DALRIVIK50.UserUnixProfile(m_cims, iZone, this);
            }
            else
            {
                throw new NotSupportedException("Unsupported zone schema: " + zone.Schema.ToString());
            }

            // The values are set on the new profile before it is added to the collection, so the
            // collection sees a fully populated profile.
            profile.UserId = uid;
            profile.Name = name;
            profile.Shell = shell;
            profile.HomeDirectory = homeDir;
            profile.PrimaryGroup = primaryGroup;

            // commit right now otherwise will lose whole unix profile
            this.InternalUnixProfiles.Add(profile);

            return profile;
        }

        [Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
        public IUserUnixProfile SetUnixProfile(IZone zone, int uid, string name, string shell, string homeDir, int primaryGroup)
        {
            // Casts through uint for the same reason as AddUnixProfile: a negative int becomes its
            // unsigned 32-bit value before widening, so -1 turns into 4294967295.
            return this.SetUnixProfile(zone, (long)(uint)uid, name, shell, homeDir, (long)(uint)primaryGroup);
        }

        [Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
        public IUserUnixProfile SetUnixProfile(IZone zone, long uid, string name, string shell, string homeDir, long primaryGroup)
        {
            if (zone == null)
            {
                throw new ArgumentNullException("zone", "Zone cannot be null");
            }
            Trace.Information("Set Unix information to user '{0}' for zone '{1}' : ({2}, {3}, {4}, {5}, {6})", 
                m_adObjectPath, zone.FullName, uid, name, shell, homeDir, primaryGroup);

            // Find returns one profile per zone. When a zone has several profiles, only the one
            // Find returns is updated, which is why the method is marked obsolete.
            IUserUnixProfile userUnixProfile =
                this.InternalUnixProfiles.Find(zone);
            if (userUnixProfile == null)
            {
                throw new ApplicationException(
                    string.Format("Unix user information not found on zone '{0}'", zone.Name));
            }

            userUnixProfile.UserId = uid;
            userUnixProfile.Name = name;
            userUnixProfile.Shell = shell;
            userUnixProfile.HomeDirectory = homeDir;
            userUnixProfile.PrimaryGroup = primaryGroup;

            return userUnixProfile;
        }

        [Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
        public void RemoveUnixProfile(IZone zone)
        {
            if (zone == null)
            {
                throw new ArgumentNullException("zone", "Zone cannot be null");
            }
            Trace.Information("Remove Unix information to user '{0}' from zone '{1}'", 
                m_adObjectPath, zone.FullName);

            IUserUnixProfile userUnixProfile =
                this.InternalUnixProfiles.Find(zone);

            // If no profile exists for the zone, nothing happens and no exception is thrown.
            // Unlike SetUnixProfile, a missing profile is silently ignored.
            if (userUnixProfile != null)
            {
                // commit right now for data integrity - 
                // otherwise the unix profiles would be 
                // inconsistent in memory and database.
                userUnixProfile.Delete();
                // The profile is removed from the in-memory collection only after Delete()
                // returns. If Delete throws, the collection still holds the profile.
                this.InternalUnixProfiles.Remove(userUnixProfile);
            }          
        }

        #endregion

        #region Identity

        /// <summary>
        /// Gets the GUID of the user as a string.
        /// </summary>
        public string ID
        {
            get
            {
                // m_id is fetched even when properties were preloaded, because it is checked only
                // for null. Reading it binds the directory entry on first use.
                if (m_id == null)
                {
                    DirectoryEntry de = this.GetDirectoryEntry();
                    m_id = de.Guid.ToString();
                }

                return m_id;
            }
        }

        /// <summary>
        /// Gets the ADsPath of the user.
        /// </summary>
        public string ADsPath
        {
            get { return m_adObjectPath; }
        }

        /// <summary>
        /// Gets the native ADSI interface of the user.
        /// </summary>
        public IADsUser AdsiInterface
        {
            get { return (IADsUser)this.GetDirectoryEntry().NativeObject; }
        }

        #endregion

        #region Commit operations
        
        private void Commit(bool doValidate)
        {
            Trace.Information("Start committing for user '{0}', Validate = '{1}'",
                m_adObjectPath, doValidate);
            
            // Only the UNIX profiles are committed. doValidate is passed through, so
            // CommitWithoutCheck skips conflict validation on them.
            this.InternalUnixProfiles.Commit(doValidate);
            
            Trace.Information("End of committing for user '{0}', Validate = '{1}'",
                m_adObjectPath, doValidate);
        }

        /// <summary>
        /// Commit the changes to active directory.
        /// </summary>
        public void Commit()
        {
            this.Commit(true);
        }

        /// <summary>
        /// Commit the changes to active directory. There will not be any
        /// validation check and conflict may occur.
        /// </summary>
        public void CommitWithoutCheck()
        {
            this.Commit(false);
        }

        /// <summary>
        /// Clears the local cache to refresh the version of the object 
        /// that was read from the ADsPath.
        /// </summary>
        public void Refresh()
        {
            Trace.Information("Refreshing for user '{0}'...", m_adObjectPath);
            
            // The directory entry's cache is reloaded with the required attributes. Values already
            // cached in fields such as m_samAccountName or m_userAccountControl are not cleared
            // here.
            DirectoryEntryEx.RefreshCache(this.GetDirectoryEntry(), RequiredAttributes);

            this.InternalUnixProfiles.Refresh();

            Trace.Information("Refreshing for user '{0}' done", m_adObjectPath);
        }
        #endregion

        /// <summary>
        /// Internal method to populate the DirectoryEntry object, specifying 
        /// required attributes.
        ///
        /// We use this internally when reading or refreshing the attributes of 
        /// a GalteVex object, prior to calling GetProperty() and 
        /// GetPropertyMulti() to read and refresh attributes. We call this instead
        /// of GetDirectoryEntry() so that we can specify our own list of required
        /// attributes to be refreshed.
        /// </summary>
        /// <returns>The ADSI DirectoryEntry object for this object.</returns>
        public DirectoryEntry GetDirectoryEntry()
        {
            // The entry is bound lazily, once, using credentials for the server named in the path.
            // Later calls reuse the same entry.
            if (m_de == null)
            {
                string server = DirectoryServices.GetServer(m_adObjectPath);
                // below server(domain) maybe null, Zalmevik.SolraFen.Util.AD.Connection.GetConnection can handle this
                Connection conn = m_cims.GetConnection(server);
                          
                // Make sure all of the GalteVex attributes are retrieved
                m_de = DirectoryServices.GetDirectoryEntry(
                    m_adObjectPath, conn.UserName, conn.Password, RequiredAttributes);
            }
            
            // This guards against the bind helper returning null instead of throwing.
            if (m_de == null)
            {
                throw new ApplicationException(string.Format("Cannot get the directory object: '{0}'", this.m_adObjectPath));
            }
            return m_de;
        }

        /// <summary>
        /// Gets the'user' call specific properties required for reading a user 
        /// method
        /// </summary>
        internal static string[] RequiredAttributes
        {
            get { return UserSfuProfile.RequiredAttributes; }
        }
        #region IUser interface implementation

        /// <summary>
        /// Gets the name of the user.
        /// </summary>
        public string SamAccountName
        {
            get
            {
                // The lazy fetch runs only when nothing was preloaded. An empty attribute leaves
                // the field null, so each later read queries the directory again.
                if (!m_adPropertiesPreloaded && m_samAccountName == null)
                {
                    DirectoryEntry de = this.GetDirectoryEntry();
                    m_samAccountName = DirectoryEntryEx.GetProperties(de, ATTRIBUTE_SAMACCOUNTNAME).Value as string;
                }

                return m_samAccountName;
            }
        }

        /// <summary>
        /// Gets the UPN of the user.
        /// </summary>
        public string UserPrincipalName
        {
            get
            {
                if (!m_adPropertiesPreloaded && m_upn == null)
                {
                    DirectoryEntry de = this.GetDirectoryEntry();
                    m_upn = DirectoryEntryEx.GetProperties(de, ATTRIBUTE_UPN).Value as string;
                }

                return m_upn;
            }
        }

        /// <summary>
        /// Gets the DisplayName of the user.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!m_adPropertiesPreloaded && m_displayName == null)
                {
                    DirectoryEntry de = this.GetDirectoryEntry();
                    m_displayName = DirectoryEntryEx.GetProperties(de, ATTRIBUTE_DISPLAYNAME).Value as string;
                }

                return m_displayName;
            }
        }

        /// <summary>
        /// Gets the Description of the user.
        /// </summary>
        public string Description
        {
            get
            {
                if (!m_adPropertiesPreloaded && m_description == null)
                {
                    DirectoryEntry de = this.GetDirectoryEntry();
                    m_description = DirectoryEntryEx.GetProperties(de, ATTRIBUTE_DESCRIPTION).Value as string;
                }

                return m_description;
            }
        }

        /// <summary>
        /// Test whether the account is enabled or not.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                // This is the account-disabled bit in userAccountControl. For example, the value
                // 514 (0x202) has bit 0x2 set, so the account reports as disabled, while 512
                // (0x200) reports as enabled.
                const int ADS_UF_ACCOUNTDISABLE = 0x0002;

                // The flags are cached after the first read even for preloaded users, because
                // preloading does not guarantee this value was present.
                if(m_userAccountControl == null)
                {
                    PropertyValueCollection values = DirectoryEntryEx.GetProperties(
                        this.GetDirectoryEntry(), ATTRIBUTE_USERACCOUNTCONTROL);
                    if (values == null)
                    {
                        throw new ApplicationException("Failed to retrieve user account status.");
                    }

                    // A missing or non-integer value throws rather than guessing the account
                    // state.
                    if (!(values.Value is int))
                    {
                        throw new ApplicationException(
                            string.Format("Unknown user account control {0}", values.Value));
                    }
                    m_userAccountControl = (int)values.Value;
                }

                return ((m_userAccountControl.Value & ADS_UF_ACCOUNTDISABLE) != ADS_UF_ACCOUNTDISABLE);
            }
        }

        /// <summary>
        /// Gets the security identifier (SID) of the user.
        /// </summary>
        public System.Security.Principal.SecurityIdentifier Sid
        {
            get
            {
                if (!m_adPropertiesPreloaded && m_sid == null)
                {
                    DirectoryEntry de = this.GetDirectoryEntry();
                    PropertyValueCollection values = DirectoryEntryEx.GetProperties(de, ATTRIBUTE_OBJECTSID);
                    if (values != null && values.Count > 0)
                    {
                        if (values[0] is byte[])
                        {
                            m_sid = new System.Security.Principal.SecurityIdentifier((byte[])values[0], 0);
                        }
                    }
                }

                return m_sid;
            }
        }
        #endregion // IUser interface methods

        /// <summary>
        /// Internal Method to populate the DirectoryEntry object, specifying 
        /// required attributes.
        ///
        /// We use this internally instead of GetDirectoryEntry() so that we can 
        /// specify our own additional list of required
        /// attributes to be refreshed.
        /// </summary>
        internal void BindDirectoryEntry(string[] propertiesToLoad)
        {
            // The default attributes always come first. Extra names are appended only if they are
            // not already in the list, so the list has no duplicates.
            List<string> requiredProperties = new List<string>(User.RequiredAttributes);

            if (propertiesToLoad != null)
            {
                foreach (string name in propertiesToLoad)
                {
                    // Add additional required attributes
                    if (!requiredProperties.Contains(name))
                    {
                        requiredProperties.Add(name);
                    }
                }
            }

            // A new bind here uses the cims credentials rather than the per-server connection that
            // GetDirectoryEntry uses. An existing entry is refreshed instead of rebound.
            if (m_de == null)
            {
                // Make sure all of the GalteVex attributes are retrieved
                m_de = DirectoryServices.GetDirectoryEntry(
                    m_adObjectPath, m_cims.UserName, m_cims.Password, requiredProperties.ToArray());
            }
            else
            {
                DirectoryEntryEx.RefreshCache(m_de, requiredProperties.ToArray());
            }

            if (m_de == null)
            {
                throw new ApplicationException(string.Format("Cannot get the directory object: '{0}'", this.m_adObjectPath));
            }
        }

        #region Dz role assignments

        /// <summary>
        /// Get the user's role assignments.
        /// </summary>
        public IRoleAssignments GetRoleAssignemnts()
        {
            // An empty path or DN yields an empty assignment set rather than an error.
            string userDn = string.IsNullOrEmpty(m_adObjectPath) ?
                string.Empty : DirectoryServices.GetDNFromLdapPath(m_adObjectPath);
            if (!string.IsNullOrEmpty(userDn))
            {
                return DZ.RoleAssignments.CreateUserAsgs(m_cims, userDn);
            }
            else
            {
                return DZ.RoleAssignments.CreateEmpty();
            }
        }

        public IRoleAssignments GetRoleAssignmentsFromDomain(string domain)
        {
            string userDn = string.IsNullOrEmpty(m_adObjectPath) ?
                string.Empty : DirectoryServices.GetDNFromLdapPath(m_adObjectPath);
            if (string.IsNullOrEmpty(userDn))
            {
                return DZ.RoleAssignments.CreateEmpty();
            }
            else
            {
                return DZ.RoleAssignments.CreateUserAsgsFromDomain(m_cims, domain, userDn);
            }
        }

        /// <summary>
        /// This is an iterator, so nothing runs, including the credential and domain lookups, until
        /// the caller enumerates the result.
        /// </summary>
        public IEnumerable<IRoleAssignments> GetRoleAssignmentsFromForest(string forest)
        {
            string userDn = string.IsNullOrEmpty(m_adObjectPath) ?
                string.Empty : DirectoryServices.GetDNFromLdapPath(m_adObjectPath);
            if (string.IsNullOrEmpty(userDn))
            {
                yield return RoleAssignments.CreateEmpty();
                yield break;
            }

            // get connection to a particular forest
            Util.ActiveDirectory.Credential cred = m_cims.Session.GetCredential(forest);
            Connection conn = (cred != null) ? cred.ToConnection(forest) : m_cims.Session.DefaultCredential.ToConnection(forest);
                
            // get domains
            string[] domains = DirectoryServices.GetDomains(forest, conn.UserName, conn.Password);
            // If no domains are found, one empty assignment set is returned, so callers always get
            // at least one element.
            if (domains != null && domains.Length > 0)
            {
                foreach (string domain in domains)
                {
                    yield return RoleAssignments.CreateUserAsgsFromDomain(m_cims, domain, userDn);
                }
            }
            else
            {
                yield return RoleAssignments.CreateEmpty();
            }
        }
        #endregion

        #endregion
    }
}
