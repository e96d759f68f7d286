using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.Interface
{
    /// <summary>
    /// The ADSI script object of a directory user, as a script hands it in; the code reads only its path.
    /// </summary>
    [ComVisible(true)]
    public interface IADsUser : IADs
    {
    }
}
