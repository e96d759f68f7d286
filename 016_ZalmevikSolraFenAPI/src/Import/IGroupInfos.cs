namespace Zalmevik.SolraFen.API.Import
{
    using System;
    using System.DirectoryServices;
    using System.Runtime.InteropServices;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// An IGroupInfos object represents a collection of group information instances.
    /// </summary>
    [
    ComVisible(true)
    ]
    public interface IGroupInfos: IEnumerable<IGroupInfo>, IDisposable
    {
        /// <summary>
        /// Determines whether this collection is empty.
        /// </summary>
        bool IsEmpty { get; }

        /// <summary>
        /// Get the number of items in this collection.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// The the group information object with the given identifier.
        /// </summary>
        /// <param name="id">Identifier for the group information.</param>
        /// <returns>The IGroupInfo object with the given id.</returns>
        IGroupInfo Find(string id);

        /// <summary>
        /// Gets an enumerator for this collection.
        /// </summary>
        /// <returns>An IEnumerator object.</returns>
        /// <remarks>It overrides method System.Collections.IEnumerable.GetEnumerator().</remarks>
        // For COM interop
        IEnumerator GetEnumerator();
    }
}
