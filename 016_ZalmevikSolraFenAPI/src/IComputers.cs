using System.Collections;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// The computers of a zone.
    /// </summary>
    [ComVisible(true)]
    public interface IComputers
    {
        bool IsEmpty { get; }
        IEnumerator GetEnumerator();
    }
}
