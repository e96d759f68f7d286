using System.Data;

namespace Zalmevik.SolraFen.Util.StorageCenter
{
    /// <summary>
    /// A storage connection: where it points and how its entries are loaded and saved.
    /// </summary>
    public interface IConnection
    {
        string Server { get; set; }
        string UserName { get; set; }
        string Password { get; set; }
        StorageTypes StorageType { get; set; }
        void Load();
        void SaveEntry();
        void SaveEntry(DataSet ds);
    }
}
