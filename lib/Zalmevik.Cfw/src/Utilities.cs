using System;
using System.Collections.Generic;
using System.Threading;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// Small helpers shared by the programs.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// A timeout that never expires.
        /// </summary>
        public static readonly TimeSpan TimeSpanInfinite = Timeout.InfiniteTimeSpan;

        /// <summary>
        /// The value, or "&lt;none&gt;" when it is null or empty (for log and display text).
        /// </summary>
        public static string NoneIfNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value) ? "<none>" : value;
        }

        /// <summary>
        /// The items separated by commas, in brackets.
        /// </summary>
        public static string ListToString<T>(this IEnumerable<T> items)
        {
            return items == null ? "<none>" : "[" + string.Join(", ", items) + "]";
        }

        /// <summary>
        /// The value without one leading and one trailing character c, where present.
        /// </summary>
        public static string TrimOne(this string value, char c)
        {
            if (string.IsNullOrEmpty(value)) return value;
            if (value[0] == c) value = value.Substring(1);
            if (value.Length > 0 && value[value.Length - 1] == c) value = value.Substring(0, value.Length - 1);
            return value;
        }

        /// <summary>
        /// Waits on the monitor of mutex (which the caller does not hold) until condition is true
        /// or timeout passes; whoever changes the condition pulses the mutex. True when the
        /// condition became true.
        /// </summary>
        public static bool WaitForCondition(object mutex, Func<bool> condition, TimeSpan timeout)
        {
            var deadline = timeout == TimeSpanInfinite ? DateTime.MaxValue : DateTime.UtcNow + timeout;
            lock (mutex)
            {
                while (!condition())
                {
                    var left = deadline == DateTime.MaxValue ? TimeSpanInfinite : deadline - DateTime.UtcNow;
                    if (left != TimeSpanInfinite && left <= TimeSpan.Zero)
                        return false;
                    Monitor.Wait(mutex, left);
                }
                return true;
            }
        }
    }
}
