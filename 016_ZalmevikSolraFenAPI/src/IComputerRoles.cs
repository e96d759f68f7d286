using System.Collections;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// The computer roles of a zone.
    /// </summary>
    [ComVisible(true)]
    public interface IComputerRoles
    {
        bool IsEmpty { get; }
        IEnumerator GetEnumerator();
    }
}
