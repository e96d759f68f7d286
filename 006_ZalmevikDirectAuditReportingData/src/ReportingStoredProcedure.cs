using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.ReportingDatabase
{
    using Common.SqlClr;

    /// <summary>
    /// Base class of the reporting database's stored procedures: version check, owner check and
    /// the buffers clients send serialized.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1005:AvoidExcessiveParametersOnGenericTypes")]
    public class ReportingStoredProcedure<T, TInput, TOutput, TVariables>
        : StoredProcedure<T, TInput, TOutput, TVariables>
        where TInput : struct
        where TOutput : struct
        where TVariables : struct
    {
        /// <summary>
        /// Whether the caller owns the database or is a member of db_owner.
        /// </summary>
        protected static bool IsDatabaseOwner
        {
            get { return new AccessRight(SqlHelper.CONTEXT_CONNECTION).IsDatabaseOwner; }
        }

        /// <summary>
        /// Raises an error when the client's major version differs from the database's, or the
        /// client is newer. A null or empty client version skips the check.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static void CheckVersion(string clientVersion)
        {
            if (string.IsNullOrEmpty(clientVersion))
                return;

            Version client = new Version(clientVersion);
            Version database = DatabaseVersion.GetCurrentVersion();
            int compare = client.CompareTo(database);
            if (compare > 0 && client.Major > database.Major)
                RaiseError(ErrorState.IncompatibleMajorNewerClientVersion, string.Format("Client version '{0}' is major newer than the database version '{1}'", client, database));
            else if (compare > 0)
                RaiseError(ErrorState.IncompatibleMinorNewerClientVersion, string.Format("Client version '{0}' is minor newer than the database version '{1}'", client, database));
            else if (client.Major < database.Major)
                RaiseError(ErrorState.IncompatibleMajorOlderClientVersion, string.Format("Client version '{0}' is older than the database version '{1}'", client, database));
        }

        /// <summary>
        /// Reads an object a client serialized; a null buffer gives null. Only the named classes
        /// (besides strings, primitives and their arrays) may be in it.
        /// </summary>
        protected static object DeserializeBuffer(byte[] buffer, IEnumerable<string> permittedClasses)
        {
            if (buffer == null)
                return null;

            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Binder = new PermittedClassBinder(permittedClasses ?? new string[0]);
            using (MemoryStream stream = new MemoryStream(buffer))
            {
                return formatter.Deserialize(stream);
            }
        }

        /// <summary>
        /// Raises a severity 16 error whose state is the error code, on the caller's pipe; the
        /// message goes in as a parameter.
        /// </summary>
        static void RaiseError(ErrorState error, string message)
        {
            using (SqlCommand command = SqlHelper.CreateCommand(string.Format(" RAISERROR ( @msg , 16, {0} ) ", (byte)error)))
            {
                command.Parameters.AddWithValue("@msg", message);
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        /// <summary>
        /// Refuses every class whose full name is not in the list.
        /// </summary>
        sealed class PermittedClassBinder : SerializationBinder
        {
            readonly IEnumerable<string> m_permittedClasses;

            public PermittedClassBinder(IEnumerable<string> permittedClasses)
            {
                m_permittedClasses = permittedClasses;
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                if (!m_permittedClasses.Contains(typeName))
                    throw new SerializationException(string.Format("{0} is not a permitted class for deserialization", typeName));
                return Type.GetType(typeName + ", " + assemblyName);
            }
        }
    }
}
