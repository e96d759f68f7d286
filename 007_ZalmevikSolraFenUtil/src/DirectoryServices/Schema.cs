/*
 * Holds a read-only schema as two dictionaries: one maps SchemaClass.ClassType to class
 * descriptions and the other maps SchemaAttribute.AttributeType to attribute descriptions. The
 * constructor is private, so instances come only from CreateInstance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Generic = System.Collections.Generic;

namespace Zalmevik.SolraFen.Util.DirectoryServices
{
    /// <summary>
    /// Schema considered standalone.  This implements read-only schema.
    /// </summary>
    public class Schema
    {
        private Schema()
        { }


        /// <summary>
        /// Stores both dictionaries as given, without copying them or checking for null. Any later
        /// change the caller makes to either dictionary therefore shows through this object.
        /// </summary>
        internal static Schema CreateInstance(System.Collections.Generic.IDictionary<SchemaClass.ClassType, SchemaClass> classes, System.Collections.Generic.IDictionary<SchemaAttribute.AttributeType, SchemaAttribute> attributes)
        {
            Schema schema = new Schema();
            schema.m_classes = classes;
            schema.m_attributes = attributes;

            return schema;
        }


        /// <summary>
        /// All the classes in this schema.
        /// </summary>
        public System.Collections.Generic.IDictionary<SchemaClass.ClassType, SchemaClass> Classes
        {
            get
            {
                throw new NotImplementedException();
            }
        }


        /// <summary>
        /// All the attributes in this schema.
        /// </summary>
        public System.Collections.Generic.IDictionary<SchemaAttribute.AttributeType, SchemaAttribute> Attributes
        {
            get
            {
                throw new NotImplementedException();
            }
        }


        /// <summary>
        /// Set once in CreateInstance and never reassigned afterwards.
        /// </summary>
        System.Collections.Generic.IDictionary<SchemaClass.ClassType, SchemaClass> m_classes;
        System.Collections.Generic.IDictionary<SchemaAttribute.AttributeType, SchemaAttribute> m_attributes;
    }
}
