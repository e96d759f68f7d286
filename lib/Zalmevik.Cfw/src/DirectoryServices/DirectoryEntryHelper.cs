using System.DirectoryServices;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// Binds directory entries.
    /// </summary>
    public static class DirectoryEntryHelper
    {
        public static DirectoryEntry GetDirectoryEntry(string path, string userName, string password, AuthenticationTypes authenticationTypes)
        {
            // The entry binds on first use, so bad credentials or a bad path surface only then.
            // The caller disposes the entry.
            return new DirectoryEntry(path, userName, password, authenticationTypes);
        }
    }
}
