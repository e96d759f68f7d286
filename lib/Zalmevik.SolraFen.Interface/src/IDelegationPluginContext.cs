namespace Zalmevik.SolraFen.Interface
{
    /// <summary>
    /// The context of a delegation plugin: the server, the credentials and the zone it works on.
    /// </summary>
    public interface IDelegationPluginContext : IPluginContext
    {
        string ZoneDn { get; set; }
        string Server { get; set; }
        string Username { get; set; }
        string Password { get; set; }
    }
}
