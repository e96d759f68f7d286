namespace Zalmevik.SolraFen.API
{
    using System.Collections;

    /// <summary>
    /// Windows Installer Desktop Right collections
    /// </summary>
    public interface IWindowsDesktops
    {
        /// <summary>
        /// Get a enumerator for the collection
        /// </summary>
        /// <returns>The enumerator</returns>
        IEnumerator GetEnumerator();
    }
}
