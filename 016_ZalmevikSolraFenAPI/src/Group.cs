using Zalmevik.SolraFen.Interface;
namespace Zalmevik.SolraFen.API
{
   using System;
   using System.Collections.Generic;
   using System.Runtime.InteropServices;
   using System.Linq;
   using System.DirectoryServices;

   using Zalmevik.SolraFen.API.Dz;
   using Zalmevik.SolraFen.Interface;
   using Zalmevik.SolraFen.Util;
   using Zalmevik.SolraFen.Util.AD;

   
   /// <summary>
   /// The group class
   /// </summary>
   [ProgId("Zalmevik.SolraFen.Group")]
   [ClassInterface(ClassInterfaceType.None)]
   [ComVisible(true)]
   public class Group :IGroup
   {
      #region Constants
      internal const string SCHEMA_CLASS_NAME = "group";
      /// <summary>
      /// This suffix marks a group name as private, and the constant is only read by code
      /// elsewhere.
      /// </summary>
      internal const string PRIVATE_GROUP_SUFFIX = ".group";

      // AD Group Well-Known Attributes
      internal const string ATTRIBUTE_OBJECTGUID = "objectGUID";
      internal const string ATTRIBUTE_OBJECTSID = "objectSid";
      internal const string ATTRIBUTE_OBJECTCLASS = "objectClass";
      internal const string ATTRIBUTE_DN = "distinguishedName";
      internal const string ATTRIBUTE_GROUPTYPE = "groupType";
      internal const string ATTRIBUTE_MEMBER = "member";
      #endregion Constants

      #region fields
      protected Cims m_cims;
      private string m_adObjectPath;
      private DirectoryEntry m_de;
      private GroupUnixProfiles m_unixGroups;
      private string m_id;
      #endregion fields

      #region constructors
      /// <summary>
      /// Initialize a new instance of the 
      /// <see cref="Group"/> class.
      /// </summary>
      /// <param name="cims"><see cref="Cims"/> object this group belongs to</param>
      /// <param name="path"></param>
      /// <exception cref="ArgumentException">path parameter is null</exception>
      /// <exception cref="ArgumentException">path parameter is an empty string</exception>
      internal Group(Cims cims, string path)
      {
         // A null or empty path throws ArgumentException before cims is checked, so when both are
         // invalid the path error is the one reported.
         if ((null == path) || (0 >= path.Length))
         {
            throw new ArgumentException("Path to the group object cannot be empty", "path");
         }

         if (cims == null)
         {
            throw new ArgumentNullException("cims", "Cims object cannot be null");
         }

         // Paths are turned into LDAP paths when the object is built, so global catalog paths are
         // never stored and later binds go to a writable server.
         path = cims.GcToLdap(path);
         m_cims = cims;
         m_de = null;
         m_adObjectPath = path;
         m_unixGroups = null;
      }

      /// <summary>
      /// Initialize a new instance of the 
      /// <see cref="Group"/> class.
      /// </summary>
      /// <param name="cims"><see cref="Cims"/> object this group belongs to</param>
      /// <param name="de">DirectoryEntry of the group</param>
      /// <exception cref="ArgumentNullException">de parameter is null</exception>
      internal Group(Cims cims, DirectoryEntry de)
      {
         if (null == de)
         {
            throw new ArgumentNullException("de", "DirectoryEntry to the group object cannot be null.");
         }

         if (cims == null)
         {
            throw new ArgumentNullException("cims", "Cims object cannot be null");
         }

         m_cims = cims;
         m_de = m_cims.GcToLdap(de);
         m_adObjectPath = m_de.Path;
         m_unixGroups = null;
      }

      /// <summary>
      /// Initialize a new instance of the 
      /// <see cref="Group"/> class.
      /// </summary>
      /// <param name="cims"><see cref="Cims"/> object this group belongs to</param>
      /// <param name="result"><see cref="SearchResult"/> of the group</param>
      /// <exception cref="ArgumentNullException">result parameter is null</exception>
      internal Group(Cims cims, SearchResult result)
      {
         if (null == result)
         {
            throw new ArgumentNullException("result", "SaerchResult to the group object cannot be null.");
         }

         if (cims == null)
         {
            throw new ArgumentNullException("cims", "Cims object cannot be null");
         }

         // When the search result carries objectGUID, the ID is cached now so the ID property
         // never has to bind to the directory.
         var guidProps = result.GetProperties(ATTRIBUTE_OBJECTGUID);
         if ((guidProps != null) && (guidProps.Count > 0))
         {
            var guid = new Guid((byte[])guidProps[0]);
            m_id = guid.ToString();
         }

         m_cims = cims;
         m_de = null;
         m_adObjectPath = m_cims.GcToLdap(result.Path);
         m_unixGroups = null;
      }
      #endregion constructors

      #region GroupUnixProfiles
      /// <summary>
      /// The profile collection is created on first access, so building a Group costs no directory
      /// lookups for its Unix profiles.
      /// </summary>
      private GroupUnixProfiles InternalUnixProfiles
      {
         get
         {
            if (null == m_unixGroups) {
               m_unixGroups = new GroupUnixProfiles(m_cims, this);
            }

            return m_unixGroups;
         }
      }

      private void Commit(bool doValidate)
      {
         Trace.Information("Start committing for group '{0}', Validate = '{1}'", m_adObjectPath, doValidate);

         ((GroupUnixProfiles)UnixProfiles).Commit(doValidate);

         Trace.Information("End of committing for group '{0}', Validate = '{1}'", m_adObjectPath, doValidate);
      }

      #endregion GroupUnixProfiles

      #region IConfigurable Implementation
      /// <summary>
      /// A list of group's unix group information.
      /// </summary>
      public IGroupUnixProfiles UnixProfiles
      {
         get { return InternalUnixProfiles; }
      }

      public IGroupUnixProfile AddUnixProfile(IZone zone, int gid, string name)
      {
         // A negative gid wraps around when cast to uint; for example, -1 becomes 4294967295
         // before it is widened to long.
         return AddUnixProfile(zone, (uint)gid, name);
      }

      public IGroupUnixProfile AddUnixProfile(IZone zone, long gid, string name)
      {
         if (null == zone)
         {
            throw new ArgumentNullException("zone", "Zone cannot be null");
         }

         Trace.Information("Add Unix information to group '{0}' for zone '{1}' : ({2}, {3}", m_adObjectPath, zone.FullName, gid.ToString(), name);

         IGroupUnixProfile unixGroup;
         // SFU zones are checked before the schema, so an SFU zone gets an SFU profile whatever
         // its Schema value is.
         if (zone.IsSFU)
         {
            string nisDomain = zone.NISDomain;
            if (zone.IsHierarchical)
            {
               unixGroup = new API.DALRIVIK50.SfuGroupUnixProfile(m_cims, GetDirectoryEntry(), nisDomain);
            }
            else
            {
               unixGroup = new GroupSfuProfile(m_cims, GetDirectoryEntry(), nisDomain);
            }
         }
         else if(zone.Schema == ZoneSchema.Dynamic_Schema_2_0 || zone.Schema == ZoneSchema.Dynamic_Schema_3_0)
         {
            unixGroup = new DALRIVIK20.GroupUnixProfile(m_cims, zone, this, name);
         }
         else if((zone.Schema == ZoneSchema.DALRIVIK_RFC_2307) || 
            (zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_2))
         {  // the standard zone.
            unixGroup = new DALRIVIK30.GroupUnixProfile(m_cims, zone, this, name);
         }
         else if ((zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3) || (zone.Schema == ZoneSchema.Dynamic_Schema_5_0))
         {
            // If zone does not implement IHierarchicalZone, hz is null here and is passed through
            // as null.
            IHierarchicalZone hz = zone as IHierarchicalZone;
            unixGroup = new DALRIVIK50.GroupUnixProfile(m_cims, hz, this);
         }
         else {
            throw new NotSupportedException("Unsupported zone schema: " + zone.Schema.ToString());
         }

         // Id and name are set on every profile type because the SFU constructors do not take
         // name; the profile is only queued, and nothing is written until Commit.
         unixGroup.GroupId = gid;
         unixGroup.Name = name;

         InternalUnixProfiles.Add(unixGroup);

         return unixGroup;
      }

      [Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
      public IGroupUnixProfile SetGroupUnixProfile(IZone zone, int gid, string name)
      {
         // The same uint wrap applies here as in AddUnixProfile, so a negative gid becomes a large
         // positive id.
         return SetGroupUnixProfile(zone, (uint)gid, name);
      }

      [Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
      public IGroupUnixProfile SetGroupUnixProfile(IZone zone, long gid, string name)
      {
         if (null == zone)
         {
            throw new ArgumentNullException("zone", "Zone cannot be null");
         }

         Trace.Information("Set Unix information to group '{0}' for zone '{1}' : ({2}, {3}", m_adObjectPath, zone.FullName, gid.ToString(), name);

         // Only the first profile found for the zone is updated, which matches the Obsolete
         // warning above.
         IGroupUnixProfile unixGroup = InternalUnixProfiles.Find(zone);

         if (null == unixGroup)
         {
            throw new ApplicationException(string.Format("Unix group information not found on zone '{0}'", zone.Name));
         }

         unixGroup.GroupId = gid;
         unixGroup.Name = name;

         return unixGroup;
      }

      [Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
      public void RemoveGroupUnixProfile(IZone zone)
      {
         if (null == zone)
         {
            throw new ArgumentNullException("zone", "Zone cannot be null");
         }

         Trace.Information("Remove Unix information to group '{0}' from zone '{1}'", m_adObjectPath, zone.FullName);

         IGroupUnixProfile unixGroup = InternalUnixProfiles.Find(zone);

         // A profile that has not been loaded yet is fetched from the zone and added to the
         // collection, so it can be deleted and removed in the same way as a cached one.
         if (null == unixGroup)
         {
            unixGroup = zone.GetGroupUnixProfile(this);

            if (unixGroup != null)
            {
               InternalUnixProfiles.Add(unixGroup);
            }
         }

         if (unixGroup != null)
         {
            unixGroup.Delete();
            InternalUnixProfiles.Remove(unixGroup);
         }
      }

      #endregion

      #region IGroup Implementation
      /// <summary>
      /// Guid of the group
      /// </summary>
      public string ID
      {
         get
         {
            // On a cache miss this binds to the directory entry, which can throw if the object
            // cannot be reached.
            if (null == m_id)
            {
               DirectoryEntry de = GetDirectoryEntry();
               m_id = de.Guid.ToString();
            }

            return m_id;
         }
      }

      /// <summary>
      /// Commit unix information and role assignment information to AD.
      /// </summary>
      public void Commit()
      {
         Commit(true);
      }

      /// <summary>
      /// Commit unix information and role assignment information to AD without validity checking.
      /// </summary>
      public void CommitWithoutCheck()
      {
         Commit(false);
      }

      /// <summary>
      /// group ADsPath
      /// </summary>
      public string ADsPath
      {
         get { return m_adObjectPath; }
      }

      /// <summary>
      /// underlying IADsUser
      /// </summary>
      public Zalmevik.SolraFen.Interface.IADsGroup AdsiInterface
      {
         get
         {
            return (Zalmevik.SolraFen.Interface.IADsGroup)GetDirectoryEntry().NativeObject;
         }
      }

      /// <summary>
      /// refresh this user from the repository
      /// </summary>
      public void Refresh()
      {
         Trace.Information("Refreshing group '{0}'...", m_adObjectPath);

         // Reload the directory entry attributes and all Unix-specific attribute since we cache DirectoryEntry in group object.
         DirectoryEntryEx.RefreshCache(GetDirectoryEntry(), GroupSfuProfile.RequiredAttributes);

         // Refresh all Unix-specific attributes
         InternalUnixProfiles.Refresh();

         Trace.Information("Refreshing group '{0}' done", m_adObjectPath);
      }

      /// <summary>
      /// Get directory entry for group object
      /// </summary>
      /// <returns></returns>
      public DirectoryEntry GetDirectoryEntry()
      {
         if (m_de == null)
         {
            // This binds with credentials for the server named in the path, while
            // BindDirectoryEntry uses the Cims default credentials.
            string server = DirectoryServices.GetServer(m_adObjectPath);
            Connection conn = m_cims.GetConnection(server);
            m_de = DirectoryServices.GetDirectoryEntry(m_adObjectPath, conn.UserName, conn.Password);
         }

         if (m_de == null)
         {
            throw new ApplicationException(string.Format("Cannot get the directory object: '{0}'", m_adObjectPath));
         }

         return m_de;
      }

      /// <summary>
      ///  Provides the required attributes neccessary for internal storage.
      ///  To minimize AD querying, this exposes all required attributes which
      ///  are internally used by Zone module during initial AD fetch.
      /// </summary>
      /// <returns>An array of attribute names.</returns>
      internal static string[] RequiredAttributes
      {
         get
         {
            return GroupSfuProfile.RequiredAttributes;
         }
      }

      /// <summary>
      /// Beofre starting to work with the object, this method must be called.
      /// </summary>
      /// <param name="propertiesToLoad">Attribution which will be used in the following processes.</param>
      internal void BindDirectoryEntry(string[] propertiesToLoad)
      {
         // Required attributes come first and duplicates are skipped, so a caller cannot load a
         // shorter attribute set than the profiles need.
         List<string> attributeNameList = new List<string>();
         attributeNameList.AddRange(RequiredAttributes);
         if (propertiesToLoad != null)
         {
            foreach (string attr in propertiesToLoad)
            {
               if (!attributeNameList.Contains(attr))
               {
                  attributeNameList.Add(attr);
               }
            }
         }

         if (null == m_de)
         {
            m_de = DirectoryServices.GetDirectoryEntry(m_adObjectPath, m_cims.UserName, m_cims.Password, attributeNameList.ToArray());
            if (m_de == null)
            {
               throw new ApplicationException(string.Format("Cannot get the directory object: '{0}'", m_adObjectPath));
            }
         }
         else
         {
            // An entry that is already bound is refreshed in place rather than replaced, so
            // references to m_de stay valid.
            DirectoryEntryEx.RefreshCache(m_de, attributeNameList.ToArray());
         }
      }

      /// <summary>
      /// Get access group list of user from the native domain gc
      /// </summary>
      /// <returns>Access group list</returns>
      public IRoleAssignments GetAccessGroups()
      {
         // Get DN
         string dn = string.IsNullOrEmpty(m_adObjectPath) ? string.Empty : DirectoryServices.GetDNFromLdapPath(m_adObjectPath);

         if (false == string.IsNullOrEmpty(dn))
         {
            return RoleAssignments.CreateGroupAsgs(m_cims, dn);
         }

         return RoleAssignments.CreateEmpty();
      }

      /// <summary>
      /// Get access group list of user from specific domain.
      /// </summary>
      /// <param name="domain">Domain which role assignments are queried from</param>
      /// <returns>Role assignment list</returns>
      public IRoleAssignments GetRoleAssignmentsFromDomain(string domain)
      {
         // Get DN
         string dn = string.IsNullOrEmpty(m_adObjectPath) ? string.Empty : DirectoryServices.GetDNFromLdapPath(m_adObjectPath);

         if(string.IsNullOrEmpty(dn))
            return RoleAssignments.CreateEmpty();
         
         return RoleAssignments.CreateGroupAsgsFromDomain(m_cims, domain, dn);
      }

      /// <summary>
      /// Get access group list of user from the whole forest
      /// </summary>
      /// <param name="forest">Forest in the role assignment query</param>
      /// <returns>Role assignment collection</returns>
      public IEnumerable<IRoleAssignments> GetRoleAssignmentsFromForest(string forest)
      {
         string dn = string.IsNullOrEmpty(m_adObjectPath) ? string.Empty : DirectoryServices.GetDNFromLdapPath(m_adObjectPath);
         if (string.IsNullOrEmpty(dn))
         {
            // Callers always get at least one element; an empty assignment set stands for a
            // missing DN or a forest with no domains.
            yield return RoleAssignments.CreateEmpty();
            yield break;
         }

         // Credentials specific to the forest are used when the session has them, otherwise the
         // session defaults.
         var cred = m_cims.Session.GetCredential(forest);
         var conn = cred != null ? cred.ToConnection(forest) : m_cims.Session.DefaultCredential.ToConnection(forest);

         string[] domains = DirectoryServices.GetDomains(forest, conn.UserName, conn.Password);
         if (domains == null || domains.Length == 0)
         {
            yield return RoleAssignments.CreateEmpty();
            yield break;
         }

         // The sequence is lazy, so each domain is queried only as the caller enumerates it, and
         // enumerating twice repeats every query.
         foreach (string domain in domains)
         {
            yield return RoleAssignments.CreateGroupAsgsFromDomain(m_cims, domain, dn);
         }
      }
      #endregion
   }

}
