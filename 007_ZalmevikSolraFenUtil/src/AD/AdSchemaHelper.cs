/*
 * Holds a fixed lookup between directory schema attribute names and GUIDs that the static
 * constructor fills before any member of the class is used, and answers it in both directions.
 * GetPropertyGuid resolves a name through a hashed lookup and returns Guid.Empty when the name is
 * unknown. GetPropertyName walks every entry to find the name paired with a GUID.
 * ValidatePropertyName and ShowDebugGlobalMessage carry Conditional("DEBUG"), so calls to them
 * only take effect in builds that define DEBUG. Nothing in the class adds to or removes from the
 * table after construction, so both lookups always see the same set of pairs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Zalmevik.SolraFen.Util.DirectoryServices;
using Zalmevik.SolraFen.Util.DirectoryServices.ActiveDirectory;


namespace Zalmevik.SolraFen.Util.AD
{
    /// <summary>
    /// Maps AD schema attribute names to their schema GUIDs.
    /// </summary>
    internal static class AdSchemaHelper
    {
        /// <summary>
        /// Build some AD schema domain objects and their guids.
        /// </summary>
        private static readonly Dictionary<string, Guid> g_nameGuid;

        /// <summary>
        /// The runtime runs this constructor once, before the first access to any member. If any
        /// Add below throws, the type fails to initialize. Every later call into the class then
        /// raises TypeInitializationException, not just the call that triggered it.
        /// </summary>
        static AdSchemaHelper()
        {
            // The dictionary uses the default string comparer, which is ordinal and
            // case-sensitive. Lookups must spell a name exactly as it is added here: "objectGuid"
            // is found, but "objectGUID" is not.
            g_nameGuid = new Dictionary<string, Guid>();
            // These two locals are reused as scratch for each pair. Guid is a value type, so each
            // Add stores its own copy and reassigning guid afterwards leaves earlier entries
            // untouched.
            string name = string.Empty;
            Guid guid = Guid.Empty;

            // Generic types
            name = "rdn";
            // The string constructor parses the hyphenated hex form. A malformed literal here
            // throws FormatException, which surfaces as a type initialization failure.
            guid = new Guid("bf967a0e-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name,guid);
            name = "canonicalName";
            guid = new Guid("9a7ad945-ca53-11d1-bbd0-0080c76670c0");
            g_nameGuid.Add(name, guid);
            name = "cn";
            guid = new Guid("bf96793f-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "ou";
            guid = new Guid("bf9679f0-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "distinguishedName";
            guid = new Guid("bf9679e4-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "description";
            guid = new Guid("bf967950-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "displayName";
            guid = new Guid("bf967953-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "objectCategory";
            guid = new Guid("26d97369-6070-11d1-a9c6-0000f80367c1");
            g_nameGuid.Add(name, guid);
            name = "objectClass";
            guid = new Guid("bf9679e5-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "objectGuid";
            guid = new Guid("bf9679e7-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "objectSid";
            guid = new Guid("bf9679e8-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "systemFlags";
            guid = new Guid("e0fa1e62-9b45-11d0-afdd-00c04fd930c9");
            g_nameGuid.Add(name, guid);
            name = "allowedAttributes";
            guid = new Guid("9a7ad940-ca53-11d1-bbd0-0080c76670c0");
            g_nameGuid.Add(name, guid);
            name = "allowedAttributesEffective";
            guid = new Guid("9a7ad941-ca53-11d1-bbd0-0080c76670c0");
            g_nameGuid.Add(name, guid);
            name = "allowedChildClasses";
            guid = new Guid("9a7ad942-ca53-11d1-bbd0-0080c76670c0");
            g_nameGuid.Add(name, guid);
            name = "allowedChildClassesEffective";
            guid = new Guid("9a7ad943-ca53-11d1-bbd0-0080c76670c0");
            g_nameGuid.Add(name, guid);
            name = "createTimeStamp";
            guid = new Guid("2df90d73-009f-11d2-aa4c-00c04fd7d83a");
            g_nameGuid.Add(name, guid);

            // 'Group' object classes
            name = "adminDescription";
            // The section headings only group entries for the reader. Neither lookup depends on
            // which heading a pair sits under, only on the name and GUID themselves.
            guid = new Guid("bf967919-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "wWWHomePage";
            guid = new Guid("bf967a7a-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "dNSHostName";
            guid = new Guid("72e39547-7b18-11d1-adef-00c04fd8d5cd");
            g_nameGuid.Add(name, guid);

            // 'Object class' object class
            name = "ldapDisplayName";
            // Entries in this section are added to the same single table as all the others. A name
            // used both as a class attribute and as a generic attribute can appear only once.
            guid = new Guid("bf96799a-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "rDNAttID";
            guid = new Guid("bf967a0f-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "mayContain";
            guid = new Guid("bf9679bf-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "systemMayContain";
            guid = new Guid("bf967a44-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "mustContain";
            guid = new Guid("bf9679d3-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "systemMustContain";
            guid = new Guid("bf967a45-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "auxiliaryClass";
            guid = new Guid("bf96792c-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "systemAuxiliaryClass";
            guid = new Guid("bf967a43-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "schemaIDGUID";
            guid = new Guid("bf967923-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);

            // 'Attribute' object class
            name = "isSingleValued";
            guid = new Guid("bf967992-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);

            // 'Class schema' object class
            name = "subClassOf";
            guid = new Guid("bf967a3b-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            
            // OID=1.2.840.113556.1.3.47 - ObjectClass: domainDNS
            // MAY contain dnsRoot
            name = "dnsRoot";
            // dnsRoot is added only here, although the crossRefContainer heading further down
            // lists it again. A second Add of the same key would throw ArgumentException and break
            // type initialization.
            guid = new Guid("bf967959-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);

            // OID=1.2.840.113556.1.4.622 - ObjectClass: crossRef
            // MAY contain nCName
            name = "nCName";
            // nCName is stored with a capital C and N. Given the case-sensitive comparer, a caller
            // asking for "ncName" gets Guid.Empty from GetPropertyGuid.
            guid = new Guid("bf9679d6-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);

            // OID=1.2.840.113556.1.5.164 - ObjectClass: crossRefContainer
            // MAY contain options, trustAttributes, trustPartner, dnsRoot,
            // trustDirection
            name = "options";
            // The four trust and options entries carry no link to the crossRefContainer class in
            // the table. A name is looked up the same way whichever object class uses it.
            guid = new Guid("f0f8ffab-1191-11d0-a060-00aa006c33ed");
            g_nameGuid.Add(name, guid);
            name = "trustAttributes";
            guid = new Guid("80a67e5a-9f22-11d0-afdd-00c04fd930c9");
            g_nameGuid.Add(name, guid);
            name = "trustPartner";
            guid = new Guid("bf967a5d-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);            
            name = "trustDirection";
            guid = new Guid("bf967a5c-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            
            // OID=1.2.840.113556.1.5.12 - ObjectClass: domainDNS
            // MAY contain dc, msDS-Behavior-Version, nTMixedDomain
            name = "dc";
            // The three domainDNS attributes are plain name-to-GUID pairs. Nothing here records
            // that they belong to that class.
            guid = new Guid("19195a55-6da0-11d0-afd3-00c04fd930c9");
            g_nameGuid.Add(name, guid);
            name = "msDS-Behavior-Version";
            guid = new Guid("d31a8757-2447-4545-8081-3bb610cacbf2");
            g_nameGuid.Add(name, guid);
            name = "nTMixedDomain";
            guid = new Guid("3e97891f-8c01-11d0-afda-00c04fd930c9");
            g_nameGuid.Add(name, guid);

            // OID=1.2.840.113556.1.5.9 - ObjectClass: user
            // MAY contain givenName, sn, uid, uidNumber, gidNumber, 
            // loginShell, gecos, unixHomeDirectory, unixUserPassword,
            // userAccountControl, userprincipalName, tokenGroups,
            // altSecurityIdentities, samAccountName, mail
            name = "givenName";
            // Each entry under the user heading must be added exactly once, because Add rejects
            // duplicate keys.
            guid = new Guid("f0f8ff8e-1191-11d0-a060-00aa006c33ed");
            g_nameGuid.Add(name, guid);
            name = "sn";
            guid = new Guid("bf967a41-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "uid";
            guid = new Guid("0bb0fca0-1e89-429f-901a-1413894d9f59");
            g_nameGuid.Add(name, guid);
            name = "uidNumber";
            guid = new Guid("850fcc8f-9c6b-47e1-b671-7c654be4d5b3");
            g_nameGuid.Add(name, guid);
            name = "gidNumber";
            guid = new Guid("c5b95f0c-ec9e-41c4-849c-b46597ed6696");
            g_nameGuid.Add(name, guid);
            name = "loginShell";
            guid = new Guid("a553d12c-3231-4c5e-8adf-8d189697721e");
            g_nameGuid.Add(name, guid);
            name = "gecos";
            // This literal is written in uppercase hex. Guid parsing ignores case, so the stored
            // value equals the lowercase form, and GetPropertyName still matches it with ==.
            guid = new Guid("A3E03F1F-1D55-4253-A0AF-30C2A784E46E");
            g_nameGuid.Add(name, guid);
            name = "unixHomeDirectory";
            guid = new Guid("bc2dba12-000f-464d-bf1d-0808465d8843");
            g_nameGuid.Add(name, guid);
            name = "unixUserPassword";
            guid = new Guid("612cb747-c0e8-4f92-9221-fdd5f15b550d");
            g_nameGuid.Add(name, guid);
            name = "userAccountControl";
            guid = new Guid("bf967a68-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            // The key is spelled "userprincipalName" with a lowercase p. Under the ordinal
            // comparer, a lookup of "userPrincipalName" misses, returning Guid.Empty from
            // GetPropertyGuid and throwing from ValidatePropertyName in DEBUG builds.
            name = "userprincipalName";
            guid = new Guid("28630ebb-41d5-11d1-a9c1-0000f80367c1");
            g_nameGuid.Add(name, guid);
            name = "tokenGroups";
            guid = new Guid("b7c69e6d-2cc7-11d2-854e-00a0c983f608");
            g_nameGuid.Add(name, guid);
            name = "altSecurityIdentities";
            guid = new Guid("00fbf30c-91fe-11d1-aebc-0000f80367c1");
            g_nameGuid.Add(name, guid);
            name = "samAccountName";
            guid = new Guid("3e0abfd0-126a-11d0-a060-00aa006c33ed");
            g_nameGuid.Add(name, guid);
            name = "mail";
            guid = new Guid("bf967961-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);

            // These msSFU30 entries sit under no class heading but are stored and looked up
            // exactly like the rest.
            name = "msSFU30UidNumber";
            guid = new Guid("8e1431b1-f885-4f4b-ad17-fe93aaf18395");
            g_nameGuid.Add(name, guid);
            name = "msSFU30Name";
            guid = new Guid("16c5d1d3-35c2-4061-a870-a5cefda804f0");
            g_nameGuid.Add(name, guid);
            name = "msSFU30LoginShell";
            guid = new Guid("60c76413-4c78-4ec1-a16b-0ce251f80d5e");
            g_nameGuid.Add(name, guid);
            name = "msSFU30HomeDirectory";
            guid = new Guid("48b2e7f7-2364-4cc5-89bf-36f959fa8b6b");
            g_nameGuid.Add(name, guid);
            name = "msSFU30GidNumber";
            guid = new Guid("5e717e27-a9ea-4035-a848-f3c937e505f7");
            g_nameGuid.Add(name, guid);
            name = "msSFU30NisDomain";
            guid = new Guid("9ee3b2e3-c7f3-45f8-8c9f-1382be4984d2");
            g_nameGuid.Add(name, guid);
            name = "msSFU30Password";
            guid = new Guid("d44f88ae-42e3-4805-bc5b-bb3a98a712ae");
            g_nameGuid.Add(name, guid);

            // OID=1.2.840.113556.1.5.10 - ObjectClass: group
            // MAY contain servicePrincipalName and groupType
            name = "servicePrincipalName";
            // servicePrincipalName and groupType are ordinary entries. Their heading does not
            // restrict which objects callers may use them with.
            guid = new Guid("f3a64788-5306-11d1-a9c5-0000f80367c1");
            g_nameGuid.Add(name, guid);
            name = "groupType";
            guid = new Guid("9a9a021e-4a5b-11d1-a9c3-0000f80367c1");
            g_nameGuid.Add(name, guid);

            // OID=1.2.840.113556.1.5.6 - ObjectClass: computer
            // MAY contain operatingSystem and member
            name = "member";
            // member is registered once here under the computer heading. Any other object class
            // that needs it resolves it from this same entry.
            guid = new Guid("bf9679c0-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "operatingSystem";
            guid = new Guid("3e978925-8c01-11d0-afda-00c04fd930c9");
            g_nameGuid.Add(name, guid);
            // The extra operatingSystem entries and msDS-SupportedEncryptionTypes follow the same
            // one-name-one-GUID pattern as the entries named in the heading.
            name = "operatingSystemHotfix";
            guid = new Guid("bd951b3c-9c96-11d0-afdd-00c04fd930c9");
            g_nameGuid.Add(name, guid);
            name = "operatingSystemServicePack";
            guid = new Guid("3e978927-8c01-11d0-afda-00c04fd930c9");
            g_nameGuid.Add(name, guid);
            name = "operatingSystemVersion";
            guid = new Guid("3e978926-8c01-11d0-afda-00c04fd930c9");
            g_nameGuid.Add(name, guid);
            name = "msDS-SupportedEncryptionTypes";
            guid = new Guid("20119867-1d04-4ab7-9371-cfc3d5df0afd");
            g_nameGuid.Add(name, guid);

            // OID=1.2.840.113556.1.5.35 - ObjectClass: msSFU30DomainInfo
            // MAY contain keywords and managedBy
            name = "keywords";
            // keywords and managedBy are added like every other pair. The grouping under
            // msSFU30DomainInfo has no effect on lookup.
            guid = new Guid("bf967993-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(name, guid);
            name = "managedBy";
            guid = new Guid("0296c120-40da-11d1-a9c0-0000f80367c1");
            g_nameGuid.Add(name, guid);

            // OID=1.2.840.113556.1.5.91 - ObjectClass: msDS-AzAuthorizationStoreContainer
            // MAY contain msDS-AzApplicationData and msDS-AzScopeName
            name = "msDS-AzApplicationData";
            // This is the last pair added. After the constructor returns, the contents of the
            // table stay as built here for the lifetime of the type.
            guid = new Guid("503fc3e8-1cc6-461a-99a3-9eee04f402a7");
            g_nameGuid.Add(name, guid);
            name = "msDS-AzScopeName";
            guid = new Guid("515a6b06-2617-4173-8099-d5605df043c6");
            g_nameGuid.Add(name, guid);
        }

        /// <summary>
        /// Throws if the property name is not a known schema attribute (debug builds only).
        /// </summary>
        [Conditional("DEBUG")]
        internal static void ValidatePropertyName(string propertyName)
        {
            // Property needs to be in our lists...
            if (!g_nameGuid.ContainsKey(propertyName))
            {
                // This check only runs where DEBUG is defined, so caller behaviour in other builds
                // must not depend on this throw. A null propertyName makes ContainsKey throw
                // ArgumentNullException before this line is reached.
                throw new ApplicationException(string.Format("AD schema: Unrecognized property '{0}'.", propertyName));
            }
        }

        /// <summary>
        /// Displays information of an exception and its onClick action terminates the application as it must be fixed!
        /// </summary>
        [Conditional("DEBUG")]
        internal static void ShowDebugGlobalMessage(string errorMessage)
        {
            // Display error and terminate the application
            MessageBox.ShowGlobalExceptionDialog(new Exception(errorMessage));
        }

        /// <summary>
        /// Returns the schema GUID of a property, or Guid.Empty if unknown.
        /// </summary>
        internal static Guid GetPropertyGuid(string propertyName)
        {
            // Property needs to be in our lists...
            if (!g_nameGuid.ContainsKey(propertyName))
            {
                // An unknown name is reported through the return value, not an exception. Callers
                // must compare the result with Guid.Empty to tell a miss from a hit.
                return Guid.Empty;
            }

            // Property found
            return g_nameGuid[propertyName];
        }

        /// <summary>
        /// Returns the property name for a schema GUID, or an empty string if unknown.
        /// </summary>
        internal static string GetPropertyName(Guid schemaIdGuid)
        {
            // Starting from string.Empty means a GUID with no matching entry falls through the
            // loop and is returned unchanged.
            string propertyName = string.Empty;

            // There is no reverse index, so this walks the keys one by one and cost grows with the
            // size of the table. Each step also does a second hashed lookup through the indexer to
            // read the value.
            foreach (string name in g_nameGuid.Keys)
            {
                // Guid equality compares all sixteen bytes by value, so two separately parsed
                // literals with the same digits compare equal.
                if (g_nameGuid[name] == schemaIdGuid)
                {
                    propertyName = name;
                    // The loop stops at the first match. If two names ever shared a GUID, only
                    // whichever one enumeration reaches first would be returned.
                    break;                       // Name found
                }
            }

            // Property name (or empty if not found)
            return propertyName;
        }
    }
}
