/*
 * Holds a security identifier in its string form. It is built either from a string as given, or
 * from binary SID bytes converted through the Windows advapi32 ConvertSidToStringSid call, and
 * equality and hashing both use that string.
 */
using System;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.Util.Properties;

namespace Zalmevik.SolraFen.Util.DirectoryServices
{
    public class Sid
    {
        private string m_sid;

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(IntPtr pSID,
            [In, Out, MarshalAs(UnmanagedType.LPTStr)] ref string pStringSid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ConvertStringSidToSid(string StringSid,
            out IntPtr ptrSid);

        private Sid()
        {
        }

        internal static Sid CreateInstance(string sid)
        {
            Sid sidObject = new Sid();
            sidObject.m_sid = sid;
            return sidObject;
        }

        internal static Sid CreateInstance(byte[] sidBytes)
        {
            Sid sid = new Sid();
            IntPtr ptrSid = IntPtr.Zero;
            try
            {
                // The bytes are copied into unmanaged memory because the native call takes a
                // pointer. The finally block frees that memory whether the conversion succeeds or
                // throws.
                ptrSid = Marshal.AllocHGlobal(sidBytes.Length);
                Marshal.Copy(sidBytes, 0, ptrSid, sidBytes.Length);
                if (!ConvertSidToStringSid(ptrSid, ref sid.m_sid))
                {
                    // On failure, the last Win32 error is turned into an HRESULT and thrown as the
                    // matching exception.
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }
            }
            finally
            {
                if (ptrSid != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrSid);
                }
            }
            return sid;
        }

        public override string ToString()
        {
            return m_sid;
        }

        public override bool Equals(object obj)
        {
            Sid that = obj as Sid;
            // String equality here is ordinal, so two Sid objects are equal only when their string
            // forms match exactly.
            return that != null && m_sid.Equals(that.m_sid);
        }

        public override int GetHashCode()
        {
            return m_sid.GetHashCode();
        }
    }
}
