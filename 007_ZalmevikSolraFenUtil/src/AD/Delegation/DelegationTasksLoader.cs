using System.Collections.Generic;
using System.Reflection;
using Zalmevik.SolraFen.Interface;
using Zalmevik.SolraFen.Util.Plugin;

namespace Zalmevik.SolraFen.Util.AD.Delegation
{
    /// <summary>
    /// Loader for delegation tasks
    /// </summary>
    public class DelegationTasksLoader : PluginLoader<IDelegationPlugin, IDelegationPluginContext>
    {

        /// <summary>
        /// Name
        /// </summary>
        public override string Name { get { return "Delegation Task Loader"; } }

        /// <summary>
        /// Default plugin directory
        /// </summary>
        public override string DefaultPluginDirectory { get { return DEFAULT_PLUGIN_DIRECTORY; } }

        /// <summary>
        /// Loads plugins from extension directories
        /// </summary>
        /// <param name="extensionDirectories">extension directories</param>
        public void LoadFromPluginDirectory(System.Collections.Generic.ICollection<string> extensionDirectories)
        {
            // Uses the shared empty context, so these plugins get no server or zone.
            LoadFromPluginDirectory(DelegationPluginContext.EMPTY, extensionDirectories);
        }        
        
        /// <summary>
        /// Load plugins from extension directories
        /// </summary>
        /// <param name="context">plugin context</param>
        /// <param name="extensionDirectories">extension directories</param>
        public void LoadFromPluginDirectory(IDelegationPluginContext context, System.Collections.Generic.ICollection<string> extensionDirectories)
        {
            // Read all assemblies from plugin directory, add classes that impelment ITasks
            foreach (string extensionDirectory in extensionDirectories)
            {
                // Directories load in the given order; a missing one is created as a side effect.
                Load(extensionDirectory, context);
            }
        } // LoadFromPluginDirectory()

        /// <summary>
        /// Load plugins from an assembly
        /// </summary>
        /// <param name="context">plugin context</param>
        /// <param name="asm">assembly</param>
        public void LoadFromAssembly(IDelegationPluginContext context, System.Reflection.Assembly asm)
        {
            // Skipped if this assembly already gave plugins to this loader.
            Load(asm, context);
        } // LoadFromAssembly()

        /// <summary>
        /// Load plugins from an assembly
        /// </summary>
        /// <param name="asm">assembly</param>
        public void LoadFromAssembly(System.Reflection.Assembly asm)
        {
            // Plugins loaded this way get the shared empty context.
            LoadFromAssembly(DelegationPluginContext.EMPTY, asm);
        } // LoadFromAssembly()

        /// <summary>
        /// Default plugin directory
        /// </summary>
        public const string DEFAULT_PLUGIN_DIRECTORY = "nismap";
    }
}
