using System;
using System.Data.SqlClient;
using System.IO;
using System.Resources;
using System.Reflection;
using System.Text;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase
{
    /// <summary>
    /// A class for generating SQL scripts for audit database.
    /// </summary>
    public class SqlScripts
    {
        /// <summary>
        /// Generate SQL script for server setup.
        /// </summary>
        /// <param name="database">database name</param>
        /// <param name="dataLocation">location for database data file</param>
        /// <param name="logLocation">location for database log file</param>
        /// <returns>generated SQL script</returns>
        public static string GetSetupServerScript(string database, string dataLocation, string logLocation)
        {
            // Keeps the TRUSTWORTHY step on by default. Use the four-argument overload to leave it
            // out.
            return GetSetupServerScript(database, dataLocation, logLocation, true);
        }

        /// <summary>
        /// Generate SQL script for server setup.
        /// </summary>
        /// <param name="database">database name</param>
        /// <param name="dataLocation">location for database data file</param>
        /// <param name="logLocation">location for database log file</param>
        /// <param name="setTrustworthy">whether to set "TRUSTWORTHY" on the database</param>
        /// <returns>generated SQL script</returns>
        public static string GetSetupServerScript(string database, string dataLocation, string logLocation, bool setTrustworthy)
        {
            // GetManifestResourceStream yields null for a missing resource name, so a renamed or
            // unembedded script fails as soon as the StreamReader is built.
            Assembly assembly = Assembly.GetExecutingAssembly();
            StringBuilder script = new StringBuilder();

            // setup basic server level SQL objects
            using (Stream stream = assembly.GetManifestResourceStream("Zalmevik.DirectAudit.AuditDatabase.Sql.SetupServer.sql"))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    // The resource text is a composite format string: {0} is the database, {1} the
                    // data file location, {2} the log file location. Any literal brace in that SQL
                    // must be doubled, or AppendFormat throws FormatException.
                    script.AppendFormat(streamReader.ReadToEnd(), database, dataLocation, logLocation);
                }
            }

            // set database to TRUSTWORTHY ON (it could be turned off by the database detach/attach or backup/restore operation)
            if (setTrustworthy)
                script.Append(Common.SqlClr.SqlScript.GenerateSetTrustworthyScript(database));

            // return the SQL script
            return script.ToString();
        }

        /// <summary>
        /// Generate SQL script for database setup.
        /// </summary>
        /// <param name="database">database name</param>
        /// <param name="fullTextLocation">location for database full text file</param>
        /// <param name="assemblyStream">assembly byte array</param>
        /// <param name="skipSchema">whether to skip schema part</param>
        /// <param name="customExecuteAs">account to execute databse methods</param>
        /// <returns>generated SQL script</returns>
        public static string GetSetupDatabaseScript(string database, string fullTextLocation, Stream assemblyStream, bool skipSchema, string customExecuteAs)
        {
            // A null stream is rejected before any resource is read, so no partial script is
            // produced.
            if (assemblyStream == null)
                throw new ArgumentNullException("assemblyStream");

            Assembly assembly = Assembly.GetExecutingAssembly();
            StringBuilder script = new StringBuilder();

            // setup basic SQL objects
            using (Stream stream = assembly.GetManifestResourceStream("Zalmevik.DirectAudit.AuditDatabase.Sql.SetupDatabase.sql"))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    // Since BUILTIN\Users can access database, .Net stored procedure has to run
                    // under a limited user account.
                    // Use Windows name instead of localized name because it's not granted the right and fails with localized name.
                    string uesrsName = (new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null)).Translate(typeof(NTAccount)).ToString();
                    // Placeholders are {0} for the database, {1} for the full text location and
                    // {2} for the Users group name resolved from its SID.
                    script.AppendFormat(streamReader.ReadToEnd(), database, fullTextLocation, uesrsName);
                }
            }

            // create the user tables and stored procedures for database
            if (!skipSchema)
            {
                // The order of the output is the CLR schema objects from the assembly, then the
                // stored procedure resource, then the owner change. The owner step looks up the
                // login whose SID is 0x01, so it still finds sa if that login was renamed. None of
                // this is emitted when skipSchema is true.
                script.Append(Common.SqlClr.SqlScript.GenerateSetupDatabaseScript(assembly, assemblyStream, database,
                    Common.SqlClr.InternalDatabaseType.Audit, false, customExecuteAs));

                using (Stream stream = assembly.GetManifestResourceStream("Zalmevik.DirectAudit.AuditDatabase.Sql.StoredProcedures.sql"))
                {
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        // use system account if there is no custom account specified
                        string executeAsUser = customExecuteAs ??
                            (new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null)).Translate(typeof(NTAccount)).ToString();
                        // {0} is the execute-as account and {1} the database version read from
                        // this assembly. A non-null customExecuteAs is used as given.
                        script.AppendFormat(streamReader.ReadToEnd(), executeAsUser, DatabaseVersion.Get(assembly));
                    }
                }

                // set database owner to the sa login
                script.AppendFormat(
@"

DECLARE @saUser nvarchar(255)
SELECT @saUser = [name] FROM sys.server_principals WHERE [sid]=0x01
EXECUTE('ALTER AUTHORIZATION ON DATABASE::[{0}] TO [' + @saUser +']')
GO

",             database);
            }

            return script.ToString();
        }

        /// <summary>
        /// Generate SQL script for database setup.
        /// </summary>
        /// <param name="database">database name</param>
        /// <param name="fullTextLocation">location for database full text file</param>
        /// <param name="assemblyStream">assembly byte array</param>
        /// <param name="customExecuteAs">account to execute databse methods</param>
        /// <returns>generated SQL script</returns>
        public static string GetSetupDatabaseScript(string database, string fullTextLocation, Stream assemblyStream, string customExecuteAs)
        {
            // Same as the five-argument form with skipSchema false, so schema objects are always
            // included.
            return GetSetupDatabaseScript(database, fullTextLocation, assemblyStream, false, customExecuteAs);
        }

        /// <summary>
        /// Generate SQL script for database setup.
        /// </summary>
        /// <param name="database">database name</param>
        /// <param name="fullTextLocation">location for database full text file</param>
        /// <param name="assemblyStream">assembly byte array</param>
        /// <param name="setupUserName">setup user name</param>
        /// <param name="customExecuteAs">account to execute databse methods</param>
        /// <returns>generated SQL script</returns>
        public static string GetSetupDatabaseScript(string database, string fullTextLocation, Stream assemblyStream, string setupUserName, string customExecuteAs)
        {
            StringBuilder sb = new StringBuilder();
            // The setup user is configured after the complete database script, on its own line.
            sb.AppendLine(GetSetupDatabaseScript(database, fullTextLocation, assemblyStream, false, customExecuteAs));
            sb.AppendLine(GetConfigureSetupUserScript(setupUserName));
            return sb.ToString();
        }

        /// <summary>
        /// Generate SQL script for all V1 audit event tables
        /// </summary>
        /// <param name="database">database name</param>
        /// <param name="assemblyStream">assembly byte array</param>
        /// <returns>generated SQL script</returns>
        public static string GetSetupDatabaseScriptV1(string database, System.IO.Stream assemblyStream)
        {
            // The V1 script takes no custom execute-as account: stored procedures run as
            // LocalSystem, and GetSetupStoredProcedureScript is called with null. A null
            // assemblyStream is only rejected by that last call, after both resources have been
            // read.
            StringBuilder script = new StringBuilder();
            Assembly assembly = Assembly.GetExecutingAssembly();

            using (Stream stream = assembly.GetManifestResourceStream("Zalmevik.DirectAudit.AuditDatabase.Sql.SetupDatabaseV1.sql"))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    // Only {0}, the database name, is substituted in this resource.
                    script.AppendFormat(streamReader.ReadToEnd(), database);
                }
            }

            using (Stream stream = assembly.GetManifestResourceStream("Zalmevik.DirectAudit.AuditDatabase.Sql.StoredProcedures.sql"))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    string runningAsSpecificUser = (new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null)).Translate(typeof(NTAccount)).ToString();
                    script.AppendFormat(streamReader.ReadToEnd(), runningAsSpecificUser, DatabaseVersion.Get(assembly));
                }
            }

            // Turn on the TRUSTWORTHY flag of the database.
            script.AppendLine(Common.SqlClr.SqlScript.GenerateSetTrustworthyScript(database));
            script.AppendLine();

            script.AppendLine(GetSetupStoredProcedureScript(database, assemblyStream, null));
            script.AppendLine();

            return script.ToString();
        }

        /// <summary>
        /// Generate SQL script for all V1 audit event tables
        /// </summary>
        /// <param name="database">database name</param>
        /// <param name="assemblyStream">assembly byte array</param>
        /// <param name="setupUserName">setup user name</param>
        /// <returns>generated SQL script</returns>
        public static string GetSetupDatabaseScriptV1(string database, System.IO.Stream assemblyStream, string setupUserName)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(GetSetupDatabaseScriptV1(database, assemblyStream));
            sb.AppendLine();
            sb.AppendLine(GetConfigureSetupUserScript(setupUserName));
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Generate SQL script for upgrading v1.1 audit database.
        /// </summary>
        /// <param name="database">database name</param>
        /// <param name="assemblyStream">assembly byte array</param>
        /// <param name="existingVersion">existing database version</param>
        /// <param name="targetVersion">target upgrade version</param>
        /// <param name="isV1DirectAuditDatabase">whether is v1 direct audit database</param>
        /// <param name="customExecuteAs">account to execute databse methods</param>
        /// <returns>generated SQL script</returns>
        public static string GetUpgradeDatabaseScript(string database, System.IO.Stream assemblyStream, bool isV1DirectAuditDatabase, Version existingVersion, Version targetVersion, string customExecuteAs)
        {
            if (assemblyStream == null)
                throw new ArgumentNullException("assemblyStream");

            Assembly assembly = Assembly.GetExecutingAssembly();
            StringBuilder script = new StringBuilder();

            // Every batch after this GO runs against the named database. The inline comment is
            // carried into the emitted script.
            script.AppendFormat("USE [{0}] /* Please enter the database name here*/", database).AppendLine();
            script.AppendLine("GO");
            script.AppendLine();

            // Raises an error unless the caller is sysadmin, or is db_owner and holds EXTERNAL
            // ACCESS ASSEMBLY, either on its own login or through a group it belongs to.
            script.AppendLine("IF IS_SRVROLEMEMBER('sysadmin') <> 1 AND (IS_ROLEMEMBER('db_owner') <> 1 OR NOT EXISTS(SELECT * FROM sys.server_principals INNER JOIN sys.server_permissions ON principal_id = grantee_principal_id WHERE permission_name = 'EXTERNAL ACCESS ASSEMBLY' AND (name=SUSER_NAME() OR (IS_MEMBER(name) = 1))))");
            script.AppendLine("BEGIN");
            script.AppendLine("RAISERROR (N'The database can be upgraded only by a user who is member of sysadmin fixed server role or has both ownership of the database and EXTERNAL ACCESS ASSEMBLY permission.', 18, 1)");
            script.AppendLine("END");
            script.AppendLine("GO");
            script.AppendLine();

            // the patches were already applied with consolidate upgrade script in DA v1.1 RTM release,
            // do not apply them again.
            if (!isV1DirectAuditDatabase)
            {
                // find all hotfix scripts for upgrade
                var fixes = new System.Collections.Generic.SortedDictionary<Version, Version>();
                // After the prefix, hotfix resources are named {from}-{to}.sql. For example, a
                // suffix of 2.0.1-2.0.2 gives key 2.0.1 and value 2.0.2. A matching name without a
                // dash, or with a part Version cannot parse, throws here.
                string[] allResourceNames = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames();
                foreach (string name in allResourceNames)
                {
                    if (name.StartsWith("Zalmevik.DirectAudit.AuditDatabase.Sql.UpgradeDatabase") && name.EndsWith(".sql"))
                    {
                        int prefixLength = "Zalmevik.DirectAudit.AuditDatabase.Sql.UpgradeDatabase".Length;
                        int suffixLength = ".sql".Length;
                        string versions = name.Substring(prefixLength, name.Length - prefixLength - suffixLength);
                        string[] splits = versions.Split('-');
                        // Scripts are keyed by start version, so a second script with the same
                        // start replaces the first. The sorted keys put scripts in ascending start
                        // order.
                        fixes[new Version(splits[0])] = new Version(splits[1]);
                    }
                }

                // generate the upgrade script
                if (fixes.Count != 0)
                {
                    // remove unnecessary fix scripts for upgrade
                    var removes = new System.Collections.Generic.List<Version>();
                    // Drops scripts that begin before the existing version or end past the target.
                    // With existing 2.0 and target 2.2, 1.9-2.0 and 2.2-2.3 are dropped while
                    // 2.0-2.1 and 2.1-2.2 stay. Removal is deferred because changing a
                    // SortedDictionary while enumerating it throws.
                    foreach (Version value in fixes.Keys)
                    {
                        if (value < existingVersion)
                            removes.Add(value);
                        if (fixes[value] > targetVersion)
                            removes.Add(value);
                    }
                    // A key is listed twice when both tests match. Remove then just returns false
                    // the second time.
                    foreach (Version value in removes)
                    {
                        fixes.Remove(value);
                    }

                    // put all hotfix scripts together
                    foreach (var value in fixes)
                    {
                        // The name is rebuilt from Version.ToString, so version parts in resource
                        // names must be canonical. For example, 2.0.01 parses as 2.0.1 and would
                        // look up a name that does not exist.
                        string resourceName = String.Format("{0}{1}-{2}{3}", "Zalmevik.DirectAudit.AuditDatabase.Sql.UpgradeDatabase", value.Key, value.Value, ".sql");
                        using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                        {
                            using (StreamReader streamReader = new StreamReader(stream))
                            {
                                // Hotfix text is appended raw, not formatted, so braces in these
                                // files are literal and need no doubling.
                                script.Append(streamReader.ReadToEnd());
                                script.AppendLine();
                            }
                        }
                    }
                }
            }

            // This runs after the hotfixes, and the stored procedure resource is appended after
            // it.
            script.Append(Common.SqlClr.SqlScript.GenerateUpgradeDatabaseScript(assembly, assemblyStream, database, isV1DirectAuditDatabase,
                Common.SqlClr.InternalDatabaseType.Audit, customExecuteAs));

            using (Stream stream = assembly.GetManifestResourceStream("Zalmevik.DirectAudit.AuditDatabase.Sql.StoredProcedures.sql"))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    // use system account if there is no custom account specified
                    string executeAsUser = customExecuteAs ??
                        (new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null)).Translate(typeof(NTAccount)).ToString();
                    // {0} is the execute-as account and {1} the database version, the same as in
                    // the setup script.
                    script.AppendFormat(streamReader.ReadToEnd(), executeAsUser, DatabaseVersion.Get(assembly));
                }
            }

            // Audit trail scripts are added only for databases that are not v1.
            if (!isV1DirectAuditDatabase)
                script.Append(Common.SqlClr.SqlScript.GenerateAuditTrailScripts(Common.SqlClr.InternalDatabaseType.Audit));

            return script.ToString();
        }

        /// <summary>
        /// Generate setup stroed procedure script for first time use.
        /// </summary>
        /// <param name="dbName">database name</param>
        /// <param name="assemblyStream">assembly binary stream</param>
        /// <param name="customExecuteAs">account to execute database methods</param>
        /// <returns>generated SQL script</returns>
        public static string GetSetupStoredProcedureScript(string dbName, System.IO.Stream assemblyStream, string customExecuteAs)
		{
            if (assemblyStream == null)
                throw new ArgumentNullException("assemblyStream");

            Assembly assembly = Assembly.GetExecutingAssembly();
			StringBuilder script = new StringBuilder();

            // setup stroed procedures
            script.Append(Common.SqlClr.SqlScript.GenerateDatabaseStoredProcedureScript(assembly, assemblyStream, dbName,
                Common.SqlClr.InternalDatabaseType.Audit, customExecuteAs));

			// return the SQL script
			return script.ToString();
		}

        /// <summary>
        /// Generate setup database table script for first time use.
        /// </summary>
        /// <param name="dbName">database name</param>
        /// <param name="assemblyStream">assembly binary stream</param>
        /// <returns>generated SQL script</returns>
        public static string GetSetupTableScript(string dbName, System.IO.Stream assemblyStream)
        {
            if (assemblyStream == null)
                throw new ArgumentNullException("assemblyStream");

            Assembly assembly = Assembly.GetExecutingAssembly();
            StringBuilder script = new StringBuilder();

            // setup tables
            script.Append(Common.SqlClr.SqlScript.GenerateDatabaseTableScript(assembly, assemblyStream,
                Common.SqlClr.InternalDatabaseType.Audit, false));

            // return the SQL script
            return script.ToString();
        }

        /// <summary>
        /// Generate assembly symbol for Visual Studio debug purpose.
        /// </summary>
        /// <param name="assemblyStream">dll byte array</param>
        /// <returns>assembly symbol</returns>
        public static string GetAssemblySymbolScript(System.IO.Stream assemblyStream)
        {
            if (assemblyStream == null)
                throw new ArgumentNullException("assemblyStream");

            Assembly assembly = Assembly.GetExecutingAssembly();
            return Common.SqlClr.SqlScript.GenerateAssemblySymbolScript(assembly, assemblyStream);
        }

        /// <summary>
        /// Generate SQL script for configuring type Write user for stored procedures
        /// </summary>
        /// <param name="setupUserName">setup user name</param>
        /// <returns>SQL script for configuring type Write user for stored procedures</returns>
        public static string GetConfigureSetupUserScript(string setupUserName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            StringBuilder script = new StringBuilder();

            // configure the setup user
            using (Stream stream = assembly.GetManifestResourceStream("Zalmevik.DirectAudit.AuditDatabase.Sql.ConfigureSetupUser.sql"))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    script.AppendFormat(streamReader.ReadToEnd(), setupUserName);
                }
            }
            // return the SQL script
            return script.ToString();
        }
    }
}
