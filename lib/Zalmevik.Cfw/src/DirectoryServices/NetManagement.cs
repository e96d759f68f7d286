using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// Local users and groups of a machine (NetUserGetLocalGroups and NetLocalGroupGetMembers of
    /// netapi32). A failing call throws ZalmevikException with the error code.
    /// </summary>
    public static class NetManagement
    {
        public class LocalGroupMember
        {
            public SecurityIdentifier Sid { get; set; }

            public string Name { get; set; }
        }

        /// <summary>
        /// With this length the API allocates as much as the whole result needs, so one call
        /// returns every entry.
        /// </summary>
        private const int MAX_PREFERRED_LENGTH = -1;
        /// <summary>
        /// This also returns local groups the user belongs to through membership of domain groups.
        /// </summary>
        private const int LG_INCLUDE_INDIRECT = 1;

        /// <summary>
        /// The local groups the user belongs to (directly or through domain groups).
        /// </summary>
        public static IList<string> GetLocalUserGroups(string serverName, string userName)
        {
            IntPtr buffer;
            int read, total;
            // Level 0 entries hold a single string pointer each, hence the stride of IntPtr.Size.
            Check(NetUserGetLocalGroups(serverName, userName, 0, LG_INCLUDE_INDIRECT, out buffer, MAX_PREFERRED_LENGTH, out read, out total), userName);
            try
            {
                var groups = new List<string>();
                for (var index = 0; index < read; index++)
                    groups.Add(Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, index * IntPtr.Size)));
                return groups;
            }
            finally
            {
                // The API allocated the buffer, so it must be released with NetApiBufferFree, also
                // when reading it throws.
                NetApiBufferFree(buffer);
            }
        }

        public static IEnumerable<LocalGroupMember> GetLocalGroupMembers(string serverName, string groupName)
        {
            // The members come from a dictionary, so their order is not defined.
            return InternalGetLocalGroupMembers(serverName, groupName).Values;
        }

        /// <summary>
        /// The members of the local group by their SIDs (LOCALGROUP_MEMBERS_INFO_2).
        /// </summary>
        public static Dictionary<SecurityIdentifier, LocalGroupMember> InternalGetLocalGroupMembers(string serverName, string groupName)
        {
            IntPtr buffer;
            int read, total;
            // The resume handle starts at zero. One call is made, relying on MAX_PREFERRED_LENGTH
            // to return everything.
            IntPtr resume = IntPtr.Zero;
            Check(NetLocalGroupGetMembers(serverName, groupName, 2, out buffer, MAX_PREFERRED_LENGTH, out read, out total, ref resume), groupName);
            try
            {
                var members = new Dictionary<SecurityIdentifier, LocalGroupMember>();
                // Each entry is SID pointer, SID usage and name pointer. The usage field is padded
                // to pointer size, giving 12 bytes a record in a 32-bit process and 24 in a 64-bit
                // one.
                var size = IntPtr.Size * 3;
                for (var index = 0; index < read; index++)
                {
                    var entry = IntPtr.Add(buffer, index * size);
                    // The SID is read into a SecurityIdentifier before the buffer is freed below.
                    var sid = new SecurityIdentifier(Marshal.ReadIntPtr(entry));
                    // The name pointer is the third field. A SID listed twice keeps its last
                    // entry.
                    members[sid] = new LocalGroupMember { Sid = sid, Name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(entry, IntPtr.Size * 2)) };
                }
                return members;
            }
            finally
            {
                NetApiBufferFree(buffer);
            }
        }

        private static void Check(int status, string name)
        {
            // Any non-zero status throws, with the code in the message.
            if (status != 0)
                throw new ZalmevikException(SafeFormat.Format("Unable to read the local groups of '{0}': error {1}", name, status));
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetUserGetLocalGroups(string serverName, string userName, int level, int flags, out IntPtr buffer, int preferredMaximumLength, out int entriesRead, out int totalEntries);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetLocalGroupGetMembers(string serverName, string localGroupName, int level, out IntPtr buffer, int preferredMaximumLength, out int entriesRead, out int totalEntries, ref IntPtr resumeHandle);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);
    }
}
