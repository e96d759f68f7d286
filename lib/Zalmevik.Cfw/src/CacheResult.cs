using System;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// The outcome of looking up one key in a PersistentCacheDictionary: Found when a fresh
    /// entry was there, which holds a value or a cached exception (a negative entry).
    /// </summary>
    public class CacheResult<TKey, TValue> : Result<TKey, TValue>
    {
        public bool Found { get; set; }
    }
}
