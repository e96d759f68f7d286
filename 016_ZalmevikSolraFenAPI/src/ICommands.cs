using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// The command rights of a zone or a role.
    /// </summary>
    [ComVisible(true)]
    public interface ICommands
    {
        System.Collections.IEnumerator GetEnumerator();
    }
}
