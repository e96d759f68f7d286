using System;
using System.Threading;
using System.Windows.Forms;
using Zalmevik.SolraFen.Util.Properties;

namespace Zalmevik.SolraFen.Util.Threading
{
    /// <summary>
    /// Base class for a thread that runs in background.
    /// </summary>
    public abstract class WorkerThread : IDisposable
    {
        /// <summary>
        /// Combined with Name to name the thread, for example "Zalmevik worker thread: Import".
        /// </summary>
        internal const string WORK_THREAD_NAME_PREFIX = "Zalmevik worker thread";
        /// <summary>
        /// Set only while Run executes. Stop and Abort wait for it before signalling the worker, so
        /// an interrupt or abort is never sent before Run has been entered.
        /// </summary>
        protected ManualResetEvent m_running = new ManualResetEvent(false);
        /// <summary>
        /// Flag to terminate the thread.
        /// </summary>
        public WorkerThreadBool Disposed = new WorkerThreadBool();
        /// <summary>
        /// Return name of the thread.
        /// </summary>
        public abstract string Name { get; }
        /// <summary>
        /// Status of the thread.
        /// </summary>
        public WorkerThreadStatus Status = new WorkerThreadStatus();
        /// <summary>
        /// A listener list.
        /// </summary>
        public WorkerThreadListeners Listeners = new WorkerThreadListeners();
        /// <summary>
        /// Tick count of the last listener notification. FireStatusCallback(int) compares against
        /// it to throttle updates.
        /// </summary>
        private long m_lastMainThreadUpdate;
        protected ThreadStart m_run;
        protected Thread m_thread;

        /// <summary>
        /// Implement actual function to be run in background.
        /// </summary>
        public abstract void Run();

        /// <summary>
        /// Return TRUE if the thread is terminated
        /// </summary>
        public bool IsTerminated()
        {
            // Uninitialized counts as terminated, so Stop, Abort and Dispose treat a worker that
            // was never started as already done.
            return (Status.Code == WorkerThreadStatusCode.Uninitialized ||
                    Status.Code == WorkerThreadStatusCode.Stopped ||
                    Status.Code == WorkerThreadStatusCode.Aborted ||
                    Status.Code == WorkerThreadStatusCode.Finish);
        }

        /// <summary>
        /// Rethrow ThreadInterruptedException and ThreadAbortException
        /// </summary>
        public static void RethrowTerminationException(Exception e)
        {
            // Call this from catch-all blocks inside Run so that a stop or abort still reaches the
            // handlers in RunOuter.
            if (e is ThreadInterruptedException ||
                e is ThreadAbortException)
            {
                throw e;
            }
        }

        /// <summary>
        /// A wrapper around sub-class implement Run
        /// </summary>
        protected void RunOuter()
        {
            // Update thread state connecting
            Status.Code = WorkerThreadStatusCode.Start;
            // Listeners see Start before m_running is set, so Stop cannot interrupt during this
            // callback.
            FireStatusCallback();

            try
            {
                Trace.Information("Running ({0})...", this.GetHashCode());

                // Signaling thread is running.
                m_running.Set();
                // Running is never announced on its own. The callback after Run returns still
                // carries Running, and the finally block then reports Finish.
                Status.Code = WorkerThreadStatusCode.Running;
                Run();

                // Fire callback for listeners
                FireStatusCallback();

                // Signaling thread is no longer running.
                m_running.Reset();
            }
            catch (ThreadInterruptedException)
            {
                Trace.Information("Interrupted ({0})...", this.GetHashCode());

                // Signaling thread is no longer running.
                m_running.Reset();
                // The finally block overwrites this with Finish, so every exit path ends in Finish
                // and listeners receive two callbacks: this specific code, then Finish.
                Status.Code = WorkerThreadStatusCode.Stopped;
                FireStatusCallback();
            }
            catch (ThreadAbortException)
            {
                // The runtime re-raises ThreadAbortException when this block ends, but the finally
                // block still runs and reports Finish.
                Trace.Information("Aborted ({0})...", this.GetHashCode());

                // Signaling thread is no longer running.
                m_running.Reset();
                Status.Code = WorkerThreadStatusCode.Aborted;
                FireStatusCallback();
            }
            catch (Exception e)
            {
                Trace.Information("Error ({0})...", this.GetHashCode());
                // Once disposed, errors are neither logged as unexpected, stored in LastError, nor
                // reported with the Error code.
                if (!Disposed.Value)
                {
                    Trace.UnexpectedError(e);
                    Status.Code = WorkerThreadStatusCode.Error;
                    Status.LastError = e;

                    FireStatusCallback();
                }
            }
            finally
            {
                Trace.Information("Finishing ({0})...", this.GetHashCode());

                // Signaling thread is no longer running.
                m_running.Reset();
                Status.Code = WorkerThreadStatusCode.Finish;
                FireStatusCallback();
            }
        }

        /// <summary>
        /// This function fire callback for all listeners.
        /// </summary>
        protected void FireStatusCallback()
        {
            // fire event worker thread listeners to update status
            if (!Disposed.Value)
            {
                // Skipped after Dispose, so no further callbacks are posted to controls. Sleep(0)
                // then yields the rest of the time slice.
                Listeners.FireStatusCallback(Status.Code);
                m_lastMainThreadUpdate = DateTime.Now.Ticks;
            }

            // force the thread to give up management to other thread.
            Thread.Sleep(0);
        }

        /// <summary>
        /// This function fire callback for all listeners.
        /// </summary>
        /// <param name="interval">Milli seconds</param>
        protected void FireStatusCallback(int interval)
        {
            // Converts milliseconds to ticks, at 10,000 ticks per ms: 500 ms is 5,000,000 ticks.
            // The product is computed in int before widening, so interval must stay at or below
            // 214748 ms.
            long timedif = interval * 10000;
            long currTicks = DateTime.Now.Ticks;
            if (currTicks - m_lastMainThreadUpdate > timedif)
            {
                FireStatusCallback();
            }
        }

        protected bool IsInWorkerThread()
        {
            // True only on the thread created by the most recent Start.
            return Thread.CurrentThread.Equals(m_thread);
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose the thread; call Stop and then set Disposed flag.
        /// </summary>
        public void Dispose()
        {
            // Disposed is set before terminating so that errors caused by the shutdown are not
            // reported and listeners stop receiving callbacks. Terminate(10000) can take up to 40
            // s: two waits of up to 10 s each in Stop, then two more in Abort.
            if (!Disposed.Value)
            {
                // Set the disposed flag first so worker thread will know.
                Disposed.Value = true;

                // Stop the thread
                if (IsTerminated() == false)
                {
                    // thread worker is still running
                    Terminate(10000);
                }
            }
        }

        #endregion

        /// <summary>
        /// Start the thread
        /// </summary>
        public void Start()
        {
            // Assign run delegate
            m_run = new ThreadStart(RunOuter);

            if (m_run != null)
            {
                // Each Start creates a new thread, and m_thread then refers only to the latest
                // one.
                m_thread = new Thread(m_run);
                m_thread.Priority = ThreadPriority.BelowNormal;
                // A background thread does not keep the process alive after the foreground threads
                // exit.
                m_thread.IsBackground = true;
                m_thread.Name = string.Format("{0}: {1}", WORK_THREAD_NAME_PREFIX, Name);
                // First update thread state
                Status.Code = WorkerThreadStatusCode.Pending;
                m_lastMainThreadUpdate = DateTime.Now.Ticks;
                // Pending was set before the thread starts, so IsTerminated reads false at once
                // and Stop waits for the worker instead of returning immediately.
                m_thread.Start();
            }
        }

        /// <summary>
        /// Stop the thread 
        /// </summary>
        /// <param name="timeout">timeout for waiting of thread in milli-seconds</param>
        public bool Stop(int timeout)
        {
            bool completed = false;
            try
            {
                if (IsTerminated() == false)
                {
                    // Wait until m_running is being unblocked 
                    // This means worker thread is executing
                    Trace.Information("Waiting for thread \"{0}\" to enter RUNNING state...", Name);
                    // If the worker does not enter Run within timeout, no interrupt is sent. The
                    // result then only reports whether the worker has ended by itself.
                    if (m_running.WaitOne(timeout, false))
                    {
                        // Interrupt takes effect only when the worker blocks in a wait, sleep or
                        // join, so Run must block at some point to be stopped this way.
                        Trace.Information("Stopping thread \"{0}\"...", Name);

                        // Interrupt and join thread
                        m_thread.Interrupt();
                        completed = m_thread.Join(timeout);
                        if (completed)
                        {
                            Trace.Information("Successfully stopped thread \"{0}\"", Name);
                        }
                        else
                        {
                            Trace.Information("Failed to stop thread \"{0}\" within {1}ms", Name, timeout.ToString());
                        }
                    }
                    else
                    {
                        completed = IsTerminated();
                        Trace.Error("Failed to stop a worker thread.  Worker thread does not enter RUNNING state within {0}ms", timeout.ToString());
                    }
                }
                else
                {
                    // thread worker is not running
                    completed = true;
                }
            }
            catch (Exception e)
            {
                Trace.Error("Failed to stop a worker thread", e);
            }
            return completed;
        }

        /// <summary>
        /// Abort the thread 
        /// </summary>
        /// <param name="timeout">timeout for waiting of thread in milli-seconds</param>
        public bool Abort(int timeout)
        {
            bool completed = false;

            try
            {
                if (IsTerminated() == false)
                {
                    // Wait until m_running is being unblocked
                    // This means worker thread is executing
                    Trace.Information("Waiting for thread \"{0}\" to enter RUNNING state...", Name);
                    if (m_running.WaitOne(timeout, false))
                    {
                        // Abort raises ThreadAbortException in the worker wherever it is, and
                        // RunOuter records Aborted.
                        Trace.Information("Aborting thread \"{0}\"...", Name);

                        // Abort and join thread
                        m_thread.Abort();
                        completed = m_thread.Join(timeout);
                        if (completed)
                        {
                            Trace.Information("Successfully aborted thread \"{0}\"", Name);
                        }
                        else
                        {
                            Trace.Information("Failed to abort thread \"{0}\" within {1}ms", Name, timeout.ToString());
                        }
                    }
                    else
                    {
                        completed = IsTerminated();
                        Trace.Error("Failed to abort a worker thread.  Worker thread does not enter RUNNING state within {0}ms", timeout.ToString());
                    }
                }
                else
                {
                    // thread worker is not running
                    completed = true;
                }
            }
            catch (Exception e)
            {
                Trace.Error("Failed to abort a worker thread", e);
            }
            return completed;
        }

        /// <summary>
        /// Terminate thread. Stop then abort.
        /// </summary>
        /// <param name="timeout">Wait period in milliseconds</param>
        /// <returns>work thread is stopped (TRUE) or timeout (FALSE)</returns>
        public bool Terminate(int timeout)
        {
            // Abort is attempted only if Stop returns false, and the timeout applies to each wait
            // separately.
            bool completed = false;

            // attempt stop the thread
            if (Stop(timeout))
            {
                completed = true;
            }
            // attempt abort the thread
            else if (Abort(timeout))
            {
                completed = true;
            }

            return completed;
        }
    }
}
