using System;
using System.Collections.Generic;
using System.IO;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// A persistent, ordered map from string keys to byte arrays, held in one file.
    /// The file starts with a header (marker, version, key prefix length) followed by records,
    /// each one a key set to a value or a key removed. Opening the file replays the records into an
    /// ordered index; every change is appended and flushed at once, so a file left by a process
    /// that stopped is read up to its last whole record. A file opened for writing is compacted to
    /// one record per key when it holds stale records.
    /// FileMode.Open opens the file read-only and shared for reading; other modes open it for
    /// writing and lock it against every other opener.
    /// </summary>
    public class BTree : IDisposable
    {
        private const string Marker = "Zalmevik.Cfw.BTree";
        private const int Version = 1;
        private const byte SetRecord = 1;
        private const byte RemoveRecord = 2;

        private readonly string m_path;
        private readonly int m_keyPrefixLength;
        private readonly SortedDictionary<string, byte[]> m_index = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        private FileStream m_stream;
        private BinaryWriter m_writer;

        public BTree(string path, FileMode mode, int keyPrefixLength)
        {
            m_path = path;
            m_keyPrefixLength = keyPrefixLength;
            bool readOnly = mode == FileMode.Open;
            m_stream = new FileStream(path, mode, readOnly ? FileAccess.Read : FileAccess.ReadWrite, readOnly ? FileShare.Read : FileShare.None);
            int records = m_stream.Length == 0 ? 0 : Load();
            if (readOnly)
                return;

            if (m_stream.Length == 0 || records > m_index.Count)
                Rewrite();
            m_writer = new BinaryWriter(m_stream);
            m_stream.Seek(0, SeekOrigin.End);
        }

        /// <summary>
        /// The keys in ordinal order.
        /// </summary>
        public IEnumerable<string> Keys
        {
            get { return new List<string>(m_index.Keys); }
        }

        public bool TryGetValue(string key, out byte[] value)
        {
            return m_index.TryGetValue(key, out value);
        }

        public void Set(string key, byte[] value)
        {
            Append(SetRecord, key, value);
            m_index[key] = value;
        }

        public bool Remove(string key)
        {
            if (!m_index.ContainsKey(key))
                return false;
            Append(RemoveRecord, key, null);
            return m_index.Remove(key);
        }

        public void Dispose()
        {
            if (m_stream != null)
            {
                m_stream.Dispose();
                m_stream = null;
                m_writer = null;
            }
        }

        private int Load()
        {
            var reader = new BinaryReader(m_stream);
            if (reader.ReadString() != Marker || reader.ReadInt32() != Version)
                throw new InvalidDataException(string.Format("'{0}' is not a cache file", m_path));
            reader.ReadInt32();

            int records = 0;
            long end = m_stream.Position;
            try
            {
                while (m_stream.Position < m_stream.Length)
                {
                    byte kind = reader.ReadByte();
                    string key = reader.ReadString();
                    if (kind == SetRecord)
                    {
                        int length = reader.ReadInt32();
                        byte[] value = reader.ReadBytes(length);
                        if (value.Length < length)
                            break;
                        m_index[key] = value;
                    }
                    else
                        m_index.Remove(key);
                    records++;
                    end = m_stream.Position;
                }
            }
            catch (EndOfStreamException)
            {
                // A record cut short by a stop in mid-write: it is dropped.
            }
            if (end < m_stream.Length && m_stream.CanWrite)
                m_stream.SetLength(end);
            return records;
        }

        private void Rewrite()
        {
            m_stream.SetLength(0);
            var writer = new BinaryWriter(m_stream);
            writer.Write(Marker);
            writer.Write(Version);
            writer.Write(m_keyPrefixLength);
            foreach (var entry in m_index)
                WriteRecord(writer, SetRecord, entry.Key, entry.Value);
            writer.Flush();
        }

        private void Append(byte kind, string key, byte[] value)
        {
            if (m_writer == null)
                throw new InvalidOperationException(string.Format("'{0}' is open for reading only", m_path));
            WriteRecord(m_writer, kind, key, value);
            m_writer.Flush();
        }

        private static void WriteRecord(BinaryWriter writer, byte kind, string key, byte[] value)
        {
            writer.Write(kind);
            writer.Write(key);
            if (kind == SetRecord)
            {
                writer.Write(value.Length);
                writer.Write(value);
            }
        }
    }
}
