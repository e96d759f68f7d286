using System.Runtime.InteropServices;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// The IADsADSystemInfo interface of the ADSystemInfo COM class (a dual interface: the
    /// properties stand in their vtable order, so the ones before DomainDnsName are declared too).
    /// </summary>
    [ComImport]
    [Guid("5BB11929-AFD1-11D2-9CB9-0000F87A369E")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IADsADSystemInfo
    {
        string UserName { get; }

        string ComputerName { get; }

        string SiteName { get; }

        string DomainShortName { get; }

        string DomainDnsName { get; }
    }
}
