using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Xml;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// The version resource of a file, and facts about files that application filters compare:
    /// hash, owner, signer, requested execution level, drive.
    /// </summary>
    public class ExtendedFileInfo
    {
        public enum HashAlgorithmType
        {
            SHA1,
            SHA256
        }

        private readonly FileVersionInfo m_versionInfo;

        private ExtendedFileInfo(FileVersionInfo versionInfo)
        {
            m_versionInfo = versionInfo;
        }

        public string FileVersion { get { return m_versionInfo.FileVersion; } }

        public string ProductVersion { get { return m_versionInfo.ProductVersion; } }

        public string CompanyName { get { return m_versionInfo.CompanyName; } }

        public string FileDescription { get { return m_versionInfo.FileDescription; } }

        public string ProductName { get { return m_versionInfo.ProductName; } }

        public static ExtendedFileInfo GetVersionInfo(string path)
        {
            // Without a version resource the properties below are null.
            return new ExtendedFileInfo(FileVersionInfo.GetVersionInfo(path));
        }

        /// <summary>
        /// The hash of the stream's contents in upper-case hexadecimal.
        /// </summary>
        public static string GetHash(HashAlgorithmType algorithmType, Stream stream)
        {
            // Any algorithm other than SHA1 gets SHA256.
            using (HashAlgorithm algorithm = algorithmType == HashAlgorithmType.SHA1 ? (HashAlgorithm)SHA1.Create() : SHA256.Create())
                return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", string.Empty);
        }

        public static IdentityReference GetFileOwner(string path)
        {
            // The owner is given as a SID, not an account name, so no name lookup is needed.
            return File.GetAccessControl(path).GetOwner(typeof(SecurityIdentifier));
        }

        /// <summary>
        /// The certificate the file is signed with (Authenticode); throws CryptographicException
        /// for an unsigned file.
        /// </summary>
        public static X509Certificate GetFileSignature(string path)
        {
            return X509Certificate.CreateFromSignedFile(path);
        }

        public static DriveType GetDriveType(string path)
        {
            // The full path is resolved first, so a relative path is taken against the current
            // directory.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).DriveType;
        }

        public static uint GetDriveVolumeSerial(string path)
        {
            uint serial, maximumComponentLength, flags;
            // The name buffers are null with size 0, since only the serial number is wanted.
            if (!GetVolumeInformation(Path.GetPathRoot(Path.GetFullPath(path)), null, 0, out serial, out maximumComponentLength, out flags, null, 0))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            return serial;
        }

        /// <summary>
        /// The level of requestedExecutionLevel in the executable's manifest (resource 1 of type
        /// RT_MANIFEST); null when it has none.
        /// </summary>
        public static string GetExecutionLevelFromApplicationManifest(string path)
        {
            const uint LOAD_LIBRARY_AS_DATAFILE = 2;
            // As a data file the module is mapped only for reading resources: none of its code
            // runs and its imports are not resolved.
            var module = LoadLibraryEx(path, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
            if (module == IntPtr.Zero)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // Name 1 and type 24 are CREATEPROCESS_MANIFEST_RESOURCE_ID and RT_MANIFEST. A
                // manifest under any other resource id is not found and gives null.
                var resource = FindResource(module, (IntPtr)1, (IntPtr)24);
                if (resource == IntPtr.Zero)
                    return null;
                var size = SizeofResource(module, resource);
                var data = new byte[size];
                // The resource memory belongs to the module, so it is copied out before
                // FreeLibrary runs.
                Marshal.Copy(LockResource(LoadResource(module, resource)), data, 0, (int)size);
                var manifest = new XmlDocument();
                manifest.LoadXml(Encoding.UTF8.GetString(data).TrimStart('\uFEFF'));
                // local-name() matches the element whatever namespace or prefix the manifest uses.
                var level = manifest.SelectSingleNode("//*[local-name()='requestedExecutionLevel']/@level");
                return level == null ? null : level.Value;
            }
            finally
            {
                // The module is freed on every path, including when there is no manifest and when
                // parsing throws.
                FreeLibrary(module);
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeName, int volumeNameSize, out uint serialNumber, out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemName, int fileSystemNameSize);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string fileName, IntPtr file, uint flags);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr FindResource(IntPtr module, IntPtr name, IntPtr type);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint SizeofResource(IntPtr module, IntPtr resource);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LoadResource(IntPtr module, IntPtr resource);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LockResource(IntPtr data);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr module);
    }
}
