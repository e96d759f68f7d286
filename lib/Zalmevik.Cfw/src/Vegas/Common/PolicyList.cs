using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Zalmevik.Cfw.Vegas.Common
{
    /// <summary>
    /// The values that a list of policy objects sets under one registry key, read from each
    /// object's Registry.pol file; a later object overrides an earlier one.
    /// </summary>
    public class PolicyList
    {
        /// <summary>
        /// These are the four bytes "PReg" read as a little-endian uint: 'P' (0x50) is the low
        /// byte.
        /// </summary>
        private const uint PReg = 0x67655250;
        private const uint REG_SZ = 1;
        private const uint REG_EXPAND_SZ = 2;

        /// <summary>
        /// Value names are matched without case, and a later write replaces an earlier one.
        /// </summary>
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public PolicyList(List<GroupPolicy.PolicyObject> policies, string key)
        {
            // Processing order matters: values from later policies override values from earlier
            // ones.
            foreach (GroupPolicy.PolicyObject policy in policies)
            {
                string file = Path.Combine(policy.FileSysPath, "Registry.pol");
                if (File.Exists(file))
                {
                    Read(File.ReadAllBytes(file), key);
                }
            }
        }

        /// <summary>
        /// Registry.pol: "PReg", version 1, then entries [key;value;type;size;data] written in
        /// UTF-16 with the numbers as 32-bit little-endian integers.
        /// </summary>
        private void Read(byte[] file, string key)
        {
            // Encoding.Unicode makes each ReadChar read one UTF-16 code unit.
            using (BinaryReader reader = new BinaryReader(new MemoryStream(file), Encoding.Unicode))
            {
                // The version is read only when the signature matches. A file shorter than 8 bytes
                // throws EndOfStreamException.
                if (reader.ReadUInt32() != PReg || reader.ReadUInt32() != 1)
                {
                    throw new ZalmevikException("Not a registry policy file");
                }
                // A truncated last entry throws EndOfStreamException, and values from this file
                // are then only partly taken.
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    reader.ReadChar(); // '['
                    string entryKey = ReadString(reader);
                    // Each ReadChar between fields skips one ';'. ReadString has already consumed
                    // the terminating NUL.
                    reader.ReadChar();
                    string name = ReadString(reader);
                    reader.ReadChar();
                    uint type = reader.ReadUInt32();
                    reader.ReadChar();
                    int size = reader.ReadInt32();
                    reader.ReadChar();
                    // The size is in bytes. For a string it includes the terminator, for example
                    // "abc" is 8 bytes.
                    byte[] data = reader.ReadBytes(size);
                    reader.ReadChar(); // ']'
                    // Only exact key matches are kept, and types other than REG_SZ and
                    // REG_EXPAND_SZ are skipped.
                    if (string.Equals(entryKey, key, StringComparison.OrdinalIgnoreCase) && (type == REG_SZ || type == REG_EXPAND_SZ))
                    {
                        m_values[name] = Encoding.Unicode.GetString(data).TrimEnd('\0');
                    }
                }
            }
        }

        private static string ReadString(BinaryReader reader)
        {
            StringBuilder text = new StringBuilder();
            // Reads up to and including the NUL. A string without a NUL runs to the end of the
            // stream and throws.
            for (char c = reader.ReadChar(); c != '\0'; c = reader.ReadChar())
            {
                text.Append(c);
            }
            return text.ToString();
        }

        /// <summary>
        /// Returns defaultValue when no policy set the name.
        /// </summary>
        public string GetString(string name, string defaultValue)
        {
            string value;
            return m_values.TryGetValue(name, out value) ? value : defaultValue;
        }
    }
}
