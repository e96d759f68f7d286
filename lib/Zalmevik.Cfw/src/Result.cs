using System;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// The outcome of looking up one key: its value, or the exception that stood in its way.
    /// </summary>
    [Serializable]
    public class Result<TKey, TValue>
    {
        public TKey Key { get; set; }

        public TValue Value { get; set; }

        public Exception Exception { get; set; }
    }
}
