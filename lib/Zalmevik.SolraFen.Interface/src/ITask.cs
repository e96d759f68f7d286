using System.Collections;
using System.Collections.Generic;

namespace Zalmevik.SolraFen.Interface
{
    /// <summary>
    /// A delegation task: a list of permissions committed for a set of trustees.
    /// </summary>
    public interface ITask
    {
        string Description { get; set; }
        ICollection<IPermission> PermissionList { get; set; }
        void AddPermission(IPermission permission);
        void Commit(ArrayList userSids);
        void Commit(string userSid);
    }
}
