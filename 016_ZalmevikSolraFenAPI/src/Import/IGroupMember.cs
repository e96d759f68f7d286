namespace Zalmevik.SolraFen.API.Import
{
    using System;
    using System.DirectoryServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// An IGroupMember object represents a member in the group members collection of a group information instance.
    /// This object is a memeber of collection IGroupMembers. It records a member's NT name and its candidate DN (006534)
    /// There are two ways to use this object
    /// 1. From DZ side
    /// 2. From Imported XML
    /// </summary>
    /// <seealso cref="IGroupMembers"/>
    [
    ComVisible(true)
    ]
    public interface IGroupMember: IDisposable
    {
        /// <summary>
        /// Get or set the NT name for the member.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Get or set the candidate distinguished name.
        /// </summary>
        string CandidateDN { get; set; }
    }
}
