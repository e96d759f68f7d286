/*
 * Holds shared definitions: constants for the clientVersion stored procedure parameter, database
 * version helpers, and the classes XmlSerializer maps audit trail event XML onto. DatabaseVersion
 * reads a version from an assembly's embedded resource. It turns that version into T-SQL that
 * reads, updates or adds the DatabaseVersion extended property on the assembly. The XML classes
 * form a tree: a message holds products, and each product holds event groups and categories. Each
 * category holds event IDs, and each event ID holds parameters, formats and group references.
 */
using System;
using System.Data;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Text;
using System.Security;
using System.Security.Principal;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Xml.Serialization;

namespace Zalmevik.DirectAudit.Common.SqlClr
{
    /// <summary>
    /// Describes the clientVersion parameter: its name, a null default, a size limit of 255, and a
    /// list of stored procedure names.
    /// </summary>
    public class ClientVersionParameter
    {
        public const string NAME = "clientVersion";
        public const object DEFAULT_VALUE = null;
        public const int MAX_SIZE = 255;

        /// <summary>
        /// Most procedures appear here in several spellings, such as with an AuditStore prefix or a
        /// V1 suffix, and each spelling must be listed separately.
        /// </summary>
        public static readonly string[] ExcludedStoredProcedures =
        {
            "DatabaseVersionGet", "AuditStoreDatabaseDatabaseVersionGet", "AuditStoreDatabaseDatabaseVersionGetV1",
            "DatabaseTypeGet", "AuditStoreDatabaseTypeGet", "AuditStoreDatabaseTypeGetV1",
            "IsV1DirectAuditDatabase", "IsV1DirectAuditDatabaseV1", "AuditStoreDatabaseIsV1DirectAuditDatabase", "AuditStoreDatabaseIsV1DirectAuditDatabaseV1", 
            "DatabaseGuidGet", "AuditStoreDatabaseGuidGet", "AuditStoreDatabaseGuidGetV1", 
            "DatabaseInstallationGet", "AuditStoreDatabaseInstallationGet", "AuditStoreDatabaseInstallationGetV1",
            "ExecuteAsServiceAccountGet", "AuditStoreExecuteAsServiceAccountGet", "AuditStoreExecuteAsServiceAccountGetV1"
            
        };
    }

    public class DatabaseVersion
    {
        public class ExtendedPropertyName
        {
            public const string DATABASE_VERSION = "DatabaseVersion";
        }

        /// <summary>
        /// Result set of the database version query
        /// </summary>
        [Table("DatabaseVersionGetResultset", true)]
        public enum DatabaseVersionGetResultset
        {
            /// <summary>
            /// Defines the single NVarChar(255) column; the member name Version also becomes the
            /// column alias in GenerateGetDatabaseVersionSql.
            /// </summary>
            [Column(SqlDbType.NVarChar, 255)]
            Version,
        }

        /// <summary>
        /// Returns the current version of the database.
        /// </summary>
        public static Version GetCurrentVersion()
        {
            // GetExecutingAssembly is the assembly holding this code, so the version comes from
            // its own embedded resource.
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            return Get(currentAssembly);
        }

        /// <summary>
        /// Retrieves a version of an assembly 
        /// </summary>
        /// <param name="assembly">Assembly to retrieve a version</param>
        /// <returns>version of the assembly.</returns>
        public static Version Get(Assembly assembly)
        {
            Version version = null;

            // We should use invariant culture as much as possible, all network protocol and persisted data should be
            // written using invariant culture.  If we want to use "current culture" to format version information,
            // we need to modify "equals" method as well.
            string resourceName = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", assembly.GetName().Name, "database.version.number");

            // Looks up a resource named "<simple assembly name>.database.version.number", e.g.
            // "Foo.database.version.number" for assembly Foo. If the resource is missing,
            // GetManifestResourceStream returns null and the StreamReader constructor throws
            // ArgumentNullException.
            using (StreamReader streamReader = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
            {
                version = new Version(streamReader.ReadToEnd());
            }

            return version;
        }

        /// <summary>
        /// Example: assemblyName Foo gives SELECT CAST(value AS varchar) AS Version FROM
        /// fn_listextendedproperty('DatabaseVersion', 'ASSEMBLY', 'Foo', default, ...), one row if
        /// the property exists.
        /// </summary>
        public static string GenerateGetDatabaseVersionSql(string assemblyName)
        {
            return string.Format(CultureInfo.InvariantCulture, "SELECT CAST(value AS varchar) AS {2} FROM fn_listextendedproperty('{0}', 'ASSEMBLY', '{1}', default, default, default, default)", ExtendedPropertyName.DATABASE_VERSION, assemblyName, DatabaseVersionGetResultset.Version);
        }
        /// <summary>
        /// SQLCMD-Mode script that updates database version in the database
        /// </summary>
        public static string GenerateWriteDatabaseVersionSql(Assembly assembly, string assemblyName)
        {
            // Builds IF EXISTS(query) followed by sp_updateextendedproperty, then ELSE
            // sp_addextendedproperty. Both branches use the same name, value and ASSEMBLY level0
            // target, so running the script either creates or overwrites the property.
            StringBuilder sqlStatement = new StringBuilder();
            // The version written comes from the given assembly's embedded resource, not from the
            // database.
            string version = Get(assembly).ToString();

            sqlStatement
                .AppendFormat("IF EXISTS({0})", GenerateGetDatabaseVersionSql(assemblyName))
                .AppendLine();

            sqlStatement
                .AppendLine("EXEC sp_updateextendedproperty");

            sqlStatement
                .AppendFormat("@name='{0}', ", ExtendedPropertyName.DATABASE_VERSION)
                .AppendLine();

            sqlStatement
                .AppendFormat("@value='{0}', ", version)
                .AppendLine();

            sqlStatement
                .AppendLine("@level0type = N'ASSEMBLY', ");

            sqlStatement
                .AppendFormat("@level0name=N'{0}'", assemblyName);

            sqlStatement
                .AppendLine("ELSE");

            sqlStatement
                .AppendLine("EXEC sp_addextendedproperty");

            sqlStatement
                .AppendFormat("@name='{0}', ", ExtendedPropertyName.DATABASE_VERSION)
                .AppendLine();

            sqlStatement
                .AppendFormat("@value='{0}', ", version)
                .AppendLine();

            sqlStatement
                .AppendLine("@level0type = N'ASSEMBLY', ");

            sqlStatement
                .AppendFormat("@level0name=N'{0}'", assemblyName);
            

            return sqlStatement.ToString();
        }
    }

    //this is the class for Xml data deserialized
    [Serializable]
    public class AuditTrailEventMessage
    {
        /// <summary>
        /// With XmlElement on an array, XmlSerializer reads each item as a repeated
        /// &lt;Products&gt; element directly under the message, with no wrapper element.
        /// </summary>
        [XmlElement("Products", typeof(Product[]))]
        public Product[] Products;
    }
    [Serializable]
    public class Product
    {
        /// <summary>
        /// Fields without attributes map to elements named after the field.
        /// </summary>
        public string Name;
        public string Vendor;
        public string Version;
        /// <summary>
        /// Uses the same flattened mapping, so each group is a sibling &lt;AuditEventGroups&gt;
        /// element inside its product.
        /// </summary>
        [XmlElement("AuditEventGroups", typeof(AuditEventGroup[]))]
        public AuditEventGroup[] AuditEventGroups;
        [XmlElement("Categories", typeof(Category[]))]
        public Category[] Categories;
    }
    [Serializable]
    public class Category
    {
        public string Name;
        [XmlElement("CategoryID")]
        public int CategoryID;
        [XmlElement("EventIDs", typeof(EventID[]))]
        public EventID[] EventIDs;

    }
    [Serializable]
    public class EventID
    {
        /// <summary>
        /// Id maps to an &lt;EventID&gt; element, so its XML name differs from the field name.
        /// </summary>
        [XmlElement("EventID")]
        public int Id;
        public short Level;
        public string EventName;
        public string Result;
        public bool HasRole;
        public string AuditType;
        [XmlElement("Parameters", typeof(Parameter[]))]
        public Parameter[] Parameters;
        [XmlElement("Formats", typeof(Format[]))]
        public Format[] Formats;
        [XmlElement("EventGroups", typeof(EventGroup[]))]
        public EventGroup[] EventGroups;
    }
    [Serializable]
    public class AuditEventGroup
    {
        public int ID;
        public string Name;
        public string Description;
        public int LocaleID;
    }
    [Serializable]
    public class EventGroup
    {
        public int ID;
        public bool Visible;
    }
    [Serializable]
    public class Parameter
    {
        /// <summary>
        /// Id maps to a &lt;Parameter&gt; element inside each &lt;Parameters&gt; element.
        /// </summary>
        [XmlElement("Parameter")]
        public short Id;
        public string Name;
        public short Type;
        public string Description;
    }
    [Serializable]
    public class Format
    {
        public int Locale;
        public string Message;
        public string Description;
    }
}
