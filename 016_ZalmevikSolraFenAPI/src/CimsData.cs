using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.Util;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// The multi-valued "key:value" data of a directory object (its keywords or description).
    /// Each stored string is split at its first ':' only, so a value may hold further colons;
    /// several strings with one key give one key with several values. A string without ':' is
    /// kept as it is and written back unchanged.
    /// </summary>
    [ComVisible(false)]
    public class CimsData
    {
        private readonly Dictionary<string, DataValueCollection> m_values = new Dictionary<string, DataValueCollection>();
        private readonly List<string> m_unkeyed = new List<string>();

        public CimsData()
        {
        }

        public CimsData(ICollection data)
        {
            LoadData(data);
        }

        public CimsData(CimsData data)
        {
            foreach (KeyValuePair<string, DataValueCollection> pair in data.m_values)
            {
                m_values[pair.Key] = new DataValueCollection(pair.Value);
            }
            m_unkeyed.AddRange(data.m_unkeyed);
        }

        /// <summary>
        /// The values under a key; a key not held yet gets an empty collection, so setting its
        /// Value stores it. Setting null removes the key.
        /// </summary>
        public DataValueCollection this[string key]
        {
            get
            {
                DataValueCollection values;
                if (!m_values.TryGetValue(key, out values))
                {
                    values = new DataValueCollection();
                    m_values[key] = values;
                }
                return values;
            }
            set
            {
                if (value == null)
                    m_values.Remove(key);
                else
                    m_values[key] = value as DataValueCollection ?? new DataValueCollection(value);
            }
        }

        public ICollection<string> Keys
        {
            get { return m_values.Keys; }
        }

        public void Add(string key, IList values)
        {
            this[key] = values as DataValueCollection ?? new DataValueCollection(values);
        }

        public bool Contains(string key)
        {
            DataValueCollection values;
            return m_values.TryGetValue(key, out values) && values.Count > 0;
        }

        public void Remove(string key)
        {
            m_values.Remove(key);
        }

        public void Clear()
        {
            m_values.Clear();
            m_unkeyed.Clear();
        }

        /// <summary>
        /// Adds the "key:value" strings of a directory attribute; values that are not strings
        /// are skipped.
        /// </summary>
        public void LoadData(ICollection data)
        {
            if (data == null)
                return;
            foreach (object o in data)
            {
                string s = o as string;
                if (s == null)
                    continue;
                int colon = s.IndexOf(':');
                if (colon < 0)
                    m_unkeyed.Add(s);
                else
                    this[s.Substring(0, colon)].Add(s.Substring(colon + 1));
            }
        }

        /// <summary>
        /// The data as the strings to store in the attribute: one "key:value" per value, keys in
        /// the order they were first added.
        /// </summary>
        public string[] GetData()
        {
            List<string> data = new List<string>(m_unkeyed);
            foreach (KeyValuePair<string, DataValueCollection> pair in m_values)
            {
                foreach (object value in pair.Value)
                {
                    data.Add(pair.Key + ":" + value);
                }
            }
            return data.ToArray();
        }

        /// <summary>
        /// Reads a stored flag ("True"/"False" in any case); a missing value is false, and an
        /// unreadable one is logged under the name given and read as false.
        /// </summary>
        public static bool ParseBool(string value, string name)
        {
            bool result = false;
            if (!string.IsNullOrEmpty(value) && !bool.TryParse(value.Trim(), out result))
            {
                Trace.Warning("Invalid value '{0}' for {1}", value, name);
            }
            return result;
        }

        /// <summary>
        /// Reads a stored number; a missing value is 0, and an unreadable one is logged under the
        /// name given and read as 0.
        /// </summary>
        public static long ParseInt(string value, string name)
        {
            long result = 0;
            if (!string.IsNullOrEmpty(value) && !long.TryParse(value.Trim(), out result))
            {
                Trace.Warning("Invalid value '{0}' for {1}", value, name);
            }
            return result;
        }
    }
}
