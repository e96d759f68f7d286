/*
 * Finds and caches the folders and files the application uses. The install paths and the
 * find-session file come from the registry, the per-user data, document and log folders from
 * special folders, and the deployment report location from Windows Installer. Each property fills
 * a static field on first use and returns that field afterwards. InstallPath, GPInsatllPath and
 * FindSessionPath use null to mean "not yet looked up", while LogFolderPath and
 * DeploymentReportPath look up again for as long as their field is empty. LogFolderPath is the
 * only property that writes anything: it creates its configured folder and saves new values to the
 * registry.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Win32;

namespace Zalmevik.SolraFen.Util
{
    public static class Paths
    {
        const string PRODUCT_NAME = "SolraFen";
        static string COMPANY_NAME = Branding.Resources.CompanyName;
        const string MYDOC_PATH = "My SolraFen Files";
        const string INSTALL_PATH = "InstallPath";
        const string GP_INSTALL_PATH = "GPInstallPath";
        const string LOG_FOLDER = "Log";
        const string LOG_PATH = "LogPath";
        const string FIND_SESSION_PATH = "FilePath";
        const string DEPLOYMENT_REPORT_UPGRADECODE = "{76DADE0F-6BF9-4408-A6F8-439021320FFF}";
        const string DEPLOYMENT_REPORT_COMPONMENTID = "{63516510-A4D2-4E4B-851C-C3F1D52EB0E3}";

        /// <summary>
        /// A null field means that path has not been resolved yet.
        /// </summary>
        static string m_installPath = null;
        static string m_gpInstallPath = null;
        static string m_appdatapath = null;
        static string m_mydocpath = null;
        static string m_logFolderPath = null;
        static string m_findSessionPath = null;
        static string m_deploymentReportPath = null;

        /// <summary>
        /// Reads the InstallPath value from Registry.GetRootRegistryKey(false). If the key is
        /// missing or a SecurityException occurs, callers get null rather than an empty string.
        /// </summary>
        public static string InstallPath
        {
            get
            {
                if (m_installPath == null)
                {
                    // Cache both positive and negative result.
                    m_installPath = String.Empty;

                    try
                    {
                        RegistryKey key = Registry.GetRootRegistryKey(false);
                        if (key != null)
                        {

                            m_installPath = key.GetValue(INSTALL_PATH) as String;
                        }
                    }
                    catch (System.Security.SecurityException)
                    {
                    }
                }

                if (m_installPath == String.Empty)
                {
                    return null;
                }
                else
                {
                    return m_installPath;
                }
            }
        }

        /// <summary>
        /// Does the same lookup as InstallPath for the GPInstallPath value, with its own cached
        /// field.
        /// </summary>
        public static string GPInsatllPath
        {
            get
            {
                if (m_gpInstallPath == null)
                {
                    // Cache both positive and negative result.
                    m_gpInstallPath = String.Empty;

                    try
                    {
                        RegistryKey key = Registry.GetRootRegistryKey(false);
                        if (key != null)
                        {

                            m_gpInstallPath = key.GetValue(GP_INSTALL_PATH) as String;
                        }
                    }
                    catch (System.Security.SecurityException)
                    {
                    }
                }

                if (m_gpInstallPath == String.Empty)
                {
                    return null;
                }
                else
                {
                    return m_gpInstallPath;
                }
            }
        }
        /// <summary>
        /// Builds ApplicationData\&lt;company&gt;\SolraFen without creating the folder, and caches
        /// the result for the life of the process.
        /// </summary>
        public static string AppDataPath
        {
            get
            {
                if (m_appdatapath == null)
                {
                    m_appdatapath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    m_appdatapath = System.IO.Path.Combine(m_appdatapath, COMPANY_NAME);
                    m_appdatapath = System.IO.Path.Combine(m_appdatapath, PRODUCT_NAME);
                }
                return m_appdatapath;
            }
        }
        public static string LogFolderPath
        {
            get
            {
                // Testing with IsNullOrEmpty instead of for null means a failed or missing lookup
                // is tried again on every read until a path is found.
                if (String.IsNullOrEmpty(m_logFolderPath))
                {
                    try
                    {
                        RegistryKey key = Registry.GetCurrentUserRegistryKey(false);
                        if (key != null)
                        {
                            m_logFolderPath = key.GetValue(LOG_PATH) as String;
                        }

                        // Try to create folder
                        if (!string.IsNullOrEmpty(m_logFolderPath) && !Directory.Exists(m_logFolderPath))
                        {
                            // Storing FullName turns a relative registry value into an absolute
                            // path.
                            DirectoryInfo dir = Directory.CreateDirectory(m_logFolderPath);
                            m_logFolderPath = dir.FullName;
                        }
                    }
                    catch (System.Exception)
                    {
                        // Any failure, such as a configured folder that cannot be created,
                        // discards the registry value so that the default below is used.
                        m_logFolderPath = String.Empty;
                    }

                    // Fall back to default if unavailable
                    if (String.IsNullOrEmpty(m_logFolderPath))
                    {
                        string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                        if (!String.IsNullOrEmpty(appDataFolder))
                        {
                            // The default folder is not created here. For example,
                            // AppData\<company>\SolraFen\Log.
                            m_logFolderPath = System.IO.Path.Combine(appDataFolder, COMPANY_NAME);
                            m_logFolderPath = System.IO.Path.Combine(m_logFolderPath, PRODUCT_NAME);
                            m_logFolderPath = System.IO.Path.Combine(m_logFolderPath, LOG_FOLDER);
                        }
                    }
                }

                return m_logFolderPath;
            }
            // Writes LogPath under the current-user key opened with true, then updates the cache;
            // the folder itself is not created here. Any failure, including a null key, comes out
            // as an ApplicationException that carries the original message.
            set
            {
                try
                {
                    RegistryKey key = Registry.GetCurrentUserRegistryKey(true);
                    key.SetValue(LOG_PATH, value);
                    m_logFolderPath = value;
                }
                catch (System.Exception e)
                {
                    throw new ApplicationException("The log folder will not be saved.\n" + e.Message);
                }
            }
        }

        /// <summary>
        /// Combines the Documents folder with "My SolraFen Files"; the folder is not created here.
        /// </summary>
        public static string MyDocPath
        {
            get
            {
                if (m_mydocpath == null)
                {
                    m_mydocpath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    m_mydocpath = System.IO.Path.Combine(m_mydocpath, MYDOC_PATH);
                }
                return m_mydocpath;
            }
        }

        /// <summary>
        /// If the value names a file that does not exist, it becomes an empty string, and that
        /// empty string is kept for later reads.
        /// </summary>
        public static string FindSessionPath
        {
            get
            {
                if (m_findSessionPath == null)
                {
                    m_findSessionPath = String.Empty;

                    try
                    {
                        m_findSessionPath = Registry.FindSessionRegistryKey(FIND_SESSION_PATH);

                        //Check whether the path is valid
                        if(!string.IsNullOrEmpty(m_findSessionPath) && !File.Exists(m_findSessionPath))
                        {
                            m_findSessionPath = string.Empty;
                        }
                    }
                    catch (System.Security.SecurityException)
                    { 
                    }
                }

                return m_findSessionPath;
            }
        }

        public static string DeploymentReportPath
        {
            get
            {
                // Finds the first product related to the upgrade code, then asks Windows Installer
                // for the component's path within that product. Exceptions, such as msi.dll
                // failing to load, are traced and leave the field empty, so the next read tries
                // again.
                if (String.IsNullOrEmpty(m_deploymentReportPath))
                {
                    try
                    {
                        string product = EnumRelatedProducts(Paths.DEPLOYMENT_REPORT_UPGRADECODE, 0);
                        if (!String.IsNullOrEmpty(product))
                        {
                            m_deploymentReportPath = GetComponentPath(product, Paths.DEPLOYMENT_REPORT_COMPONMENTID);
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.Error("Failed to get the path of the Deployment Report.", e);
                        m_deploymentReportPath = String.Empty;
                    }
                }

                return m_deploymentReportPath;
            }
        }

        [DllImport("msi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "MsiEnumRelatedProducts")]
        private static extern uint MsiEnumRelatedProducts(string lpUpgradeCode, int dwReserved, int lProductIndex, StringBuilder lpProductBuf);

        /// <summary>
        /// A non-zero return, including when no related product exists at that index, gives an
        /// empty string.
        /// </summary>
        private static string EnumRelatedProducts(string lpUpgradeCode, int lProductIndex)
        {
            StringBuilder productBuf = new StringBuilder(39);

            uint ret = MsiEnumRelatedProducts(lpUpgradeCode, 0, lProductIndex, productBuf);
            if (ret != 0) return String.Empty;

            return productBuf.ToString();
        }

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern uint MsiGetComponentPath(string szProduct, string szComponent, StringBuilder lpPathBuf, ref int pcchBuf);
        /// <summary>
        /// Returns whatever text the call leaves in the 1024-character buffer.
        /// </summary>
        private static string GetComponentPath(string product, string component)
        {
            int bufferSize = 1024;
            StringBuilder path = new StringBuilder(bufferSize);
            MsiGetComponentPath(product, component, path, ref bufferSize);
            return path.ToString();
        }
    }
}
