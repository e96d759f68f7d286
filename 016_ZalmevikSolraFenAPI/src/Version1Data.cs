/*
 * Reads version 1.0 zone records stored as classStore objects in Active Directory and migrates
 * them into version 2.0 zones. Version1Data binds RootDSE, walks down from the forest root naming
 * context to the zones container and wraps each 1.0 zone child in a ZoneData. A ZoneData parses
 * its multi-valued description attribute of colon-separated keywords into a hashtable. It then
 * lazily searches the directory for user, group and computer records tied to its guid, and wraps
 * them in UserData, GroupData and ComputerData. Converting a zone creates and commits the 2.0 zone
 * first, and only then creates serviceConnectionPoint children for groups and users. RemoveAll
 * deletes the children before the zone itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.DirectoryServices;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.API;
using System.Security.Principal;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Each instance binds one zones container when it is constructed. The zone list is read from
    /// that container on the first use of ZoneDatas and then kept for the life of the instance, so
    /// zones added to the directory later are not seen by it.
    /// </summary>
    public class Version1Data
    {
        /*
         * user attributes
         * */
        internal const  string                  ATTRIBUTE_APP_ENABLED    = "app_enabled";
        /// <summary>
        /// Keyword names as they appear before a colon in a description value; ParseDataToMap turns
        /// "unix_enabled:true" into the key unix_enabled. UserData copies app_enabled and
        /// unix_enabled from the unprefixed keys, and GroupData copies only unix_enabled.
        /// </summary>
        internal const string                   ATTRIBUTE_UNIX_ENABLED      = "unix_enabled";
        internal const string                   ATTRIBUTE_APACHE_ENABLED    = "apache_enabled";
        internal const string                   ATTRIBUTE_TOMCAT_ENABLED    = "tomcat_enabled";
        internal const string                   ATTRIBUTE_JBOSS_ENABLED     = "jboss_enabled";
        internal const string                   ATTRIBUTE_WEBLOGIC_ENABLED  = "weblogic_enabled";
        /// <summary>
        /// uid, gid, unixname, shell and home are keyword names found after the guid prefix in user
        /// records; of these, only unixname is read in this class, by UserData.UnixName.
        /// </summary>
        internal const string                   ATTRIBUTE_UID   = "uid";
        internal const string                   ATTRIBUTE_GID   = "gid";
        internal const string                   ATTRIBUTE_UNIXNAME  = "unixname";
        internal const string                   ATTRIBUTE_SHELL   = "shell";
        internal const string                   ATTRIBUTE_HOME   = "home";
        /// <summary>
        /// The ZoneData searches put the value classStore in both objectCategory and objectClass,
        /// so only classStore objects can match.
        /// </summary>
        internal const string                   OBJECT_CATEGORY   = "objectCategory";
        internal const string                   OBJECT_CLASS   = "objectClass";
        // v1 attribute "displayName"
        internal const string                   DISPLAY_NAME    = "displayName";
        /// <summary>
        /// description holds the keyword list that every parse starts from, while displayName holds
        /// the marker string that tells zone, user, group and computer records apart.
        /// </summary>
        internal const string                   DESCRIPTION     = "description";

        /*
         * container types
         * */
        internal static readonly string         CLASS_STORE     = "classStore";
        internal static readonly string         GALTEVEX_TYPE = "container";
        internal static readonly string         GROUP           = "group";

        /*
         * container attributes
         * */
        internal static readonly string         GALTEVEX      = "CN=Cims";
        /// <summary>
        /// GetZonesContainerEntry looks these up in turn: GALTEVEX under the root domain entry,
        /// then GALTEVEX_ZONES under that result.
        /// </summary>
        internal static readonly string         GALTEVEX_ZONES   = "CN=Zones";
        // v1 application zone name string in attribute display name
        internal static readonly string         ZONE_VERSION1_STRING    = "$CimsZoneVersion1";
        /// <summary>
        /// Marker values that the Users, Groups and Computers searches compare with displayName.
        /// The 2.0 objects written by the Convert methods get the same strings with Version2 in
        /// place of Version1.
        /// </summary>
        internal static readonly string         USER_VERSION1_STRING    = "$CimsUserVersion1";
        internal static readonly string         GROUP_VERSION1_STRING  = "$CimsGroupVersion1";
        internal static readonly string         COMPUTER_VERSION1_STRING    = "$CimsComputerVersion1";

        internal static readonly int         MAX_ATTRIBUTE_LEVEL = 2; // 2 is needed at this moment since there can be a guid attribute to compose the attribute name like {guid}keyword:value

        /// <summary>
        /// Supplies the server name and the credentials for every bind and search, and is handed on
        /// to each ZoneData.
        /// </summary>
        private Cims                           m_cims;
        /// <summary>
        /// The zones container found at construction. It is null when either lookup yields null,
        /// and ZoneDatas then stays empty.
        /// </summary>
        private DirectoryEntry                  m_zonesContainerEntry;
        /// <summary>
        /// Cache filled by the first read of ZoneDatas; it is null until then.
        /// </summary>
        private ArrayList                       m_arrZoneData;

        /// <summary>
        /// Version 1.0 zones found in the zones container.
        /// Returns ZoneDatas.
        /// </summary>
        public ArrayList ZoneDatas
        {
            get
            {
                // The list is built only once. After the first read it is returned as it is, even
                // when empty, so later changes in the directory are not picked up by this
                // instance.
                if (m_arrZoneData == null)
                {
                    m_arrZoneData = new ArrayList();
                    if (m_zonesContainerEntry != null)
                    {
                        // Only direct children are examined. A child counts as a 1.0 zone when its
                        // schema class is classStore and its displayname equals
                        // ZONE_VERSION1_STRING exactly; because of the `as string` comparison, a
                        // value that is not a string never matches.
                        foreach (DirectoryEntry child in m_zonesContainerEntry.Children)
                        {
                            if (child.SchemaClassName == CLASS_STORE &&
                                DirectoryEntryEx.GetProperties(child, "displayname").Value as string == ZONE_VERSION1_STRING)
                            {
                                // Each ZoneData parses the child's description values at once, in
                                // its constructor, so a malformed zone record affects this first
                                // read of ZoneDatas.
                                ZoneData zd = new ZoneData(m_cims, child);
                                m_arrZoneData.Add(zd);
                            }
                        }
                    }
                }
                return m_arrZoneData;
            }
        }

        /// <summary>
        /// Create a new version1data
        /// </summary>
        /// <param name="cims">cims</param>
        /// <exception> ArgumentException
        /// LdapException
        /// Trusted domain is not added to CIMS
        /// GenericException
        /// </exception>
        public Version1Data(Cims cims)
        {
            m_cims = cims;
            // Passing true selects rootDomainNamingContext, so the zones container is looked for
            // under the forest root domain rather than under the default domain. Bind and lookup
            // failures here reach the caller of the constructor.
            m_zonesContainerEntry = GetZonesContainerEntry(true);
        }

        // container convert
        public void Convert(DirectoryEntry desEn)
        {
            // Every 1.0 zone is migrated into desEn under its own name. An exception from any zone
            // ends the loop, and the 2.0 zones already created for the earlier ones stay in place.
            if (ZoneDatas!= null)
            {
                foreach (ZoneData zd in ZoneDatas)
                {
                    zd.Convert(desEn);
                }
            }
        }

        /// <summary>
        /// Writes properties as the multi-valued attribute propertyName, one "key:value" string per
        /// dictionary entry. The elements must be DictionaryEntry values, as they are when a
        /// Hashtable is passed. Nothing is committed here; each caller calls CommitChanges
        /// afterwards.
        /// </summary>
        internal static void FillEntryData(DirectoryEntry entry, string propertyName, ICollection properties)
        {
            // A null or empty collection leaves the attribute untouched rather than clearing it.
            if (properties != null && properties.Count > 0)
            {
                string[] targets = new string[properties.Count];
                int i = 0;
                foreach (DictionaryEntry kv in properties)
                {
                    string key = kv.Key as string;
                    string value = kv.Value as string;
                    // Example: the entry uid → "500" becomes "uid:500". A null or empty key, or a
                    // value that is not a string, gives an empty string instead; such values
                    // include a nested Hashtable from ParseDataToMap and a null flag copied by
                    // UserData. The array therefore always has exactly Count elements.
                    if (key != null && key != string.Empty && value != null)
                    {
                        string target = key + ":" + value;
                        targets[i] = target;
                    }
                    else
                    {
                        targets[i] = "";
                    }
                    i++;
                }
                
                DirectoryEntryEx.GetProperties(entry, propertyName).Value = targets;
            }
        }

        /*
         * Convert object from Object to int.
         * Return true if convert successfully.
         * Return false if the string is of bad format or too large.
         * */
        internal static bool ConvertToInt32(object objVal, ref int i)
        {
            // i is written only after a successful parse, so on null, bad format or overflow the
            // caller's value is left as it was and false is returned.
            bool valid = false;
            try
            {
                if (objVal != null)
                {
                    // Example: "500" sets i to 500 and returns true. "12a" logs a format error,
                    // and "3000000000" exceeds Int32.MaxValue and logs an overflow error; both of
                    // those return false.
                    i = int.Parse(objVal.ToString());
                    valid = true;
                }
            }
            catch (FormatException e)
            {
                Zalmevik.SolraFen.Util.Trace.Error("Bad schema string for a int32 ID : {0}", objVal);
            }
            catch (OverflowException e)
            {
                Zalmevik.SolraFen.Util.Trace.Error("Too large schema string for a int32 ID: {0}", objVal);
            }
            return valid;
        }

        /*
         * Convert object from Object to bool.
         * Return true if convert successfully.
         * Return false if the string is of bad format.
         * */
        internal static bool ConvertToBool(object objVal, ref bool b)
        {
            bool valid = false;
            try
            {
                if (objVal != null)
                {
                    // For a string, Convert.ToBoolean accepts only "True" or "False" in any letter
                    // case, so "1" or "yes" raises FormatException and b keeps its old value. A
                    // non-string number converts as true when it is nonzero.
                    b = System.Convert.ToBoolean(objVal);
                    valid = true;
                }
            }
            catch (FormatException e)
            {
                Zalmevik.SolraFen.Util.Trace.Error("Bad schema string for a boolean attribute : {0}", objVal);
            }
            return valid;
        }

        private DirectoryEntry GetZonesContainerEntry(bool isRoot)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("LDAP://");
            if (m_cims.Server != null && m_cims.Server.Length > 0)
            {
                // only server name. No port.
                sb.Append(m_cims.Server + "/");
            }
            DirectoryEntryEx rootDse = new DirectoryEntryEx(sb.ToString() + "RootDSE", m_cims.UserName, m_cims.Password);
            string namingContext = null;
            if (isRoot)
            {
                namingContext = (string)DirectoryEntryEx.GetProperties(rootDse, "rootDomainNamingContext").Value;
            }
            else
            {
                namingContext = (string)DirectoryEntryEx.GetProperties(rootDse, "DefaultNamingContext").Value;
            }
            DirectoryEntryEx rootDom = new DirectoryEntryEx(sb.ToString() + namingContext, m_cims.UserName, m_cims.Password);
            DirectoryEntry cims = null;
            cims = DirectoryServices.GetDirectoryEntry(rootDom, GALTEVEX);
            DirectoryEntry zones = null;
            // When the GALTEVEX lookup yields null, the zones lookup is skipped and null is
            // returned.
            if (cims != null)
            {
                zones = DirectoryServices.GetDirectoryEntry(cims, GALTEVEX_ZONES);
            }
            return zones;
        }

        /// <summary>
        /// Zone version 1.0 Data holder.
        /// </summary>
        public class ZoneData
        {
            private Cims m_cims;
            /// <summary>
            /// The parsed description keywords. Top-level keys such as name, guid and nisdomain
            /// come from values such as ":name:x".
            /// </summary>
            private Hashtable m_htProperties;
            /// <summary>
            /// Lazy caches that Users, Groups and Computers fill on their first read; RemoveAll and
            /// the Convert methods reuse whatever is cached.
            /// </summary>
            private ArrayList m_arrUser;
            private ArrayList m_arrGroup;
            private ArrayList m_arrComputer;
            /// <summary>
            /// The description values without the guid and name entries, with leading colons
            /// trimmed. Convert copies them onto the 2.0 zone.
            /// </summary>
            private string[] m_descrs;
            private string m_path;
            /// <summary>
            /// The bound zone entry, which RemoveAll deletes last.
            /// </summary>
            private DirectoryEntry m_entry;

            internal Hashtable Properties
            {
                get
                {
                    return m_htProperties;
                }
            }

            internal string[] Descriptions
            {
                get
                {
                    return m_descrs;
                }
            }

            /// <summary>
            /// Zone name.
            /// </summary>
            public string Name
            {
                get
                {
                    // Null when no name keyword was parsed; Convert(DirectoryEntry) then fails its
                    // name check.
                    return Properties["name"] as string;
                }
            }

            /// <summary>
            /// distinguished name of the zone.
            /// </summary>
            public string Path
            {
                get
                {
                    return m_path;
                }
            }

            /// <summary>
            /// Return the users list in version 1.0 zone.
            /// Returns UserDatas.
            /// </summary>
            public ArrayList Users
            {
                get
                {
                    // The first read runs a subtree search against a domain controller target and
                    // caches the result. Later reads, including those in RemoveAll and
                    // ConvertUsers, reuse the same list.
                    if (m_arrUser != null)
                    {
                        return m_arrUser;
                    }
                    m_arrUser = new ArrayList();

                    string[] propertyNames = { DESCRIPTION, DISPLAY_NAME};
                    DirectorySearcherEx dse = new DirectorySearcherEx(m_cims.Server, m_cims.UserName, m_cims.Password);
                    dse.Target = DirectorySearcherEx.TargetType.DC;
                    // A user record is a classStore object whose displayName is the user marker
                    // and which has a description value starting with "<zone guid>:", such as
                    // "<guid>:unixname:user1". Properties["guid"] must be present; otherwise
                    // ToString on the missing value throws NullReferenceException.
                    dse.SearchFilter = SearchFilter.And(
                        SearchFilter.EqualityMatch(Version1Data.OBJECT_CATEGORY, Version1Data.CLASS_STORE),
                        SearchFilter.EqualityMatch(Version1Data.OBJECT_CLASS, Version1Data.CLASS_STORE),
                        SearchFilter.EqualityMatch(Version1Data.DISPLAY_NAME, Version1Data.USER_VERSION1_STRING),
                        SearchFilter.StartsWith(Version1Data.DESCRIPTION, String.Format("{0}:", Properties["guid"].ToString()))
                        );
                    dse.PropertiesToLoad.AddRange(propertyNames);
                    dse.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                    using (SearchResultCollection users = dse.FindAll())
                    { 
                        foreach (SearchResult result in users)
                        {
                            // The zone guid is passed so that UserData can keep this zone's
                            // guid-prefixed keywords apart from all others.
                            UserData data = new UserData(result, Properties["guid"].ToString());
                            m_arrUser.Add(data);
                        }
                    }
                    return m_arrUser;
                }
            }

            /// <summary>
            /// Return the group list in version 1.0 zone.
            /// Returns GroupDatas.
            /// </summary>
            public ArrayList Groups
            {
                get
                {
                    if (m_arrGroup != null)
                    {
                        return m_arrGroup;
                    }
                    m_arrGroup = new ArrayList();

                    string[] propertyNames = { DESCRIPTION, DISPLAY_NAME };
                    DirectorySearcherEx dse = new DirectorySearcherEx(m_cims.Server, m_cims.UserName, m_cims.Password);
                    dse.Target = DirectorySearcherEx.TargetType.DC;
                    // The same query as Users, except that displayName must hold the group marker.
                    dse.SearchFilter = SearchFilter.And(
                        SearchFilter.EqualityMatch(Version1Data.OBJECT_CATEGORY, Version1Data.CLASS_STORE),
                        SearchFilter.EqualityMatch(Version1Data.OBJECT_CLASS, Version1Data.CLASS_STORE),
                        SearchFilter.EqualityMatch(Version1Data.DISPLAY_NAME, Version1Data.GROUP_VERSION1_STRING),
                        SearchFilter.StartsWith(Version1Data.DESCRIPTION, String.Format("{0}:", Properties["guid"].ToString()))
                        );
                    dse.PropertiesToLoad.AddRange(propertyNames);
                    dse.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                    using ( SearchResultCollection groups = dse.FindAll())
                    { 
                        foreach (SearchResult result in groups)
                        {
                            GroupData data = new GroupData(result, Properties["guid"].ToString());
                            m_arrGroup.Add(data);
                        }
                    }
                    return m_arrGroup;
                }
            }

            /// <summary>
            /// Return the computer list in version 1.0 zone.
            /// Returns ComputerDatas.
            /// </summary>
            public ArrayList Computers
            {
                get
                {
                    if (m_arrComputer != null)
                    {
                        return m_arrComputer;
                    }
                    m_arrComputer = new ArrayList();

                    string[] propertyNames = { DESCRIPTION, DISPLAY_NAME };
                    DirectorySearcherEx dse = new DirectorySearcherEx(m_cims.Server, m_cims.UserName, m_cims.Password);
                    dse.Target = DirectorySearcherEx.TargetType.DC;
                    // Unlike users and groups, a computer record is matched on the exact
                    // description value ":zone:<guid>" rather than on a prefix.
                    dse.SearchFilter = SearchFilter.And(
                        SearchFilter.EqualityMatch(Version1Data.OBJECT_CATEGORY, Version1Data.CLASS_STORE),
                        SearchFilter.EqualityMatch(Version1Data.OBJECT_CLASS, Version1Data.CLASS_STORE),
                        SearchFilter.EqualityMatch(Version1Data.DISPLAY_NAME, Version1Data.COMPUTER_VERSION1_STRING),
                        SearchFilter.EqualityMatch(Version1Data.DESCRIPTION, String.Format(":zone:{0}", Properties["guid"].ToString()))
                        );
                    dse.PropertiesToLoad.AddRange(propertyNames);
                    dse.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                    using ( SearchResultCollection computers = dse.FindAll())
                    { 
                        foreach (SearchResult result in computers)
                        {
                            ComputerData data = new ComputerData(result, Properties["guid"].ToString());
                            m_arrComputer.Add(data);
                        }
                    }
                    return m_arrComputer;
                }
            }

            /// <summary>
            /// Get the nisdomain of NISMAP zone.
            /// NULL if it's an UNMIX zone.
            /// </summary>
            public string NISDomain
            {
                get
                {
                    string nisdomain = null;
                    Hashtable ht = Properties;
                    if (ht != null && ht.Count > 0)
                    {
                        // The value comes from a nisdomain keyword; for example, ":nisdomain:dom1"
                        // gives "dom1". The result is null when the table is empty or has no such
                        // key.
                        nisdomain = ht.ContainsKey("nisdomain") ? ht["nisdomain"].ToString() : null;
                    }
                    return nisdomain;
                }
            }

            /// <summary>
            /// True if this is a NISMAP zone.
            /// </summary>
            public bool IsSFU
            {
                get
                {
                    // An empty nisdomain value counts as not SFU, the same as a missing one.
                    if( NISDomain != null && NISDomain.Length > 0)
                    {
                        return true;
                    }
                    return false;
                }
            }

            public ZoneData(Cims cims, DirectoryEntry en)
            {
                m_cims = cims;
                // The same description collection feeds both the keyword table and the filtered
                // description list that Convert copies.
                ICollection descrs = DirectoryEntryEx.GetProperties(en, DESCRIPTION);
                m_htProperties = ExtractDataFromProperty(descrs);
                m_descrs = ComposeDescriptions(descrs);
                m_path = en.Path;
                m_entry = en;
            }

            /// <summary>
            /// Remove all the data related to version 1.0 zone.
            /// </summary>
            /// <exception> GenericException
            /// DirectoryObjectNotFound
            /// BadUserNameFormat
            /// InvalidDistinguishedName
            /// WorkstationAndDCNotInSameForest
            /// </exception>
            public void RemoveAll()
            {
                // remove all computers
                foreach (ComputerData computer in this.Computers)
                {
                    string dnsDomainName = DirectoryServices.GetDomainNameFromLdapPath(computer.Path);
                    // Children are deleted before the zone entry. Each path is converted with
                    // GcToLdap before it is bound, and entries that bind to null are skipped.
                    // Reading Computers, Groups or Users here runs their searches if they have not
                    // run yet.
                    DirectoryEntry entry = DirectoryServices.GetDirectoryEntry(m_cims.GcToLdap(computer.Path), m_cims.UserName, m_cims.Password);
                    if ( entry!= null)
                    {
                        DirectoryServices.RemoveDirectoryEntry(entry);
                    }
                }

                // remove all groups
                foreach (GroupData group in this.Groups)
                {
                    string dnsDomainName = DirectoryServices.GetDomainNameFromLdapPath(group.Path);
                    // Groups are deleted in the same way as computers, after all of them.
                    DirectoryEntry entry = DirectoryServices.GetDirectoryEntry(m_cims.GcToLdap(group.Path), m_cims.UserName, m_cims.Password);
                    if (entry != null)
                    {
                        DirectoryServices.RemoveDirectoryEntry(entry);
                    }
                }

                // remove all users
                foreach (UserData user in this.Users)
                {
                    string dnsDomainName = DirectoryServices.GetDomainNameFromLdapPath(user.Path);
                    // Users go last among the children.
                    DirectoryEntry entry = DirectoryServices.GetDirectoryEntry(m_cims.GcToLdap(user.Path), m_cims.UserName, m_cims.Password);
                    if (entry != null)
                    {
                        DirectoryServices.RemoveDirectoryEntry(entry);
                    }
                }

                // remove the zone itself
                if (m_entry != null)
                {
                    // The zone is deleted only after computers, groups and users. An exception
                    // partway through leaves the remaining objects, and the zone, in place.
                    DirectoryServices.RemoveDirectoryEntry(m_entry);
                }
            }

            /// <summary>
            /// Migrate to Zone version 2.0 and maintain the name of the zone.
            /// 1. Migrate users/groups/computers from the zone container to the ServiceConnectionPoint based container
            /// 2. Migrate the zone itself 
            /// </summary>
            /// <param name="newZoneContainer">new Zone container</param>
            /// <returns>the migrated zone</returns>
            [Obsolete("This API is no longer used", false)]
            public IZone Convert(DirectoryEntry newZoneContainer)
            {
                // Keeps the 1.0 name; a null or empty Name makes the overload below throw
                // ArgumentNullException.
                return Convert(newZoneContainer, Name);
            }

            /// <summary>
            /// Migrate to Zone version 2.0 with specified name.
            /// 1. Migrate users/groups/computers from the zone container to the ServiceConnectionPoint based container
            /// 2. Migrate the zone itself 
            /// </summary>
            /// <param name="newZoneContainer">new Zone container</param>
            /// <param name="newName">The new aplication zone name</param>
            /// <returns>the migrated zone</returns>
            [Obsolete("This API is no longer used", false)]
            public IZone Convert(DirectoryEntry newZoneContainer, string newName)
            {
                // Both checks run before anything is written. An empty name is also rejected with
                // ArgumentNullException.
                if (newZoneContainer == null)
                {
                    throw new ArgumentNullException("newZoneContainer", "Invalid zone container");
                }
                if (newName == null || newName.Length < 1)
                {
                    throw new ArgumentNullException("newName", "Invalid zone name");
                }

                // A zone with a nisdomain becomes an SFU_3_0 zone; any other zone becomes
                // Dynamic_Schema_2_0.
                ZoneSchema schemaType = IsSFU ? ZoneSchema.SFU_3_0 : ZoneSchema.Dynamic_Schema_2_0;
                Trace.Information("Creating version 2.0 zone '{0}'...", newName);
                // The zone is created as a container object before any keywords are copied. If a
                // later step fails, the new zone is left in the directory.
                IZone migratedZone = m_cims.CreateZone(newZoneContainer, newName, schemaType, ZoneObjectType.Container);
                Trace.Information("Version 2.0 zone '{0}' is created", newName);

                Trace.Information("Migrating data from version 1.0 zone '{0}' to version 2.0 zone '{1}'...", Name, newName);
                // migrate zone specific meta data from 1.0
                // * migrate group policies to new zone, version 2.0 uses new version to differentiate the difference
                // * migrate schemahelper policy to new zone, we can't guard the failture at this time because we don't know the real names and paths of all the computers in version 1.0
                // * migrate trusts to new zone
                ArrayList arrV1Keywords = new ArrayList();
                arrV1Keywords.AddRange(this.Descriptions);
                // The new description is the filtered 1.0 descriptions plus one schema entry that
                // uses the enum name, for example "schema:SFU_3_0". The name and guid entries are
                // not carried over, because ComposeDescriptions drops them.
                string schema_keyword = string.Format("{0}:{1}", "schema", schemaType);
                arrV1Keywords.Add(schema_keyword);
                string[] Keywords = (string[])arrV1Keywords.ToArray(typeof(string));
                DirectoryEntry migratedZoneEntry = migratedZone.GetDirectoryEntry();
                foreach(string keyword in Keywords)
                {
                    Trace.Information("  " + keyword);
                }
                DirectoryEntryEx.GetProperties(migratedZoneEntry, DESCRIPTION).Value = Keywords;

                // commit all zone changes
                DirectoryEntryEx.CommitChanges(migratedZoneEntry);
                Trace.Information("Data is migrated from version 1.0 zone '{0}' to version 2.0 zone '{1}'", Name, newName);

                // migrate children objects
                if (! IsSFU)
                {
                    // migrate children
                    ConvertGroups(migratedZone);
                    // Groups are converted before users. SFU zones get no child objects here, and
                    // computers are never converted by this method; ConvertComputers has to be
                    // called separately.
                    ConvertUsers(migratedZone);
                }

                return migratedZone;
            }

            /// <summary>
            /// Convert groups to non-NISMAP version 2 zone.
            /// </summary>
            /// <param name="migratedZone">version 2 zone</param>
            /// <exception> this is the last exception thrown when converting groups
            /// </exception>
            public void ConvertGroups(IZone migratedZone)
            {
                // migrate group
                if (Groups != null)
                {
                    // Each group is converted on its own. A failure is logged and that group is
                    // skipped, unless WorkerThread.RethrowTerminationException rethrows the
                    // exception, so one bad group does not stop the others.
                    foreach (GroupData data in Groups)
                    {
                        string migration_message = string.Format("converting group '{0}' to zone '{1}'", data.Name, migratedZone.Name);
                        try
                        {
                            Trace.Information("Start " + migration_message + "...");
                            data.Convert(migratedZone);
                            Trace.Information("Finished " + migration_message);
                        }
                        catch (Exception e)
                        {
                            // This call runs before the logging; when it rethrows, the item is
                            // neither logged nor skipped and the loop ends.
                            Zalmevik.SolraFen.Util.Threading.WorkerThread.RethrowTerminationException(e);
                            Trace.Error(String.Format("Failed to convert group '{0}' to zone '{1}', this group will be skipped.\nReason:{2}", data.Name, migratedZone.Name, e.Message));
                            Trace.Error("Reason:", e);
                        }
                    }
                }
            }

            /// <summary>
            /// Convert users to non-NISMAP version 2 zone.
            /// </summary>
            /// <param name="migratedZone">version 2 zone</param>
            /// <exception> this is the last exception thrown when converting users
            /// </exception>
            public void ConvertUsers(IZone migratedZone)
            {
                // migrate user
                if (Users != null)
                {
                    // Users are named by UnixName, both in the log lines and in the CN of the new
                    // object. The same skip-on-failure rule as for groups applies.
                    foreach (UserData data in Users)
                    {
                        string migration_message = string.Format("converting user '{0}' to zone '{1}'", data.UnixName, migratedZone.Name);
                        try
                        {
                            Trace.Information("Start " + migration_message + "...");
                            data.Convert(migratedZone);
                            Trace.Information("Finished " + migration_message);
                        }
                        catch (Exception e)
                        {
                            Zalmevik.SolraFen.Util.Threading.WorkerThread.RethrowTerminationException(e);
                            Trace.Error(String.Format("Failed to convert user '{0}' to zone '{1}', this user will be skipped.\nReason:{2}", data.UnixName, migratedZone.Name, e.Message));
                            Trace.Error("Reason:", e);
                        }
                    }
                }
            }

            /// <summary>
            /// Convert computers to zone.
            /// </summary>
            /// <param name="migratedZone">version 2 zone</param>
            /// <exception> this is the last exception thrown when converting computers
            /// </exception>
            public void ConvertComputers(IZone migratedZone)
            {
                // migrate computer
                if (this.Computers != null)
                {
                    // The same per-item skip-on-failure loop as for groups; nothing in this class
                    // calls it.
                    foreach (ComputerData data in this.Computers)
                    {
                        string migration_message = string.Format("converting computer '{0}' to zone '{1}'", data.Name, migratedZone.Name);
                        try
                        {
                            Trace.Information("Start " + migration_message + "...");
                            data.Convert(migratedZone);
                            Trace.Information("Finished " + migration_message);
                        }
                        catch (Exception e)
                        {
                            Zalmevik.SolraFen.Util.Threading.WorkerThread.RethrowTerminationException(e);
                            Trace.Error(String.Format("Failed to convert computer '{0}' to zone '{1}', this computer will be skipped.\nReason:{2}", data.Name, migratedZone.Name, e.Message));
                            Trace.Error("Reason:", e);
                        }
                    }
                }
            }

            #region Utility methods
            /// <summary>
            /// Convert version 1.0 entry type data to hashtable. For example {guid}key:value will be stored under the key {guid}key. 
            /// </summary>
            /// <returns>The data hashtable which is built from version 1.0 entry type data</returns>
            internal static Hashtable ExtractDataFromProperty(ICollection data)
            {
                // Values that are not strings are ignored, and a later value overwrites an earlier
                // one that has the same key.
                Hashtable h = new Hashtable();
                if (data != null)
                {
                    foreach (object o in data)
                    {
                        string temp = o as string;
                        if (temp != null)
                        {
                            ParseDataToMap(h, temp);
                        }
                    }
                }
                // A value starting with a colon, such as ":name:Finance", leaves an empty
                // Hashtable under the key "", because the empty text before the first colon is
                // treated as a first-level keyword. Removing "" drops that entry, so the example
                // yields only name → Finance.
                h.Remove("");
                return h;
            }

            /*
             * Convert data in format [keyword1:keyword2:value] to hashtable entries.
             * A guid keyword is used as prefix of the following keyword.
             * Up to two level of keywords can be parsed.
             * */
            private static void ParseDataToMap(Hashtable map, string data)
            {
                int j = data.IndexOf(":");
                // parent is never reassigned, so every key lands in the top-level map and the
                // Hashtable stored for a first-level keyword stays empty.
                Hashtable parent = map;
                int level = 0;
                string attributePrefix = "";
                // Example with a 36-character guid G: "G:uid:500" first stores G → a new Hashtable
                // and remembers G as the prefix, then stores the key G+"uid" → "500". "a:b:c:d"
                // stores a → Hashtable and b → "c:d", because the loop stops at level 2 and the
                // rest keeps its colons. A value with no colon stores nothing.
                while  (j >= 0 && level < Version1Data.MAX_ATTRIBUTE_LEVEL)
                {
                    level++;
                    string attribute = data.Substring(0, j);
                    data = data.Substring(j + 1);
                    j = data.IndexOf(":");
                    if (j >= 0 && level < Version1Data.MAX_ATTRIBUTE_LEVEL)
                    {
                        // A first-level keyword exactly 36 characters long is taken as a guid and
                        // prefixed to the final keyword; a keyword of any other length adds no
                        // prefix.
                        if (attribute.Length == 36)   // guid length
                        {
                            attributePrefix = attribute;
                        }
                        // An existing value under the same key that is not a Hashtable is replaced
                        // by a new Hashtable.
                        Hashtable parent1 = parent[attribute] as Hashtable;
                        if (parent1 == null)
                        {
                            parent1 = new Hashtable();
                            parent[attribute] = parent1;
                        }
                        parent[attribute] = parent1;
                    }
                    else
                    {
                        // The prefix applies only to the final keyword, so the guid itself stays a
                        // separate key.
                        if (attributePrefix != "")
                        {
                            attribute = attributePrefix + attribute;
                        }
                        parent[attribute] = data;
                    }
                }
            }

            /*
             * Remove all "name" descriptions
             * */
            private static string[] ComposeDescriptions(ICollection descrCol)
            {
                ArrayList descrs = new ArrayList();
                // Every element must be a string, or the cast in foreach throws
                // InvalidCastException. A null collection throws NullReferenceException.
                foreach (string s in descrCol)
                {
                    if (!s.StartsWith(":guid:") &&
                        !s.StartsWith(":name:"))
                    {
                        // Example: ":nisdomain:dom1" is kept as "nisdomain:dom1", while values
                        // starting ":guid:" or ":name:" are dropped. The 2.0 zone's name comes
                        // from the Convert argument instead.
                        descrs.Add(s.TrimStart(':'));
                    }
                }
                return (string[])descrs.ToArray(typeof(string));
            }
            #endregion

        }

        /// <summary>
        /// Version 1.0 user data holder
        /// </summary>
        public class UserData
        {
            private Hashtable m_htProperties;
            private string m_path;
            /// <summary>
            /// Cache for UnixName. When no unixname keyword exists it stays null, and the value is
            /// read again on each access.
            /// </summary>
            private string m_unixName;
            internal Hashtable Properties
            {
                get
                {
                    return m_htProperties;
                }
            }

            /// <summary>
            /// Distinguished name of the user.
            /// </summary>
            public string Path
            {
                get
                {
                    return m_path;
                }
            }

            /// <summary>
            /// Unix name of the user.
            /// </summary>
            public string UnixName
            {
                get
                {
                    if (m_unixName == null)
                    {
                        m_unixName =  Properties[ATTRIBUTE_UNIXNAME] as string;
                    }
                    return m_unixName;
                }
            }

            public UserData(SearchResult result, string Guid)
            {
                m_path = result.Path;

                // Every description value of the search result is parsed, including keywords that
                // carry other guids, before the filtering below.
                Hashtable htbig = ZoneData.ExtractDataFromProperty(DirectoryEntryEx.GetProperties(result, DESCRIPTION));
                m_htProperties = new Hashtable();
                // only copy attributes with specified guid
                foreach (string k in htbig.Keys)
                {
                    // Example with Guid G: the key G+"unixname" is stored as "unixname". The key G
                    // itself is skipped because it is not longer than Guid. Substring(36) removes
                    // exactly a guid-length prefix.
                    if (k.Length > Guid.Length && k.IndexOf(Guid) > -1)
                    {
                        m_htProperties.Add(k.Substring(36), htbig[k]);
                    }
                }
                // The two enabled flags come from unprefixed keywords and are always added, with a
                // null value when they are absent. Add throws ArgumentException if a guid-prefixed
                // keyword has already produced the same key.
                m_htProperties.Add(ATTRIBUTE_APP_ENABLED, htbig[ATTRIBUTE_APP_ENABLED]);
                m_htProperties.Add(ATTRIBUTE_UNIX_ENABLED, htbig[ATTRIBUTE_UNIX_ENABLED]);
            }

            /// <summary>
            /// Convert to version 2.0 user.
            /// A CIMS 2.0 user can't belong to multiple zones. Each instance of UserData will be migrated to only one zone.
            /// This method can be used to specify which version 2.0 zone to be migrated to.
            /// </summary>
            /// <param name="targetZone">The version 2.0 zone to migrate to.</param>
            /// <returns>None</returns>
            /// <exception> GenericException /// Can't read/write user
            /// ArgumentException /// Invalid zone object type
            /// </exception>
            public void Convert(IZone targetZone)
            {
                // Only the concrete Zone type is accepted, because the users container is obtained
                // from it; any other IZone throws ApplicationException.
                Zone zoneImpl = targetZone as Zone;
                if (zoneImpl == null)
                {
                    throw new ApplicationException("Unsupported zone type");
                }

                // Create version 2.0 object
                DirectoryEntry newEntry = zoneImpl.GetUsersContainer().Children.Add(String.Format("CN={0}", UnixName), "serviceConnectionPoint");

                //We need custom connection to pick up user supplied credentials
                Connection conn = targetZone.Cims.GetConnection();

                //1. Setup managedBy
                string oldParent = DirectoryServices.GetParentDN(this.Path);
                // managedBy of the new object is set to the DN of the parent of the 1.0 record.
                string managedBy = DirectoryServices.GetDNFromLdapPath(oldParent);
                DirectoryEntryEx oldParentEntry = new DirectoryEntryEx(oldParent, conn.UserName, conn.Password);
                DirectoryEntryEx.GetProperties(newEntry, "managedBy").Value = managedBy;
                //2. Setup displayName
                DirectoryEntryEx.GetProperties(newEntry, Version1Data.DISPLAY_NAME).Value = "$CimsUserVersion2";
                //3. Setup other properties
                Hashtable o = this.Properties.Clone() as Hashtable;
                // Working on a clone leaves the cached Properties unchanged. zone is removed, and
                // the rest is written to the keywords attribute as "key:value" strings.
                o.Remove("zone");
                Version1Data.FillEntryData(newEntry, "keywords", o);

                // Nothing is written to the directory before this commit, so an exception earlier
                // in the method leaves no partial object.
                DirectoryEntryEx.CommitChanges(newEntry);
            }
        }

        /// <summary>
        /// Version 1.0 group data
        /// </summary>
        public class GroupData
        {
            private Hashtable m_htProperties;
            private string m_path;
            private string m_name;
            internal Hashtable Properties
            {
                get
                {
                    return m_htProperties;
                }
            }

            /// <summary>
            /// Distinguished name of the group.
            /// </summary>
            public string Path
            {
                get
                {
                    return m_path;
                }
            }

            /// <summary>
            /// Name of the group.
            /// </summary>
            public string Name
            {
                get
                {
                    if (m_name == null)
                    {
                        // Null when the record has no name keyword for this zone; the value is
                        // then read again on each access.
                        m_name = Properties["name"] as string;
                    }
                    return m_name;
                }
            }

            public GroupData(SearchResult result, string Guid)
            {
                m_path = result.Path;

                Hashtable htbig = ZoneData.ExtractDataFromProperty(DirectoryEntryEx.GetProperties(result, DESCRIPTION));
                m_htProperties = new Hashtable();
                // only copy attributes with specified guid
                foreach (string k in htbig.Keys)
                {
                    if (k.Length > Guid.Length && k.IndexOf(Guid) > -1)
                    {
                        m_htProperties.Add(k.Substring(36), htbig[k]);
                    }
                }
                // Only unix_enabled is copied for groups, with a null value when it is absent. Add
                // throws ArgumentException on a clash with a stripped guid-prefixed key.
                m_htProperties.Add(ATTRIBUTE_UNIX_ENABLED, htbig[ATTRIBUTE_UNIX_ENABLED]);
            }

            /// <summary>
            /// Convert to version 2.0 group.
            /// </summary>
            /// <param name="targetZone">The version 2.0 zone to migrate to.</param>
            /// <returns>None</returns>
            /// <exception> GenericException /// Can't read/write user
            /// ArgumentException /// Invalid zone object type
            /// </exception>
            public void Convert(IZone targetZone)
            {
                // Only the concrete Zone type supplies the groups container; any other IZone
                // throws ApplicationException.
                Zone zoneImpl = targetZone as Zone;
                if (zoneImpl == null)
                {
                    throw new ApplicationException("Unsupported zone type");
                }

                // Create version 2.0 object
                DirectoryEntry groupsContainer = zoneImpl.GetGroupsContainer();
                // escape group for ADSI
                string escapedGroupName = DirectoryServices.GetCNFromName(Name);
                // Unlike users and computers, the RDN is built by GetCNFromName from Name rather
                // than by plain "CN={0}" formatting.
                DirectoryEntry newEntry = groupsContainer.Children.Add(escapedGroupName, "serviceConnectionPoint");

                //We need custom connection to pick up user supplied credentials
                Connection conn = targetZone.Cims.GetConnection();

                //1. Setup managedBy
                string oldParent = DirectoryServices.GetParentDN(this.Path);
                string managedBy = DirectoryServices.GetDNFromLdapPath(oldParent);
                DirectoryEntryEx oldParentEntry = new DirectoryEntryEx(oldParent, conn.UserName, conn.Password);
                DirectoryEntryEx.GetProperties(newEntry, "managedBy").Value = managedBy;
                //2. Setup displayName
                DirectoryEntryEx.GetProperties(newEntry, Version1Data.DISPLAY_NAME).Value = "$CimsGroupVersion2";
                //3. Setup other properties
                Hashtable o = this.Properties.Clone() as Hashtable;
                string o1 = o["name"] as string;
                // name and zone are removed, so the group name is carried only by the RDN of the
                // new object.
                o.Remove("name");
                o.Remove("zone");
                Version1Data.FillEntryData(newEntry, "keywords", o);

                // The group object is created in the directory only by this commit.
                DirectoryEntryEx.CommitChanges(newEntry);
            }
        }

        /// <summary>
        /// Version 1.0 computer data
        /// </summary>
        public class ComputerData
        {
            private Hashtable m_htProperties;
            private string m_path;
            private string m_name;
            internal Hashtable Properties
            {
                get
                {
                    return m_htProperties;
                }
            }

            /// <summary>
            /// Computer distinguished path
            /// </summary>
            public string Path
            {
                get
                {
                    return m_path;
                }
            }

            /// <summary>
            /// Name of the computer
            /// </summary>
            public string Name
            {
                get
                {
                    return m_name;
                }
            }

            public ComputerData(SearchResult result, string Guid)
            {
                m_path = result.Path;
                string dn1 = DirectoryServices.GetParentDN(m_path);
                string dn = DirectoryServices.GetDNFromLdapPath(dn1);
                // Name is the value of the first component of the record's parent DN; for example,
                // a record whose parent is CN=host1,OU=Servers gives host1.
                m_name = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(dn));

                Hashtable htbig = ZoneData.ExtractDataFromProperty(DirectoryEntryEx.GetProperties(result, DESCRIPTION));
                m_htProperties = new Hashtable();
                // only copy attributes with specified guid
                foreach (string k in htbig.Keys)
                {
                    // Unlike users and groups, keys without this guid are kept unchanged,
                    // including the guid key itself (which holds a Hashtable) and zone. A stripped
                    // key that equals an unprefixed one makes Add throw ArgumentException.
                    if (k.Length > Guid.Length && k.IndexOf(Guid) > -1)
                    {
                        m_htProperties.Add(k.Substring(36), htbig[k]);
                    }
                    else
                    {
                        m_htProperties.Add(k, htbig[k]);
                    }
                }
            }

            /// <summary>
            /// Convert to version 2.0 computer.
            /// </summary>
            /// <param name="targetZone">The version 2.0 zone to migrate to.</param>
            /// <returns>None</returns>
            /// <exception> GenericException /// Can't read/write computer
            /// ArgumentException /// Invalid zone object type
            /// </exception>
            public void Convert(IZone targetZone)
            {
                // Only the concrete Zone type supplies the computers container; any other IZone
                // throws ApplicationException.
                Zone zoneImpl = targetZone as Zone;
                if (zoneImpl == null)
                {
                    throw new ApplicationException("Unsupported zone type");
                }

                // Create version 2.0 object
                DirectoryEntry newEntry = zoneImpl.GetComputersContainer().Children.Add(String.Format("CN={0}", Name), "serviceConnectionPoint");

                //We need custom connection to pick up user supplied credentials
                Connection conn = targetZone.Cims.GetConnection();

                //1. Setup managedBy
                string oldParent = DirectoryServices.GetParentDN(this.Path);
                string managedBy = DirectoryServices.GetDNFromLdapPath(oldParent);
                DirectoryEntryEx oldParentEntry = new DirectoryEntryEx(oldParent, conn.UserName, conn.Password);
                DirectoryEntryEx.GetProperties(newEntry, "managedBy").Value = managedBy;
                //2. Setup displayName
                DirectoryEntryEx.GetProperties(newEntry, Version1Data.DISPLAY_NAME).Value = "$CimsComputerVersion2";
                //3. Setup other properties
                Hashtable o = this.Properties.Clone() as Hashtable;
                // zone holds the 1.0 zone guid parsed from ":zone:<guid>", and the 2.0 object does
                // not keep it. Hashtable values kept under other keys are written as empty strings
                // by FillEntryData.
                o.Remove("zone");
                Version1Data.FillEntryData(newEntry, "keywords", o);

                // The computer object is created in the directory only by this commit.
                DirectoryEntryEx.CommitChanges(newEntry);
            }
        }
    }
}
