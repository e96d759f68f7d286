using System.Threading;

namespace Zalmevik.SolraFen.Util.Threading
{
    /// <summary>
    /// Lock a worker thread data for Read only
    /// </summary>
    public class ReadLock : System.IDisposable
    {
        protected ReaderWriterLock m_rwl;

        /// <summary>
        /// Lock a worker thread data for read only
        /// </summary>
        /// <param name="rwl">Worker thread data</param>
        /// <param name="timeout">milli second to wait</param>
        public ReadLock(ReaderWriterLock rwl, int timeout)
        {
            m_rwl = rwl;
            // Acquires in the constructor. On timeout, ApplicationException leaves the
            // constructor, so the using block gets no object and nothing is released. Locks are
            // owned by the acquiring thread, so Dispose must run on that same thread.
            m_rwl.AcquireReaderLock(timeout);
        }

        /// <summary>
        /// An empty finalizer releases nothing, so a ReadLock that is never disposed keeps the
        /// reader lock held.
        /// </summary>
        ~ReadLock() 
        {
        }

        #region IDisposable Members

        public void Dispose()
        {
            m_rwl.ReleaseReaderLock();
            System.GC.SuppressFinalize(this);
        }

        #endregion
    }

    /// <summary>
    /// Lock a worker thread data for writing
    /// </summary>
    public class WriteLock : System.IDisposable
    {
        protected ReaderWriterLock m_rwl;

        /// <summary>
        /// Lock a worker thread data for writing
        /// </summary>
        /// <param name="rwl">worker thread data</param>
        /// <param name="timeout">milli second to wait</param>
        public WriteLock(ReaderWriterLock rwl, int timeout)
        {
            m_rwl = rwl;
            // Requesting the writer lock while the same thread holds a reader lock on this object
            // waits forever under the default -1 timeout, so do not nest WriteLock inside
            // ReadLock.
            m_rwl.AcquireWriterLock(timeout);
        }

        ~WriteLock() 
        {
        }

        #region IDisposable Members

        public void Dispose()
        {
            m_rwl.ReleaseWriterLock();
            System.GC.SuppressFinalize(this);
        }

        #endregion
    }
}
