using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// Raises Changed whenever a registry key (or a key below it) changes, on a thread of its own
    /// that waits in RegNotifyChangeKeyValue (advapi32).
    /// </summary>
    public class RegistryWatcher : IDisposable
    {
        /// <summary>
        /// Values match the filter bits of RegNotifyChangeKeyValue, so they can be passed to it
        /// unchanged.
        /// </summary>
        [Flags]
        public enum RegChangeNotifyFilter
        {
            Key = 1,
            Attribute = 2,
            Value = 4,
            Security = 8
        }

        private readonly RegistryHive m_hive;
        private readonly string m_keyName;
        private readonly RegChangeNotifyFilter m_filter;
        private readonly ManualResetEvent m_stop = new ManualResetEvent(false);
        private Thread m_thread;

        /// <summary>
        /// Reports added or removed subkeys and changed values, but not attribute or security
        /// changes.
        /// </summary>
        public RegistryWatcher(RegistryHive hive, string keyName) : this(hive, keyName, RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Value)
        {
        }

        public RegistryWatcher(RegistryHive hive, string keyName, RegChangeNotifyFilter filter)
        {
            m_hive = hive;
            m_keyName = keyName;
            m_filter = filter;
        }

        public event EventHandler Changed;

        /// <summary>
        /// This follows Start and Stop, not whether the thread is still running.
        /// </summary>
        public bool IsWatching
        {
            get { return m_thread != null; }
        }

        public void Start()
        {
            // Reset first so that a restart after Stop does not end the new thread at once.
            m_stop.Reset();
            m_thread = new Thread(Watch) { IsBackground = true, Name = "RegistryWatcher" };
            m_thread.Start();
        }

        public void Stop()
        {
            // Signal before Join, or Join would wait forever on a thread that is blocked in
            // WaitAny.
            m_stop.Set();
            if (m_thread != null)
                m_thread.Join();
            m_thread = null;
        }

        public void Dispose()
        {
            Stop();
            m_stop.Dispose();
        }

        private void Watch()
        {
            try
            {
                // CreateSubKey opens the key and creates it if it is missing.
                using (var baseKey = RegistryKey.OpenBaseKey(m_hive, RegistryView.Default))
                using (var key = baseKey.CreateSubKey(m_keyName))
                using (var changed = new AutoResetEvent(false))
                {
                    while (true)
                    {
                        // A registration fires only once, so it is renewed on every pass before
                        // waiting. If it were not renewed, changes after the first would go
                        // unreported.
                        var status = RegNotifyChangeKeyValue(key.Handle, true, m_filter, changed.SafeWaitHandle, true);
                        if (status != 0)
                            throw new System.ComponentModel.Win32Exception(status);
                        // WaitAny returns the lowest signalled index, so a stop request wins over
                        // a pending change.
                        if (WaitHandle.WaitAny(new WaitHandle[] { m_stop, changed }) == 0)
                            return;
                        // The local copy keeps an unsubscribe between the check and the call from
                        // raising NullReferenceException.
                        var handler = Changed;
                        if (handler != null)
                            handler(this, EventArgs.Empty);
                    }
                }
            }
            catch (Exception e)
            {
                // The thread ends here; it is not restarted.
                Log.Error("Unable to watch registry key {0}: {1}", m_keyName, e);
            }
        }

        [DllImport("advapi32.dll")]
        private static extern int RegNotifyChangeKeyValue(SafeRegistryHandle key, bool watchSubtree, RegChangeNotifyFilter notifyFilter, SafeWaitHandle eventHandle, bool asynchronous);
    }
}
