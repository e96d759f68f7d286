using System;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// One entry of a PersistentCacheDictionary as dumped to clients: its key, value and times.
    /// </summary>
    [Serializable]
    public class CacheEntryInfo<T>
    {
        public string Key { get; set; }

        public T Value { get; set; }

        public DateTime LastUpdated { get; set; }

        public DateTime LastAccessed { get; set; }

        public bool HasValue
        {
            get { return Value != null; }
        }

        public TimeSpan Age
        {
            get { return DateTime.UtcNow - LastUpdated; }
        }

        public bool WriteLocked { get; set; }

        public Error Error { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("(Key={0}, Value={1}, LastUpdated={2}, LastAccessed={3})", Key, Value, LastUpdated, LastAccessed);
        }
    }
}
