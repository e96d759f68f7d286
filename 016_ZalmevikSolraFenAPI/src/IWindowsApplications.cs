namespace Zalmevik.SolraFen.API
{
    using System.Collections;

    /// <summary>
    /// Application Access object where enumerable support is available
    /// </summary>
    public interface IWindowsApplications
    {
        /// <summary>
        /// Get the enumerator for the collection
        /// </summary>
        /// <returns>The enumerator of the collection</returns>
        IEnumerator GetEnumerator();
    }
}
