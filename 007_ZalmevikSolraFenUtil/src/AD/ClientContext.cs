using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.DirectoryServices;

namespace Zalmevik.SolraFen.Util.AD
{
    /// <summary>
    /// This class provide supports for access management. 
    /// Given a userdn, this will enumerate all the groups and attributes, retrieves all user privileges
    /// </summary>
    class ClientContext
    {


        /// <summary>
        /// Initialize a ClientContext from a UPN
        /// </summary>
        /// <param name="upn"></param>
        /// <returns></returns>
        internal static ClientContext Impersonate(string upn)
        {
            // Throws ClientContextBindingException when the name cannot be mapped, so no context
            // is built for an unknown account.
            SecurityIdentifier sid = GetSid(upn);
            // The context returned here is not bound, and its group list starts empty.
            return Impersonate(sid);
        }

        /// <summary>
        /// Bind to the client
        /// </summary>
        /// <param name="sid"></param>
        /// <returns></returns>
        internal static ClientContext Impersonate(SecurityIdentifier sid)
        {
            // Binding is left to the caller, so TokenGroupsSids on this context returns only what
            // Bind adds.
            ClientContext cContext = new ClientContext(sid);
            return cContext;
        }

        /// <summary>
        /// Initializes a ClientContext using a DirectoryEntry from a DiretoryEntry.
        ///
        /// This shortcircuits a binding using only the base DN.
        /// </summary>
        /// <param name="principcalEntry"></param>
        /// <returns></returns>
        internal static ClientContext Impersonate(DirectoryEntry principcalEntry)
        {
            //create the Security Identifier, which would be the first sid
            SecurityIdentifier sid = new SecurityIdentifier(DirectoryServices.GetStringSid(principcalEntry));
            // The user's own SID is always first in the list, ahead of every group SID.
            List<SecurityIdentifier> sids = new List<SecurityIdentifier>();

            sids.Add(sid);
            //refresh the cache on the attribute 'tokenGroups', which is a multi-valued attribute
            DirectoryEntryEx.RefreshCache(principcalEntry, new string[] { "tokenGroups" });
            // tokenGroups is computed by the directory and must be in the property cache before it
            // is read, which is why the refresh comes first.
            object[] tokenGroups = DirectoryEntryEx.GetProperties(principcalEntry, "tokenGroups").Value as object[];
            // An entry with no groups still yields a bound context holding just the user SID.
            if (tokenGroups != null && tokenGroups.Length > 0)
            {
                //The value may come back either as a single SID split into bytes
                //or as an array of byte[] SIDs.
                if (tokenGroups[0] is byte)
                {
                    // When the attribute holds one value it arrives as a flat byte array, so the
                    // bytes are joined back into a single SID.
                    byte[] tmp = Array.ConvertAll(tokenGroups, (object b) => (byte)b);
                    sids.Add(new SecurityIdentifier(tmp, 0));
                }
                else
                    foreach (byte[] tg in tokenGroups)
                    {
                        // Each element here is the binary form of one group SID.
                        sids.Add(new SecurityIdentifier(tg, 0));
                    }
            }
            // The context is marked bound, so Binded reports true without any further lookup.
            return new ClientContext(sid) { m_sids = sids, m_binded = true };
    
        }

        /// <summary>
        /// Get System.Security.Principal.SecurityIdentifier from UPN.
        /// </summary>
        /// <param name="upn">The UPN of user.</param>
        /// <returns>SecurityIdentifier of user.</returns>
        private static SecurityIdentifier GetSid(string upn)
        {
            // Stays null only if Translate throws something other than IdentityNotMappedException,
            // and that exception then propagates.
            SecurityIdentifier sid = null;                       

            // Map UPN to SID
            try
            {
                NTAccount acc = new NTAccount(upn);
                // Translate resolves the name through the Windows account lookup, so it needs a
                // reachable domain for domain accounts.
                sid = (SecurityIdentifier)acc.Translate(typeof(SecurityIdentifier));
            }
            catch (IdentityNotMappedException e)
            {                
                Trace.Error(String.Format("Failed to map '{0}' as domain user", upn), e);
                // The mapping failure is traced and then rethrown as a binding exception, with the
                // original kept as the inner exception.
                throw new ClientContextBindingException(String.Format("Failed to map '{0}' as domain user", upn), e);
            }

            return sid;
        }



        /// <summary>
        /// Object to lock when binding is performed or tested.
        /// </summary>
        private Object m_bindingLock = new Object();
        
        /// <summary>
        /// Initializes a new instance of the ClientContext class for the specified user.
        /// </summary>
        /// <param name="sid">The Windows SID of user.</param>
        internal ClientContext(SecurityIdentifier sid)
        {
            // All lists start empty and non-null, so the property getters never see a null list.
            m_sid = sid;
            m_sids = new List<SecurityIdentifier>();
            m_restrictedSids = new List<SecurityIdentifier>();
            m_privileges = new List<String>();
            m_binded = false;
        }

        /// <summary>
        /// Binds the context.
        /// </summary>
        internal void Bind()
        {
        }

        /// <summary>
        /// Retrieves all group sids from directory, port from AzMan, no longer used
        /// </summary>
        private void AzManBind()
        {
        }

        /// <summary>
        /// Retrieves all group sids from token, using LDAP query, no longer used
        /// </summary>
        private void LdapBind()
        {
            // Reads Binded under the lock, but does nothing when it is false.
            if (!Binded)
            {
            }
        }

        /// <summary>
        /// SecurityIdentifier data of all groups the user participates in, used by access management
        /// </summary>
        public SecurityIdentifier[] TokenGroupsSids
        {
            get
            {
                // Bind is called on every read, ahead of the copy.
                Bind();
                SecurityIdentifier[] clone = null;
                // We following the same convention as Windows Authorization API: the returned
                // data is not a reference to the internal table - you cannot change returned
                // data to internally stored informations.
                
                lock (m_bindingLock) //copy
                {
                     // The copy is made under the same lock that guards the binding state, so the
                     // count and the items are read together.
                     clone = new SecurityIdentifier[m_sids.Count];
                     for (int i = 0; i < m_sids.Count; i++)
                     {
                        // Clone the session,i.e. initialize a new copy with the same
                        // binary form. According to msdn, SecurityIdentifier is not inherited
                        // from ICloneable.
                        byte[] sBytes = new byte[m_sids[i].BinaryLength];
                        // The SID is copied through its binary form, so callers receive new
                        // objects and cannot change the stored ones.
                        m_sids[i].GetBinaryForm(sBytes, 0);
                        clone[i] = new SecurityIdentifier(sBytes, 0);
                     }
                }
                return clone;
            }
        }

        /// <summary>
        /// Currently empty, will be used for future changes
        /// </summary>
        public SecurityIdentifier[] DenyOnlySids
        {
            get
            {
                // A new empty array is returned on each call, never null.
                return new SecurityIdentifier[0];
            }
        }
        /// <summary>
        /// Currently empty, will be used for future changes
        /// </summary>
        public SecurityIdentifier[] RestrictedGroupSids
        {
            get
            {
                return new SecurityIdentifier[0];
            }
        }
        /// <summary>
        /// Currently empty, will be used for future changes
        /// </summary>
        public string[] Privileges
        {
            get
            {
                return new String[0];
            }
        }
        /// <summary>
        /// Specify whether the context has been properly binded
        /// </summary>
        internal bool Binded
        {
            get
            {
                bool binded = false;
                // The lock pairs this read with the locked copy in TokenGroupsSids.
                lock (m_bindingLock)
                {
                    binded = m_binded;
                }
                return binded;
            }
        }
         
        /// <summary>
        /// Holds the user SID followed by its group SIDs once bound.
        /// </summary>
        private List<SecurityIdentifier> m_sids;
        private List<SecurityIdentifier> m_restrictedSids;
        private List<String> m_privileges;
        private SecurityIdentifier m_sid;
        private bool m_binded;
        
         /// <summary>
        /// Retrieves the security information from the native methods
        /// </summary>
        private class Native
        {
            /// ERROR_SUCCESS -> 0(0x0)
            public const uint ERROR_SUCCESS = 0;

            /// HR_ERROR_IO_PENDING -> unchecked((int)0x800703E5)
            public const int HR_ERROR_IO_PENDING = unchecked((int)0x800703E5);

            /// HR_ERROR_MORE_DATA -> unchecked((int)0x800700EA)
            public const int HR_ERROR_MORE_DATA = unchecked((int)0x800700EA);

            /// HR_ERROR_INSUFFICIENT_BUFFER -> unchecked((int)0x8007007A)
            public const int HR_ERROR_INSUFFICIENT_BUFFER = unchecked((int)0x8007007A);

            /// AUTHZ_RM_FLAG_NO_AUDIT -> 0x00000001
            public const uint AUTHZ_RM_FLAG_NO_AUDIT = 0x00000001;

            /// S_OK -> 0x00000000L
            public const int S_OK = 0;

            /// S_FALSE -> 0x00000001L
            public const int S_FALSE = 0x00000001;

            /// ANYSIZE_ARRAY -> 50
            public const int ANYSIZE_ARRAY = 50;

            /// <summary>
            /// These Authz handle structs wrap a single 32-bit value.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            public struct AUTHZ_CLIENT_CONTEXT_HANDLE
            {
                /// int
                [MarshalAs(UnmanagedType.I4)]
                public Int32 unused;
            }

            public enum AUTHZ_CONTEXT_INFORMATION_CLASS
            {
                /// <summary>
                /// Values start at 1 and follow in order, so this order must match the native
                /// enumeration.
                /// </summary>
                AuthzContextInfoUserSid = 1,
                AuthzContextInfoGroupsSids,
                AuthzContextInfoRestrictedSids,
                AuthzContextInfoPrivileges,
                AuthzContextInfoExpirationTime,
                AuthzContextInfoServerContext,
                AuthzContextInfoIdentifier,
                AuthzContextInfoSource,
                AuthzContextInfoAll,
                AuthzContextInfoAuthenticationId,
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            public struct AUTHZ_RESOURCE_MANAGER_HANDLE
            {
                /// int
                [MarshalAs(UnmanagedType.I4)]
                public int unused;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            public struct LUID
            {
                public UInt32 LowPart;
                public Int32 HighPart;
            }

            public struct LUID_AND_ATTRIBUTES
            {
                public LUID Luid;
                public UInt32 Attributes;
            }

            /// Return Type: BOOL
            ///pAuthzResourceManager: PAUTHZ_RESOURCE_MANAGER_HANDLE
            [DllImport("Authz.dll", EntryPoint = "AuthzInitializeResourceManager", SetLastError = true)]
            public static extern bool AuthzInitializeResourceManager(
                 uint flags,
                 IntPtr pfnAccessCheck,
                 IntPtr pfnComputeDynamicGroups,
                 IntPtr pfnFreeDynamicGroups,
                 IntPtr ResourceManagerName,
                 ref AUTHZ_RESOURCE_MANAGER_HANDLE pAuthzResourceManager
             );


            /// Return Type: BOOL
            ///authzResourceManager: AUTHZ_RESOURCE_MANAGER_HANDLE
            [DllImport("Authz.dll", EntryPoint = "AuthzFreeResourceManager", SetLastError = true)]
            public static extern bool AuthzFreeResourceManager(
                 AUTHZ_RESOURCE_MANAGER_HANDLE authzResourceManager
            );


            /// Return Type: BOOL
            ///AuthzResourceManager: AUTHZ_RESOURCE_MANAGER_HANDLE
            ///pAuthzClientContext: PAUTHZ_CLIENT_CONTEXT_HANDLE
            [DllImport("Authz.dll", EntryPoint = "AuthzInitializeContextFromSid", SetLastError = true)]
            public static extern bool AuthzInitializeContextFromSid(
                 uint Flags,
                 IntPtr UserSid,
                 AUTHZ_RESOURCE_MANAGER_HANDLE AuthzResourceManager,
                 IntPtr pExpirationTime,
                 LUID Identifier,
                 IntPtr DynamicGroupArgs,
                 ref AUTHZ_CLIENT_CONTEXT_HANDLE pAuthzClientContext
             );



            /// Return Type: BOOL
            ///authzCliCtx: AUTHZ_CLIENT_CONTEXT_HANDLE
            [DllImport("Authz.dll", EntryPoint = "AuthzFreeContext", SetLastError = true)]
            public static extern bool AuthzFreeContext(
                 AUTHZ_CLIENT_CONTEXT_HANDLE authzCliCtx
            );


            /// Return Type: BOOL
            ///hAuthzClientContext: AUTHZ_CLIENT_CONTEXT_HANDLE
            ///InfoClass: AUTHZ_CONTEXT_INFORMATION_CLASS
            ///BufferSize: DWORD->unsigned int
            ///pSizeRequired: PDWORD->unsigned int*
            ///Buffer: PVOID*->void*
            [DllImport("Authz.dll", EntryPoint = "AuthzGetInformationFromContext", SetLastError = true)]
            public static extern bool AuthzGetInformationFromContext(
                 AUTHZ_CLIENT_CONTEXT_HANDLE hAuthzClientContext,
                 AUTHZ_CONTEXT_INFORMATION_CLASS InfoClass,
                 uint BufferSize,
                 ref uint pSizeRequired,
                 IntPtr Buffer
             );

            /// Return Type: HLOCAL->HANDLE->void*
            ///hMem: HLOCAL->HANDLE->void*
            [DllImport("Kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
            public static extern System.IntPtr LocalFree(System.IntPtr hMem);


            /// Return Type: BOOL
            ///StringSid: LPCWSTR->WCHAR*
            ///Sid: PSID*
            [DllImport("advapi32.dll", EntryPoint = "ConvertStringSidToSid", SetLastError = true)]
            public static extern bool ConvertStringSidToSid(
                [MarshalAs(UnmanagedType.LPWStr)]
                 string StringSid,
                 out System.IntPtr Sid);

            /// Return Type: BOOL
            ///Sid: PSID->PVOID->void*
            ///StringSid: LPWSTR*
            [DllImport("advapi32.dll", EntryPoint = "ConvertSidToStringSid", SetLastError = true)]
            public static extern bool ConvertSidToStringSid(
                 System.IntPtr Sid,
                 ref StringBuilder StringSid);
            

            /// Return Type: PVOID
            ///pSid: PSID->PVOID->void*
            [DllImport("advapi32.dll", EntryPoint = "FreeSid", SetLastError = true)]
            public static extern System.IntPtr FreeSid(System.IntPtr pSid);

            public struct SID_AND_ATTRIBUTES
            {
                public IntPtr Sid;
                public UInt32 Attributes;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct TOKEN_GROUPS
            {
                /// <summary>
                /// GroupCount gives how many Groups entries are valid; the marshalled array always
                /// has ANYSIZE_ARRAY slots.
                /// </summary>
                public UInt32 GroupCount;

                /// <summary>
                /// The fixed size of 50 caps how many entries marshal by value.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = ANYSIZE_ARRAY)]
                public SID_AND_ATTRIBUTES[] Groups;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct TOKEN_PRIVIEGES
            {
                public UInt32 PrivilegeCount;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = ANYSIZE_ARRAY)]
                public LUID_AND_ATTRIBUTES[] Privileges;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct PRIVILEGE_SET
            {
                public UInt32 PrivilegeCount;
                public UInt32 Control;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = ANYSIZE_ARRAY)]
                public LUID_AND_ATTRIBUTES[] Privilege;
            }


            /// Return Type: DWORD->unsigned int
            ///Sid: PSID->PVOID->void*
            [DllImport("advapi32.dll", EntryPoint = "GetLengthSid", SetLastError = true)]
            public static extern uint GetLengthSid(IntPtr pSid);


            [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeName", SetLastError = true)]
            public static extern bool LookupPrivilegeName(string lpSystemName, IntPtr lpLuid, string lpName, ref UInt32 cchName);

        }
    }
}
