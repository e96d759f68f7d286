namespace Zalmevik.SolraFen.API.Import
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Runtime.InteropServices;

	/// <summary>
	/// An IUserInfos object represents a collection of user information instances.
	/// </summary>
	[
    ComVisible(true)
	]
	public interface IUserInfos: IDisposable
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
        /// Get user information by its unique identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>The user info object.</returns>
        IUserInfo Find(string id);

        /// <summary>
        /// Gets an enumerator for this collection.
        /// </summary>
        /// <returns>An IEnumerator object.</returns>
        /// <remarks>It overrides method System.Collections.IEnumerable.GetEnumerator().</remarks>
        // For COM interop
        IEnumerator GetEnumerator();
	}
}
