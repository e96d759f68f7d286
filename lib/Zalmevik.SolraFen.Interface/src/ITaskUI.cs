using System.Collections.Generic;
using System.DirectoryServices;

namespace Zalmevik.SolraFen.Interface
{
    /// <summary>
    /// The UI side of a delegation task, as listed by a delegation plugin.
    /// </summary>
    public interface ITaskUI
    {
        string DisplayName { get; }
        string Description { get; }
        ICollection<ITask> GetDelegationTasks();
        bool Check(DirectoryEntry trusteeEntry);
    }
}
