using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Summary description for IPam.
    /// </summary>
    [ComVisible(true)]
    public interface IPam : IRight
    {
        /// <summary>
        /// Path and name of application which is allowed to be exec by a user for this right
        /// </summary>
        string Application { get; set; }
    }

    /// <summary>
    /// Summary description for IPams.
    /// </summary>
    [ComVisible(true)]
    public interface IPams
    {
        /// <summary>
        /// Enumerated through a plain IEnumerator so COM clients can iterate the collection.
        /// </summary>
        System.Collections.IEnumerator GetEnumerator();
    }
}
