using System;

namespace Zalmevik.SolraFen.Util.Threading
{
    /// <summary>
    /// Represent a lockable data in a worker thread.
    /// </summary>
    /// <typeparam name="T">Type of data</typeparam>
    public class WorkerThreadData<T> : WorkerThreadData
    {
        public WorkerThreadData()
            : this(default(T))
        {
        }

        /// <summary>
        /// The parameterless constructor passes default(T), so the value starts as null or zero.
        /// </summary>
        public WorkerThreadData(T initialValue)
        {
            m_val = initialValue;
        }

        private T m_val;

        /// <summary>
        /// Get or Set the data.
        /// </summary>
        public T Value
        {
            get
            {
                using (ReadLock)
                {
                    return m_val;
                }
            }
            set
            {
                using (WriteLock)
                {
                    m_val = value;
                }
            }
        }

        /// <summary>
        /// Reads Value under the read lock, so the assignment bool b = data; takes a snapshot. A
        /// null data object throws NullReferenceException.
        /// </summary>
        public static implicit operator T(WorkerThreadData<T> data)
        {
            return data.Value;
        }
    }
}
