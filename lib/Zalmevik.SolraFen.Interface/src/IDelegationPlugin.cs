using System.Collections.Generic;

namespace Zalmevik.SolraFen.Interface
{
    /// <summary>
    /// A plugin that provides delegation tasks.
    /// </summary>
    public interface IDelegationPlugin : IPlugin
    {
        IPluginContext Context { get; set; }
        ICollection<ITaskUI> GetDelegationTaskUIList();
    }
}
