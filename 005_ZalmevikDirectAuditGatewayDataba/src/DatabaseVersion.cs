namespace Zalmevik.DirectAudit.GatewayDatabase
{
    using System;
    using System.Reflection;
    
    /// <summary>
    /// Used for DirectAudit database version related tasks
    /// </summary>
    public class DatabaseVersion
    {        
        /// <summary>
        /// Get the version for the specified <paramref name="assembly"/>.
        /// </summary>
        /// <param name="assembly">An assembly for version query.</param>
        /// <returns>The version for the specified <paramref name="assembly"/>.</returns>
        public static Version Get(Assembly assembly)
        {
            // Version lookup is delegated to the shared SqlClr implementation so both assemblies
            // report versions the same way.
            return Common.SqlClr.DatabaseVersion.Get(assembly);
        }
    }
}
