using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.Interface
{
    /// <summary>
    /// The ADSI script object of a directory group, as a script hands it in; the code reads only its path.
    /// </summary>
    [ComVisible(true)]
    public interface IADsGroup : IADs
    {
    }
}
