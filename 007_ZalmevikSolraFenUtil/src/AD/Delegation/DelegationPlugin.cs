using System.Collections.Generic;
using Zalmevik.SolraFen.Interface;

namespace Zalmevik.SolraFen.Util.AD.Delegation
{
    /// <summary> 
    /// Summary description for DelegationPlugin.
    /// </summary>
    /// <example>
    /// <code>
    ///  class AD_Org_Unit_Properties_Zone : DelegationPlugin
    ///  {
    ///  }
    /// </code>
    /// </example> 
    public abstract class DelegationPlugin : IDelegationPlugin
    {
        
        /// <summary>
        /// Gets collection of TaskUI instances for this UI context.
        /// </summary>
        public abstract System.Collections.Generic.ICollection<Zalmevik.SolraFen.Interface.ITaskUI> GetDelegationTaskUIList();

        /// <summary>
        /// Gets the name of as seen in the nismap folder. (Not the name of the task.)
        /// Two plugins with the same name cannot exist in this folder.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Contains properties for the Plugin to reference the rest of the system.
        /// </summary>
        protected IPluginContext m_context;

        /// <summary>
        /// Gets or sets property
        /// </summary>
        public virtual IPluginContext Context
        {
            // The same field is set by Initialize and by this setter; whichever runs last wins.
            get { return m_context; }
            set { m_context = value; }
        } // Property

        /// <summary>
        /// Initialize
        /// </summary>
        /// <param name="context">plugin context</param>
        public virtual void Initialize(IPluginContext context)
        {
            // The loader calls this once, just after it creates the instance.
            m_context = context;
        } // Initialize()

    } // DelegationPlugin
}
