/*
 * Describes directory attributes by an enum type, a string name and a computed flag, and provides
 * a fixed set of them through the nested HardcodedSchemaAttribute. On the first call to either Get
 * overload, the table property finds g_bound unset and runs Bind. Under a lock, Bind fills a
 * name-keyed and a type-keyed dictionary with the same 23 instances. Later calls read the filled
 * dictionaries without locking. Because the dictionaries share each instance, a lookup by "cn" and
 * one by AttributeType.CommonName return the same object. An unknown name or type makes the
 * dictionary indexer throw KeyNotFoundException.
 */
using System;
using System.Collections.Generic;

using Zalmevik.SolraFen.Util.Properties;


namespace Zalmevik.SolraFen.Util.DirectoryServices
{
    /// <summary>
    /// Abstract base: outside code sees only these members, while the hardcoded instances come from
    /// the nested class's static Get methods.
    /// </summary>
    public abstract class SchemaAttribute
    {
        /// <summary>
        /// Each member listed here has exactly one entry in Bind, so Get(AttributeType) finds every
        /// one of them. A new member needs its own entry there, or lookups for it throw
        /// KeyNotFoundException.
        /// </summary>
        public enum AttributeType
        {
            Rdn,
            CanonicalName,
            CommonName,
            DistinguishedName,
            ObjectCategory,
            ObjectClass,
            SystemFlags,
            AllowedAttributes,
            AllowedAttributesEffective,
            DnsHostName,
            DsServiceName,
            RootDomainNamingContext,
            ConfigurationNamingContext,
            SchemaNamingContext,
            NamingContexts,
            ForestFunctionality,
            IsGlobalCatalogReady,
            DnsRoot,
            NcName,
            Options,
            ServerReference,
            TrustAttributes,
            TrustPartner,
        }


        /// <summary>
        /// Identifies the attribute independently of spelling; the hardcoded subclass uses this
        /// value as the key of its type table.
        /// </summary>
        public abstract AttributeType SchemaAttributeType
        {
            get;
        }


        /// <summary>
        /// The name used for lookups by name; in the hardcoded subclass it is the key of the name
        /// table and is compared case-sensitively.
        /// </summary>
        public abstract string Name
        {
            get;
        }


        public abstract bool IsSingleValued
        {
            get;
        }


        public abstract bool IsValid(object value);


        /// <summary>
        /// Among the hardcoded entries, only AllowedAttributes and AllowedAttributesEffective set
        /// this flag; all others keep the default false.
        /// </summary>
        internal abstract bool IsComputedValue
        {
            get;
        }


        /// <summary>
        /// The constructor is private, so instances are created only inside Bind, and each one is
        /// held by both static tables. Because the class is internal, code outside the assembly
        /// reaches these attributes only as SchemaAttribute.
        /// </summary>
        internal class HardcodedSchemaAttribute : SchemaAttribute
        {
            /// <summary>
            /// Returns the enum value assigned in Bind, which does not change once the tables are
            /// built.
            /// </summary>
            public override AttributeType SchemaAttributeType
            {
                get
                {
                    return m_type;
                }
            }


            /// <summary>
            /// Returns the name assigned in Bind: for example "Name" for AttributeType.Rdn and "cn"
            /// for AttributeType.CommonName.
            /// </summary>
            public override string Name
            {
                get
                {
                    return m_name;
                }
            }


            public override bool IsSingleValued
            {
                get
                {
                    throw new NotImplementedException(Resources.ERROR_NOT_IMPLEMENTED_EXCEPTION);
                }
            }


            internal override bool IsComputedValue
            {
                get
                {
                    return m_isComputed;
                }
            }


            public override bool IsValid(object value)
            {
                throw new NotImplementedException(Resources.ERROR_NOT_IMPLEMENTED_EXCEPTION);
            }


            private HardcodedSchemaAttribute()
            { }


            /// <summary>
            /// Builds both lookup tables once. Either table property calls it while g_bound is
            /// still false, so several threads can arrive together. The lock lets only one thread
            /// build the tables, and the null check inside makes every later caller return without
            /// rebuilding.
            /// </summary>
            private static void Bind()
            {
                lock (g_lockObject)
                {
                    // Tests the tables rather than g_bound: a thread that waited on the lock while
                    // another thread finished building finds them non-null here and leaves them
                    // untouched.
                    if (m_schemaNameTable == null && m_schemaTypeTable == null)
                    {
                        // The dictionaries are stored in the static fields before they are filled.
                        // Readers outside the lock wait for g_bound, which is set only after the
                        // last entry is added.
                        m_schemaNameTable = new Dictionary<string, HardcodedSchemaAttribute>();
                        m_schemaTypeTable = new Dictionary<AttributeType, HardcodedSchemaAttribute>();

                        // Each block below creates one instance, sets its type, its name and,
                        // where needed, its computed flag, then adds it to both tables.
                        // Dictionary.Add throws ArgumentException on a repeated key, so every name
                        // and every type may appear only once.
                        HardcodedSchemaAttribute attribute;

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.Rdn;
                        attribute.m_name = "Name";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.CanonicalName;
                        attribute.m_name = "canonicalName";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.CommonName;
                        attribute.m_name = "cn";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.DistinguishedName;
                        attribute.m_name = "distinguishedName";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.ObjectCategory;
                        attribute.m_name = "objectCategory";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.ObjectClass;
                        attribute.m_name = "objectClass";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.SystemFlags;
                        attribute.m_name = "systemFlags";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.AllowedAttributes;
                        attribute.m_name = "allowedAttributes";
                        attribute.m_isComputed = true;
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.AllowedAttributesEffective;
                        attribute.m_name = "allowedAttributesEffective";
                        attribute.m_isComputed = true;
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.DnsHostName;
                        attribute.m_name = "dnsHostName";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.DsServiceName;
                        attribute.m_name = "dsServiceName";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.RootDomainNamingContext;
                        attribute.m_name = "rootDomainNamingContext";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.ConfigurationNamingContext;
                        attribute.m_name = "configurationNamingContext";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.SchemaNamingContext;
                        attribute.m_name = "schemaNamingContext";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.NamingContexts;
                        attribute.m_name = "namingContexts";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.ForestFunctionality;
                        attribute.m_name = "forestFunctionality";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.IsGlobalCatalogReady;
                        attribute.m_name = "isGlobalCatalogReady";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.DnsRoot;
                        attribute.m_name = "dnsRoot";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.NcName;
                        attribute.m_name = "ncName";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.Options;
                        attribute.m_name = "options";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.ServerReference;
                        attribute.m_name = "serverReference";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.TrustAttributes;
                        attribute.m_name = "trustAttributes";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);

                        attribute = new HardcodedSchemaAttribute();
                        attribute.m_type = AttributeType.TrustPartner;
                        attribute.m_name = "trustPartner";
                        m_schemaNameTable.Add(attribute.m_name, attribute);
                        m_schemaTypeTable.Add(attribute.m_type, attribute);
                        // Set last, and through a volatile field, so a thread that reads it as
                        // true also sees both tables with all 23 entries. Setting it earlier would
                        // let a reader skip Bind and see a partly filled table.
                        g_bound = true;
                    }
                }
            }


            /// <summary>
            /// Schema name table.  Keep in mind that it is possible to lookup any attribute schema type using any string.
            /// When reading schema is supported, you can still lookup without going through class and get a value only as
            /// string value.  This abstraction could be done with existing schema.  However, what is the point if the name
            /// does not conform?
            /// </summary>
            private static Dictionary<string, HardcodedSchemaAttribute> SchemaNameTable
            {
                // Fast path: once g_bound is true, no lock is taken. Before that, every caller
                // goes through Bind, which returns at once if another thread has already built the
                // tables.
                get
                {
                    if (!g_bound)
                    {
                        Bind();
                    }

                    return m_schemaNameTable;
                }
            }


            /// <summary>
            /// Schema type table.
            /// </summary>
            private static Dictionary<AttributeType, HardcodedSchemaAttribute> SchemaTypeTable
            {
                // Follows the same lazy pattern as SchemaNameTable. Both properties run the same
                // Bind, so the first use of either one fills both tables.
                get
                {
                    if (!g_bound)
                    {
                        Bind();
                    }

                    return m_schemaTypeTable;
                }
            }


            /// <summary>
            /// Gets schema attribute based on its string name.
            /// </summary>
            /// <param name="name">string name</param>
            /// <returns>schema object</returns>
            public static SchemaAttribute Get(string name)
            {
                // An exact, case-sensitive lookup using the default string comparer. Get("cn")
                // returns the CommonName entry, Get("CN") throws KeyNotFoundException, and a null
                // name throws ArgumentNullException.
                return SchemaNameTable[name];
            }


            /// <summary>
            /// Gets schema attribute based on its type
            /// </summary>
            /// <param name="attributeType">schema object</param>
            /// <returns>schema object</returns>
            public static SchemaAttribute Get(AttributeType attributeType)
            {
                // Succeeds for every declared AttributeType member; an integer cast to
                // AttributeType that matches no member throws KeyNotFoundException.
                return SchemaTypeTable[attributeType];
            }


            AttributeType m_type;
            string m_name;
            bool m_isComputed;
            /// <summary>
            /// Guards Bind so that only one thread builds this class's tables.
            /// </summary>
            private static object g_lockObject = new object();
            /// <summary>
            /// Written by Bind after the tables are filled, and read without a lock by both table
            /// properties. Being volatile keeps a reader that sees true from seeing incomplete
            /// table contents.
            /// </summary>
            private static volatile bool g_bound;
            /// <summary>
            /// Null until Bind runs, then shared by all callers for the rest of the process. The
            /// name table and the type table hold the same instances.
            /// </summary>
            private static Dictionary<string, HardcodedSchemaAttribute> m_schemaNameTable;
            private static Dictionary<AttributeType, HardcodedSchemaAttribute> m_schemaTypeTable;
        }
    }
}
