namespace Zalmevik.DirectAudit.GatewayDatabase
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Security.Principal;
    using System.Text;
    using Zalmevik.DirectAudit.Common.SqlClr;

    /// <summary>
    /// SqlScripts exposes the scripts needed for setting up the Gateway database.
    /// </summary>
    public class SqlScripts
    {
        /// <summary>
        /// Gets the script file to setup the SQL Server with all the settings
        /// needed for the audit trail database.
        /// </summary>
        /// <param name="database">The name of the intended database.</param>
        /// <param name="dataLocation">The data file (mdf) location of the intended database.</param>
        /// <param name="logLocation">The log file(ldf) location of the intended database.</param>
        /// <returns>The script.</returns>
        public static string GetSetupServerScript(string database, string dataLocation, string logLocation)
        {
            // This overload always marks the database trustworthy. Callers that must not do so
            // pass false to the four-argument overload.
            return GetSetupServerScript(database, dataLocation, logLocation, true);
        }

        /// <summary>
        /// Gets the script file to setup the SQL Server with all the settings
        /// needed for the audit trail database.
        /// </summary>
        /// <param name="database">The name of the intended database.</param>
        /// <param name="dataLocation">The data file (mdf) location of the intended database.</param>
        /// <param name="logLocation">The log file(ldf) location of the intended database.</param>
        /// <param name="setTrustworthy">Whether set the database as trustworthy.</param>
        /// <returns>The script.</returns>
        public static string GetSetupServerScript(string database, string dataLocation, string logLocation, bool setTrustworthy)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();

            StringBuilder sql = new StringBuilder();
            // If this resource name does not match an embedded resource, GetManifestResourceStream
            // returns null and the StreamReader constructor throws ArgumentNullException.
            using (Stream stream = executingAssembly.GetManifestResourceStream(
                "Zalmevik.DirectAudit.GatewayDatabase.Sql.SetupServer.sql"))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    // The script text is used as a format string: {0} is the database, {1} the
                    // data file location and {2} the log file location. The values are inserted as
                    // they are. Any literal brace in the script must be doubled, or AppendFormat
                    // throws FormatException.
                    sql.AppendFormat(reader.ReadToEnd(), database, dataLocation, logLocation);
                }
            }

            // The trustworthy statement is appended after the server script so that it follows
            // every statement in that script.
            if (setTrustworthy)
            {
                // append set database trustworthy ON
                sql.Append(SqlScript.GenerateSetTrustworthyScript(database));
            }

            return sql.ToString();
        }

        /// <summary>
        /// Gets the script file to setup a audit trail database with all the base table, stored procedures,
        /// user accounts and all the security mappings
        /// </summary>
        /// <param name="database">The name of the intended database.</param>
        /// <param name="fullTextLocation">The location path of SQL full text catalog for the intended database.</param>
        /// <param name="assemblyStream">The stream containing the assembly from which .NET classes mapped to stored procedures are extracted</param>
        /// <param name="skipSchema">If not want to re-install schemas.</param>
        /// <param name="populateDB">If populate DB with configuration defaults.</param>
        /// <param name="customExecuteAs">User defined execute as account for the stored procedures</param>
        /// <returns>The script.</returns>
        public static string GetSetupDatabaseScript(string database, string fullTextLocation, Stream assemblyStream, bool skipSchema, bool populateDB, string customExecuteAs)
        {
            if (assemblyStream == null)
            {
                throw new ArgumentNullException("assemblyStream");
            }

            Assembly executingAssembly = Assembly.GetExecutingAssembly();

            StringBuilder sql = new StringBuilder();
            using (Stream stream = executingAssembly.GetManifestResourceStream(
                "Zalmevik.DirectAudit.GatewayDatabase.Sql.SetupDatabase.sql"))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    // The Users group name is translated on the local machine, so the script
                    // receives the account name as that machine spells it. Translate throws if the
                    // SID cannot be mapped.
                    SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    String group = sid.Translate(typeof(NTAccount)).ToString();
                    // {0} is the database, {1} the full-text location and {2} the local Users
                    // group name. Braces in the script follow the same doubling rule as the server
                    // script.
                    sql.AppendFormat(reader.ReadToEnd(), database, fullTextLocation, group);
                }
            }

            // With skipSchema set, only the embedded setup script is returned; no generated tables
            // or procedures are added and populateDB is ignored.
            if (!skipSchema)
            {
                sql.Append(SqlScript.GenerateSetupDatabaseScript(executingAssembly, assemblyStream, database, InternalDatabaseType.Management, populateDB, customExecuteAs));
            }

            return sql.ToString();
        }

        /// <summary>
        /// Use default populateDB as true.
        /// </summary>
        public static string GetSetupDatabaseScript(string database, string fullTextLocation, Stream assemblyStream, string customExecuteAs)
        {
            // Defaults are skipSchema false and populateDB true, so this is a full install with
            // configuration defaults.
            return GetSetupDatabaseScript(database, fullTextLocation, assemblyStream, false, true, customExecuteAs);
        }

        /// <summary>
        /// Gets the upgrade database script for the given database.
        /// </summary>
        /// <param name="database">The name of the database</param>
        /// <param name="assemblyStream">The stream containing the assembly from which .NET classes mapped to stored procedures are extracted</param>
        /// <param name="existingVersion">The existing version of the database</param>
        /// <param name="targetVersion">The version to which the upgrade is targeted</param>
        /// <param name="customExecuteAs">User defined execute as account for the stored procedures</param>
        /// <returns>The script</returns>
        public static string GetUpgradeDatabaseScript(string database, Stream assemblyStream, Version existingVersion, Version targetVersion, string customExecuteAs)
        {
            if (assemblyStream == null)
            {
                throw new ArgumentNullException("assemblyStream");
            }

            Assembly executingAssembly = Assembly.GetExecutingAssembly();

            StringBuilder sql = new StringBuilder();

            // pass the verification with the unit tests and allow execution without switching context first
            sql.AppendFormat("USE [{0}] /* Please enter the database name here*/", database == null ? null : database.Replace("]", "]]")).AppendLine();
            sql.AppendLine("GO");
            sql.AppendLine();

            // we require either sysadmin role or EXTERNAL ACCESS ASSEMBLY permission and database ownership
            sql.AppendLine("IF IS_SRVROLEMEMBER('sysadmin') <> 1 AND (IS_ROLEMEMBER('db_owner') <> 1 OR NOT EXISTS(SELECT * FROM sys.server_principals INNER JOIN sys.server_permissions ON principal_id = grantee_principal_id WHERE permission_name = 'EXTERNAL ACCESS ASSEMBLY' AND (name=SUSER_NAME() OR (IS_MEMBER(name) = 1))))");
            sql.AppendLine("BEGIN");
            sql.AppendLine("RAISERROR (N'The database can be upgraded only by a user who is member of sysadmin fixed server role or has both ownership of the database and EXTERNAL ACCESS ASSEMBLY permission.', 18, 1)");
            sql.AppendLine("END");
            sql.AppendLine("GO");
            sql.AppendLine();

            // add upgrade scripts
            SortedDictionary<Version, Version> upgradables = new SortedDictionary<Version, Version>();
            string[] resourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            foreach (string resourceName in resourceNames)
            {
                // Upgrade resources are named prefix + "from-to" + ".sql". For example,
                // "...UpgradeDatabase1.2-1.3.sql" yields the key 1.2 and the value 1.3.
                if (resourceName.StartsWith("Zalmevik.DirectAudit.GatewayDatabase.Sql.UpgradeDatabase") &&
                    resourceName.EndsWith(".sql"))
                {
                    // A name without '-' makes versions[1] throw IndexOutOfRangeException. A part
                    // with fewer than two numeric components, such as "1", makes the Version
                    // constructor throw.
                    string[] versions = resourceName.Substring("Zalmevik.DirectAudit.GatewayDatabase.Sql.UpgradeDatabase".Length, resourceName.Length - "Zalmevik.DirectAudit.GatewayDatabase.Sql.UpgradeDatabase".Length - ".sql".Length).Split('-');
                    // Two resources with the same from-version do not throw; the one enumerated
                    // last wins.
                    upgradables[new Version(versions[0])] = new Version(versions[1]);
                }
            }

            // SortedDictionary enumerates keys in ascending order, so scripts are appended oldest
            // first.
            if (upgradables.Count > 0)
            {
                // Keys are collected first and removed afterwards, because removing them while
                // enumerating Keys throws InvalidOperationException.
                List<Version> removes = new List<Version>();
                foreach (Version source in upgradables.Keys)
                {
                    // A script whose from-version equals existingVersion is kept. Version compares
                    // component count too: "2.0" sorts below "2.0.0", so resource names and the
                    // passed versions must use the same number of parts.
                    if (source < existingVersion)
                    {
                        removes.Add(source);
                    }

                    // Example: with existing 2.0 and target 3.0, the scripts 1.0-2.0, 2.0-2.5,
                    // 2.5-3.0 and 3.0-3.5 reduce to 2.0-2.5 followed by 2.5-3.0.
                    if (upgradables[source] > targetVersion)
                    {
                        removes.Add(source);
                    }
                }

                // A key can be listed twice; the second Remove returns false and changes nothing.
                foreach (Version version in removes)
                {
                    upgradables.Remove(version);
                }

                foreach (KeyValuePair<Version, Version> pair in upgradables)
                {
                    // The name is rebuilt from Version.ToString, so a resource name with leading
                    // zeros such as "01.2" would not round-trip and its stream would be null.
                    string sqlResourceName = string.Format("{0}{1}-{2}{3}", "Zalmevik.DirectAudit.GatewayDatabase.Sql.UpgradeDatabase", pair.Key, pair.Value, ".sql");
                    using (Stream stream = executingAssembly.GetManifestResourceStream(sqlResourceName))
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            sql.Append(reader.ReadToEnd());
                            // The line break keeps one script's last line from joining the next
                            // script's first line.
                            sql.AppendLine();
                        }
                    }
                }
            }

            // add updated stored procedures and audit scripts
            sql.Append(SqlScript.GenerateUpgradeDatabaseScript(executingAssembly, assemblyStream, database, false, InternalDatabaseType.Management, customExecuteAs));

            // assume we need to re-generate audit trail scripts because of schema change
            sql.Append(SqlScript.GenerateAuditTrailScripts(InternalDatabaseType.Management));

            return sql.ToString();
        }

        /// <summary>
        /// Gets the script file to setup all the mandatory stored procedures
        /// </summary>
        /// <param name="dbName">The name of the intended database.</param>
        /// <param name="assemblyStream">The stream containing the assembly from which .NET classes mapped to stored procedures are extracted</param>
        /// <param name="customExecuteAs">User defined execute as account for the stored procedures</param>
        /// <returns>The script.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown if assemblyStream is null.</exception>
        public static string GetSetupStoredProcedureScript(string dbName, Stream assemblyStream, string customExecuteAs)
        {
            if (assemblyStream == null)
            {
                throw new ArgumentNullException("assemblyStream");
            }

            Assembly executingAssembly = Assembly.GetExecutingAssembly();

            StringBuilder sql = new StringBuilder();
            sql.Append(SqlScript.GenerateDatabaseStoredProcedureScript(executingAssembly, assemblyStream, dbName, InternalDatabaseType.Management, customExecuteAs));

            return sql.ToString();
        }

        /// <summary>
        /// Gets the script file to setup all the mandatory table
        /// </summary>
        /// <param name="dbName">The name of the intended database.</param>
        /// <param name="assemblyStream">The stream containing the assembly from which .NET classes mapped to stored procedures are extracted</param>
        /// <returns>The script.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown if assemblyStream is null.</exception>
        public static string GetSetupTableScript(string dbName, Stream assemblyStream)
        {
            if (assemblyStream == null)
            {
                throw new ArgumentNullException("assemblyStream");
            }

            Assembly executingAssembly = Assembly.GetExecutingAssembly();

            StringBuilder sql = new StringBuilder();
            sql.Append(SqlScript.GenerateDatabaseTableScript(executingAssembly, assemblyStream, InternalDatabaseType.Management, true));

            return sql.ToString();
        }

        /// <summary>
        /// Gets the script to generate assembly symbol table
        /// </summary>
        /// <param name="assemblyStream">The stream containing the assembly from which .NET classes mapped to stored procedures are extracted</param>
        /// <returns>The script</returns>
        /// <exception cref="System.ArgumentNullException">Thrown if assemblyStream is null.</exception>
        public static string GetAssemblySymbolScript(Stream assemblyStream)
        {
            if (assemblyStream == null)
            {
                throw new ArgumentNullException("assemblyStream");
            }

            Assembly execAssembly = Assembly.GetExecutingAssembly();
            return SqlScript.GenerateAssemblySymbolScript(execAssembly, assemblyStream);
        }
    }
}
