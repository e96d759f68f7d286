using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// The UNIX group profiles defined on one computer.
    /// </summary>
    [ComVisible(true)]
    public interface IComputerGroupUnixProfiles : IGroupUnixProfiles
    {
        IHierarchicalGroup Find(IHierarchicalZoneComputer computer);
    }
}
