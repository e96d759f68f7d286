using System.Runtime.InteropServices;
using System.Collections;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Summary description for IRoles.
    /// </summary>
    [ComVisible(true)]
    public interface IRoles
    {
        /// <summary>
        /// Enumerated through a plain IEnumerator so COM clients can iterate the collection.
        /// </summary>
        System.Collections.IEnumerator GetEnumerator();
    }
}
