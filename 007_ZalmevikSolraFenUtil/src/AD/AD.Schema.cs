/*
 * Holds fixed lookup tables that link names used with the directory schema to GUIDs. On first use,
 * PropertySet builds two dictionaries over the same set instances, one keyed by PropertySetType
 * and one by GUID; each instance lists attribute names that Contains matches without regard to
 * case. ExtendedRight and ClassName expose string constants and forward GUID lookups to the
 * internal helpers ExtRightHelper and AdClassHelper, whose static constructors fill name-to-GUID
 * dictionaries once. Lookups of unregistered keys return null, Guid.Empty or an empty string
 * rather than throwing, except in the DEBUG-only Validate methods.
 */
using System;
using System.DirectoryServices;
using System.Collections.Generic;

namespace Zalmevik.SolraFen.Util.AD
{
    #region PropertySet
    /// <summary>
    /// Instances are created only by Bind and expose only getters; the same instance is stored in
    /// both static tables, so Get by type and Get by its GUID return the same object.
    /// </summary>
    public class PropertySet
    {
        /// <summary>
        /// Unknwon (0) is the default enum value, and Bind registers it with a placeholder set so
        /// that it has a table entry like the others.
        /// </summary>
        public enum PropertySetType
        {
            Unknwon = 0,
            GeneralInformation,
            UserAccountRestrcitions,
            UserLogon,
            Membership,

            PersonalInformation,
            EmailInformation,
            WebInformation,
            PublicInformation,
            RasInformation,
        }

        internal const string DISPLAY_NAME = "displayName";
        internal const string OBJECT_SID = "objectSid";

        #region static properties
        /// <summary>
        /// Builds both tables on first access of either. The null check runs under g_lock, so a
        /// second thread waits until Bind has filled them instead of seeing a half-built table.
        /// Bind takes the same lock again, which works because a thread may re-enter a lock it
        /// already holds.
        /// </summary>
        private static Dictionary<PropertySetType, PropertySet> AttributeSetTable
        {
            get
            {
                lock (g_lock)
                {
                    if (m_attributeSetTable == null)
                    {
                        Bind();
                    }
                }
                return m_attributeSetTable;
            }
        }

        /// <summary>
        /// Shares the lazy build with AttributeSetTable: if that getter ran Bind first, this field
        /// is already set and Bind is not repeated.
        /// </summary>
        private static Dictionary<Guid, PropertySet> ObjectTypeTable
        {
            get
            {
                lock (g_lock)
                {
                    if (m_objectTypeTable == null)
                    {
                        Bind();
                    }
                }
                return m_objectTypeTable;
            }
        }

        #endregion

        #region Static methods
        /// <summary>
        /// Returns null for a type with no registered set; every declared enum value is registered
        /// in Bind, so null only comes from a value cast from an unlisted integer.
        /// </summary>
        public static PropertySet Get(PropertySetType attrSet)
        {
            if (!AttributeSetTable.ContainsKey(attrSet))
            {
                return null;
            }

            return AttributeSetTable[attrSet];
        }

        /// <summary>
        /// Example: Guid.Empty finds the placeholder set registered for Unknwon rather than null,
        /// while any GUID not added in Bind returns null.
        /// </summary>
        public static PropertySet Get(Guid objectType)
        {
            if (!ObjectTypeTable.ContainsKey(objectType))
            {
                return null;
            }

            return ObjectTypeTable[objectType];
        }

        /// <summary>
        /// Replaces both dictionaries and fills them with ten fixed sets. Dictionary.Add throws on
        /// a repeated key, so each new set needs a PropertySetType and a GUID not already used. It
        /// is called only from the two table getters while their null check holds g_lock.
        /// </summary>
        private static void Bind()
        {
            lock (g_lock)
            {
                m_attributeSetTable = new Dictionary<PropertySetType, PropertySet>();
                m_objectTypeTable = new Dictionary<Guid, PropertySet>();

                PropertySet ps;
                // Placeholder set with no members, keyed by Unknwon and by Guid.Empty.
                ps = new PropertySet();
                ps.m_type = PropertySetType.Unknwon;
                ps.m_displayName = "--unknown--";
                ps.m_typeGuid = System.Guid.Empty;
                m_attributeSetTable.Add(ps.m_type, ps);
                m_objectTypeTable.Add(ps.m_typeGuid,ps);

                ps = new PropertySet();
                ps.m_type = PropertySetType.GeneralInformation;
                ps.m_displayName = "General Information";
                ps.m_typeGuid = new Guid("59ba2f42-79a2-11d0-9020-00c04fc2d3cf");
                // DISPLAY_NAME and OBJECT_SID are the internal constants declared above, so other
                // code in the assembly can refer to the same attribute names.
                ps.m_members.Add(DISPLAY_NAME);
                ps.m_members.Add(OBJECT_SID);
                ps.m_members.Add("samAccountName");
                ps.m_members.Add("uid");
                m_attributeSetTable.Add(ps.m_type,ps);
                m_objectTypeTable.Add(ps.m_typeGuid, ps);

                ps = new PropertySet();
                ps.m_type = PropertySetType.UserAccountRestrcitions;
                ps.m_displayName = "Account Restrictions";
                ps.m_typeGuid = new Guid("4c164200-20c0-11d0-a768-00aa006e0529");
                ps.m_members.Add("userAccountControl");
                m_attributeSetTable.Add(ps.m_type, ps);
                m_objectTypeTable.Add(ps.m_typeGuid, ps);

                // This set and several below add no member names, so Contains returns false for
                // any attribute on them and Members returns an empty array.
                ps = new PropertySet();
                ps.m_type = PropertySetType.UserLogon;
                ps.m_displayName = "Logon Information";
                ps.m_typeGuid = new Guid("5f202010-79a5-11d0-9020-00c04fc2d4cf");
                m_attributeSetTable.Add(ps.m_type, ps);
                m_objectTypeTable.Add(ps.m_typeGuid, ps);

                ps = new PropertySet();
                ps.m_type = PropertySetType.Membership;
                ps.m_displayName = "GroupMembership";
                ps.m_typeGuid = new Guid("bc0ac240-79a9-11d0-9020-00c04fc2d4cf");
                ps.m_members.Add("member");
                m_attributeSetTable.Add(ps.m_type, ps);
                m_objectTypeTable.Add(ps.m_typeGuid, ps);

                ps = new PropertySet();
                ps.m_type = PropertySetType.PersonalInformation;
                ps.m_displayName = "Personal Information";
                ps.m_typeGuid = new Guid("77b5b886-944a-11d1-aebd-0000f80367c1");
                m_attributeSetTable.Add(ps.m_type, ps);
                m_objectTypeTable.Add(ps.m_typeGuid, ps);

                ps = new PropertySet();
                ps.m_type = PropertySetType.EmailInformation;
                ps.m_displayName = "Phone and Mail Options";
                ps.m_typeGuid = new Guid("e45795b2-9455-11d1-aebd-0000f80367c1");
                m_attributeSetTable.Add(ps.m_type, ps);
                m_objectTypeTable.Add(ps.m_typeGuid, ps);

                ps = new PropertySet();
                ps.m_type = PropertySetType.WebInformation;
                ps.m_displayName = "Web Information";
                ps.m_typeGuid = new Guid("e45795b3-9455-11d1-aebd-0000f80367c1");
                m_attributeSetTable.Add(ps.m_type, ps);
                m_objectTypeTable.Add(ps.m_typeGuid, ps);

                ps = new PropertySet();
                ps.m_type = PropertySetType.PublicInformation;
                ps.m_displayName = "Public Information";
                ps.m_typeGuid = new Guid("e48d0154-bcf8-11d1-8702-00c04fb96050");
                // Contains compares names without regard to case, so 'userprincipalName' below
                // still matches 'userPrincipalName'.
                ps.m_members.Add("allowedAttributes");
                ps.m_members.Add("allowedAttributesEffective");
                ps.m_members.Add("allowedChildClasses");
                ps.m_members.Add("allowedChildClassesEffective");
                ps.m_members.Add("altSecurityIdentities");
                ps.m_members.Add("cn");
                ps.m_members.Add("description");
                ps.m_members.Add("givenName");
                ps.m_members.Add("objectCategory");
                ps.m_members.Add("objectClass");
                ps.m_members.Add("objectGuid");
                ps.m_members.Add("rdn");
                ps.m_members.Add("systemFlags");
                ps.m_members.Add("userprincipalName");
                ps.m_members.Add("description");
                m_attributeSetTable.Add(ps.m_type, ps);
                m_objectTypeTable.Add(ps.m_typeGuid, ps);

                ps = new PropertySet();
                ps.m_type = PropertySetType.RasInformation;
                ps.m_displayName = "Remote Access Information";
                ps.m_typeGuid = new Guid("037088f8-0ae1-11d2-b422-00a0c968f939");
                ps.m_members.Add("tokenGroups");
                m_attributeSetTable.Add(ps.m_type, ps);
                m_objectTypeTable.Add(ps.m_typeGuid, ps);
            }
        }

        #endregion

        #region Ctor
        /// <summary>
        /// Private, so instances come only from Bind; it gives each set its own empty list of
        /// member names.
        /// </summary>
        private PropertySet()
        {
            m_members = new List<string>();
        }
        #endregion

        #region Public properties
        public PropertySetType SetType { get { return m_type; } }
        public Guid SchemaIdGuid { get { return m_typeGuid; } }
        /// <summary>
        /// Returns a new array copy on each call, so callers cannot change the stored list; reading
        /// it inside a loop allocates each time.
        /// </summary>
        public string[] Members { get { return m_members.ToArray(); } }
        public string DisplayName { get { return m_displayName; } }
        #endregion

        #region Public methods
        /// <summary>
        /// Linear scan with a case-insensitive comparison. Example: on the General Information set,
        /// Contains("SAMACCOUNTNAME") returns true and Contains("member") returns false. A null
        /// argument compares unequal to every stored name, so it returns false.
        /// </summary>
        public bool Contains(string attributeType)
        {
            bool ret = false;
            foreach (string att in m_members)
            {
                if (string.Compare(att, attributeType, true) == 0)
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }
        #endregion

        #region Private member fields
        /// <summary>
        /// Guards the lazy creation of both static tables, which all instances share.
        /// </summary>
        private static object g_lock = new object();
        private static Dictionary<PropertySetType, PropertySet> m_attributeSetTable;
        private static Dictionary<Guid, PropertySet> m_objectTypeTable;
        private PropertySetType m_type;
        private string m_displayName;
        private Guid m_typeGuid;
        private List<string> m_members = new List<string>();
        #endregion

    }
    #endregion

    #region ExtendedRight
    /// <summary>
    /// Names of extended rights whose GUIDs ExtRightHelper knows; each constant here is a key
    /// registered in that helper's static constructor.
    /// </summary>
    public static class ExtendedRight
    {
        #region Const Members
        public const string RESET_PASSWORD = "User-Force-Change-Password";
        public const string CHANGE_PASSWORD = "User-Change-Password";
        public const string SEND_AS = "Send-As";
        public const string RECEIVE_AS = "Receive-As";
        #endregion

        #region public static methods
        /// <summary>
        /// Matches the name exactly and case-sensitively against the registered keys. An
        /// unregistered name gives Guid.Empty, and a null name makes the dictionary throw
        /// ArgumentNullException.
        /// </summary>
        public static Guid RightGuid(string rightName)
        {
            return ExtRightHelper.GetRightGuid(rightName);
        }
        #endregion
    }
    #endregion

    #region ClassName

    /// <summary>
    /// Directory class names used as keys into AdClassHelper. Not every constant has a registered
    /// GUID: SAM_DOMAIN_BASE, SECURITY_PRINCIPAL, FOREIGN_SECURITY_PRINCIPAL and
    /// MSMSQ_MIGRATED_USER have no entry there, so SchemaIdGuid returns Guid.Empty for them.
    /// </summary>
    public static class ClassName
    {
        #region Const Members
        /// <summary>
        /// Declared static readonly rather than const because string.Empty is not a compile-time
        /// constant; AdClassHelper maps it to Guid.Empty.
        /// </summary>
        public static readonly string UNKNOWN = string.Empty;
        public const string TOP = "top";
        public const string SCHEMA_CLASS = "schemaClass";
        public const string CROSS_REF = "crossRef";
        public const string TRSUTED_DOMAIN = "trustedDomain";
        public const string NTDSDA = "ntdsdsa";
        public const string DOMAIN_DNS = "domainDNS";
        public const string CONTAINER = "container";
        public const string COMPUTER = "computer";
        public const string USER = "user";
        public const string GROUP = "group";

        public const string SERVICE_CONNECTION_POINT = "serviceConnectionPoint";
        public const string CLASS_STORE = "classStore";
        public const string ORGANIZATIONAL_UNIT = "organizationalUnit";
        public const string MS_SFU30_DOMAIN_INFO = "msSFU30DomainInfo";

        public const string POSIX_ACCOUNT = "posixAccount";
        public const string POSIX_GROUP = "posixGroup";

        public const string FOREIGN_SECURITY_PRINCIPAL = "foreignSecurityPrincipal";
        public const string SECURITY_PRINCIPAL = "securityPrincipal";
        public const string MSMSQ_MIGRATED_USER = "mSMQMigratedUser";

        public const string SAM_DOMAIN_BASE = "samDomainBase";
        public const string MSDS_AZ_TASK = "msDS-AzTask";
        public const string MSDS_AZ_ROLE = "msDS-AzRole";
        public const string MSDS_AZ_SCOPE = "msDS-AzScope";
        public const string MSDS_AZ_OPERATION = "msDS-AzOperation";
        #endregion

        #region public static methods
        /// <summary>
        /// Follows the same lookup rules as ExtendedRight.RightGuid: exact, case-sensitive, and
        /// Guid.Empty for an unregistered name. Because UNKNOWN also maps to Guid.Empty, a caller
        /// cannot tell an unknown name from UNKNOWN by the result.
        /// </summary>
        public static Guid SchemaIdGuid(string className)
        {
            return AdClassHelper.GetClassTypeGuid(className);
        }
        #endregion
    }
    #endregion

    #region ExtRightHelper
    /// <summary>
    /// Two-way map between extended-right names and their GUIDs, filled once by the static
    /// constructor before the class is first used.
    /// </summary>
    internal static class ExtRightHelper
    {
        #region CTor
        /// <summary>
        /// Each Add uses a constant from ExtendedRight as its key; adding a name twice would make
        /// Add throw, so the type initializer would fail and the class would be unusable.
        /// </summary>
        static ExtRightHelper()
        {
            g_nameGuid = new Dictionary<string, System.Guid>();
            string rightName = string.Empty;
            System.Guid rightGuid = System.Guid.Empty;
            rightName = ExtendedRight.CHANGE_PASSWORD;
            rightGuid = new System.Guid("ab721a53-1e2f-11d0-9819-00aa0040529b");
            g_nameGuid.Add(rightName, rightGuid);
            rightName = ExtendedRight.RESET_PASSWORD;
            rightGuid = new System.Guid("00299570-246d-11d0-a768-00aa006e0529");
            g_nameGuid.Add(rightName, rightGuid);
            rightName = ExtendedRight.SEND_AS;
            rightGuid = new System.Guid("ab721a54-1e2f-11d0-9819-00aa0040529b");
            g_nameGuid.Add(rightName, rightGuid);
            rightName = ExtendedRight.RECEIVE_AS;
            rightGuid = new System.Guid("ab721a56-1e2f-11d0-9819-00aa0040529b");
            g_nameGuid.Add(rightName, rightGuid);
        }
        #endregion

        #region Internal & Private static methods
        /// <summary>
        /// Conditional("DEBUG") removes every call to this method from builds compiled without
        /// DEBUG, so the check and its exception happen only in debug builds.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        internal static void ValidateRightName(string extendedRight)
        {
            if (!g_nameGuid.ContainsKey(extendedRight))
            {
                throw new System.ApplicationException(string.Format("AD schema: Unrecognized extended right '{0}'.", extendedRight));
            }
        }
        #endregion

        #region Internal static methods
        /// <summary>
        /// Returns Guid.Empty when the name is not registered, rather than throwing as the indexer
        /// alone would.
        /// </summary>
        internal static System.Guid GetRightGuid(string extendedRight)
        {
            if (!g_nameGuid.ContainsKey(extendedRight))
            {
                return System.Guid.Empty;
            }
            return g_nameGuid[extendedRight];
        }

        /// <summary>
        /// Reverse lookup by linear scan over the keys. It returns the first name whose GUID
        /// matches, or string.Empty when none does; the registered GUIDs are distinct, so at most
        /// one name can match.
        /// </summary>
        internal static string GetRightName(System.Guid rightGuid)
        {
            string extendedRight = string.Empty;
            foreach (string rightName in g_nameGuid.Keys)
            {
                if(g_nameGuid[rightName] == rightGuid)
                {
                    extendedRight = rightName;
                    break;
                }
            }
            return extendedRight;
        }
        #endregion

        #region private static member
        /// <summary>
        /// Written only by the static constructor; readonly fixes the reference, though the
        /// dictionary's contents are not frozen.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Guid> g_nameGuid;
        #endregion
    }
    #endregion
    #region AdClassHelper
    /// <summary>
    /// Same shape as ExtRightHelper, mapping class names to schema GUIDs, with an extra entry for
    /// the UNKNOWN name.
    /// </summary>
    internal static class AdClassHelper
    {
        #region CTor
        /// <summary>
        /// Registers UNKNOWN first, paired with Guid.Empty, and then the other classes.
        /// </summary>
        static AdClassHelper()
        {
            g_nameGuid = new Dictionary<string,Guid>();
            string className = string.Empty;
            System.Guid adGuid = System.Guid.Empty;
            className = ClassName.UNKNOWN;
            adGuid = System.Guid.Empty;
            g_nameGuid.Add(className, adGuid);
            className = ClassName.TOP;
            adGuid = new System.Guid("bf967ab7-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.SCHEMA_CLASS;
            adGuid = new System.Guid("bf967a83-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.CROSS_REF;
            adGuid = new System.Guid("bf967a8d-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.TRSUTED_DOMAIN;
            adGuid = new System.Guid("bf967ab8-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.NTDSDA;
            adGuid = new System.Guid("f0f8ffab-1191-11d0-a060-00aa006c33ed");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.DOMAIN_DNS;
            adGuid = new System.Guid("19195a5b-6da0-11d0-afd3-00c04fd930c9");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.CONTAINER;
            adGuid = new System.Guid("bf967a8b-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.COMPUTER;
            adGuid = new System.Guid("bf967a86-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.USER;
            adGuid = new System.Guid("bf967aba-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.GROUP;
            adGuid = new System.Guid("bf967a9c-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.SERVICE_CONNECTION_POINT;
            adGuid = new System.Guid("28630ec1-41d5-11d1-a9c1-0000f80367c1");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.CLASS_STORE;
            adGuid = new System.Guid("bf967a84-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.ORGANIZATIONAL_UNIT;
            adGuid = new System.Guid("bf967aa5-0de6-11d0-a285-00aa003049e2");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.MS_SFU30_DOMAIN_INFO;
            adGuid = new System.Guid("36297dce-656b-4423-ab65-dabb2770819e");
            g_nameGuid.Add(className, adGuid);
            // Registered under a literal name with no matching constant in ClassName, so callers
            // reach it only by passing this exact string.
            className = "msDS-AzAdminManager";
            adGuid = new System.Guid("cfee1051-5f28-4bae-a863-5d0cc18a8ed1");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.MSDS_AZ_OPERATION;
            adGuid = new System.Guid("860abe37-9a9b-4fa4-b3d2-b8ace5df9ec5");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.MSDS_AZ_TASK;
            adGuid = new System.Guid("1ed3a473-9b1b-418a-bfa0-3a37b95a5306");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.MSDS_AZ_ROLE;
            adGuid = new System.Guid("8213eac9-9d55-44dc-925c-e9a52b927644");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.MSDS_AZ_SCOPE;
            adGuid = new System.Guid("4feae054-ce55-47bb-860e-5b12063a51de");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.POSIX_ACCOUNT;
            adGuid = new System.Guid("ad44bb41-67d5-4d88-b575-7b20674e76d8");
            g_nameGuid.Add(className, adGuid);
            className = ClassName.POSIX_GROUP;
            adGuid = new System.Guid("2a9350b8-062c-4ed0-9903-dde10d06deba");
            g_nameGuid.Add(className, adGuid);
        }
        #endregion

        #region Internal & Private static methods
        /// <summary>
        /// Compiled out of non-DEBUG builds, like ExtRightHelper.ValidateRightName; it passes for
        /// any registered name, including UNKNOWN.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        internal static void ValidateClassName(string className)
        {
            if (!g_nameGuid.ContainsKey(className))
            {
                throw new System.ApplicationException(string.Format("AD schema: Unrecognized class '{0}'.", className));
            }
        }
        #endregion

        #region Internal static methods
        /// <summary>
        /// Example: GetClassTypeGuid("User") returns Guid.Empty because the match is case-sensitive
        /// and only "user" is registered.
        /// </summary>
        internal static System.Guid GetClassTypeGuid(string className)
        {
            if (!g_nameGuid.ContainsKey(className))
            {
                return System.Guid.Empty;
            }
            return g_nameGuid[className];
        }

        /// <summary>
        /// Linear reverse lookup like ExtRightHelper.GetRightName. An unregistered GUID yields
        /// string.Empty, the same value as ClassName.UNKNOWN, so the result cannot tell the two
        /// cases apart.
        /// </summary>
        internal static string GetClassName(System.Guid schemaIdGuid)
        {
            string className = string.Empty;
            foreach (string cn in g_nameGuid.Keys)
            {
                if(g_nameGuid[cn] == schemaIdGuid)
                {
                    className = cn;
                    break;
                }
            }
            return className;
        }
        #endregion

        #region private static member
        /// <summary>
        /// Filled once by the static constructor; every lookup in this class reads it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Guid> g_nameGuid;
        #endregion
    }
    #endregion
}
