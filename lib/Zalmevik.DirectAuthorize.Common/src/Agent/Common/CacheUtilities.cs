using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// Reads and writes the agent's whole-file caches (zone hierarchy, local role assignments, connectors) with the binary formatter.
    /// </summary>
    public static class CacheUtilities
    {
        public static List<Zone> LoadZoneHierarchy(string path)
        {
            return Load<List<Zone>>(path);
        }

        public static void SaveZoneHierarchy(string path, List<Zone> zoneHierarchy)
        {
            Save(path, zoneHierarchy);
        }

        public static IEnumerable<RoleAssignmentList> LoadLocalRoleAssignments(string path)
        {
            return Load<List<RoleAssignmentList>>(path);
        }

        public static void SaveLocalRoleAssignments(string path, IEnumerable<RoleAssignmentList> roleAssignments)
        {
            Save(path, new List<RoleAssignmentList>(roleAssignments));
        }

        public static List<Connector> LoadConnectors(string path)
        {
            return Load<List<Connector>>(path);
        }

        public static void SaveConnectors(string path, List<Connector> connectors)
        {
            Save(path, connectors);
        }

        /// <summary>
        /// The cache file's value; the default (null) when there is no such file, or when it is
        /// empty (as Save writes null).
        /// </summary>
        private static T Load<T>(string path)
        {
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
                return default(T);
            using (var stream = File.OpenRead(path))
            {
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }

        private static void Save(string path, object value)
        {
            using (var stream = File.Create(path))
            {
                if (value != null)
                    new BinaryFormatter().Serialize(stream, value);
            }
        }
    }
}
