using System;
using System.Text;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Zalmevik.SolraFen.Util
{
    /// <summary>
    /// This class is used to read/update registry values. 
    /// </summary>
    public class Registry
    {
        public enum RegSAM
        {
            QueryValue = 0x0001,
            SetValue = 0x0002,
            CreateSubKey = 0x0004,
            EnumerateSubKeys = 0x0008,
            Notify = 0x0010,
            CreateLink = 0x0020,
            WOW64_32Key = 0x0200,
            WOW64_64Key = 0x0100,
            WOW64_Res = 0x0300,
            Read = 0X00020019,
            Write = 0X00020006,
            Execute = 0x00020019,
            AllAccess = 0x000F003F
        }


        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002);

        // Specific registry root key
        private const string REGISTRY_ROOT = @"SOFTWARE\Zalmevik\CIMS";
        private const string REGISTRY_FIND_SESSION = @"SOFTWARE\Zalmevik\DirectAudit\FindSessions";

        // Registry path to 64Bit SQLCE GAC - Will include version number
        private const string REGISTRY_SQLCE_64_GAC = @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server Compact Edition\v3.5\GAC";
        // Target for the above key - Contains Assembly Name and Version
        private const string REGISTRY_SQLCE_64_GAC_VALUE = "System.Data.SqlServerCe.dll_ENU_x64";
        // Registry path to 64Bit SQLCE Desktop_ENU Node - Will include version number
        private const string REGISTRY_SQLCE_64_ENU = @"SOFTWARE\Microsoft\Microsoft SQL Server Compact Edition\v3.5\ENU";
        // Target value for the above key - This value should exist
        private const string REGISTRY_SQLCE_64_ENU_VALUE = "DesktopRuntimeServicePackLevel";

        // Registry path to WOW64bit SQLCE GAC - Will include version number
        private const string REGISTRY_SQLCE_WOW_GAC = @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server Compact Edition\v3.5\GAC";
        // Target for the above key - Contains Assembly Name and Version
        private const string REGISTRY_SQLCE_WOW_GAC_VALUE = "System.Data.SqlServerCe.dll_ENU_x86";
        // Registry path to WOW64bit SQLCE Desktop_ENU Node - Will include version number
        private const string REGISTRY_SQLCE_WOW_ENU = @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server Compact Edition\v3.5\ENU";
        // Target value for the above key - This value should exist
        private const string REGISTRY_SQLCE_WOW_ENU_VALUE = "DesktopRuntimeServicePackLevel";

        // Registry path to 32Bit SQLCE GAC - Will include version number
        private const string REGISTRY_SQLCE_32_GAC = @"SOFTWARE\Microsoft\Microsoft SQL Server Compact Edition\v3.5\GAC";
        // Target for the above key - Contains Assembly Name and Version
        private const string REGISTRY_SQLCE_32_GAC_VALUE = "System.Data.SqlServerCe.dll_ENU_x86";
        // Registry path to  32Bit SQLCE Desktop_ENU Node - Will include version number
        private const string REGISTRY_SQLCE_32_ENU = @"SOFTWARE\Microsoft\Microsoft SQL Server Compact Edition\v3.5\ENU";
        // Target value for the above key - This value should exist
        private const string REGISTRY_SQLCE_32_ENU_VALUE = "DesktopRuntimeServicePackLevel";

        private const string ENABLE_GROUP_MEMBERSHIP_ASSOCIATION = "EnableGroupMembershipAssociation";
        private const string SEARCH_COMPUTER_USING_CN = "SearchComputerUsingCn";
        private const string EXACT_MATCH_ONLY = "ExactMatchOnly";
        private const string OPEN_ZONE_BATCH_SIZE = "OpenZoneBatchSize";

        // Registry value listing the trusts to ignore
        private const string REGISTRY_IGNORE_TRUST = "IgnoreTrusts";
        
        /// <summary>
        /// Default openzone batch size.
        /// </summary>
        private const int DEFAULT_OPEN_ZONE_BATCH_SIZE = 10;

        /// <summary>
        /// Declared with a uint hive and a pointer-sized handle, so the opened key lives in a plain
        /// IntPtr that only RegCloseKey releases; nothing else in this class owns or frees it.
        /// </summary>
        [DllImport("Advapi32.dll")]
        private static extern uint RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, out IntPtr phkResult);

        [DllImport("Advapi32.dll")]
        private static extern uint RegCloseKey(IntPtr hKey);

        // The RegQueryValueEx function retrieves the type and data for a specified value name associated with an open registry key.
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int RegQueryValueEx(
            int hKey,
            string lpValueName,
            int lpReserved,
            ref uint lpType,
            System.Text.StringBuilder lpData,
            ref uint lpcbData);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RegQueryValueEx(
            IntPtr hKey,
            string lpValueName,
            int lpReserved,
            ref uint lpType,
            System.Text.StringBuilder lpData,
            ref uint lpcbData);

        // Wrapper function to get a registry key value
        private static string GetRegKey(UIntPtr inHive, string inKeyName, string inPropertyName)
        {
            IntPtr hKey = IntPtr.Zero;
            try
            {
                // Always opens HKEY_LOCAL_MACHINE, whatever inHive holds. QueryValue combined with
                // WOW64_64Key reads the 64-bit view even from a 32-bit process.
                uint retVal = RegOpenKeyEx(
                        Registry.HKEY_LOCAL_MACHINE,
                        inKeyName,
                        0,
                        (int)(Registry.RegSAM.QueryValue | Registry.RegSAM.WOW64_64Key),
                        out hKey);
                // A nonzero result is a Win32 error code such as a missing key or denied access;
                // callers get null, not an exception, and hKey stays 0, so the finally block does
                // not close it.
                if (retVal != 0)
                {
                    return null;
                }
                uint lpRegistryType = 0;
                // lpcbData counts bytes, but the StringBuilder holds 1024 characters (2048 bytes
                // in Unicode), so the declared size is within the buffer.
                uint lpcbData = 1024;
                System.Text.StringBuilder strBuffer = new System.Text.StringBuilder(1024);
                // The return code is ignored. If the value is missing or longer than the buffer,
                // this returns whatever the buffer holds, usually an empty string rather than
                // null.
                RegQueryValueEx(hKey, inPropertyName, 0, ref lpRegistryType, strBuffer, ref lpcbData);
                return strBuffer.ToString();
            }
            finally
            {
                // Zero means the open failed or never ran, so only a handle that was actually
                // opened gets closed.
                if (hKey != IntPtr.Zero)
                {
                    RegCloseKey(hKey);
                }
            }
        }
        /// <summary>
        /// Private so the class is used only through its static members.
        /// </summary>
        private Registry()
        {
        }

        public static bool IsExistSQLCE(bool is64BitOS)
        {
            bool bIsSQLCE = false;
            // On a 64-bit OS, both the x64 and the x86 (Wow6432Node) registrations must exist.
            // Either set alone counts as not installed.
            if (is64BitOS)
            {
                // Get A list of registry keys to verify that all bits of SQLCE are installed(x64 DLLs, x86 DLLs, and version)
                using (Microsoft.Win32.RegistryKey sqlce64Gac = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGISTRY_SQLCE_64_GAC))
                using (Microsoft.Win32.RegistryKey sqlce64Enu = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGISTRY_SQLCE_64_ENU))
                using (Microsoft.Win32.RegistryKey sqlceWOWGac = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGISTRY_SQLCE_WOW_GAC))
                using (Microsoft.Win32.RegistryKey sqlceWOWEnu = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGISTRY_SQLCE_WOW_ENU))
                // Query to see if all registry keys exist
                if (
                    sqlce64Gac != null &&
                    sqlce64Enu != null &&
                    sqlceWOWGac != null &&
                    sqlceWOWEnu != null &&
                    sqlce64Gac.GetValue(REGISTRY_SQLCE_64_GAC_VALUE) != null &&
                    sqlce64Enu.GetValue(REGISTRY_SQLCE_64_ENU_VALUE) != null &&
                    sqlceWOWGac.GetValue(REGISTRY_SQLCE_WOW_GAC_VALUE) != null &&
                    sqlceWOWEnu.GetValue(REGISTRY_SQLCE_WOW_ENU_VALUE) != null
                    )
                {
                    bIsSQLCE = true;
                }
            }
            else
            {
                // Get A list of registry keys to verify that all bits of SQLCE are installed(x86 DLLs, and version)
                using (Microsoft.Win32.RegistryKey sqlce32Gac = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGISTRY_SQLCE_32_GAC))
                using (Microsoft.Win32.RegistryKey sqlce32Enu = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGISTRY_SQLCE_32_ENU))
                // Query to see if all registry keys exist
                if (
                    sqlce32Gac != null &&
                    sqlce32Enu != null &&
                    sqlce32Gac.GetValue(REGISTRY_SQLCE_32_GAC_VALUE) != null &&
                    sqlce32Enu.GetValue(REGISTRY_SQLCE_32_ENU_VALUE) != null
                    )
                {
                    bIsSQLCE = true;
                }
            }

            return bIsSQLCE;
        }
        /// <summary>
        /// Returns null when the key is absent and writable is false. A read-only caller never
        /// creates the key, so callers must handle null.
        /// </summary>
        public static RegistryKey GetRootRegistryKey(bool writable)
        {
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGISTRY_ROOT, writable);
            if (key == null)
            {
                if (writable)
                {
                    // CreateSubKey needs write access to HKLM. Without it, this throws instead of
                    // returning null.
                    key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(REGISTRY_ROOT);
                }
            }
            if (key != null)
            {
                // Wrapped in the local RegistryKey so callers cannot climb to other hives through
                // the .NET key's own Open methods.
                return new RegistryKey(key);
            }

            return null;
        }

        /// <summary>
        /// Retrieve the current user hive registry.
        /// </summary>
        /// <param name="writable"></param>
        /// <returns></returns>
        public static RegistryKey GetCurrentUserRegistryKey(bool writable)
        {
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REGISTRY_ROOT, writable);
            if (key == null)
            {
                if (writable)
                {
                    key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REGISTRY_ROOT);
                }
            }
            if (key != null)
            {
                return new RegistryKey(key);
            }

            return null;
        }

        /// <summary>
        /// Reads through GetRegKey, so the result is null when the key cannot be opened and may be
        /// empty when the value is missing.
        /// </summary>
        public static string FindSessionRegistryKey(string inPropertyName)
        {
            return GetRegKey(Registry.HKEY_LOCAL_MACHINE, REGISTRY_FIND_SESSION, inPropertyName);
        }

        /// <summary>
        /// Gets whether association for group memberships is enabled.
        /// </summary>
        public static bool IsEnabledGroupMembershipAssociation
        {
            get
            {
                bool isEnabled = false;
                try
                {
                    // The key is never disposed here, so its handle stays open until the object is
                    // collected.
                    RegistryKey rootKey = Registry.GetRootRegistryKey(false);
                    if (rootKey != null)
                    {
                        // The cast expects a REG_DWORD. A value stored as a string or QWORD throws
                        // InvalidCastException, which the SecurityException catch does not handle.
                        int regValue = (int)rootKey.GetValue(ENABLE_GROUP_MEMBERSHIP_ASSOCIATION, 0);
                        isEnabled = regValue > 0;
                    }
                }
                catch (System.Security.SecurityException e)
                {
                    Zalmevik.SolraFen.Util.Trace.Warning("Failed to retrieve the registry for value EnableGroupMembershipAssociation", e);
                }

                return isEnabled;
            }
        }

        public static string[] IgnoredForeignTrusts
        {
            get
            {
                // Null, not an empty array, when the key or value is missing or is not a
                // REG_MULTI_SZ.
                string[] ignoredSites = null;
                try
                {
                    using (Zalmevik.SolraFen.Util.RegistryKey rootKey = Registry.GetRootRegistryKey(false))
                    {
                        if (rootKey != null)
                        {
                            object regValue = rootKey.GetValue(Registry.REGISTRY_IGNORE_TRUST);
                            // "as" turns a value of any other kind into null instead of throwing.
                            ignoredSites = regValue as string[];
                        }
                    }
                }
                catch (System.Security.SecurityException e)
                {
                    Zalmevik.SolraFen.Util.Trace.Warning("Failed to retrieve the registry for value IgnoreTrusts", e);
                }

                return ignoredSites;
            }
        }

        /// <summary>
        /// Gets whether searching computer record using Cn.
        /// </summary>
        public static bool SearchComputerUsingCn
        {
            get
            {
                bool search = false;
                try
                {
                    RegistryKey rootKey = Registry.GetRootRegistryKey(false);
                    if (rootKey != null)
                    {
                        // Like the group-membership flag, any positive DWORD means true. A
                        // non-DWORD value throws past the catch.
                        int regValue = (int)rootKey.GetValue(SEARCH_COMPUTER_USING_CN, 0);
                        search = regValue > 0;
                    }
                }
                catch (System.Security.SecurityException e)
                {
                    Zalmevik.SolraFen.Util.Trace.Warning("Failed to retrieve the registry for value SearchComputerUsingCn", e);
                }

                return search;
            }
        }

        /// <summary>
        /// Gets whether an import candidate must match exactly (by name only); any positive DWORD
        /// means true.
        /// </summary>
        public static bool IsExactMatchOnly
        {
            get
            {
                bool exact = false;
                try
                {
                    RegistryKey rootKey = Registry.GetRootRegistryKey(false);
                    if (rootKey != null)
                    {
                        exact = (int)rootKey.GetValue(EXACT_MATCH_ONLY, 0) > 0;
                    }
                }
                catch (System.Security.SecurityException e)
                {
                    Zalmevik.SolraFen.Util.Trace.Warning("Failed to retrieve the registry for value ExactMatchOnly", e);
                }

                return exact;
            }
        }

        /// <summary>
        /// Gets batch size for OpenZone. 
        /// </summary>
        public static int OpenZoneBatchSize
        {
            get
            {
                // Stays at 10 unless the stored value is a DWORD. A value of another kind is
                // ignored silently, and zero or negative numbers are passed through unchecked.
                int batchSize = DEFAULT_OPEN_ZONE_BATCH_SIZE;
                try
                {
                    RegistryKey rootKey = Registry.GetRootRegistryKey(false);
                    if (rootKey != null)
                    {
                        object regValue = rootKey.GetValue(OPEN_ZONE_BATCH_SIZE);
                        if (regValue is Int32)
                        {
                            batchSize = (int)regValue;
                            Trace.Information("Open zone batch size loaded: {0}", batchSize);
                        }
                    }
                }
                catch (System.Security.SecurityException e)
                {
                    Zalmevik.SolraFen.Util.Trace.Warning("Failed to retrieve the registry for value OpenZoneBatchSize", e);
                }

                return batchSize;
            }

        }

    }    // End of Registry class

    /// <summary>
    /// Wrap .net RegistryKey class with private constructor and disposition.
    /// So that user can not use RegistryKey.Open... method to acquire some other corresponding
    /// top level key.
    /// </summary>
    public sealed class RegistryKey : IDisposable
    {
        private Microsoft.Win32.RegistryKey m_regKey;
        private bool m_disposed;
        /// <summary>
        /// Resolved by name once per instance; it is only needed by the handle constructor, to
        /// reach the non-public constructor.
        /// </summary>
        private Type m_type = Type.GetType("Microsoft.Win32.RegistryKey");

        /// <summary>
        /// Construct a RegistryKey from a raw registry handle.
        /// </summary>
        /// <param name="hKey"></param>
        public RegistryKey(IntPtr hKey)
        {
            // .net 2.0 does not support SafeRegistryHandle(IntPtr, ownsHandle), 
            // use reflection to get private constructor
            Type handleType = Type.GetType("Microsoft.Win32.SafeHandles.SafeRegistryHandle");
            System.Reflection.ConstructorInfo ctor = handleType.GetConstructor(
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                null,
                new Type[] { typeof(System.IntPtr), typeof(bool) },
                null
            );

            // The handle is marked as owned (true), so closing or collecting the wrapper releases
            // the raw hKey. The caller must not close it too.
            object handler = ctor.Invoke(new object[] { hKey, true });
            ctor = m_type.GetConstructor(
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                null,
                new Type[] { handleType, typeof(bool) },
                null);

            // The second true also marks the key writable, whatever access the handle was opened
            // with.
            m_regKey = ctor.Invoke(new object[] { handler, true }) as Microsoft.Win32.RegistryKey;
        }

        /// <summary>
        /// Construct Zalmevik RegistryKey with existing .Net RegistryKey.
        /// </summary>
        /// <param name="regKey"></param>
        public RegistryKey(Microsoft.Win32.RegistryKey regKey)
        {
            m_regKey = regKey;
        }

        /// <summary>
        /// A new registryKey of a subkey. 
        /// </summary>
        /// <param name="name"></param>
        /// <param name="writable"></param>
        /// <returns></returns>
        public RegistryKey OpenSubKey(string name, bool writable)
        {
            Microsoft.Win32.RegistryKey regKey = m_regKey.OpenSubKey(name, writable);
            RegistryKey ret = null;
            if (regKey != null)
            {
                // Keeps this wrapper reachable until the native call has returned, so finalization
                // cannot close the parent handle mid-call.
                GC.KeepAlive(this);
                ret = new RegistryKey(regKey);
            }
            return ret;
        }

        /// <summary>
        /// Create a new subkey.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public RegistryKey CreateSubKey(string name)
        {
            Microsoft.Win32.RegistryKey regKey = m_regKey.CreateSubKey(name);
            RegistryKey ret = null;
            if (regKey != null)
            {
                GC.KeepAlive(this);
                ret = new RegistryKey(regKey);
            }

            return ret;
        }

        /// <summary>
        /// Delete a subkey.
        /// </summary>
        /// <param name="subkey"></param>
        /// <param name="throwOnMissingSubKey"></param>
        public void DeleteSubKey(string subkey, bool throwOnMissingSubKey)
        {
            m_regKey.DeleteSubKey(subkey, throwOnMissingSubKey);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Delete a subkey recursively.
        /// </summary>
        /// <param name="name"></param>
        public void DeleteSubKeyTree(string name)
        {
            m_regKey.DeleteSubKeyTree(name);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Get names of all subkey.
        /// </summary>
        /// <returns></returns>
        public string[] GetSubKeyNames()
        {
            string[] skNames = m_regKey.GetSubKeyNames();
            GC.KeepAlive(this);
            return skNames;
        }

        /// <summary>
        /// Get number of subkeys.
        /// </summary>
        public int SubKeyCount
        {
            get
            {
                int ret = m_regKey.SubKeyCount;
                GC.KeepAlive(this);
                return ret;
            }
        }

        /// <summary>
        /// Get names of all value.
        /// </summary>
        /// <returns></returns>
        public string[] GetValueNames()
        {
            string[] ret = m_regKey.GetValueNames();
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Get the number of value.
        /// </summary>
        public int ValueCount
        {
            get
            {
                int ret = m_regKey.ValueCount;
                GC.KeepAlive(this);
                return ret;
            }
        }

        public void SetValue(string name, object val)
        {
            m_regKey.SetValue(name, val);
            GC.KeepAlive(this);
        }

        public void SetValue(string name, object val, Microsoft.Win32.RegistryValueKind valueKind)
        {
            m_regKey.SetValue(name, val, valueKind);
            GC.KeepAlive(this);
        }

        public object GetValue(string name)
        {
            object ret = m_regKey.GetValue(name);
            GC.KeepAlive(this);
            return ret;
        }

        public object GetValue(string name, object defaultValue)
        {
            object ret = m_regKey.GetValue(name, defaultValue);
            GC.KeepAlive(this);
            return ret;
        }

        public object GetValue(string name, object defaultValue, Microsoft.Win32.RegistryValueOptions valueOptions)
        {
            object ret = m_regKey.GetValue(name, defaultValue, valueOptions);
            GC.KeepAlive(this);
            return ret;
        }

        public void DeleteValue(string name)
        {
            // The single-argument form never throws when the value is missing.
            DeleteValue(name, false);
            GC.KeepAlive(this);
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            m_regKey.DeleteValue(name, throwOnMissingValue);
            GC.KeepAlive(this);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Repeat calls are harmless. With disposing false nothing is closed, and the inner key
            // is left to its own finalizer.
            if (!this.m_disposed)
            {
                if (disposing)
                {
                    m_regKey.Close();
                }
            }
            m_disposed = true;
        }
    }   // End of RegistryKey class
}
