namespace Zalmevik.SolraFen.Interface
{
    /// <summary>
    /// A task UI with a stable identifier.
    /// </summary>
    public interface ITaskUI2 : ITaskUI
    {
        string TaskID { get; }
    }
}
