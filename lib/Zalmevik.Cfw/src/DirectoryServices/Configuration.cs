namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// Where a forest is reached: the name of one of its domains or of a server in it.
    /// </summary>
    public class Configuration
    {
        public Configuration(string domainName)
        {
            DomainName = domainName;
        }

        public string DomainName { get; private set; }
    }
}
