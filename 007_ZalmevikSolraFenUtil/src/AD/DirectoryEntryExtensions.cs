using System.DirectoryServices;

namespace Zalmevik.SolraFen.Util.AD
{
    /// <summary>
    /// The GetProperties helpers of DirectoryEntryEx as extension methods.
    /// </summary>
    public static class DirectoryEntryExtensions
    {
        /// <summary>
        /// Both overloads only forward, so entry.GetProperties(name) behaves exactly as
        /// DirectoryEntryEx.GetProperties(entry, name).
        /// </summary>
        public static PropertyValueCollection GetProperties(this DirectoryEntry entry, string propertyName)
        {
            return DirectoryEntryEx.GetProperties(entry, propertyName);
        }

        public static ResultPropertyValueCollection GetProperties(this SearchResult result, string propertyName)
        {
            return DirectoryEntryEx.GetProperties(result, propertyName);
        }
    }
}
