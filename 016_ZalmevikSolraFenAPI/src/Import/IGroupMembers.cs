namespace Zalmevik.SolraFen.API.Import
{
    using System;
    using System.DirectoryServices;
    using System.Runtime.InteropServices;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// An IGroupMembers object represents a collection of pending group member objects.
    /// </summary>
    /// <seealso cref="IGroupMember"/>
    [
    ComVisible(true)
    ]
	public interface IGroupMembers: IEnumerable<IGroupMember>, IDisposable
	{
        /// <summary>
        /// Get the number of items in this collection.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Remove all items from this collection.
        /// </summary>
        void Clear();

        /// <summary>
        /// Add a user into a group information members collection.
        /// </summary>
        /// <param name="memberName">The display name of a member of a group.</param>
        /// <returns>The candidate distinguished name in Active Directory.</returns>
        IGroupMember Add(string memberName);

        /// <summary>
        /// Add a user into a group information members collection.
        /// </summary>
        /// <param name="memberNames">The display name of a member of a group.</param>
        void AddRange(ICollection<string> memberNames);

        /// <summary>
        /// Remove an item from this collection.
        /// </summary>
        /// <param name="member">The member to be removed.</param>
        void Remove(IGroupMember member);
	}
}
