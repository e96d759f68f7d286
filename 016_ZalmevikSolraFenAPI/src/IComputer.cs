using System.DirectoryServices;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.Interface;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// A computer joined to a zone: its zone, agent and licence data.
    /// </summary>
    [ComVisible(true)]
    public interface IComputer
    {
        bool IsWritable { get; }
        bool IsReadable { get; }
        bool IsOrphan { get; }
        Cims Cims { get; }
        string Name { get; }
        string CanonicalName { get; }
        IZone Zone { get; set; }
        IADs AdsiInterface { get; }
        bool TomcatEnabled { get; set; }
        bool JBossEnabled { get; set; }
        bool WebLogicEnabled { get; set; }
        bool WebSphereEnabled { get; set; }
        /// <summary>
        /// SchemaVersion is an int while Version is a long; they are separate values.
        /// </summary>
        int SchemaVersion { get; }
        long Version { get; }
        string ADsPath { get; }
        string ProfileADsPath { get; }
        string AgentVersion { get; }
        ComputerZoneMode ZoneMode { get; }
        string PreferredServer { get; }
        LicenseType LicenseType { get; }
        string Key { get; }
        void Commit();
        void Refresh();
        void Delete();
        /// <summary>
        /// Hidden from COM clients. AdsiInterface gives them a handle on the directory object
        /// instead.
        /// </summary>
        [ComVisible(false)]
        DirectoryEntry GetDirectoryEntry();
    }
}
