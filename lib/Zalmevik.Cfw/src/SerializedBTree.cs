using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// A <see cref="BTree"/> whose entries hold either a value of type T or the <see cref="Error"/>
    /// cached in its place, each written with the binary formatter behind a one-byte tag.
    /// </summary>
    public class SerializedBTree<T> where T : class
    {
        private const byte ValueTag = 0;
        private const byte ErrorTag = 1;

        private readonly BTree m_tree;

        public SerializedBTree(BTree tree)
        {
            m_tree = tree;
        }

        public IEnumerable<string> Keys
        {
            get { return m_tree.Keys; }
        }

        /// <summary>
        /// Reads the entry of a key: its value, or the error cached for it.
        /// </summary>
        public bool TryGetValue(string key, out T value, out Error error)
        {
            value = null;
            error = null;
            byte[] data;
            if (!m_tree.TryGetValue(key, out data))
                return false;

            using (var stream = new MemoryStream(data, 1, data.Length - 1))
            {
                object item = new BinaryFormatter().Deserialize(stream);
                if (data[0] == ErrorTag)
                    error = (Error)item;
                else
                    value = (T)item;
            }
            return true;
        }

        /// <summary>
        /// Writes the entry of a key: its value, or when error is given, that error.
        /// </summary>
        public void Set(string key, T value, Error error)
        {
            using (var stream = new MemoryStream())
            {
                stream.WriteByte(error != null ? ErrorTag : ValueTag);
                new BinaryFormatter().Serialize(stream, error != null ? (object)error : value);
                m_tree.Set(key, stream.ToArray());
            }
        }

        public bool Remove(string key)
        {
            return m_tree.Remove(key);
        }
    }
}
