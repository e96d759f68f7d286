using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.Interface
{
    /// <summary>
    /// The ADSI script object of a directory entry, as a script hands it in; the code reads only its path.
    /// </summary>
    [ComVisible(true)]
    public interface IADs
    {
        string ADsPath { get; }
    }
}
