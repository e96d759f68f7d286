using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Summary description for ISsh.
    /// </summary>
    [ComVisible(true)]
    public interface ISsh : IRight
    {
        /// <summary>
        /// Path and name of application which can be run via SSH 
        /// </summary>
        string Application { get; set; }

    }

    /// <summary>
    /// Summary description for ISshes.
    /// </summary>
    [ComVisible(true)]
    public interface ISshs
    {
        /// <summary>
        /// Enumerated through a plain IEnumerator so COM clients can iterate the collection.
        /// </summary>
        System.Collections.IEnumerator GetEnumerator();
    }
}
