using System.Collections;
using System.Collections.Generic;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// The search results DirectoryServiceHelper.Find hands back.
    /// </summary>
    internal class DirectoryObjectCollection : IDirectoryObjectCollection
    {
        private readonly List<DirectoryObject> m_objects;

        public DirectoryObjectCollection(List<DirectoryObject> objects)
        {
            // The list is kept as given, not copied.
            m_objects = objects;
        }

        public int Count
        {
            get { return m_objects.Count; }
        }

        public DirectoryObject GetOne()
        {
            // This returns null when nothing was found. Otherwise it returns the first result in
            // search order.
            return m_objects.Count == 0 ? null : m_objects[0];
        }

        public IEnumerator<DirectoryObject> GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            // Dispose only empties the list, after which Count is 0. The objects in it are not
            // disposed.
            m_objects.Clear();
        }
    }
}
