namespace Zalmevik.Cfw.DirectoryServices.ActiveDirectory
{
    /// <summary>
    /// A computer object of a domain.
    /// </summary>
    public class ADComputer
    {
        public string Sam { get; set; }

        public string OperatingSystem { get; set; }
    }
}
