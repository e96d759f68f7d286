/*
 * Declares an empty class that carries no state and performs no work.
 */
namespace Zalmevik.SolraFen.Util.StorageCenter
{
    public class StorageList
    {
        public StorageList()
        { 
        }
    }
}
