using System.Collections;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// The UNIX profiles of one group, one a zone.
    /// </summary>
    [ComVisible(true)]
    public interface IGroupUnixProfiles
    {
        int Count { get; }
        bool IsEmpty { get; }
        IGroupUnixProfile Find(IZone zone);
        void Refresh();
        IEnumerator GetEnumerator();
    }
}
