using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// The UNIX user profiles defined on one computer.
    /// </summary>
    [ComVisible(true)]
    public interface IComputerUserUnixProfiles : IUserUnixProfiles
    {
        IHierarchicalUser Find(IHierarchicalZoneComputer computer);
    }
}
