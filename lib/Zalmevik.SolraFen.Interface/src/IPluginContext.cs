namespace Zalmevik.SolraFen.Interface
{
    /// <summary>
    /// What a plugin is handed to reach the rest of the system.
    /// </summary>
    public interface IPluginContext
    {
        string Name { get; }
    }
}
