/*
 * Wraps one zone object in Active Directory. It can be built from a live DirectoryEntry, a search
 * result, either of two cache records, or a new entry that is still being created. Every
 * constructor fills the same shared state: the connection owner m_cims, an LDAP path, the zone
 * settings parsed from the description attribute, the raw version string from the display name,
 * the name and an id. The cached containers, the DirectAuthorize store and the bind flags are
 * filled lazily later. GetZoneSchema turns a schema text and a version string back into a
 * ZoneSchema value. GetDzStore opens the authorization store once and creates it only on request.
 * CreateGroup refuses to write under the System container and grants owner permissions on each
 * group it creates.
 */
using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Zalmevik.SolraFen.Interface;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using static Zalmevik.SolraFen.API.DALRIVIK50.EffectiveCache;
using Zalmevik.SolraFen.API.EffectiveUsers;
using System.Collections.Generic;

using SchemaGuids = Zalmevik.SolraFen.Util.AD.DirectoryServices.SchemaGuids;
namespace Zalmevik.SolraFen.API
{
	/// <summary>
	/// Represents a SolraFen zone instance
	/// </summary>
	[ProgId("Zalmevik.SolraFen.Zone")]	
	[ClassInterface(ClassInterfaceType.None)]		
	[ComVisible(true)]	
	public partial class Zone: IZoneImportXml, IHierarchicalZone
	{
		private const string TASK_MODIFY_COMPUTERS_DESC = "Delegate the administrative permission that allows modifying computer profiles in this zone.";
		private const string ATTR_DNS_HOST_NAME = "dNSHostName";
		private const string ATTR_USER_ACCOUNT_CONTROL = "userAccountControl";
		private const string ATTR_SAM_ACCOUNT_NAME = "samAccountName";
		private const string ATTR_POSTAL_ADDRESS = "postalAddress";
		private const string DN = "distinguishedName";
		/// <summary>
		/// Zone settings are stored in the description attribute, and every constructor parses them
		/// into CimsData. The version string is stored in the display name, and GetSchemaVersion
		/// requires it to be a string.
		/// </summary>
		internal const string ADOBJECT_ATTRIBUTE_NAME = PropertyNames.NAME;
		public const string ADOBJECT_ATTRIBUTE_DATA = PropertyNames.DESCRIPTION;
		internal const string ADOBJECT_ATTRIBUTE_SCHEMA_VERSION = PropertyNames.DISPLAY_NAME;
		internal const string ADOBJECT_ATTRIBUTE_FULL_NAME = PropertyNames.CANONICAL_NAME;
		internal const string ADOBJECT_ATTRIBUTE_OBJECTGUID = "objectGUID";
		internal const string ADOBJECT_ATTRIBUTE_DN = DN;
		/// <summary>
		/// Version strings kept in the zone's display name. GetZoneSchema compares them exactly and
		/// culture-invariantly, so "$CimsZoneVersion6" reads back as Dynamic_Schema_5_0 and
		/// "$CimsZoneVersion9" as SFU_3_0_V5.
		/// </summary>
		internal const string DALRIVIK20_VERSION_STRING = "$CimsZoneVersion2";
		internal const string DALRIVIK30_VERSION_STRING = "$CimsZoneVersion3";
		internal const string DALRIVIK40_VERSION_STRING = "$CimsZoneVersion4";
		internal const string DALRIVIK40_RFC2307_VERSION_STRING = "$CimsZoneVersion5";
		internal const string DALRIVIK50_VERSION_STRING = "$CimsZoneVersion6";
		internal const string DALRIVIK50_RFC2307_VERSION_STRING = "$CimsZoneVersion7";
		internal const string DALRIVIK50_SFU_VERSION_STRING = "$CimsZoneVersion9";
		internal const string VERSION_STRING_PREFIX = "$CimsZoneVersion";
		/// <summary>
		/// Relative names of the standard child containers under the zone object, each paired with
		/// a schema class constant.
		/// </summary>
		internal const string COMPUTERS_CONTAINER_NAME = "CN=Computers";
		internal const string COMPUTERS_CONTAINER_SCHEMA_CLASS = "container";
		internal const string GROUPS_CONTAINER_NAME = "CN=Groups";
		internal const string GROUPS_CONTAINER_SCHEMA_CLASS = "container";
		internal const string USERS_CONTAINER_NAME = "CN=Users";
		internal const string USERS_CONTAINER_SCHEMA_CLASS = "container";
		internal const string LOCAL_GROUPS_CONTAINER_NAME = "CN=LocalGroups";
		internal const string LOCAL_GROUPS_CONTAINER_SCHEMA_CLASS = "container";
		internal const string LOCAL_USERS_CONTAINER_NAME = "CN=LocalUsers";
		internal const string LOCAL_USERS_CONTAINER_SCHEMA_CLASS = "container";
		internal const string NISMAPS_CONTAINER_NAME = "CN=NisMaps";
		internal const string NISMAPS_CONTAINER_SCHEMA_CLASS = "container";

		/// <summary>
		/// Keys into the zone's CimsData. ATTRIBUTE_SCHEMA, for example, holds the schema text that
		/// the creation constructor writes next to the version string.
		/// </summary>
		internal const string ATTRIBUTE_PARENT_LINK = "parentLink";
		internal const string ATTRIBUTE_NISDOMAIN = "nisdomain";
		internal const string ATTRIBUTE_DESCRIPTION = ADOBJECT_ATTRIBUTE_DATA;
		internal const string ATTRIBUTE_SFU_DOMAIN = "sfudomain";
		internal const string ATTRIBUTE_DEFAULT_VALUE_ZONE = "defaultzone";
		internal const string ATTRIBUTE_DEFAULT_HOME_DIRECTORY = "defaulthome";
		internal const string ATTRIBUTE_DEFAULT_UID = "defaultuid";
		internal const string ATTRIBUTE_DEFAULT_GID = "defaultgid";
		//PRC_UPI UID/GID for unix Full Name.
		internal const string ATTRIBUTE_DEFAULT_UID_USERFC = "defaultuiduserfc";
		internal const string ATTRIBUTE_DEFAULT_GID_USERFC = "defaultgiduserfc";
		internal const string ATTRIBUTE_DEFAULT_GECOS = "defaultgecos";
		internal const string ATTRIBUTE_DEFAULT_ROLE = "defaultrole";
		internal const string ATTRIBUTE_DEFAULT_BLOCK_PARENT_ZGROUP = "block.parent.zgroup";

		internal const string ATTRIBUTE_DEFAULT_USER_NAME = "username";
		internal const string ATTRIBUTE_DEFAULT_GROUP_GID = "defaultgroupgid";
		//PRC_UPI defaultgroupgid for unix Full Name.
		internal const string ATTRIBUTE_DEFAULT_GROUP_GID_USERFC = "defaultgroupgiduserfc";
		internal const string ATTRIBUTE_CLOUD_URL = "cloudurl";		
		internal const string ATTRIBUTE_DEFAULT_GROUP_NAME = "groupname";
		internal const string ATTRIBUTE_AVAILABLE_SHELLS = "availableshells";
		internal const string ATTRIBUTE_DEFAULT_SHELL = "defaultshell";
		internal const string ATTRIBUTE_UID_NEXT = "uidnext";
		internal const string ATTRIBUTE_UID_RESERVED = "uidreserved";
		internal const string ATTRIBUTE_GID_NEXT = "gidnext";
		internal const string ATTRIBUTE_GID_RESERVED = "gidreserved";
		internal const string ATTRIBUTE_SCHEMA = "schema";
		internal const string ATTRIBUTE_MAINTAIN_GROUP_MEMBERSHIP = "groupmembership";
		internal const string ATTRIBUTE_TRUNCATE_NAME = "truncatename";
		public const string ATTRIBUTE_COLLECTOR = "collector";
		internal const string ATTRIBUTE_MASTER_DC = "masterdc";
		internal const string ATTRIBUTE_PROVISIONING_GROUP_ENABLED = "provisioning_group_enabled";
		internal const string ATTRIBUTE_PROVISIONING_USER_ENABLED = "provisioning_user_enabled";
		internal const string ATTRIBUTE_AGENTLESS_PWSYNC = "pwsync";
		internal const string ATTRIBUTE_LICENSE_CONTAINER = "license";

		private const string COMPUTERS_GROUP_NAME = "zone_computers";
		private const string NIS_SERVERS_GROUP_NAME = "zone_nis_servers";

		/// <summary>
		/// Attribute that CreateGroup sets on a new group before committing it.
		/// </summary>
		private const string GROUP_TYPE = "groupType";
		internal const string SFU = " [SFU]";

		// AD Account size limit is 64 characters
		private const int LIMIT_ZONE_SIZE = 64;

		// PRC_UPI: fieldname for dynamic schema attributes.
		private const string GID_NEXT = "${gidnext}";
		private const string UID_NEXT = "${uidnext}";
		private const string AUTO_SID = "${autosid}";
		private const string AUTO_GUID = "${autoguid}";

		/// <summary>
		/// Matches a whole value of the form ${u:...} with at least one character other than a
		/// closing brace inside. For example, "${u:shell}" matches, while "${u:}" and "x${u:shell}"
		/// do not.
		/// </summary>
		private const string CHECK_CUSTOM_ATTRIBUTE_PATTERN = @"^\$\{u:[^\}]+\}$";

		/// <summary>
		/// Active Directory constructed attributes that list the child classes and attributes the
		/// bound caller may create or write on an object.
		/// </summary>
		private const string ALLOWED_CHILD_CLASSES_EFF = "allowedChildClassesEffective";
		private const string ALLOWED_ATTRIBUTES_EFF = "allowedAttributesEffective";

		#region Fields

		/// <summary>
		/// Ldap handle of this zone, if it is bound
		/// </summary>
		private Cims m_cims;
		/// <summary>
		/// Stays null when the zone is built from a search result or a cache record, so code that
		/// needs the entry must not read this field directly.
		/// </summary>
		private DirectoryEntry m_de;
		/// <summary>
		/// LDAP path of the zone. Global catalog paths are converted in the constructors, and cache
		/// constructors rebuild the path against a domain controller of the DN's domain.
		/// </summary>
		private string m_path;
		private CimsData m_data;
		/// <summary>
		/// Raw version string, not the ZoneSchema value. GetZoneSchema combines it with the schema
		/// text to find the schema.
		/// </summary>
		private string m_schemaVersion;
		private string m_name;
		/// <summary>
		/// Formatted as the object GUID, an @ and the domain name taken from the path. It is null
		/// when objectGUID could not be read.
		/// </summary>
		private string m_id;
		/// <summary>
		/// Filled by GetDzStore, by CreateDzStore or by the ZoneInfo constructor. It can stay null
		/// even after the lookup is done when no store exists.
		/// </summary>
		private Zalmevik.SolraFen.API.Azman.Store m_store;
		/// <summary>
		/// BindState.DzStoreBound marks that the store lookup has already happened, so GetDzStore
		/// does not repeat it even when the result was null.
		/// </summary>
		private BindState m_bindState = BindState.None;


		/// <summary>
		/// Lazily cached child objects. ClearCache nulls all of these fields except
		/// m_nisServersGroup.
		/// </summary>
		private DirectoryEntry m_computersContainer;
		private DirectoryEntry m_groupsContainer;
		private DirectoryEntry m_usersContainer;
		private DirectoryEntry m_localGroupsContainer;
		private DirectoryEntry m_localUsersContainer;
		private DirectoryEntry m_dzStoreContainer;
		private DirectoryEntry m_dzApplicationContainer;
		private DirectoryEntry m_dzTasksContainer;
		private DirectoryEntry m_dzRolesContainer;
		private DirectoryEntry m_dzOperationsContainer;
		private DirectoryEntry m_nisServersGroup;

		private IZone m_defaultValueZone;
		private IHierarchicalZone m_parent;
		private IRole m_userDefaultRole;
		/// <summary>
		/// Set up by InitNssVariables, which each constructor calls only for hierarchical zones.
		/// </summary>
		private Dictionary<string, string> m_nssVars;
		#endregion

		#region Constructors

		/// <summary>
		/// Constructor, construct a zone when has its AD DirectoryEntry object
		/// </summary>
		/// <param name="de"></param>
		/// <param name="cims"></param>
		internal Zone(DirectoryEntry de, Cims cims)
		{
			if (de == null)
			{
				throw new System.ArgumentNullException("de", "DirectoryEntry to the zone cannot be null");
			}
			if (cims == null)
			{
				throw new System.ArgumentNullException("cims", "Cims object cannot be null");
			}

			// Converts a global catalog entry into an LDAP one, so that m_path and every later
			// bind use the LDAP form.
			de = cims.GcToLdap(de);

			m_cims = cims;
			m_de = de;
			m_path = m_de.Path;
			m_data = new CimsData(DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_DATA));
			// Throws ApplicationException when the display name is missing or is not a string, so
			// a plain directory object cannot be wrapped as a zone.
			m_schemaVersion = GetSchemaVersion(DirectoryEntryEx.GetProperties(m_de,
				ADOBJECT_ATTRIBUTE_SCHEMA_VERSION).Value);
			m_name = DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_NAME).Value as string;
			string domain = Zalmevik.SolraFen.Util.AD.DirectoryServices.GetDomainNameFromDN(de.Path);
			byte[] id = DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_OBJECTGUID).Value as byte[];
			// Example: a 16-byte objectGUID becomes its hyphenated Guid text followed by "@" and
			// the domain name returned by GetDomainNameFromDN.
			m_id = (id == null)? null:String.Format("{0}@{1}", new Guid(id), domain);
			// Runs last, after m_data, the version string, the name and the id are all in place.
			if (IsHierarchical)
			{
				InitNssVariables();
			}
		}

		/// <summary>
		/// Constructor, construct a zone to be created
		/// </summary>
		/// <param name="de"></param>
		/// <param name="cims"></param>
		/// <param name="schema"></param>
		internal Zone(DirectoryEntry de, Cims cims, ZoneSchema schema)
		{
			if (de == null)
			{
				throw new System.ArgumentNullException("de", "DirectoryEntry to the zone cannot be null");
			}
			if (cims == null)
			{
				throw new System.ArgumentNullException("cims", "Cims object cannot be null");
			}

			de = cims.GcToLdap(de);

			m_cims = cims;
			m_de = de;
			m_path = m_de.Path;
			m_data = new CimsData(DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_DATA));
			m_name = DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_NAME).Value as string;
			string domain = Zalmevik.SolraFen.Util.AD.DirectoryServices.GetDomainNameFromDN(de.Path);
			byte[] id = DirectoryEntryEx.GetProperties(de, ADOBJECT_ATTRIBUTE_OBJECTGUID).Value as byte[];
			m_id = (id == null) ? null : String.Format("{0}@{1}", new Guid(id), domain);
			// The new entry has no version yet, so the requested schema sets both the version
			// string and the schema text in m_data. For example, SFU_3_0_V5 stores version 9 with
			// the SFU_3_0 text, while SFU_3_0 shares version 2 with Dynamic_Schema_2_0 and only
			// the text separates them. A value matching no branch, such as Unknown, sets neither,
			// and m_schemaVersion stays null.
			if (schema == ZoneSchema.Dynamic_Schema_2_0)
			{
				m_schemaVersion = DALRIVIK20_VERSION_STRING;
				m_data[ATTRIBUTE_SCHEMA].Value = ZoneSchema.Dynamic_Schema_2_0.ToString();
			}
			else if (schema == ZoneSchema.DALRIVIK_RFC_2307)
			{
				m_schemaVersion = DALRIVIK30_VERSION_STRING;
				m_data[ATTRIBUTE_SCHEMA].Value = ZoneSchema.DALRIVIK_RFC_2307.ToString();
			}
			else if (schema == ZoneSchema.SFU_3_0)
			{
				// Same version string as Dynamic_Schema_2_0. GetZoneSchema checks the SFU text
				// first, so this zone still reads back as SFU_3_0.
				m_schemaVersion = DALRIVIK20_VERSION_STRING;
				m_data[ATTRIBUTE_SCHEMA].Value = ZoneSchema.SFU_3_0.ToString();
			}
			else if (schema == ZoneSchema.SFU_3_0_V5)
			{
				m_schemaVersion = DALRIVIK50_SFU_VERSION_STRING;
				m_data[ATTRIBUTE_SCHEMA].Value = ZoneSchema.SFU_3_0.ToString();
			}
			else if (schema == ZoneSchema.Dynamic_Schema_3_0)
			{
				m_schemaVersion = DALRIVIK40_VERSION_STRING;
				// Dynamic_Schema_3_0 and Dynamic_Schema_5_0 both store the Dynamic_Schema_2_0
				// text. The version string alone separates them. The RFC 2307 variants below work
				// the same way with the DALRIVIK_RFC_2307 text.
				m_data[ATTRIBUTE_SCHEMA].Value = ZoneSchema.Dynamic_Schema_2_0.ToString();
			}
			else if (schema == ZoneSchema.DALRIVIK_RFC_2307_2)
			{
				m_schemaVersion = DALRIVIK40_RFC2307_VERSION_STRING;
				m_data[ATTRIBUTE_SCHEMA].Value = ZoneSchema.DALRIVIK_RFC_2307.ToString();
			}
			else if (schema == ZoneSchema.Dynamic_Schema_5_0)
			{
				m_schemaVersion = DALRIVIK50_VERSION_STRING;
				m_data[ATTRIBUTE_SCHEMA].Value = ZoneSchema.Dynamic_Schema_2_0.ToString();
			}
			else if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
			{
				m_schemaVersion = DALRIVIK50_RFC2307_VERSION_STRING;
				m_data[ATTRIBUTE_SCHEMA].Value = ZoneSchema.DALRIVIK_RFC_2307.ToString();
			}
			if (IsHierarchical)
			{
				InitNssVariables();
			}
		}

		/// <summary>
		/// Constructor, construct a zone when has its AD SearchResult object
		/// </summary>
		/// <param name="result"></param>
		/// <param name="cims"></param>
		internal Zone(System.DirectoryServices.SearchResult result, Cims cims)	
		{
			if (result == null)
			{
				throw new System.ArgumentNullException("result", "SearchResult to the zone cannot be null");
			}
			if (cims == null)
			{
				throw new System.ArgumentNullException("cims", "Cims object cannot be null");
			}

			m_cims = cims;
			// No DirectoryEntry is opened here; only the path and the returned property values are
			// kept.
			m_de = null; 
			m_path = m_cims.GcToLdap(result.Path);
			m_data = new CimsData(DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_DATA));
			// A search result returns a value collection, so the first value is taken where the
			// DirectoryEntry constructor reads Value.
			m_schemaVersion = GetSchemaVersion(DirectoryEntryEx.GetProperties(result,
				ADOBJECT_ATTRIBUTE_SCHEMA_VERSION)[0]);
			m_name = DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_NAME)[0] as string;
			string domain = Zalmevik.SolraFen.Util.AD.DirectoryServices.GetDomainNameFromDN(result.Path);
			byte[] id = DirectoryEntryEx.GetProperties(result, ADOBJECT_ATTRIBUTE_OBJECTGUID)[0] as byte[];
			m_id = (id == null) ? null : String.Format("{0}@{1}", new Guid(id), domain);
			if (IsHierarchical)
			{
				InitNssVariables();
			}
		}

		/// <summary>
		/// Constructor, construct a zone when has its EffectiveCache object
		/// </summary>
		/// <param name="cache"></param>
		/// <param name="cims"></param>
		internal Zone(ZoneObjectCache cache, Cims cims)
		{	
			m_cims = cims;
			m_de = null;
			// The cache holds only a DN, so the LDAP path is rebuilt against a domain controller
			// that Cims picks for the DN's domain.
			string domainName = DirectoryServices.GetDomainNameFromLdapPath(cache.Dn);
			string domainController = cims.GetDcOnDomain(domainName);
			m_path = DirectoryServices.GetLdapPathFromDN(domainController, cache.Dn);
			m_data = new CimsData(cache.CramAttributes);
			m_schemaVersion = GetSchemaVersion(cache.DisplayName);
			m_name = cache.Name;
			// The id is produced only when the cached id has a value and the DN is non-empty;
			// otherwise it stays null.
			m_id = (cache.Id != null && !string.IsNullOrEmpty(cache.Dn))?
				String.Format("{0}@{1}", cache.Id.Value, Zalmevik.SolraFen.Util.AD.DirectoryServices.GetDomainNameFromDN(cache.Dn)):null;
			if (IsHierarchical)
			{
				InitNssVariables();
			}
		}

		/// <summary>
		/// Constructor, construct a zone when has its CachedZone object
		/// </summary>
		/// <param name="cache"></param>
		/// <param name="cims"></param>
		internal Zone(ZoneInfo cache, Cims cims)
		{
			m_cims = cims;
			m_de = null;
			string domainName = DirectoryServices.GetDomainNameFromLdapPath(cache.Dn);
			// Unlike the ZoneObjectCache constructor, this one asks the session for the domain
			// controller.
			string domainController = cims.Session.GetDomainController(domainName).Name;
			m_path = DirectoryServices.GetLdapPathFromDN(domainController, cache.Dn);
			m_data = cache.Data;
			m_schemaVersion =  GetSchemaVersion(cache.DisplayName);
			// The name comes from the value of the first component of the DN rather than from an
			// attribute.
			m_name = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(cache.Dn));
			m_id = String.Format("{0}@{1}", cache.Id, domainName);
			if (cache.Store != null)
			{
				m_store = Zalmevik.SolraFen.API.Azman.Store.Open(this, cache.Store);				
			}
			// Marked as bound even when cache.Store is null. GetDzStore then skips the directory
			// lookup and returns null unless it is asked to create the store.
			m_bindState = m_bindState | BindState.DzStoreBound;
			if (IsHierarchical)
			{
				InitNssVariables();
			}
		}
		#endregion

		#region Properties
		private CimsData Data
		{
			get
			{
				return m_data;
			}
		}
	
		private string SchemaVersion
		{
			get
			{
				return m_schemaVersion;
			}
			set
			{
				m_schemaVersion = value;
			}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// get schema version from property description
		/// </summary>
		/// <param name="attribute"></param>
		/// <returns></returns>
		private string GetSchemaVersion(Object attribute)
		{
			// Any non-string value, including null, fails with an error that names the zone
			// through FullName.
			string attributeValue = attribute as string;
			if (!(attribute is string))
			{
				throw new System.ApplicationException(string.Format(Properties.Resources.InvalidZoneObject,
					this.FullName));
			}
			else
			{
				return attributeValue;
			}
		}

		/// <summary>
		/// Clear current context object cached.
		/// </summary>
		private void ClearCache()
		{
			// Only the container references are dropped. The store, the bind state and the parsed
			// data are kept.
			m_computersContainer = null;
			m_groupsContainer = null;
			m_usersContainer = null;
			m_localGroupsContainer = null;
			m_localUsersContainer = null;
			m_dzStoreContainer = null;
			m_dzApplicationContainer = null;
			m_dzTasksContainer = null;
			m_dzRolesContainer = null;
			m_dzOperationsContainer = null;
		}

		/// <summary>
		/// The return values are discarded. Only the five standard containers are touched here; the
		/// DirectAuthorize containers and the NIS servers group are not.
		/// </summary>
		private void CreateContainer()
		{		
			// initialize const containers
			GetComputersContainer();		
			GetGroupsContainer();		
			GetUsersContainer();
			GetLocalGroupsContainer();		
			GetLocalUsersContainer();
		}

		/// <summary>
		/// Every grant targets the zone's own path. ContainerInherit grants also reach child
		/// objects, while the property-write grants use InheritFlags.None and apply to the zone
		/// object alone.
		/// </summary>
		private void SetDefaultPermissionForOwner()
		{
			// Set default permission for zone owner
			DirectoryEntry ade = GetDirectoryEntry();

			// Give owner full control to zone and all its children object
			AclUIAdapter.SetPermission(this.Cims.GetConnection(), ade.Path, AccessMask.Generic_All, AccessMode.Allow, InheritFlags.ContainerInherit);

			// Allow owner to create and modify containers and groups under zone
			AclUIAdapter.SetPermission(this.Cims.GetConnection(), ade.Path, AccessMask.Object_Create, AccessMode.Allow, SchemaGuids.CONTAINER_CLASS, InheritFlags.ContainerInherit, Guid.Empty);
			AclUIAdapter.SetPermission(this.Cims.GetConnection(), ade.Path, AccessMask.Object_Create, AccessMode.Allow, SchemaGuids.GROUP_CLASS, InheritFlags.ContainerInherit, Guid.Empty);

			// Modify properties
			AclUIAdapter.SetPermission(this.Cims.GetConnection(), ade.Path, AccessMask.Property_Write, AccessMode.Allow, SchemaGuids.DESCRITPION, InheritFlags.None, Guid.Empty);
			AclUIAdapter.SetPermission(this.Cims.GetConnection(), ade.Path, AccessMask.Property_Write, AccessMode.Allow, SchemaGuids.DISPLAY_NAME, InheritFlags.None, Guid.Empty);
			AclUIAdapter.SetPermission(this.Cims.GetConnection(), ade.Path, AccessMask.Property_Write, AccessMode.Allow, SchemaGuids.NAME, InheritFlags.None, Guid.Empty);
			AclUIAdapter.SetPermission(this.Cims.GetConnection(), ade.Path, AccessMask.Property_Write, AccessMode.Allow, SchemaGuids.CN, InheritFlags.None, Guid.Empty);	
			
			// Create zone objects
			AclUIAdapter.SetPermission(this.Cims.GetConnection(), ade.Path, AccessMask.Object_Create | AccessMask.Object_Delete, AccessMode.Allow, SchemaGuids.SERVICE_CONNECTION_POINT, InheritFlags.ContainerInherit, Guid.Empty);

			// Allow owner to delete the zone and its subtree
			AclUIAdapter.SetPermission(this.Cims.GetConnection(), ade.Path, AccessMask.Standard_Delete | AccessMask.Object_Delete_Tree, AccessMode.Allow, InheritFlags.None);

			// Allow owner to write DirectAuthorize information
			AclUIAdapter.SetPermission(this.Cims.GetConnection(), ade.Path, AccessMask.Object_Create, AccessMode.Allow, DirectoryServices.SchemaGuids.MSDS_AZ_ADMIN_MANAGER, InheritFlags.ContainerInherit, Guid.Empty);
			// Unlike the other calls, this one passes the application class GUID as the final
			// argument instead of Guid.Empty.
			AclUIAdapter.SetPermission(this.Cims.GetConnection(), ade.Path, AccessMask.Object_Create, AccessMode.Allow, DirectoryServices.SchemaGuids.MSDS_AZ_SCOPE, InheritFlags.ContainerInherit, DirectoryServices.SchemaGuids.MSDS_AZ_APPLICATION);
			AclUIAdapter.SetPermission(this.Cims.GetConnection(), ade.Path, AccessMask.Object_Create, AccessMode.Allow, DirectoryServices.SchemaGuids.MSDS_AZ_OPERATION, InheritFlags.ContainerInherit, Guid.Empty);
			AclUIAdapter.SetPermission(this.Cims.GetConnection(), ade.Path, AccessMask.Object_Create, AccessMode.Allow, DirectoryServices.SchemaGuids.MSDS_AZ_ROLE, InheritFlags.ContainerInherit, Guid.Empty);
			AclUIAdapter.SetPermission(this.Cims.GetConnection(), ade.Path, AccessMask.Object_Create, AccessMode.Allow, DirectoryServices.SchemaGuids.MSDS_AZ_TASK, InheritFlags.ContainerInherit, Guid.Empty);
		}

		#endregion

		#region Internal methods
		/// <summary>
		/// Every branch calls Equals on schemaVersion, so it must not be null. A non-null text is
		/// consulted only for SFU and for computer-zone versions; otherwise the version string
		/// alone decides. Example: ("SFU_3_0", "$CimsZoneVersion2") gives SFU_3_0, and
		/// ("Dynamic_Schema_2_0", "$CimsZoneVersion4") gives Dynamic_Schema_3_0.
		/// </summary>
		internal static ZoneSchema GetZoneSchema(string schemaString, string schemaVersion)
		{
			ZoneSchema schema = ZoneSchema.Unknown;
			if (schemaString != null)
			{
				if (schemaString.Equals(ZoneSchema.SFU_3_0.ToString()))
				{
					// Only version 9 separates the V5 SFU layout from the older one, which shares
					// version 2 with Dynamic_Schema_2_0.
					schema = schemaVersion.Equals(DALRIVIK50_SFU_VERSION_STRING, StringComparison.InvariantCulture) ? ZoneSchema.SFU_3_0_V5 : ZoneSchema.SFU_3_0;
				}
				else if (schemaVersion.Equals(DALRIVIK20_VERSION_STRING, StringComparison.InvariantCulture))
				{
					schema = ZoneSchema.Dynamic_Schema_2_0;
				}
				else if (schemaVersion.Equals(DALRIVIK30_VERSION_STRING, StringComparison.InvariantCulture))
				{
					schema = ZoneSchema.DALRIVIK_RFC_2307;
				}
				else if (schemaVersion.Equals(DALRIVIK40_VERSION_STRING, StringComparison.InvariantCulture))
				{
					schema = ZoneSchema.Dynamic_Schema_3_0;
				}
				else if (schemaVersion.Equals(DALRIVIK40_RFC2307_VERSION_STRING, StringComparison.InvariantCulture))
				{
					schema = ZoneSchema.DALRIVIK_RFC_2307_2;
				}
				else if (schemaVersion.Equals(DALRIVIK50_VERSION_STRING, StringComparison.InvariantCulture))
				{
					schema = ZoneSchema.Dynamic_Schema_5_0;
				}
				else if (schemaVersion.Equals(DALRIVIK50_RFC2307_VERSION_STRING, StringComparison.InvariantCulture))
				{
					schema = ZoneSchema.DALRIVIK_RFC_2307_3;
				}
				else if (schemaVersion.Equals("$CimsComputerZoneVersion1", StringComparison.InvariantCulture))
				{
					if (schemaString == ZoneSchema.DALRIVIK_RFC_2307.ToString())
					{
						schema = ZoneSchema.DALRIVIK_RFC_2307_3;
					}
					else if (schemaString == ZoneSchema.Dynamic_Schema_2_0.ToString())
					{
						schema = ZoneSchema.Dynamic_Schema_5_0;
					}
					else
					{
						throw new ApplicationException(String.Format("Unrecognized zone schema: {0}", schemaString));
					}
				}
				else
				{
					throw new ApplicationException(String.Format("Unrecognized zone schema: {0}", schemaString));
				}
			}
			else
			{
				// Without a schema text, SFU zones and computer-zone versions cannot be
				// recognized, and their version strings throw.
				if (schemaVersion.Equals(DALRIVIK20_VERSION_STRING, StringComparison.InvariantCulture))
				{
					schema = ZoneSchema.Dynamic_Schema_2_0;
				}
				else if (schemaVersion.Equals(DALRIVIK30_VERSION_STRING, StringComparison.InvariantCulture))
				{
					schema = ZoneSchema.DALRIVIK_RFC_2307;
				}
				else if (schemaVersion.Equals(DALRIVIK40_VERSION_STRING, StringComparison.InvariantCulture))
				{
					schema = ZoneSchema.Dynamic_Schema_3_0;
				}
				else if (schemaVersion.Equals(DALRIVIK40_RFC2307_VERSION_STRING, StringComparison.InvariantCulture))
				{
					schema = ZoneSchema.DALRIVIK_RFC_2307_2;
				}
				else if (schemaVersion.Equals(DALRIVIK50_VERSION_STRING, StringComparison.InvariantCulture))
				{
					schema = ZoneSchema.Dynamic_Schema_5_0;
				}
				else if (schemaVersion.Equals(DALRIVIK50_RFC2307_VERSION_STRING, StringComparison.InvariantCulture))
				{
					schema = ZoneSchema.DALRIVIK_RFC_2307_3;
				}
				else
				{
					throw new ApplicationException(String.Format("Unrecognized zone schema: {0}", schemaString));
				}
			}
			return schema;
		}

		/// <summary>
		/// First, check whether the store has been created.
		/// If yes, return the store.
		/// Otherwise, try to open it.
		/// If store does not exist and isCreateNew is true, Create the store.
		/// </summary>
		/// <returns></returns>
		internal Zalmevik.SolraFen.API.Azman.Store GetDzStore(bool isCreateNew)
		{
			// The directory lookup happens at most once: it is skipped when a store is already
			// held or when the bind flag is set.
			if (m_store == null && (m_bindState & BindState.DzStoreBound) != BindState.DzStoreBound)
			{
				try
				{
					// if dz store is not found. the return value would be null
					DirectoryEntry de = GetDirectoryEntry();
					// A missing zone object is recorded as "no store" rather than as an error, so
					// later calls return null without searching again.
					if (de == null)
					{
						// Just treat as not exist
						m_bindState = m_bindState | BindState.DzStoreBound;
					}
					else
					{
						m_store = Zalmevik.SolraFen.API.Azman.Store.Open(this, de);
						m_bindState = m_bindState | BindState.DzStoreBound;
					}
				}
				catch (COMException ex)
				{
					Zalmevik.SolraFen.Util.Trace.Warning("Failed to load DirectAuthorize store", ex);
					// COM failures are logged and rethrown as ApplicationException with the COM
					// error as the inner exception.
					throw new ApplicationException("Failed to load DirectAuthorize store.", ex);
				}
			}
			// If store does not exist and isCreateNew is true, Create the store.
			if ( (m_store == null)  & isCreateNew )
			{
				CreateDzStore();
			}
			return m_store;
		}

		private void CreateDzStore()
		{
			// Creation needs the live zone entry and fails with ApplicationException when it
			// cannot be found.
			DirectoryEntry de = GetDirectoryEntry();
			if (de == null)
			{
				Zalmevik.SolraFen.Util.Trace.Warning("Failed to create DirectAuthorize store: zone object not found.");
				throw new ApplicationException("Failed to create DirectAuthorize store: zone object not found.");
			}
			
			try
			{
				m_store = Zalmevik.SolraFen.API.Azman.Store.Create(this, de, 2);
				// After creation the flag is set, so GetDzStore returns this store without a
				// lookup.
				m_bindState = m_bindState | BindState.DzStoreBound;
			}
			catch (COMException ex)
			{
				Zalmevik.SolraFen.Util.Trace.Warning("Failed to create DirectAuthorize store", ex);
				throw new ApplicationException("Failed to create DirectAuthorize store.", ex);
			}
		}

		/// <summary>
		/// Chooses how a pending user is matched. Dynamic_Schema_5_0 matches a "login:" keyword,
		/// the RFC 2307 branch matches on the uid attribute itself, older dynamic schemas match a
		/// keyword prefixed with PropertyNames.NAME, and SFU zones match a "uid:" keyword. For
		/// example, "user1" in a Dynamic_Schema_5_0 zone gives keywords equal to "login:user1".
		/// When no branch applies, the result is null.
		/// </summary>
		private Util.AD.ISearchFilter GetPendingUserFilter(ZoneSchema schema, string unixName)
		{
			Util.AD.ISearchFilter filter = null;
			if (IsSFU == false)
			{
				if (schema == ZoneSchema.Dynamic_Schema_5_0)
				{
					filter = Util.AD.SearchFilter.EqualityMatch("keywords", String.Format("{0}:{1}", "login", unixName));
				}
				if (Schema == ZoneSchema.DALRIVIK_RFC_2307_2 || schema == ZoneSchema.DALRIVIK_RFC_2307_3)
				{
					filter = Util.AD.SearchFilter.EqualityMatch("uid", unixName);
				}
				if (schema == ZoneSchema.Dynamic_Schema_2_0 || schema == ZoneSchema.Dynamic_Schema_3_0)
				{
					filter = Util.AD.SearchFilter.EqualityMatch("keywords", String.Format("{0}:{1}", PropertyNames.NAME, unixName));
				}
			}
			else
			{
				filter = Util.AD.SearchFilter.EqualityMatch("keywords", String.Format("{0}:{1}", "uid", unixName));
			}
			return filter;
		}

		/// <summary>
		/// Dynamic_Schema_5_0 and DALRIVIK_RFC_2307_3 groups match on the login keyword, older schemas
		/// on the name keyword, and SFU zones on the cn keyword. The result is null when no branch
		/// applies.
		/// </summary>
		private Util.AD.ISearchFilter GetPendingGroupFilter(ZoneSchema schema, string unixName)
		{
			Util.AD.ISearchFilter filter = null;
			if (IsSFU == false)
			{
				if (schema == ZoneSchema.Dynamic_Schema_5_0 ||  schema == ZoneSchema.DALRIVIK_RFC_2307_3)
				{
					// For example, the group name "staff" gives a filter on keywords equal to
					// "login:staff".
					filter = Util.AD.SearchFilter.EqualityMatch("keywords", String.Format("{0}:{1}", "login", unixName));
				}
				if (Schema == ZoneSchema.DALRIVIK_RFC_2307_2 || Schema == ZoneSchema.Dynamic_Schema_3_0 || Schema == ZoneSchema.DALRIVIK_RFC_2307 || Schema == ZoneSchema.Dynamic_Schema_2_0)
				{
					filter = Util.AD.SearchFilter.EqualityMatch("keywords", String.Format("{0}:{1}", PropertyNames.NAME, unixName));
				}
			}
			else
			{
				filter = Util.AD.SearchFilter.EqualityMatch("keywords", string.Format("{0}:{1}", "cn", unixName));
			}
			return filter;
		}

		/// <summary>
		/// Create group object
		/// </summary>
		/// <param name="name">Group name</param>
		/// <param name="groupType">group type</param>
		/// <returns></returns>
		private DirectoryEntry CreateGroup(string name, int groupType)
		{
			// Stays null when the zone is under the System container. In that case the method only
			// logs an error and does not throw.
			DirectoryEntry group = null;
			// limit to create object under system container
			if (IsZoneUnderSystemContainer())
			{
				Zalmevik.SolraFen.Util.Trace.Error("Cannot create group under zone '{0}', since it is under wellknown System container", FullName);
			}
			else
			{
				// Groups are created in the Computers container of the zone, with a freshly
				// generated GUID string passed next to the group name.
				DirectoryEntry parent = GetComputersContainer();
				try
				{
					group = Util.AD.DirectoryServices.CreateGroup(Guid.NewGuid().ToString(), name, parent, m_cims.GetConnection());
					// The group type is set and committed before the owner permissions are applied
					// to the new group.
					DirectoryEntryEx.GetProperties(group, GROUP_TYPE).Value = groupType;
					DirectoryEntryEx.CommitChanges(group);
					SetDefaultPermissionForOwner(group);
				}
				catch (COMException  ex)
				{
					// ALREADY_REG_GROUP
					if (ex.ErrorCode == -2147019886)
					{
						// The existing group is looked up by name in the same container and
						// returned in place of a new one. Any other COM error propagates to the
						// caller.
						group = DirectoryServices.GetDirectoryEntry(parent, DirectoryServices.GetCNFromName(name));
					}
					else
					{
						throw;
					}
				}
			}
			return group;
		}
	
		/// <summary>
		/// limit to create object under system container
		/// check whether create a object (not zone) under zone in system container
		/// The create operation will be prohibited under system container protection by AD
		/// </summary>
		/// <returns></returns>
		private bool IsZoneUnderSystemContainer()
		{
			// Starts as true and becomes false only when the well-known-container check says the
			// zone is outside the System container. An exception from that check propagates.
			bool isUnder = true;
			Zalmevik.SolraFen.Util.AD.Connection conn = this.Cims.GetConnection();
			DirectoryEntry zoneDe = GetDirectoryEntry();
			if (DirectoryServices.IsChildOfWellknownContainer(DirectoryServices.WellKnownGuidType.SystemsContainer, zoneDe, conn))
			{
				Zalmevik.SolraFen.Util.Trace.Warning("Zone '{0}' is under System container", FullName);
			}
			else
			{
				isUnder = false;
			}
			return isUnder;
		}
		#endregion
	}
}
