/*
 * Builds T-SQL setup, upgrade, stored procedure, table and symbol scripts for the reporting
 * database as plain strings. Fixed parts come from SQL files embedded in this assembly and are
 * filled in through String.Format placeholders. Schema parts come from SqlScript generators, which
 * are given this assembly, the caller's assembly stream and InternalDatabaseType.Reporting. Each
 * method is static and builds its own StringBuilder, so calls share no state and may run in any
 * order.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.ReportingDatabase
{
    public class SqlScripts
    {
        /// <summary>
        /// Shorthand that always appends the TRUSTWORTHY script.
        /// </summary>
        public static string GetSetupServerScript(string database, string dataLocation, string logLocation)
        {
            return GetSetupServerScript(database, dataLocation, logLocation, true);
        }

        public static string GetSetupServerScript(string database, string dataLocation, string logLocation, bool setTrustworthy)
        {
            Assembly me = Assembly.GetExecutingAssembly();

            StringBuilder sb = new StringBuilder();
            // If this resource name matches no embedded file the stream is null, and the
            // StreamReader constructor throws ArgumentNullException.
            using (Stream stream = me.GetManifestResourceStream("Zalmevik.DirectAudit.ReportingDatabase.Sql.SetupServer.sql"))
            using (StreamReader reader = new StreamReader(stream))
            {
                // The file text is the format string: {0} becomes database, {1} dataLocation and
                // {2} logLocation, so any literal brace in the SQL file has to be doubled or
                // AppendFormat throws FormatException.
                sb.AppendFormat(reader.ReadToEnd(), database, dataLocation, logLocation);
            }
            // The TRUSTWORTHY script goes after the server setup text and names the same database.
            if(setTrustworthy)
            {
                sb.Append(SqlScript.GenerateSetTrustworthyScript(database));
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// Full setup including the schema, the same as passing skipSchema false.
        /// </summary>
        public static string GetSetupDatabaseScript(string database, string fullTextLocation, string reportingEngine, Stream assemblyStream)
        {
            return GetSetupDatabaseScript(database, fullTextLocation, reportingEngine, assemblyStream, false);
        }

        public static string GetSetupDatabaseScript(string database, string fullTextLocation, string reportingEngine, Stream assemblyStream, bool skipSchema)
        {
            // The stream is required even when skipSchema is true, because this check runs before
            // the flag is read.
            if(assemblyStream == null)
            {
                throw new ArgumentNullException("assemblyStream");
            }

            Assembly me = Assembly.GetExecutingAssembly();

            StringBuilder sb = new StringBuilder();
            using (Stream stream = me.GetManifestResourceStream("Zalmevik.DirectAudit.ReportingDatabase.Sql.SetupDatabase.sql"))
            using (StreamReader reader = new StreamReader(stream))
            {
                // Placeholders: {0} database, {1} fullTextLocation, {2} reportingEngine and {3}
                // the name of the Windows account running this code.
                sb.AppendFormat(reader.ReadToEnd(), database, fullTextLocation, reportingEngine, WindowsIdentity.GetCurrent().Name);
            }
            
            // With skipSchema set, only the setup file and the views are emitted, and the
            // generated objects and the owner change are left out.
            if (!skipSchema)
            {
                // Assembly
                sb.Append(
                    SqlScript.GenerateSetupDatabaseScript(me, assemblyStream, database,
                        InternalDatabaseType.Reporting, false, null));

                // Make sa the database owner
                sb.AppendFormat(
@"

DECLARE @saUser nvarchar(255)
SELECT @saUser = [name] FROM sys.server_principals WHERE [sid]=0x01
EXECUTE('EXEC SP_CHANGEDBOWNER [' + @saUser +']')
GO

");
            }
            
            // Views are appended last on both paths, with {0} as the database name.
            using (Stream stream = me.GetManifestResourceStream("Zalmevik.DirectAudit.ReportingDatabase.Sql.SetupViews.sql"))
            using (StreamReader reader = new StreamReader(stream))
            {
                sb.AppendFormat(reader.ReadToEnd(), database);
            }
            
            return sb.ToString();
        }

        public static string GetUpgradeDatabaseScript(string database, Stream assemblyStream)
        {
            if(assemblyStream == null)
            {
                throw new ArgumentNullException("assemblyStream");
            }

            Assembly me = Assembly.GetExecutingAssembly();

            StringBuilder sb = new StringBuilder();
            // The USE batch and its GO switch the connection to the target database before the
            // generated upgrade batches run; the name goes into the brackets unchanged.
            sb.AppendFormat("USE [{0}] /* Please enter the database name here*/", database).AppendLine();
            sb.AppendLine("GO");
            sb.AppendLine();
            sb.Append(
                SqlScript.GenerateUpgradeDatabaseScript(me, assemblyStream, database, false, InternalDatabaseType.Reporting, null));
            return sb.ToString();
        }

        public static string GetSetupStoredProcedureScript(string dbName, Stream assemblyStream)
        {
            if(assemblyStream == null)
            {
                throw new ArgumentNullException("assemblyStream");
            }
            
            Assembly me = Assembly.GetExecutingAssembly();
            
            StringBuilder sb = new StringBuilder();
            // Only stored procedure definitions are generated here, for the Reporting database
            // type.
            sb.Append(SqlScript.GenerateDatabaseStoredProcedureScript(me, assemblyStream, dbName, InternalDatabaseType.Reporting, null));
            return sb.ToString();
        }

        public static string GetSetupTableScript(string dbName, Stream assemblyStream)
        {
            if (assemblyStream == null)
            {
                throw new ArgumentNullException("assemblyStream");
            }

            Assembly me = Assembly.GetExecutingAssembly();

            StringBuilder sb = new StringBuilder();
            // Table definitions come from the generator alone; no embedded file is read.
            sb.Append(SqlScript.GenerateDatabaseTableScript(me, assemblyStream, InternalDatabaseType.Reporting, false));
            return sb.ToString();
        }

        public static string GetAssemblySymbolScript(Stream assemblyStream)
        {
            if(assemblyStream == null)
            {
                throw new ArgumentNullException("assemblyStream");
            }

            Assembly me = Assembly.GetExecutingAssembly();
            // Returns the generator's script as is, without a StringBuilder.
            return SqlScript.GenerateAssemblySymbolScript(me, assemblyStream);
        }
    }
}
