namespace Zalmevik.SolraFen.Interface
{
    /// <summary>
    /// A plugin that a plugin loader finds in an assembly, creates and initializes.
    /// </summary>
    public interface IPlugin
    {
        string Name { get; }
        void Initialize(IPluginContext context);
    }
}
