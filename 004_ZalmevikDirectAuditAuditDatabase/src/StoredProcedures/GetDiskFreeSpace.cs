using System;
using System.Diagnostics.CodeAnalysis;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    /// <summary>
    /// Reports the free bytes on the volume that holds the database file named by path, or -1 when
    /// the server is too old for the volume query.
    /// </summary>
    public class GetDiskFreeSpace : AuditDatabaseStoredProcedure<GetDiskFreeSpace, GetDiskFreeSpace.Input, GetDiskFreeSpace.Output, GetDiskFreeSpace.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        [Microsoft.SqlServer.Server.SqlFunction(Name = "GetDiskFreeSpace")]
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities")]
        public static void StoredProcedure(string clientVersion, string path, out long size)
        {
            // Zero stays the result when the volume found does not contain the given path.
            size = 0L;
            GetDiskFreeSpace.CheckVersion(clientVersion);
            using (SqlConnection conn = new SqlConnection("context connection=true"))
            {
                /* Query version */
                conn.Open();
                string verString;
                using (SqlCommand verCommand = conn.CreateCommand())
                {
                    verCommand.CommandType = CommandType.Text;
                    // The version check must run before sys.dm_os_volume_stats is queried, since
                    // the later steps depend on a newer server.
                    verCommand.CommandText = "SELECT SERVERPROPERTY('productversion')";
                    using (SqlDataReader verReader = verCommand.ExecuteReader())
                    {
                        verReader.Read();
                        verString = verReader.GetString(0);
                        // Versions are compared numerically, part by part.
                        if (new Version("10.50.2500.0").CompareTo(new Version(verString)) > 0)
                        {
                            // Minus one tells the caller the free space could not be measured, as
                            // distinct from zero free bytes.
                            size = -1;
                            return;
                        }
                    }
                }

                /* Routine below only works for DBMS version later than 10.50.2500 */

                /* Get the database id and file id based on file path. */
                int dbId;
                int fileId;
                using (SqlCommand command = conn.CreateCommand())
                {
                    command.CommandType = CommandType.Text;
                    command.CommandText = "SELECT database_id, file_id FROM sys.master_files AS f where physical_name = @path";
                    // A null path becomes DBNull, which matches no physical_name, so no row is
                    // read.
                    command.Parameters.AddWithValue("@path", (object)path ?? DBNull.Value);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // The result of Read is not checked; with no matching file the GetInt32
                        // calls that follow throw.
                        reader.Read();
                        dbId = reader.GetInt32(0);
                        fileId = reader.GetInt32(1);
                    }
                }

                // Dynamic management function dm_os_volume_stats can only take the first logical unit in one volume
                // (the one with smallest lun_id), returnning the drive letter in volume_mount_point. The drive letter
                // in returned result can be trusted because we have to find the path of database file first. And if
                // there is any more records found we are not sure the first one is wanted.
                using (SqlCommand command = conn.CreateCommand())
                {
                    command.CommandType = CommandType.Text;
                    // dbId and fileId are integers read from the catalog, so concatenating them
                    // adds no quoted text to the query.
                    command.CommandText = "SELECT DISTINCT volume_mount_point, available_bytes FROM sys.dm_os_volume_stats(" + dbId + "," + fileId + ")";

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        reader.Read();
                        string location = reader.GetString(0);
                        long freeSpace = reader.GetInt64(1);

                        // Is this drive the one we are looking for?
                        if (path.IndexOf(location, StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            // Only the first row is used, and it counts only when its mount point
                            // appears inside path, compared without regard to case.
                            size = freeSpace;
                        }
                    }
                }
            }
        }
        
        public struct Input
        {
            [InputMapping(0)]
            public string Path;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="path">path.</param>
            public Input(string path)
            {
                this.Path = path;
            }
        }

        public struct Output
        {
            [OutputMapping(1, SqlDbType.BigInt)]
            public long Size;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            Path,

            [Variable(Direction.Output)]
            Size,
        }
    }
}
