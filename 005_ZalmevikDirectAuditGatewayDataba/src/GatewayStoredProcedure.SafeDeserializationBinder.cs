using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
    /// <summary>
    /// Base class for stored procedure implementations
    /// </summary>
    /// <typeparam name="T">Implementing class</typeparam>
    /// <typeparam name="TInput">Stored procedure input</typeparam>
    /// <typeparam name="TOutput">Stored procedure output</typeparam>
    /// <typeparam name="TVariables">Stored procedure variables</typeparam>
    public partial class GatewayStoredProcedure<T, TInput, TOutput, TVariables>
    {
        #region SafeDeserializationBinder
        ///<summary>
        /// A deserialization class that filters out all but permitted classes
        ///</summary>
        internal class SafeDeserializationBinder : SerializationBinder
        {
            ///<summary>
            /// Create an instance of a deserialization filter
            ///</summary>
            public SafeDeserializationBinder()
                : this(null, false)
            {
            }
            
            ///<summary>
            /// Create an instance of a deserialization filter
            ///</summary>
            ///<param name="permittedClassNames">Class names that will be deserializeable</param>
            ///<param name="ignoreVersion">If true, types are resolved by name only, ignoring the serialized assembly version</param>
            public SafeDeserializationBinder(IEnumerable<string> permittedClassNames, bool ignoreVersion)
            {
                m_permittedClassNames = permittedClassNames;
                m_ignoreVersion = ignoreVersion;
            }
            
            /// <summary>
            /// Filter deserialized classes
            /// </summary>
            /// <param name="assemblyName">Name of class bundle that represented object came from</param>
            /// <param name="typeName">Name of class being considered for deserialization</param>
            /// <returns>Class that will be deserialized</returns>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (!IsPermitted(typeName))
                {
                    // The check runs before any type is loaded, so types outside the list are
                    // never resolved.
                    throw new SerializationException(string.Format("{0} is not a permitted class for deserialization", typeName));
                }
                Type typeToDeserialize;
                if (m_ignoreVersion)
                {
                    // Type.GetType with a bare type name only searches the calling assembly and
                    // mscorlib. Types from other assemblies resolve to null in this mode.
                    typeToDeserialize = Type.GetType(typeName);
                }
                else
                {
                    // This loads the exact assembly named in the stream, version included.
                    typeToDeserialize = Assembly.Load(assemblyName).GetType(typeName);
                }

                return typeToDeserialize;
            }

            private bool IsPermitted(string typeName)
            {
                // Can't deserialize anything if there's no permissions list
                if (m_permittedClassNames == null)
                {
                    return false;
                }

                // Match the types of objects being deserialized against a permission list
                foreach (var permittedClass in m_permittedClassNames)
                {
                    // Exact, case-sensitive match on the full type name. The assembly name is not
                    // checked here.
                    if (typeName == permittedClass)
                    {
                        return true;
                    }
                }

                return false;
            }

            private readonly IEnumerable<string> m_permittedClassNames;
            private readonly bool m_ignoreVersion;
        }
        #endregion
    }
}
