using System;
using System.Collections.Generic;
using System.DirectoryServices;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// Directory searches over LDAP.
    /// </summary>
    public static class DirectoryServiceHelper
    {
        /// <summary>
        /// Searches every domain of the forest for objects matching the filter and loads the
        /// given attributes (and the distinguished name) of each.
        /// </summary>
        public static IDirectoryObjectCollection Find(ADForest forest, SearchFilter filter, AttributeType[] attributes)
        {
            List<DirectoryObject> found = new List<DirectoryObject>();
            foreach (string root in forest.SearchRoots)
            {
                using (DirectoryEntry entry = new DirectoryEntry(root))
                using (DirectorySearcher searcher = new DirectorySearcher(entry, filter.ToString()))
                {
                    // A non-zero page size makes the searcher ask for results page by page, so a
                    // domain holding more objects than the server's size limit still returns all
                    // of them.
                    searcher.PageSize = 500;
                    // The distinguished name is loaded whatever attributes the caller asks for.
                    searcher.PropertiesToLoad.Add(AttributeType.DistinguishedName.AttributeName);
                    foreach (AttributeType attribute in attributes)
                    {
                        searcher.PropertiesToLoad.Add(attribute.AttributeName);
                    }
                    // The result collection holds unmanaged resources, so it is disposed before
                    // the next root is searched.
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            found.Add(new DirectoryObject(result));
                        }
                    }
                }
            }
            // Objects come in the order of SearchRoots, and within each root in the order the
            // server returned them.
            return new DirectoryObjectCollection(found);
        }
    }
}
