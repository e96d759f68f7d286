namespace Zalmevik.SolraFen.API
{
    using System.Collections;

    /// <summary>
    /// An IWindowsUsers object represents a collection of IWindowsUser object.
    /// </summary>
    public interface IWindowsUsers
    {
        /// <summary>
        /// Gets the IEnumerator for this collection object.
        /// </summary>
        /// <returns>The IEnumerator for this collection object</returns>
        IEnumerator GetEnumerator();
    }
}
