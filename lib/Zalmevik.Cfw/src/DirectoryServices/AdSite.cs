using System.DirectoryServices.ActiveDirectory;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// The directory site of this computer.
    /// </summary>
    public class AdSite
    {
        private AdSite(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// This computer's site, or null when it is in none.
        /// </summary>
        public static AdSite GetCurrent()
        {
            try
            {
                return new AdSite(ActiveDirectorySite.GetComputerSite().Name);
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                return null;
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
