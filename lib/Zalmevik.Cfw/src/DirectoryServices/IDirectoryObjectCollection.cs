using System;
using System.Collections.Generic;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// The objects a directory search found.
    /// </summary>
    public interface IDirectoryObjectCollection : IEnumerable<DirectoryObject>, IDisposable
    {
        int Count { get; }

        /// <summary>
        /// The first object found, or null when none was.
        /// </summary>
        DirectoryObject GetOne();
    }
}
