using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace Zalmevik.SolraFen.Util.AD
{
    /// <summary>
    /// Type of access right looking for.
    /// </summary>
    public partial class AccessRight
    {
        /// <summary>
        /// The four lists are parallel: index i across all of them forms one entry. Every builder
        /// adds to all four together, and ValidateArgument checks that their counts agree.
        /// </summary>
        private List<ActiveDirectoryRights> m_rights;
        private List<Guid> m_objectTypes;
        private List<Guid> m_inheritedObjectTypes;
        private List<QueryScope> m_scopes;

        /// <summary>
        /// Constructor
        /// </summary>
        private AccessRight()
        {
            m_rights = new List<ActiveDirectoryRights>();
            m_objectTypes = new List<Guid>();
            m_inheritedObjectTypes = new List<Guid>();
            m_scopes = new List<QueryScope>();
        }

        /// <summary>
        /// Access Right
        /// </summary>
        public ActiveDirectoryRights[] Rights { get { return m_rights.ToArray(); } }

        /// <summary>
        /// Object Types (Schema ID GUID)
        /// </summary>
        public Guid[] ObjectTypes { get { return m_objectTypes.ToArray(); } }

        /// <summary>
        /// Inherited Object Types (Schema ID GUID)
        /// </summary>
        public Guid[] InheritedObjectTypes { get { return m_inheritedObjectTypes.ToArray(); } }

        /// <summary>
        /// Scope
        /// </summary>
        public QueryScope[] Scopes { get { return m_scopes.ToArray(); } }

        #region Create Children
        /// <summary>
        /// Create Child for This object only
        /// </summary>
        /// <param name="childstring">Python string for child type</param>
        /// <returns></returns>
        public static AccessRight CreateChild(string childstring)
        {
            // Defaults: the apply-to class is an empty string and the scope is ThisObjectOnly.
            return CreateChild(childstring, string.Empty);
        }

        /// <summary>
        /// Create Child for This object only
        /// </summary>
        /// <param name="childstring">Python string for child type</param>
        /// <param name="scope">Query Scope</param>
        /// <returns></returns>
        public static AccessRight CreateChild(string childstring, QueryScope scope)
        {
            // The apply-to class defaults to an empty string.
            return CreateChild(childstring, string.Empty, scope);
        }

        /// <summary>
        /// Create Child for This object only
        /// </summary>
        /// <param name="childstring">Python string for child type</param>
        /// <param name="applyToClass">Python string for applying to the class</param>
        /// <returns></returns>
        public static AccessRight CreateChild(string childstring, string applyToClass)
        {
            // The scope defaults to ThisObjectOnly.
            return CreateChild(childstring, applyToClass, QueryScope.ThisObjectOnly);
        }

        /// <summary>
        /// Create Child
        /// </summary>
        /// <param name="childstring">Python string for child type</param>
        /// <param name="applyToClass">Python string for applying to the class</param>
        /// <param name="scope">Query Scope</param>
        /// <returns></returns>
        public static AccessRight CreateChild(string childstring, string applyToClass, QueryScope scope)
        {
            // Wraps the single values into one-element arrays so the array overload does the work.
            string[] childstrings     = new string[] { childstring };
            string[] applyToClasses   = new string[] { applyToClass };
            QueryScope[] scopes        = new QueryScope[] { scope };
            return CreateChild(childstrings, applyToClasses, scopes);
        }

        /// <summary>
        /// Create Child for Multiple, contains, forest queries
        /// </summary>
        /// <param name="childstrings">List of Child Python strings</param>
        /// <param name="applyToClasses">List of Apply to class Python strings</param>
        /// <param name="scopes">List of scopes</param>
        /// <returns></returns>
        public static AccessRight CreateChild(string[] childstrings, string[] applyToClasses, QueryScope[] scopes)
        {
            // All three arrays must have the same length, because element i of each becomes entry
            // i. Empty arrays give an empty instance.
            AccessRight result = new AccessRight();
            // A length mismatch throws ArgumentException before any name is resolved.
            if (childstrings.Length != applyToClasses.Length || childstrings.Length != scopes.Length)
                throw new ArgumentException("AccessQuery.CanCreateChild argument count mis-match.");
            for(int i=0; i<childstrings.Length; i++)
            {
                result.m_rights.Add(ActiveDirectoryRights.CreateChild);
                // The child class name becomes the object type, and the apply-to class name
                // becomes the inherited type.
                result.m_objectTypes.Add(ClassName.SchemaIdGuid(childstrings[i]));
                result.m_inheritedObjectTypes.Add(ClassName.SchemaIdGuid(applyToClasses[i]));
                result.m_scopes.Add(scopes[i]);
            }
            return result;
        }
        #endregion

        #region Delete Children
        /// <summary>
        /// Delete Child for This object only
        /// </summary>
        /// <param name="childstring">Python string for child type</param>
        /// <returns></returns>
        public static AccessRight DeleteChild(string childstring)
        {
            // Defaults: the apply-to class is an empty string and the scope is ThisObjectOnly.
            return DeleteChild(childstring, string.Empty);
        }

        /// <summary>
        /// Delete Child
        /// </summary>
        /// <param name="childstring">Python string for child type</param>
        /// <param name="applyToClass">Python string for applying to the class</param>
        /// <returns></returns>
        public static AccessRight DeleteChild(string childstring, string applyToClass)
        {
            // The scope defaults to ThisObjectOnly.
            return DeleteChild(childstring, applyToClass, QueryScope.ThisObjectOnly);
        }

        /// <summary>
        /// Delete Child for This object only
        /// </summary>
        /// <param name="childstring">Python string for child type</param>
        /// <param name="scope">Query Scope</param>
        /// <returns></returns>
        public static AccessRight DeleteChild(string childstring, QueryScope scope)
        {
            // The apply-to class defaults to an empty string.
            return DeleteChild(childstring, string.Empty, scope);
        }

        /// <summary>
        /// Delete Child for This object only
        /// </summary>
        /// <param name="childClassType">Python string for child type (Child Classes)</param>
        /// <param name="applyToClass">Python string for applying to the class</param>
        /// <param name="scope">Query Scope</param>
        /// <returns></returns>
        public static AccessRight DeleteChild(string childClassType, string applyToClass, QueryScope scope)
        {
            string[] childstrings = new string[] { childClassType };
            string[] applyToClasses = new string[] { applyToClass };
            QueryScope[] scopes = new QueryScope[] { scope };
            return DeleteChild(childstrings, applyToClasses, scopes);
        }

        /// <summary>
        /// Delete Children
        /// </summary>
        /// <param name="childstrings">List of Child Python strings</param>
        /// <param name="applyToClasses">List of Apply to class Python strings</param>
        /// <param name="scopes">List of query scopes</param>
        /// <returns></returns>
        public static AccessRight DeleteChild(string[] childstrings, string[] applyToClasses, QueryScope[] scopes)
        {
            // Same contract as CreateChild, but each entry gets the DeleteChild right.
            AccessRight result = new AccessRight();
            if (childstrings.Length != applyToClasses.Length || scopes.Length != childstrings.Length)
                throw new ArgumentException("AccessQuery.CanDeleteChild argument count mis-match.");
            for (int i = 0; i < childstrings.Length; i++)
            {
                result.m_rights.Add(ActiveDirectoryRights.DeleteChild);
                result.m_objectTypes.Add(ClassName.SchemaIdGuid(childstrings[i]));
                result.m_inheritedObjectTypes.Add(ClassName.SchemaIdGuid(applyToClasses[i]));
                result.m_scopes.Add(scopes[i]);
            }
            return result;
        }
        #endregion Delete Children

        #region PropertySets
        /// <summary>
        /// Create Read Property Set
        /// </summary>
        /// <param name="propertySet">Property Set</param>
        /// <returns></returns>
        public static AccessRight ReadPropertySet( PropertySet.PropertySetType propertySet )
        {
            // Defaults: the apply-to class is an empty string and the scope is ThisObjectOnly.
            return ReadPropertySet( propertySet, string.Empty );
        }

        /// <summary>
        /// Create Read Property Set
        /// </summary>
        /// <param name="propertySet">Property Set</param>
        /// <param name="scope">Query Scope</param>
        /// <returns></returns>
        public static AccessRight ReadPropertySet(PropertySet.PropertySetType propertySet, QueryScope scope)
        {
            return ReadPropertySet(propertySet, string.Empty, scope);
        }

        /// <summary>
        /// Create Read Property Set
        /// </summary>
        /// <param name="propertySets">List of Property Set</param>
        /// <param name="applyToClass">Python string for applying to the class</param>
        /// <returns></returns>
        public static AccessRight ReadPropertySetOf(string applyToClass, params PropertySet.PropertySetType[] propertySets)
        {
            // The "Of" form applies one class to every set and always uses QueryScope.All, unlike
            // the single-item overloads, which default to ThisObjectOnly.
            string[] applyToClasses = new string[propertySets.Length];
            QueryScope[] scopes = new QueryScope[propertySets.Length];
            for (int i = 0; i < propertySets.Length; i++)
            {
                applyToClasses[i] = applyToClass;
                scopes[i] = QueryScope.All;
            }
            return ReadPropertySet(propertySets, applyToClasses, scopes);
        }

        /// <summary>
        /// Create Read Property Set
        /// </summary>
        /// <param name="propertySet">Property Set</param>
        /// <param name="applyToClass">Python string for applying to the class</param>
        /// <returns></returns>
        public static AccessRight ReadPropertySet(PropertySet.PropertySetType propertySet, string applyToClass)
        {
            // The scope defaults to ThisObjectOnly.
            return ReadPropertySet(propertySet, applyToClass, QueryScope.ThisObjectOnly);
        }

        /// <summary>
        /// Create Read Property Set
        /// </summary>
        /// <param name="propertySet">Property Set</param>
        /// <param name="applyToClass">Python string for applying to the class</param>
        /// <param name="scope">Query Scope</param>
        /// <returns></returns>
        public static AccessRight ReadPropertySet(PropertySet.PropertySetType propertySet, string applyToClass, QueryScope scope)
        {
            PropertySet.PropertySetType[] propertySets = new PropertySet.PropertySetType[]{propertySet};
            string[] applyToClasses = new string[] { applyToClass };
            QueryScope[] scopes = new QueryScope[] { scope };
            return ReadPropertySet(propertySets, applyToClasses, scopes);
        }

        /// <summary>
        /// Create Read Property Set
        /// </summary>
        /// <param name="propertySets">List of Property Set</param>
        /// <param name="applyToClasses">List of Python string for applying to the class</param>
        /// <param name="scopes">List of scopes</param>
        /// <returns></returns>
        public static AccessRight ReadPropertySet(PropertySet.PropertySetType[] propertySets, string[] applyToClasses, QueryScope[] scopes)
        {
            // The object type of each entry is the property set's GUID, not its member properties.
            // ExpandPropertySet breaks a set into its members.
            AccessRight result = new AccessRight();
            if (propertySets.Length != applyToClasses.Length || propertySets.Length != scopes.Length)
                throw new ArgumentException("AccessQuery.CanReadProperty argument count mis-match.");
            for (int i = 0; i < propertySets.Length; i++)
            {
                result.m_rights.Add(ActiveDirectoryRights.ReadProperty);
                result.m_objectTypes.Add(PropertySet.Get(propertySets[i]).SchemaIdGuid);
                result.m_inheritedObjectTypes.Add(ClassName.SchemaIdGuid(applyToClasses[i]));
                result.m_scopes.Add(scopes[i]);
            }
            return result;
        }

        /// <summary>
        /// Create Write Property Set
        /// </summary>
        /// <param name="propertySet">Property Set</param>
        /// <returns></returns>
        public static AccessRight WritePropertySet( PropertySet.PropertySetType propertySet )
        {
            // Defaults: the apply-to class is an empty string and the scope is ThisObjectOnly.
            return WritePropertySet(propertySet, string.Empty);
        }

        /// <summary>
        /// Create Write Property Set
        /// </summary>
        /// <param name="propertySet">Property Set</param>
        /// <param name="scope">Query Scope</param>
        /// <returns></returns>
        public static AccessRight WritePropertySet(PropertySet.PropertySetType propertySet, QueryScope scope)
        {
            return WritePropertySet(propertySet, string.Empty, scope);
        }
        
        /// <summary>
        /// Create Write Property Set
        /// </summary>
        /// <param name="propertySets">Property Sets </param>
        /// <param name="applyToClass">Python string for applying to the class</param>
        /// <returns></returns>
        public static AccessRight WritePropertySetOf(string applyToClass, params PropertySet.PropertySetType[] propertySets)
        {
            // Every set shares the one apply-to class and uses QueryScope.All.
            string[] applyToClasses = new string[propertySets.Length];
            QueryScope[] scopes    = new QueryScope[propertySets.Length];
            for(int i=0; i<propertySets.Length; i++)
            {
                applyToClasses[i]   = applyToClass;
                scopes[i]           = QueryScope.All;
            }
            return WritePropertySet(propertySets, applyToClasses, scopes);
        }
        
        /// <summary>
        /// Create Write Property Set
        /// </summary>
        /// <param name="propertySet">Property Set</param>
        /// <param name="applyToClass">Python string for applying to the class</param>
        /// <returns></returns>
        public static AccessRight WritePropertySet(PropertySet.PropertySetType propertySet, string applyToClass)
        {
            // The scope defaults to ThisObjectOnly.
            return WritePropertySet(propertySet, applyToClass, QueryScope.ThisObjectOnly);
        }

        /// <summary>
        /// Create Write Property Set
        /// </summary>
        /// <param name="propertySet">Property Set</param>
        /// <param name="applyToClass">Python string for applying to the class</param>
        /// <param name="scope">Query Scope</param>
        /// <returns></returns>
        public static AccessRight WritePropertySet(PropertySet.PropertySetType propertySet, string applyToClass, QueryScope scope)
        {
            PropertySet.PropertySetType[] propertySets = new PropertySet.PropertySetType[]{propertySet};
            string[] applyToClasses = new string[] { applyToClass };
            QueryScope[] scopes = new QueryScope[] { scope };
            return WritePropertySet(propertySets, applyToClasses, scopes);
        }

        /// <summary>
        /// Create Write Property Set
        /// </summary>
        /// <param name="propertySets">List of Property Set</param>
        /// <param name="applyToClasses">List of Python string for applying to the class</param>
        /// <param name="scopes">List of scopes</param>
        /// <returns></returns>
        public static AccessRight WritePropertySet(PropertySet.PropertySetType[] propertySets, string[] applyToClasses, QueryScope[] scopes)
        {
            // Same contract as ReadPropertySet, but each entry gets the WriteProperty right.
            AccessRight result = new AccessRight();
            if(propertySets.Length != applyToClasses.Length || propertySets.Length != scopes.Length)
                throw new ArgumentException("AccessQuery.CanReadProperty argument count mis-match.");
            for(int i=0; i<propertySets.Length; i++)
            {
                result.m_rights.Add(ActiveDirectoryRights.WriteProperty);
                result.m_objectTypes.Add( PropertySet.Get(propertySets[i]).SchemaIdGuid);
                result.m_inheritedObjectTypes.Add(ClassName.SchemaIdGuid(applyToClasses[i]));
                result.m_scopes.Add(scopes[i]);
            }
            return result;
        }
        #endregion PropertySets

        #region Properties

        /// <summary>
        /// Create Read Property
        /// </summary>
        /// <param name="property">Python property</param>
        /// <returns></returns>
        public static AccessRight ReadProperty( string property )
        {
            // Defaults: the apply-to class is an empty string and the scope is ThisObjectOnly.
            return ReadProperty( property, string.Empty );
        }

        /// <summary>
        /// Create Read Property
        /// </summary>
        /// <param name="property">Python property</param>
        /// <param name="scope">Query Scope</param>
        /// <returns></returns>
        public static AccessRight ReadProperty( string property, QueryScope scope )
        {
            return ReadProperty( property, string.Empty, scope );
        }

        /// <summary>
        /// Create Read Property
        /// 
        /// You can add your new entry here, you just need specify the property is applying to.
        /// 
        /// ex: AccessRight.ReadPropertyOf( ClassName.Computer, PropertyName.Name, PropertyName.Description, ... )
        /// </summary>
        /// <param name="applyToClass">Python string class name</param>
        /// <param name="properties">List of Python string property</param>
        /// <returns></returns>
        public static AccessRight ReadPropertyOf(string applyToClass, params string[] properties )
        {
            // The "Of" form applies one class to every property and uses QueryScope.All for each
            // entry.
            string[] applyToClasses    = new string[properties.Length];
            QueryScope[] scopes         = new QueryScope[properties.Length];
            for(int i=0; i<properties.Length; i++)
            {
                applyToClasses[i] = applyToClass;
                scopes[i]           = QueryScope.All;
            }
            return ReadProperty(properties, applyToClasses, scopes);
        }

        /// <summary>
        /// Create Read Property
        /// </summary>
        /// <param name="property">Python string for property</param>
        /// <param name="applyToClass">Python string for applying to the class</param>
        /// <returns></returns>
        public static AccessRight ReadProperty(string property, string applyToClass )
        {
            // The scope defaults to ThisObjectOnly.
            return ReadProperty(property, applyToClass, QueryScope.ThisObjectOnly);
        }


        /// <summary>
        /// Create Read Property
        /// </summary>
        /// <param name="property">Python strings for property</param>
        /// <param name="applyToClass">Python strings for applying to the class</param>
        /// <param name="scope">Query Scope</param>
        /// <returns></returns>
        public static AccessRight ReadProperty(string property, string applyToClass, QueryScope scope)
        {
            string[] properties = new string[] { property };
            string[] applyToClasses = new string[] { applyToClass };
            QueryScope[] scopes = new QueryScope[] { scope };
            return ReadProperty(properties, applyToClasses, scopes);
        }


        /// <summary>
        /// Create Read Property
        /// </summary>
        /// <param name="properties">List of Python strings for property</param>
        /// <param name="applyToClasses">List of Python strings for applying to the class</param>
        /// <param name="scopes">List of queryscopes</param>
        /// <returns></returns>
        public static AccessRight ReadProperty(string[] properties, string[] applyToClasses, QueryScope[] scopes)
        {
            // Each property name resolves to its schema GUID for the object type. The arrays must
            // have the same length.
            AccessRight result = new AccessRight();
            if (properties.Length != applyToClasses.Length || properties.Length != scopes.Length)
                throw new ArgumentException("AccessQuery.CanReadProperty argument count mis-match.");
            for (int i = 0; i < properties.Length; i++)
            {
                result.m_rights.Add(ActiveDirectoryRights.ReadProperty);
                result.m_objectTypes.Add(PropertyName.SchemaIdGuid(properties[i]));
                result.m_inheritedObjectTypes.Add(ClassName.SchemaIdGuid(applyToClasses[i]));
                result.m_scopes.Add(scopes[i]);
            }
            return result;
        }

        /// <summary>
        /// Create Write Property
        /// </summary>
        /// <param name="property">Python string for property</param>
        /// <returns></returns>
        public static AccessRight WriteProperty( string property )
        {
            // Defaults: the apply-to class is an empty string and the scope is ThisObjectOnly.
            return WriteProperty( property, string.Empty );
        }

        /// <summary>
        /// Create Write Property
        /// </summary>
        /// <param name="property">Python string for property</param>
        /// <param name="scope">Query Scope</param>
        /// <returns></returns>
        public static AccessRight WriteProperty(string property, QueryScope scope)
        {
            return WriteProperty(property, string.Empty, scope);
        }

        /// <summary>
        /// Create Write Property
        /// 
        /// You can add your new entry here, you just need specify the property is applying to.
        /// 
        /// ex: AccessRight.WritePropertyOf( ClassName.Computer, PropertyName.Name, PropertyName.Description, ... )
        /// </summary>
        /// <param name="applyToClass">Python string class name</param>
        /// <param name="properties">List of Python string property</param>
        /// <returns></returns>
        public static AccessRight WritePropertyOf(string applyToClass, params string[] properties )
        {
            // Every property shares the one apply-to class and uses QueryScope.All.
            string[] applyToClasses    = new string[properties.Length];
            QueryScope[] scopes         = new QueryScope[properties.Length];
            for(int i=0; i<properties.Length; i++)
            {
                applyToClasses[i] = applyToClass;
                scopes[i]           = QueryScope.All;
            }
            return WriteProperty(properties, applyToClasses, scopes);
        }

        /// <summary>
        /// Create Write Property
        /// </summary>
        /// <param name="property">Python string for property</param>
        /// <param name="applyToClass">Python string for applying to the class</param>
        /// <returns></returns>
        public static AccessRight WriteProperty(string property, string applyToClass )
        {
            // The scope defaults to ThisObjectOnly.
            return WriteProperty(property, applyToClass, QueryScope.ThisObjectOnly);
        }


        /// <summary>
        /// Create Write Property
        /// </summary>
        /// <param name="property">Python string for property</param>
        /// <param name="applyToClass">Python string for applying to the class</param>
        /// <param name="scope">Query Scope</param>
        /// <returns></returns>
        public static AccessRight WriteProperty(string property, string applyToClass, QueryScope scope)
        {
            string[] properties = new string[] { property };
            string[] applyToClasses = new string[] { applyToClass };
            QueryScope[] scopes = new QueryScope[] { scope };
            return WriteProperty(properties, applyToClasses, scopes);
        }


        /// <summary>
        /// Create Write Property
        /// </summary>
        /// <param name="properties">List of Python strings for property</param>
        /// <param name="applyToClasses">List of Python strings for applying to the class</param>
        /// <param name="scopes">List of queryscopes</param>
        /// <returns></returns>
        public static AccessRight WriteProperty(string[] properties, string[] applyToClasses, QueryScope[] scopes)
        {
            // Same contract as ReadProperty, but each entry gets the WriteProperty right.
            AccessRight result = new AccessRight();
            if (properties.Length != applyToClasses.Length || properties.Length != scopes.Length)
                throw new ArgumentException("AccessQuery.CanWriteProperty argument count mis-match.");
            for (int i = 0; i < properties.Length; i++)
            {
                Guid objectType = PropertyName.SchemaIdGuid(properties[i]);
                Guid inheritedObjectType = ClassName.SchemaIdGuid(applyToClasses[i]);
                QueryScope scope = scopes[i];
                result.m_rights.Add(ActiveDirectoryRights.WriteProperty);
                result.m_objectTypes.Add(objectType);
                result.m_inheritedObjectTypes.Add(inheritedObjectType);
                result.m_scopes.Add(scope);
            }
            return result;
        }

        #region ValidateablMembers
        /// <summary>
        /// Create Validated Write Property
        /// </summary>
        /// <param name="propertyName">Python String of writable property name</param>
        /// <param name="scope">Query Scope</param>
        /// <returns></returns>
        public static AccessRight ValidatedWriteProperty(string propertyName, QueryScope scope)
        {
            // A validated write is expressed as the Self right on the property's schema GUID, with
            // no apply-to class.
            return DoCustomActionOnProperty(ActiveDirectoryRights.Self, propertyName, string.Empty, scope);
        }
        #endregion ValidateablMembers
        #endregion Properties

        /// <summary>
        /// Create Generic Read
        /// </summary>
        /// <param name="scope">Query Scope</param>
        /// <returns></returns>
        public static AccessRight GenericRead(QueryScope scope)
        {
            // Guid.Empty for both types gives one entry that is not limited to a specific object
            // type or inherited type.
            return Get(ActiveDirectoryRights.GenericRead, Guid.Empty, Guid.Empty, scope);
        }

        /// <summary>
        /// Create Custom Action
        /// </summary>
        /// <param name="rightName">Python string for Right</param>
        /// <param name="scope">Query Scope</param>
        /// <returns></returns>
        public static AccessRight ExtendedRightOn(string rightName, QueryScope scope)
        {
            // The object type is the extended right's GUID rather than a schema GUID. No inherited
            // type is set.
            return Get(ActiveDirectoryRights.ExtendedRight, ExtendedRight.RightGuid(rightName), Guid.Empty, scope);
        }

        /// <summary>
        /// Create Custom Action on Property 
        /// </summary>
        /// <param name="right">Active Directory Rights</param>
        /// <param name="propertyName">Python string for Property Name </param>
        /// <param name="applyToClass">Applying class</param>
        /// <param name="scope">Query Scope</param>
        /// <returns></returns>
        public static AccessRight DoCustomActionOnProperty(ActiveDirectoryRights right, string propertyName, string applyToClass, QueryScope scope)
        {
            // The property is resolved through PropertyName and the apply-to class through
            // ClassName.
            return Get(right, PropertyName.SchemaIdGuid(propertyName), ClassName.SchemaIdGuid(applyToClass), scope);
        }

        /// <summary>
        /// custom action on class type
        /// </summary>
        /// <param name="right">right</param>
        /// <param name="className">class</param>
        /// <param name="applyToClass">apply to class</param>
        /// <param name="scope">scope</param>
        /// <returns></returns>
        public static AccessRight DoCustomActionOnClass(ActiveDirectoryRights right, string className, string applyToClass, QueryScope scope)
        {
            // Both the target class and the apply-to class are resolved through ClassName.
            return Get(right, ClassName.SchemaIdGuid(className), ClassName.SchemaIdGuid(applyToClass), scope);
        }

        /// <summary>
        /// Get SolraFen Access Right object
        /// </summary>
        /// <param name="right">Active Directory Rights</param>
        /// <param name="objectType">object type</param>
        /// <param name="inheritedType">inherited object type</param>
        /// <param name="scope">query scope</param>
        /// <returns>solrafen object</returns>
        internal static AccessRight Get( ActiveDirectoryRights right, Guid objectType, Guid inheritedType, QueryScope scope )
        {
            // Collection initializers add to the lists created by the private constructor, so the
            // result holds exactly one entry.
            return new AccessRight()
            {
                m_rights                = { right },
                m_objectTypes           = { objectType },
                m_inheritedObjectTypes  = { inheritedType },
                m_scopes                = { scope }
            };
        }

        /// <summary>
        /// Get And
        /// </summary>
        /// <param name="rights">SolraFen rights array</param>
        /// <returns>solrafen object</returns>
        internal static AccessRight And(params AccessRight[] rights)
        {
            // Merges entries from all arguments into one set. Entries that share both the object
            // type and the inherited type are combined instead of duplicated.
            AccessRight result = new AccessRight();
            foreach (AccessRight right in rights)
            {
                // Throws ArgumentException if this argument's parallel lists have drifted out of
                // step. The loop below indexes all four by the same i.
                right.ValidateArgument();
                // Each Rights, ObjectTypes, InheritedObjectTypes and Scopes access builds a fresh
                // array copy of the list.
                for (int i = 0; i < right.Rights.Length; i++)
                {
                    ActiveDirectoryRights r = right.Rights[i];
                    Guid type = right.ObjectTypes[i];
                    Guid type2 = right.InheritedObjectTypes[i];
                    QueryScope scope = right.Scopes[i];

                    // Walk every existing entry with the same object type and inherited type. The
                    // first one that shares either the scope or the right absorbs this entry. If
                    // none does, a new entry is appended.
                    int index = result.FindIndexByObjectType(type, type2);
                    bool bAdd = true;
                    while (index >= 0)
                    {
                        // Same scope: OR the rights together. For example, ReadProperty and
                        // WriteProperty on one property with ThisObjectOnly become a single entry
                        // with ReadProperty | WriteProperty.
                        if (scope == result.m_scopes[index])
                        {
                            bAdd = false;
                            result.m_rights[index] |= r;
                            break;
                        }
                        else if (r == result.m_rights[index])
                        {
                            bAdd = false;
                            result.m_scopes[index] |= scope;
                            break;
                        }
                        index = result.FindIndexByObjectType(type, type2, index + 1);
                    }

                    if (bAdd)
                    {
                        result.m_rights.Add(r);
                        result.m_objectTypes.Add(type);
                        result.m_inheritedObjectTypes.Add(type2);
                        result.m_scopes.Add(scope);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Expand a property set into one entry per member property
        /// </summary>
        /// <param name="adRight"></param>
        /// <param name="objectType"></param>
        /// <param name="inheritedObjectType"></param>
        /// <param name="scope"></param>
        /// <returns></returns>
        internal static AccessRight ExpandPropertySet(ActiveDirectoryRights adRight, Guid objectType, Guid inheritedObjectType, QueryScope scope)
        {
            // Returns an empty instance, not null, when objectType is not a property set GUID.
            AccessRight result = new AccessRight();
            if (AccessQuery.IsGuidAPropertySet(objectType))
            {
                // Each member property becomes one entry. The right, inherited type and scope are
                // copied from the set, and the object type is the member's schema GUID. A set with
                // three members yields three entries.
                PropertySet ps = PropertySet.Get(objectType);
                string[] members = ps.Members;
                ActiveDirectoryRights[] rights = new ActiveDirectoryRights[members.Length];
                Guid[] objectTypes = new Guid[members.Length];
                Guid[] inheritedObjectTypes = new Guid[members.Length];
                QueryScope[] scopes = new QueryScope[members.Length];
                for (int i = 0; i < members.Length; i++)
                {
                    rights[i] = adRight;
                    objectTypes[i] = PropertyName.SchemaIdGuid(members[i]); ;
                    inheritedObjectTypes[i] = inheritedObjectType;
                    scopes[i] = scope;
                }
                result.m_rights.AddRange(rights);
                result.m_objectTypes.AddRange(objectTypes);
                result.m_inheritedObjectTypes.AddRange(inheritedObjectTypes);
                result.m_scopes.AddRange(scopes);
            }
            return result;
        }

        #region Additional for debuging
        /// <summary>
        /// Two instances are equal when they hold the same number of entries and every (right,
        /// object type, inherited type, scope) entry of each is found in the other. Entry order
        /// does not matter, so [A, B] equals [B, A]. A non-AccessRight argument falls back to
        /// reference equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool bResult = true;
            AccessRight right = obj as AccessRight;
            if (right != null)
            {
                // Throws if the other instance's parallel lists differ in length, because the loop
                // indexes all four of them by i.
                right.ValidateArgument();
                if (m_rights.Count != right.m_rights.Count)
                    bResult = false;
                else
                {

                    // First direction: every entry of the other instance must exist here.
                    for (int i = 0; i < right.m_rights.Count; i++)
                    {
                        ActiveDirectoryRights r = right.m_rights[i];
                        Guid type = right.m_objectTypes[i];
                        Guid type2 = right.m_inheritedObjectTypes[i];
                        QueryScope scope = right.m_scopes[i];

                        int index = this.Find(r, type, type2, scope);
                        if (index < 0)
                        {
                            bResult = false;
                            break;
                        }
                    }
                    // Second direction: every entry here must exist in the other instance.
                    // Together with the equal count check, this makes the comparison symmetric.
                    if (bResult)
                    {
                        for (int i = 0; i < this.m_rights.Count; i++)
                        {
                            ActiveDirectoryRights r = this.m_rights[i];
                            Guid type = this.m_objectTypes[i];
                            Guid type2 = this.m_inheritedObjectTypes[i];
                            QueryScope scope = this.m_scopes[i];

                            int index = right.Find(r, type, type2, scope);
                            if (index < 0)
                            {
                                bResult = false;
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                bResult = base.Equals(obj);
            }
            return bResult;
        }

        /// <summary>
        /// Sums per-entry hashes, so the result does not depend on entry order. This matches
        /// Equals, which also ignores order.
        /// </summary>
        public override int GetHashCode()
        {
            // The sum is kept in a long, and the final cast to int keeps only the low 32 bits.
            long hashCode = 0;
            if (this.Rights.Length <= int.MaxValue / 4)
            {
                foreach (Guid guid in this.ObjectTypes)
                    hashCode += guid.GetHashCode();
                foreach (Guid guid in this.InheritedObjectTypes)
                    hashCode += guid.GetHashCode();
                foreach (ActiveDirectoryRights rights in this.Rights)
                    hashCode += rights.GetHashCode();
                foreach (QueryScope scope in this.Scopes)
                    hashCode += scope.GetHashCode();
            }
            return (int)hashCode;
        }

        // Private
        private int FindIndexByObjectType(Guid objectType, Guid inheritedObjectType)
        {
            return FindIndexByObjectType(objectType, inheritedObjectType, 0);
        }
        private int Find(ActiveDirectoryRights right, Guid objectType, Guid inheritedObjectType, QueryScope scope)
        {
            return Find(right, objectType, inheritedObjectType, scope, 0);
        }
        /// <summary>
        /// Returns the index of the first entry at or after startIndex whose object type, inherited
        /// type, right and scope all match, or a negative value if there is none.
        /// </summary>
        private int Find(ActiveDirectoryRights right, Guid objectType, Guid inheritedObjectType, QueryScope scope, int startIndex)
        {
            int index = startIndex;
            while (index >= 0)
            {
                index = FindIndexByObjectType(objectType, inheritedObjectType, index);
                // Stop when no further entry has the same type pair, or when the entry also
                // matches the right and scope. Otherwise step past it and search again.
                if (index < 0 || (m_rights[index] == right && m_scopes[index] == scope))
                    break;
                index++;
            }
            return index;
        }

        /// <summary>
        /// Returns 1 if a matching entry exists and 0 otherwise. Only the first match is
        /// considered.
        /// </summary>
        private int CountOf(ActiveDirectoryRights right, Guid objectType, Guid inheritedObjectType, QueryScope scope)
        {
            if (Find(right, objectType, inheritedObjectType, scope) < 0)
                return 0;
            return 1;
        }
        /// <summary>
        /// Enforces the parallel-list rule: all four lists must have the same count.
        /// </summary>
        private void ValidateArgument()
        {
            if (m_rights.Count != m_objectTypes.Count)
                throw new ArgumentException("AccessRight argument are not matching");
            if (m_rights.Count != m_inheritedObjectTypes.Count)
                throw new ArgumentException("AccessRight argument are not matching");
            if (m_rights.Count != m_scopes.Count)
                throw new ArgumentException("AccessRight argument are not matching");
            if (m_objectTypes.Count != m_inheritedObjectTypes.Count)
                throw new ArgumentException("AccessRight argument are not matching");
        }
        #endregion Additional for debuging

    }   // AccessRight
}
