namespace Zalmevik.SolraFen.Util.StorageCenter
{
    /// <summary>
    /// The kind of store a storage connection writes to.
    /// </summary>
    public enum StorageTypes
    {
        None = 0,
        ActiveDirectory,
    }
}
