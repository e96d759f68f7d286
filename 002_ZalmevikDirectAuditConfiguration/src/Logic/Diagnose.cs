using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAudit.Common.Logic;
using Zalmevik.DirectAudit.Common.Logic.Api.AD;
using Zalmevik.DirectAudit.Configuration.Properties;

namespace Zalmevik.DirectAudit.Configuration.Logic
{
    /// <summary>
    /// The checks and facts behind the agent diagnostic report.
    /// </summary>
    public class Diagnose
    {
        /// <summary>
        /// The offline storage's drive is over the threshold when less than this share of it is
        /// free.
        /// </summary>
        public const double FreeSpaceThreshold = 0.1;

        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// An AgentConnection diagnose connects once to the agent's pipe.
        /// </summary>
        public Diagnose(DiagnoseType type)
        {
            if (type == DiagnoseType.AgentConnection)
            {
                try
                {
                    using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", AgentSettings.PipeName, PipeDirection.InOut))
                    {
                        pipe.Connect((int)ConnectTimeout.TotalMilliseconds);
                        CanConnectToService = true;
                    }
                }
                catch (Exception e) when (e is TimeoutException || e is IOException || e is UnauthorizedAccessException)
                {
                    Log.Verbose("Cannot connect to the agent's pipe {0}: {1}", AgentSettings.PipeName, e.Message);
                }
            }
        }

        public bool CanConnectToService { get; private set; }

        public string CurrentServiceStatus
        {
            get { return CanConnectToService ? Resources.DIAGNOSE_RUNNING : Resources.DIAGNOSE_NOTRUNNING; }
        }

        /// <summary>
        /// The bytes of the files in the offline storage (the spool folder); 0 when there is none.
        /// </summary>
        public static long OffLineStorageSize
        {
            get { return SpoolFiles().Sum(f => f.Length); }
        }

        private static IEnumerable<FileInfo> SpoolFiles()
        {
            string spool = AgentSettings.SpoolDir;
            if (string.IsNullOrEmpty(spool) || !Directory.Exists(spool))
            {
                return new FileInfo[0];
            }
            return new DirectoryInfo(spool).GetFiles("*", SearchOption.AllDirectories);
        }

        /// <summary>
        /// The bytes the offline storage takes on disk: each file rounded up to whole clusters of
        /// the drive; the plain size where the cluster size cannot be read.
        /// </summary>
        public static long GetDriverClusterValue(string path)
        {
            long cluster = 1;
            try
            {
                uint sectorsPerCluster, bytesPerSector, freeClusters, totalClusters;
                if (!string.IsNullOrEmpty(path) && GetDiskFreeSpace(Path.GetPathRoot(Path.GetFullPath(path)), out sectorsPerCluster, out bytesPerSector, out freeClusters, out totalClusters))
                {
                    cluster = (long)sectorsPerCluster * bytesPerSector;
                }
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                Log.Verbose("The cluster size is not known here");
            }
            return SpoolFiles().Sum(f => (f.Length + cluster - 1) / cluster * cluster);
        }

        private static DriveInfo GetDrive(string path)
        {
            string full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            // The drive is the one with the longest root that holds the path.
            return DriveInfo.GetDrives().Where(d => d.IsReady && full.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.RootDirectory.FullName.Length).FirstOrDefault();
        }

        /// <summary>
        /// "name (format): free MB free of total MB" of the drive that holds the path.
        /// </summary>
        public static string GetDriverInfo(string path)
        {
            DriveInfo drive = GetDrive(path);
            if (drive == null)
            {
                return Resources.DIAGNOSE_NOT_FOUND;
            }
            return string.Format(CultureInfo.CurrentCulture, "{0} ({1}): {2} MB free of {3} MB", drive.Name, drive.DriveFormat,
                drive.AvailableFreeSpace / (1024 * 1024), drive.TotalSize / (1024 * 1024));
        }

        public static bool DriveOverFreeSpaceThreshold
        {
            get
            {
                DriveInfo drive = GetDrive(AgentSettings.SpoolDir);
                return drive != null && drive.TotalSize > 0 && (double)drive.AvailableFreeSpace / drive.TotalSize < FreeSpaceThreshold;
            }
        }

        public static string CurrentMachineIP
        {
            get
            {
                return string.Join(", ", Dns.GetHostAddresses(Dns.GetHostName())
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()));
            }
        }

        public static string CurrentDomain
        {
            get { return SystemInfo.GetDomainName(); }
        }

        public static string CombineSites(IEnumerable<string> sites)
        {
            return string.Join("; ", sites);
        }

        public static string CombineTrustedComputer(IEnumerable<string> computers)
        {
            return string.Join("; ", computers);
        }

        /// <summary>
        /// The installation is in sync when exactly one directory object publishes its id.
        /// </summary>
        public static bool CheckInstallationInSyncByInstallationId(Provider provider, Guid installationId)
        {
            return provider.FindInstallations(installationId).Count() == 1;
        }

        /// <summary>
        /// The audit database for this computer: the first whose subnets hold one of its
        /// addresses, else the first that serves its site, else, for a computer in no site, the
        /// first one. Null when none fits.
        /// </summary>
        public static Common.Logic.Api.AD.AuditDatabase GetBestAuditDatabase(Installation installation, out bool subnetMatched)
        {
            IPAddress[] addresses = Dns.GetHostAddresses(Dns.GetHostName()).Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
            List<Common.Logic.Api.AD.AuditDatabase> databases = installation.AuditDatabases.ToList();
            subnetMatched = false;
            foreach (Common.Logic.Api.AD.AuditDatabase database in databases)
            {
                if (database.Subnets.Any(subnet => addresses.Any(address => InSubnet(address, subnet))))
                {
                    subnetMatched = true;
                    return database;
                }
            }
            AdSite site = AdSite.GetCurrent();
            if (site == null)
            {
                return databases.FirstOrDefault();
            }
            return databases.FirstOrDefault(d => d.ADSites.Contains(site.Name, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Whether an IPv4 address is in a subnet written "10.1.0.0/16".
        /// </summary>
        public static bool InSubnet(IPAddress address, string subnet)
        {
            string[] parts = subnet.Split('/');
            IPAddress network;
            int bits;
            if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out network) || !int.TryParse(parts[1], out bits) || bits < 0 || bits > 32)
            {
                return false;
            }
            uint mask = bits == 0 ? 0 : uint.MaxValue << (32 - bits);
            return (ToNumber(address) & mask) == (ToNumber(network) & mask);
        }

        private static uint ToNumber(IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetDiskFreeSpace(string rootPath, out uint sectorsPerCluster, out uint bytesPerSector, out uint freeClusters, out uint totalClusters);
    }
}
