using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using Zalmevik.SolraFen.Interface;

namespace Zalmevik.SolraFen.Util.Plugin
{
    /// <summary>
    /// A general purpose class for loading plugins from assemblies.
    /// </summary>
    /// <typeparam name="PluginT">The type of plugin.</typeparam>
    /// <typeparam name="ContextT">The type of context.</typeparam>
    public abstract class PluginLoader<PluginT, ContextT>
        where PluginT : class, IPlugin
        where ContextT : class, IPluginContext
    {
        #region Plugin Utilities
        /// <summary>
        /// Plugins from every Load call are kept here in load order.
        /// </summary>
        private List<PluginT> m_plugins = new List<PluginT>();

        /// <summary>
        /// A collection of currently loaded plugins.
        /// </summary>
        public ICollection<PluginT> Plugins
        {
            get
            {
                // The live list is returned, so callers can change the loaded set.
                return m_plugins;
            }
        }

        /// <summary>
        /// An assembly is recorded here only after a plugin in it was created successfully.
        /// </summary>
        private IList<string> m_loadedAssemblies = new List<string>();
        #endregion
        #region Plugin Properties
        private string m_pluginDirectory;

        /// <summary>
        /// Gets the name of the loader.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Gets the name of the relative default plugin directory, e.g., "Zones\RemoteUI".
        /// </summary>
        public abstract string DefaultPluginDirectory { get; }

        /// <summary>
        /// Gets or sets the plugin directory.
        /// The default is DefaultPluginDirectory.
        /// </summary>
        /// <example>
        /// PluginLoader&lt;IDelegationPlugin, IDelegationPluginContext&gt; loader;
        /// loader.PluginDirectory = @"C:\Program Files\Zalmevik ZA\Zones\RemoteUI";
        /// </example>
        /// <example>
        /// PluginLoader&lt;IMuxinPlugin, IMuxinPluginContext&gt; loader;
        /// loader.PluginDirectory = @"D:\MyMuxinPlugins";
        /// </example>
        public virtual string PluginDirectory
        {
            get
            {
                // Null or empty falls back to the relative default name.
                return (String.IsNullOrEmpty(m_pluginDirectory)) ? DefaultPluginDirectory : m_pluginDirectory;
            }
            set
            {
                m_pluginDirectory = value;
            }
        }

        /// <summary>
        /// Gets the default path to the plugin directory.
        /// </summary>
        public string DefaultPluginsPath
        {
            get
            {
                // With no install path, the relative default is used and resolves against the
                // current directory.
                return (String.IsNullOrEmpty(Paths.InstallPath)) ?
                            DefaultPluginDirectory : Path.Combine(Paths.InstallPath, DefaultPluginDirectory);
            }
        } // Property
        #endregion
        #region Load Plugins
        /// <summary>
        /// Loads plugins from the default plugins directory.
        /// </summary>
        public void Load(ContextT context)
        {
            Load(DefaultPluginsPath, context);
        } // Load()


        /// <summary>
        /// Loads plugins from the specified assembly. No duplicate plugin is loaded.
        /// </summary>
        public void Load(Assembly asm, ContextT context)
        {
            // Skips assemblies that already gave plugins, but not ones that gave none.
            if (!m_loadedAssemblies.Contains(asm.FullName))
            {
                List<Type> pluginClasses = GetPluginType(asm);
                CreateInstances(pluginClasses, context);
            }
        }


        /// <summary>
        /// Loads plugins found in the specifed directory.
        /// </summary>
        /// <param name="directoryPath">the specified directory. It is created if it does not exist.</param>
        public void Load(string directoryPath, ContextT context)
        {
            DirectoryInfo dirInfo = null;

            try
            {
                dirInfo = new DirectoryInfo(directoryPath);
                // A missing directory is created, so a first run finds an empty folder instead of
                // failing.
                if (!dirInfo.Exists)
                    dirInfo.Create();
            }
            catch (ArgumentNullException e)
            {
                // Directory errors are traced and that load yields no plugins; exceptions other
                // than these still propagate.
                Zalmevik.SolraFen.Util.Trace.Error("Failed to load plugin, invalid plugin directory", e);
                dirInfo = null;
            }
            catch (System.Security.SecurityException e)
            {
                Zalmevik.SolraFen.Util.Trace.Error("Failed to load plugin", e);
                dirInfo = null;
            }
            catch (ArgumentException e)
            {
                Zalmevik.SolraFen.Util.Trace.Error("Failed to load plugin", e);
                dirInfo = null;
            }
            catch (PathTooLongException e)
            {
                Zalmevik.SolraFen.Util.Trace.Error("Failed to load plugin, invalid plugin directory", e);
                dirInfo = null;
            }
            
            if (dirInfo != null)
            {
                List<Type> pluginClasses = GetPluginType(dirInfo);
                CreateInstances(pluginClasses, context);
            }
        } // Load()

        /// <summary>
        /// Creates instances of all the given plugin classes that have not been instantiated.
        /// </summary>
        /// <param name="pluginClasses"></param>
        /// <param name="context"></param>
        private void CreateInstances(ICollection<Type> pluginClasses, ContextT context)
        {
            foreach (Type pluginClass in pluginClasses)
            {
                // Abstract classes such as DelegationPlugin are passed over.
                if (!pluginClass.IsAbstract)
                {
                    PluginT plugin = CreateInstance(pluginClass);
                    if (plugin != null)
                    {
                        // Initialize runs before the plugin is added, so a throwing plugin is
                        // never added.
                        plugin.Initialize(context);
                        m_plugins.Add(plugin);
                    }
                }
            }
        }

        /// <summary>
        /// Creates instance of the Plugintype.
        /// </summary>
        /// <param name="pluginClass">The instance of Type, in which PluginT is assignable from.</param>
        /// <returns>A newly created plugin object. Null if failed to create the instance.</returns>
        protected virtual PluginT CreateInstance(Type pluginClass)
        {
            // Needs a public parameterless constructor; exceptions from the constructor are not
            // caught here.
            PluginT instance = Activator.CreateInstance(pluginClass) as PluginT;
            if (instance == null)
            {
                Trace.Error(@"Failed to create plugin of type ""{0}"" as ""{1}""", pluginClass.FullName, typeof(PluginT).FullName);
            }
            else
            {
                if (!m_loadedAssemblies.Contains(pluginClass.Assembly.FullName))
                {
                    m_loadedAssemblies.Add(pluginClass.Assembly.FullName);
                }
            }
            return instance;
        }

        /// <summary>
        /// Checks if a assembly has already been loaded by CodeBase.
        /// </summary>
        /// <param name="asm">The assembly to be checked.</param>
        /// <returns>True if the assembly has been loaded; False otherwise.</returns>
        public bool IsLoaded(Assembly asm)
        {
            bool isLoaded = false;
            Assembly[] assemblerList = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly loadedAsm in assemblerList)
            {
                // Compares by CodeBase, so the same file loaded twice counts as loaded.
                if (loadedAsm.CodeBase == asm.CodeBase)
                {
                    isLoaded = true;
                    break;
                }
            }
            return isLoaded;
        }

        /// <summary>
        /// Finds plugin types that are derived from the base plugin in the given assembly.
        /// </summary>
        /// <param name="asm">The assembly wherein plugin type are found.</param>
        /// <returns>A list of plugin types. It is empty if none can be found.</returns>
        private List<Type> GetPluginType(Assembly asm)
        {
            // Matches on IPlugin, not PluginT, so other plugin kinds can reach CreateInstance and
            // return null there.
            List<Type> list = GetClassesByInterface(asm, typeof(IPlugin));
            return list;
        }

        /// <summary>
        /// Finds plugin types that are derived from the base plugin in the given directory. 
        /// It enumerates the files in that directory with searchPattern = "*.dll".
        /// </summary>
        /// <param name="dirInfo">The directory wherein to find plugins.</param>
        /// <returns>A list of plugin types. It is empty if none can be found.</returns>
        private List<Type> GetPluginType(DirectoryInfo dirInfo)
        {
            //Obtain all the assemblies.
            FileInfo[] fileInfos = dirInfo.GetFiles("*.dll");
            List<Type> list = new List<Type>();            
            foreach (FileInfo info in fileInfos)
            {
                try
                {
                    // LoadFile loads each path on its own, even when an assembly with the same
                    // identity is already loaded.
                    Assembly asm = Assembly.LoadFile(info.FullName);
                    if (!m_loadedAssemblies.Contains(asm.FullName))
                        list.AddRange(GetPluginType(asm).ToArray());
                }
                //Standard exceptions of Assembly.LoadFile
                catch (ArgumentNullException e)
                {
                    Trace.Error(String.Format("Failed to load assembly {0}", info.FullName), e);
                }
                catch (System.IO.FileLoadException e)
                {
                    Trace.Error(String.Format("Failed to load assembly {0}", info.FullName), e);
                }
                catch (System.IO.FileNotFoundException e)
                {
                    Trace.Error(String.Format("Failed to load assembly {0}", info.FullName), e);
                }
                catch (System.IO.DirectoryNotFoundException e)
                {
                    Trace.Error(String.Format("Failed to load assembly {0}", info.FullName), e);
                }
                catch (System.BadImageFormatException e)
                {
                    Trace.Error(String.Format("Failed to load assembly {0}", info.FullName), e);
                }
            }


            return list;
        }

        /// <summary>
        /// Finds classes implementing the interface.
        /// </summary>
        /// <param name="asm">The assembly wherein the object represented by asm is defined.</param>
        /// <param name="interfaceType">The type of interface to be implemented.</param>
        /// <returns></returns>
        private List<Type> GetClassesByInterface(Assembly asm, Type interfaceType)
        {
            List<Type> classes = new List<Type>();
            try
            {
                // GetTypes fails as a whole if any type cannot load, so one bad type drops every
                // plugin in the assembly.
                Type[] types = asm.GetTypes();
                foreach (Type item in types)
                {
                    if (
                        (item.IsClass)
                        && (item.IsPublic)
                        && (item.GetInterface(interfaceType.Name) != null))
                    {
                        classes.Add(item);
                    }
                }
            }                
            //Standard exceptions of Assembly.GetTypes()
            catch (System.TypeLoadException e)
            {
                Trace.Error(String.Format("Failed to load type from assembly {0}", asm.FullName), e);
                // Cleared so a partly read assembly gives no plugins.
                classes.Clear();
            }
            catch (ReflectionTypeLoadException e)
            {
                classes.Clear();
                Trace.Error(String.Format("Plugin Loader failed to load type from assembly {0}", asm.FullName), e);
                foreach (Exception loaderException in e.LoaderExceptions)
                {
                    Trace.Error("Plugin Loader: LoaderException", loaderException);
                }
            }
            return classes;
        }

        #endregion

    }
}
