/*
 * Reads the database schema version embedded as a text resource in an assembly. It also builds
 * T-SQL that reads or writes that version as an extended property on the assembly in the database.
 * GenerateWriteDatabaseVersionSql combines both: it takes the version from the resource and uses
 * the read query as the existence test that picks between update and add.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.Globalization;

namespace Zalmevik.DirectAudit.Common.SqlClr
{
    public class DatabaseVersion
    {
        /// <summary>
        /// Describes the one-column result of the read query; the constant's name, Version, becomes
        /// the query's column alias.
        /// </summary>
        [Table("DatabaseVersionGetResultset", true)]
        public enum DatabaseVersionGetResultset
        {
            [Column( SqlDbType.NVarChar, 255)]
            Version
        }

        public class ExtendedPropertyName
        {
            public const string DATABASE_VERSION = "DatabaseVersion";
        }

        // Returns the database version
        public static Version GetCurrentVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            // Ex) Zalmevik.DirectAudit.Assemblies.AuditCore.database.version.number
            return Get(assembly);
        }

        public static Version Get( Assembly assembly )
        {
            Version version = null;
            // Ex) Zalmevik.DirectAudit.Assemblies.AuditCore.database.version.number
            string versionResource = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", assembly.GetName().Name, "database.version.number");

            using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(versionResource)))
            {
                version = new Version(reader.ReadToEnd());  
            }

            return version;
        }

        // Return the sql statement that from fn_listextendedproperty to get database version from the extended properties in database.
        public static string GenerateGetDatabaseVersionSql(string assemblyName)
        {
            // Example: assemblyName AuditCore yields SELECT CAST(value AS varchar) AS Version FROM
            // fn_listextendedproperty('DatabaseVersion', 'ASSEMBLY', 'AuditCore', default,
            // default, default, default).
            return string.Format(CultureInfo.InvariantCulture, "SELECT CAST(value AS varchar) AS {2} FROM fn_listextendedproperty('{0}', 'ASSEMBLY', '{1}', default, default, default, default)",  ExtendedPropertyName.DATABASE_VERSION, assemblyName, DatabaseVersionGetResultset.Version.ToString());
        }

        // Return the sql statement that creates or updates the extended property value for database version in the database.
        public static string GenerateWriteDatabaseVersionSql(Assembly assembly, string assemblyName)
        {
            StringBuilder sb = new StringBuilder();

            string version = DatabaseVersion.Get(assembly).ToString();

            // update the extended property if it exists
            sb.AppendFormat("IF EXISTS({0})", DatabaseVersion.GenerateGetDatabaseVersionSql(assemblyName)).AppendLine();
            // The IF EXISTS test picks the update branch when the property already exists and the
            // add branch otherwise, so the script can run whether or not the version was written
            // before.
            sb.AppendLine("EXEC sp_updateextendedproperty");
            sb.AppendFormat("@name='{0}', ", ExtendedPropertyName.DATABASE_VERSION).AppendLine();
            sb.AppendFormat("@value='{0}', ", version).AppendLine();
            sb.AppendLine("@level0type = N'ASSEMBLY', ");
            sb.AppendFormat("@level0name=N'{0}'", assemblyName);

            sb.AppendLine("ELSE");
            sb.AppendLine("EXEC sp_addextendedproperty");
            sb.AppendFormat("@name='{0}', ", ExtendedPropertyName.DATABASE_VERSION).AppendLine();
            sb.AppendFormat("@value='{0}', ", version).AppendLine();
            sb.AppendLine("@level0type = N'ASSEMBLY', ");
            sb.AppendFormat("@level0name=N'{0}'", assemblyName);
            
            return sb.ToString();
        }
    }
}
