/*
 * Provides thread-safe holders for values shared between a worker thread and the UI. The base
 * class owns one ReaderWriterLock. Its ReadLock and WriteLock properties each return a fresh
 * object that acquires the lock on construction and releases it on Dispose, so callers wrap every
 * access in a using block. The subclasses guard a bool, a status code with its last exception, and
 * a list of control/callback pairs this way. The listener list posts each status change to its
 * controls through BeginInvoke, so callbacks run on the UI thread while the worker keeps going.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Zalmevik.SolraFen.Util.Properties;

namespace Zalmevik.SolraFen.Util.Threading
{
    /// <summary>
    /// Represent a lockable data in a worker thread.
    /// </summary>
    public class WorkerThreadData : IDisposable
    {
        /// <summary>
        /// Shared by every lock object this instance hands out. After Dispose(true) it is null, and
        /// any later property that takes a lock fails with NullReferenceException.
        /// </summary>
        protected ReaderWriterLock m_rwl = new ReaderWriterLock();
        /// <summary>
        /// -1 equals Timeout.Infinite, so acquiring waits as long as needed.
        /// </summary>
        protected int m_timeout = -1;

        protected bool m_disposed = false;

        public WorkerThreadData()
        {
        }

        /// <summary>
        /// Return the Write Lock object. Use "using" clause to create write lock.
        /// </summary>
        public WriteLock WriteLock
        {
            get
            {
                // Each read of this property acquires the writer lock at once. The result must be
                // disposed, normally by using, or the lock stays held and blocks all other readers
                // and writers.
                return new WriteLock(m_rwl, m_timeout);
            }
        }

        /// <summary>
        /// Return the Read Lock object. Use "using" clause to create read lock.
        /// </summary>
        public ReadLock ReadLock
        {
            get
            {
                // Readers may overlap each other but wait while a writer holds the lock.
                return new ReadLock(m_rwl, m_timeout);
            }
        }

        #region IDisposable Members

        ~WorkerThreadData()
        {
            // From the finalizer only the flag is set; the lock object is left alone.
            Dispose(false);
        }

        /// <summary>
        /// Dispose the lockable data.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls do nothing.
            if (!m_disposed)
            {
                if (disposing)
                {
                    m_rwl = null;
                }

                m_disposed = true;
            }
        }

        /// <summary>
        /// Dispose the lockable data.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }

    /// <summary>
    /// Represent a lockable boolean data in a worker thread.
    /// </summary>
    public class WorkerThreadBool : WorkerThreadData
    {
        /// <summary>
        /// Read and written only under the inherited lock; WorkerThread's Disposed flag is one of
        /// these.
        /// </summary>
        private bool m_value;

        /// <summary>
        /// Set or Get the boolean data.
        /// </summary>
        public bool Value
        {
            get
            {
                using (ReadLock)
                {
                    return m_value;
                }
            }
            set
            {
                using (WriteLock)
                {
                    m_value = value;
                }
            }
        }
    }

    /// <summary>
    /// Represent worker thread status
    /// </summary>
    public class WorkerThreadStatus : WorkerThreadData
    {
        /// <summary>
        /// Return worker thread status
        /// </summary>
        public WorkerThreadStatusCode Code
        {
            get
            {
                using (ReadLock)
                {
                    return m_code;
                }
            }
            set
            {
                using (WriteLock)
                {
                    m_code = value;
                }
            }
        }

        /// <summary>
        /// Return last exception thrown in the worker thread.
        /// </summary>
        public Exception LastError
        {
            get
            {
                using (WriteLock)
                {
                    return m_lastError;
                }
            }
            set
            {
                using (WriteLock)
                {
                    m_lastError = value;
                }
            }
        }

        protected Exception m_lastError;
        protected WorkerThreadStatusCode m_code;
    }

    /// <summary>
    /// Represent a thread safe list of call back for status events.
    /// </summary>
    public class WorkerThreadListeners : WorkerThreadData
    {
        ///<summary>
        ///A logically tuple that represent the pair of Control and its StatusCallback delegate
        ///</summary>
        protected class WorkerThreadListener
        {
            protected Control m_control;
            protected StatusCallback m_statusDelegate;

            ///<summary>
            ///Return the Control
            ///</summary>
            public Control Control
            {
                get { return m_control; }
            }

            ///<summary>
            ///Return the StatusCallback delegate
            ///</summary>
            public StatusCallback StatusDelegate
            {
                get { return m_statusDelegate; }
            }

            public WorkerThreadListener(Control control, StatusCallback statusDelegate)
            {
                m_control = control;
                m_statusDelegate = statusDelegate;
            }

            /// <summary>
            /// Two listeners match when their controls are equal and either both delegates are set
            /// and equal, or at least one delegate is null, so a null delegate acts as a wildcard
            /// for that control. Delegate equality compares target and method, so a newly created
            /// delegate for the same handler matches. A null Control on this side throws
            /// NullReferenceException.
            /// </summary>
            public override bool Equals(Object other)
            {
                bool bRslt = false;
                if (this.Control.Equals(((WorkerThreadListener)other).Control))
                {
                    if (this.StatusDelegate != null &&
                        ((WorkerThreadListener)other).StatusDelegate != null)
                    {
                        if (((WorkerThreadListener)other).StatusDelegate == this.StatusDelegate)
                        {
                            bRslt = true;
                        }
                    }
                    else
                    {
                        bRslt = true;
                    }
                }
                return bRslt;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        /// <summary>
        /// Untyped list of WorkerThreadListener entries; duplicates are allowed because Add does no
        /// lookup.
        /// </summary>
        protected System.Collections.ArrayList m_listeners = new System.Collections.ArrayList();

        public void Add(Control control, StatusCallback statusDelegate)
        {
            try
            {
                using (WriteLock)
                {
                    m_listeners.Add(new WorkerThreadListener(control, statusDelegate));
                }
            }
            catch (System.ApplicationException e)
            {
                // ReaderWriterLock reports a timed-out acquire as ApplicationException; the
                // failure is logged and the listener is not added.
                Trace.Error("Listener.Add: We guess we failed to obtain write lock", e);
            }
        }

        public void Remove(Control control, StatusCallback statusDelegate)
        {
            try
            {
                using (WriteLock)
                {
                    WorkerThreadListener find = new WorkerThreadListener(control, statusDelegate);
                    int index;
                    do
                    {
                        // Searches again after each removal until nothing matches, so duplicates
                        // and wildcard matches all go. After adding (form, A) twice and (form, B),
                        // Remove(form, A) deletes two entries and Remove(form, null) deletes all
                        // three.
                        index = m_listeners.IndexOf(find);
                        if (index != -1)
                        {
                            m_listeners.RemoveAt(index);
                        }
                    } while (index != -1);
                }
            }
            catch (System.ApplicationException e)
            {
                Trace.Error("Listener.Remove: We guess we failed to obtain write lock", e);
            }
        }

        public void FireStatusCallback(WorkerThreadStatusCode status)
        {
            try
            {
                // The read lock is held while posting, so Add and Remove wait until every listener
                // has been reached.
                using (ReadLock)
                {
                    foreach (WorkerThreadListener listener in m_listeners)
                    {
                        // Entries with a null control or delegate stay in the list but are skipped
                        // here.
                        if (listener.Control != null &&
                            listener.StatusDelegate != null)
                        {
                            try
                            {
                                // BeginInvoke queues the callback on the control's UI thread with
                                // status as its one argument and returns without waiting, so the
                                // worker is not blocked by UI code.
                                listener.Control.BeginInvoke(listener.StatusDelegate, new Object[] { status });
                                Trace.Information("StatusCallback event \"{0}\" is posted to control", status);
                            }
                            catch (System.InvalidOperationException e)
                            {
                                // InvalidOperationException, for example when the control has no
                                // window handle, is caught per listener so the remaining listeners
                                // still get the event.
                                Trace.Error("Listener.FireStatusCallback: Control {0} is closed : {1}", listener.Control, e);
                            }
                        }
                    }
                }
            }
            catch (System.ApplicationException e)
            {
                Trace.Error("Listener.FireStatusCallback: We guess we failed to obtain read lock", e);
            }
        }
    }
}
