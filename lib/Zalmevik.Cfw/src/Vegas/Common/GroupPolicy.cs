using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Zalmevik.Cfw.Vegas.Common
{
    /// <summary>
    /// The group policy objects applied to this computer.
    /// </summary>
    public static class GroupPolicy
    {
        /// <summary>
        /// Asks for machine policy rather than user policy, which is why no user SID is passed.
        /// </summary>
        private const uint GPO_LIST_FLAG_MACHINE = 1;

        /// <summary>
        /// One applied policy object: its name and the folder of its machine settings.
        /// </summary>
        public class PolicyObject
        {
            public PolicyObject(string displayName, string fileSysPath)
            {
                DisplayName = displayName;
                FileSysPath = fileSysPath;
            }

            public string DisplayName { get; private set; }

            public string FileSysPath { get; private set; }
        }

        /// <summary>
        /// Layout must match the native GROUP_POLICY_OBJECT. szGPOName is an inline array of 50
        /// characters, while the other strings are pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct GROUP_POLICY_OBJECT
        {
            public uint dwOptions;
            public uint dwVersion;
            public string lpDSPath;
            public string lpFileSysPath;
            public string lpDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string szGPOName;
            public int GPOLink;
            public IntPtr lParam;
            public IntPtr pNext;
            public IntPtr pPrev;
            public string lpExtensions;
            public IntPtr lParam2;
            public string lpLink;
        }

        /// <summary>
        /// The machine's policy objects that the extension applied, in the order applied.
        /// </summary>
        public static List<PolicyObject> GetMachineGPOList(Guid extension)
        {
            IntPtr list;
            // A null machine name means this computer. The Win32 error is returned directly rather
            // than through GetLastError.
            uint error = GetAppliedGPOList(GPO_LIST_FLAG_MACHINE, null, IntPtr.Zero, ref extension, out list);
            if (error != 0)
            {
                throw new ZalmevikException(SafeFormat.Format("GetAppliedGPOList failed with error {0}", error));
            }
            List<PolicyObject> policies = new List<PolicyObject>();
            try
            {
                // The native list is linked through pNext and ends at a null pointer. An empty
                // list gives no entries.
                for (IntPtr next = list; next != IntPtr.Zero; )
                {
                    // PtrToStructure copies the strings, so they remain valid after FreeGPOList.
                    GROUP_POLICY_OBJECT gpo = (GROUP_POLICY_OBJECT)Marshal.PtrToStructure(next, typeof(GROUP_POLICY_OBJECT));
                    policies.Add(new PolicyObject(gpo.lpDisplayName, gpo.lpFileSysPath));
                    next = gpo.pNext;
                }
            }
            finally
            {
                // FreeGPOList frees the whole chain, and it is called only when a list was
                // returned.
                if (list != IntPtr.Zero)
                {
                    FreeGPOList(list);
                }
            }
            return policies;
        }

        [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetAppliedGPOList(uint flags, string machineName, IntPtr sidUser, ref Guid extension, out IntPtr gpoList);

        [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
        private static extern bool FreeGPOList(IntPtr gpoList);
    }
}
