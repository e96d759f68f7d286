using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;


namespace Zalmevik.SolraFen.Util.DirectoryServices
{
    /// <summary>
    /// Could be read-only.  That's fine.
    /// </summary>
    public abstract class SchemaClass
    {
        /// <summary>
        /// Well-known class names.
        /// </summary>
        public enum ClassType
        {
            /// <summary>
            /// Each member is mapped to exactly one class name in HardcodedSchemaClass.Bind; a
            /// member without an entry there makes Get(type) throw KeyNotFoundException.
            /// </summary>
            Top,
            SchemaClass,
            CrossRef,
            TrustedDomain,
            NtdsDsa,
        }


        /// <summary>
        /// Constructor.
        /// </summary>
        protected SchemaClass()
        { }


        /// <summary>
        /// Gets name of class.
        /// </summary>
        public virtual string Name
        {
            // The base members throw; HardcodedSchemaClass overrides Name, RdnAttribute and
            // SchemaClassType with values from its table.
            get
            {
                throw new NotImplementedException();
            }
        }


        /// <summary>
        /// Gets attribute(s) used as RDN.  Could have more than one, e.g. CN=Username+UID=username.
        /// </summary>
        public virtual SchemaAttribute.AttributeType RdnAttribute
        {
            get
            {
                throw new NotImplementedException();
            }
        }


        /// <summary>
        /// Gets a list of mandatory schema attributes associated with this class.
        /// </summary>
        public virtual ICollection<SchemaAttribute.AttributeType> MandatoryAttributes
        {
            get
            {
                throw new NotImplementedException();
            }
        }


        /// <summary>
        /// Gets list of optional attributes.
        /// </summary>
        public virtual ICollection<SchemaAttribute.AttributeType> OptionalAttributes
        {
            get
            {
                throw new NotImplementedException();
            }
        }


        /// <summary>
        /// Gets list of auxiliary classes.
        /// </summary>
        public virtual ICollection<ClassType> AuxiliaryClasses
        {
            get
            {
                throw new NotImplementedException();
            }
        }


        /// <summary>
        /// Gets known type of class.
        /// </summary>
        public virtual ClassType SchemaClassType
        {
            get
            {
                throw new NotImplementedException();
            }
        }


        /// <summary>
        /// A fixed table of five classes, built once per process on first lookup and shared by all
        /// callers.
        /// </summary>
        internal class HardcodedSchemaClass : SchemaClass
        {
            #region SchemaClass
            public override string Name
            {
                get
                {
                    return m_name;
                }
            }


            public override SchemaAttribute.AttributeType RdnAttribute
            {
                get
                {
                    return m_rdnAttribute;
                }
            }


            public override ICollection<SchemaAttribute.AttributeType> MandatoryAttributes
            {
                get
                {
                    return base.MandatoryAttributes;
                }
            }


            public override ICollection<SchemaAttribute.AttributeType> OptionalAttributes
            {
                get
                {
                    return base.OptionalAttributes;
                }
            }


            public override ICollection<ClassType> AuxiliaryClasses
            {
                get
                {
                    return base.AuxiliaryClasses;
                }
            }


            public override ClassType SchemaClassType
            {
                get
                {
                    return m_type;
                }
            }
            #endregion SchemaClass


            /// <summary>
            /// Private, so only Bind creates instances and each class type has exactly one object.
            /// </summary>
            private HardcodedSchemaClass()
            { }


            /// <summary>
            /// The lock makes concurrent first callers build the tables only once. Both tables are
            /// built together, so both must still be null to build.
            /// </summary>
            private static void Bind()
            {
                lock (g_lockObject)
                {
                    if (m_schemaTypeTable == null && m_schemaNameTable == null)
                    {
                        Dictionary<ClassType, HardcodedSchemaClass> typeTable = new Dictionary<ClassType, HardcodedSchemaClass>();
                        Dictionary<string, HardcodedSchemaClass> nameTable = new Dictionary<string, HardcodedSchemaClass>();

                        HardcodedSchemaClass schemaClass;

                        schemaClass = new HardcodedSchemaClass();
                        schemaClass.m_type = ClassType.Top;
                        schemaClass.m_name = "top";
                        // Every class in this table uses CommonName as its RDN attribute.
                        schemaClass.m_rdnAttribute = SchemaAttribute.AttributeType.CommonName;
                        // Dictionary.Add throws ArgumentException on a repeated name or type, so
                        // both must be unique across entries.
                        nameTable.Add(schemaClass.m_name, schemaClass);
                        typeTable.Add(schemaClass.m_type, schemaClass);

                        schemaClass = new HardcodedSchemaClass();
                        schemaClass.m_type = ClassType.SchemaClass;
                        schemaClass.m_name = "schemaClass";
                        schemaClass.m_rdnAttribute = SchemaAttribute.AttributeType.CommonName;
                        nameTable.Add(schemaClass.m_name, schemaClass);
                        typeTable.Add(schemaClass.m_type, schemaClass);

                        schemaClass = new HardcodedSchemaClass();
                        schemaClass.m_type = ClassType.CrossRef;
                        schemaClass.m_name = "crossRef";
                        schemaClass.m_rdnAttribute = SchemaAttribute.AttributeType.CommonName;
                        nameTable.Add(schemaClass.m_name, schemaClass);
                        typeTable.Add(schemaClass.m_type, schemaClass);

                        schemaClass = new HardcodedSchemaClass();
                        schemaClass.m_type = ClassType.TrustedDomain;
                        schemaClass.m_name = "trustedDomain";
                        schemaClass.m_rdnAttribute = SchemaAttribute.AttributeType.CommonName;
                        nameTable.Add(schemaClass.m_name, schemaClass);
                        typeTable.Add(schemaClass.m_type, schemaClass);

                        schemaClass = new HardcodedSchemaClass();
                        schemaClass.m_type = ClassType.NtdsDsa;
                        // Stored in lower case; with case-sensitive lookup, Get must be passed
                        // exactly "ntdsdsa".
                        schemaClass.m_name = "ntdsdsa";
                        schemaClass.m_rdnAttribute = SchemaAttribute.AttributeType.CommonName;
                        nameTable.Add(schemaClass.m_name, schemaClass);
                        typeTable.Add(schemaClass.m_type, schemaClass);

                        Volatile.Write(ref m_schemaNameTable, nameTable);
                        Volatile.Write(ref m_schemaTypeTable, typeTable);
                    }
                }
            }


            /// <summary>
            /// Schema name table.  Keep in mind that it is possible to lookup any class schema type using any string.
            /// When reading schema is supported, you can still lookup without going through class and get a value only as
            /// string value.  This abstraction could be done with existing schema.  However, what is the point if the name
            /// does not conform?
            /// </summary>
            private static Dictionary<string, HardcodedSchemaClass> SchemaNameTable
            {
                get
                {
                    if (m_schemaNameTable == null)
                    {
                        // The first read of either table triggers Bind, and later reads reuse the
                        // same dictionary.
                        Bind();
                    }

                    return m_schemaNameTable;
                }
            }


            /// <summary>
            /// Schema type table.
            /// </summary>
            private static Dictionary<ClassType, HardcodedSchemaClass> SchemaTypeTable
            {
                get
                {
                    if (m_schemaTypeTable == null)
                    {
                        Bind();
                    }

                    return m_schemaTypeTable;
                }
            }


            /// <summary>
            /// Gets schema class based on its string name.
            /// </summary>
            /// <param name="name">string name</param>
            /// <returns>schema object</returns>
            public static SchemaClass Get(string name)
            {
                // Ordinal, case-sensitive lookup; an unknown or differently cased name throws
                // KeyNotFoundException.
                return SchemaNameTable[name];
            }


            /// <summary>
            /// Gets schema class based on its type
            /// </summary>
            /// <param name="classType">schema object</param>
            /// <returns>schema object</returns>
            public static SchemaClass Get(ClassType classType)
            {
                // Every named ClassType member has an entry, so only a value cast from an
                // undefined number throws KeyNotFoundException.
                return SchemaTypeTable[classType];
            }


            string m_name;
            SchemaAttribute.AttributeType m_rdnAttribute;
            ClassType m_type;
            /// <summary>
            /// Guards table creation independently of the attribute table's lock.
            /// </summary>
            private static object g_lockObject = new object();
            private static Dictionary<string, HardcodedSchemaClass> m_schemaNameTable;
            private static Dictionary<ClassType, HardcodedSchemaClass> m_schemaTypeTable;
        }
    }
}
