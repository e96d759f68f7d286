/*
 * Registers system-wide hotkeys that switch the user between named desktops, one key per desktop
 * in a consecutive run such as Ctrl+1 to Ctrl+9, and saves the chosen key and count. A
 * HotKeyContext creates a NativeWindow with an empty caption and keeps its handle in a static
 * field. The static ConfigureHotKeys sends a private message to that window with SendMessage, so
 * the registration it asks for runs in the window's message handler and the Win32 result code
 * comes back as the message result. WM_HOTKEY messages on the same window are turned into a
 * desktop index and a desktop switch. A context must be constructed before ConfigureHotKeys is
 * called, since only the constructor sets the handle.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Zalmevik.Cfw;
using Zalmevik.Cfw.Windows;
using Zalmevik.DirectAuthorize.Agent.Client;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.SysTray.Properties;

namespace Zalmevik.DirectAuthorize.SysTray
{
    class HotKeyContext : ApplicationContext
    {
        /// <summary>
        /// Returns only after the window procedure has handled the message, because SendMessage
        /// blocks until then. A nonzero result is a Win32 error code: 1409 becomes
        /// AlreadyExistsException and any other code becomes ZalmevikException. The settings are
        /// saved only on success, and passing Keys.None with count 0 releases the registered ids.
        /// </summary>
        public static void ConfigureHotKeys(Keys hotKey, int count)
        {
            int err = NativeMethods.SendMessage(Handle, NativeMethods.WM_USER_REGISTER_HOTKEY, new IntPtr((int)hotKey), new IntPtr(count)).ToInt32();
            if (err != SUCCEED)
            {
                // Win32Exception supplies the system message text for the code.
                Exception inner = new Win32Exception(err);
                if (err == ERROR_HOTKEY_ALREADY_REGISTERED)
                {
                    throw new AlreadyExistsException(inner.Message, inner);
                }

                throw new ZalmevikException(inner.Message, inner);
            }

            SetHotKey(hotKey, count);
        }

        private static void SetHotKey(Keys hotKey, int count)
        {
            DesktopSettings.HotKey = (int)hotKey;
            DesktopSettings.HotKeyCount = count;
        }

        /// <summary>
        /// Reads the saved key and count, falling back to Keys.None and 0. Any exception from the
        /// settings or the parse is swallowed and keeps whatever was assigned before it.
        /// </summary>
        public static void GetHotKey(out Keys hotKey, out int count)
        {
            hotKey = Keys.None;
            count = 0;
            try
            {
                // Enum.Parse accepts the decimal string of the stored integer, so a combined value
                // such as Control|D1 comes back as the same Keys value.
                hotKey = (Keys)Enum.Parse(typeof(Keys), DesktopSettings.HotKey.ToString());
                count = DesktopSettings.HotKeyCount;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the window first so its handle exists before any registration, publishes that
        /// handle for ConfigureHotKeys, and then registers the saved hotkeys. If a Win32Exception
        /// is thrown, the saved setting is reset to Keys.None and 0 and the user is only shown a
        /// warning.
        /// </summary>
        public HotKeyContext()
        {
            m_window = new HotKeyWindow();

            Handle = m_window.Handle;

            m_window.HotKeyPressed += HotKeyPressed;
            m_window.HotKeyRegister += HotKeyRegister;

            Keys hotKey;
            int count;
            GetHotKey(out hotKey, out count);
            try
            {
                RegisterHotKeys(hotKey, count);
            }
            catch (Win32Exception ex)
            {
                SetHotKey(Keys.None, 0);

                // if we could not register the hot key, then just notify that to the user.
                if (ex.NativeErrorCode == ERROR_HOTKEY_ALREADY_REGISTERED)
                {
                    Cfw.Windows.MessageBox.ShowWarning(Resources.ErrorInitHotKeyAlreadyInUse);
                }
                else
                {
                    Cfw.Windows.MessageBox.ShowWarning(SafeFormat.Format(Resources.ErrorInitHotKey, ex.Message));
                }
            }
        }

        // 1. Register desktop hotkeys.
        // 2. Unregister previous registered hotkeys.
        private void RegisterHotKeys(Keys hotKey, int count)
        {
            Log.Verbose("Register hotkey:{0}, count:{1}.", hotKey, count);

            // Each modifier combination gets its own block of ids: the modifier offsets are
            // summed, the virtual key code is added, and the run of keys is registered from that
            // id upward.
            int modifiers = 0;
            int startId = 0;

            var keys = (hotKey & Keys.Modifiers);

            if ((keys & Keys.Alt) == Keys.Alt)
            {
                startId += ALT_MODIFIER_ID;
                modifiers += (int)NativeMethods.Modifiers.MOD_ALT;
            }
            if ((keys & Keys.Control) == Keys.Control)
            {
                startId += CONTROL_MODIFIER_ID;
                modifiers += (int)NativeMethods.Modifiers.MOD_CONTROL;
            }
            if ((keys & Keys.Shift) == Keys.Shift)
            {
                startId += SHIFT_MODIFIER_ID;
                modifiers += (int)NativeMethods.Modifiers.MOD_SHIFT;
            }

            var code = (hotKey & Keys.KeyCode);
            var virtualKeyCode = (int)code;

            // Example: Control with Keys.D1 (0x31) gives first id 0x2000 + 0x31 = 0x2031 and
            // modifiers MOD_CONTROL = 2; with count 9, ids 0x2031 to 0x2039 map to keys D1 to D9.
            startId += virtualKeyCode;

            // The new block is registered before the old one is released, so a failed registration
            // throws out of here with the previous hotkeys still active and m_startId and m_count
            // unchanged. Keys.None with count 0 gives startId 0, so this branch then registers
            // nothing and only releases the old block.
            if (startId != m_startId)
            {
                RegisterHotKeys(startId, count, modifiers, virtualKeyCode);
                UnregisterHotKeys(m_startId, m_count);

                m_startId = startId;
                m_count = count;
            }
            else if (count != m_count && hotKey != Keys.None)
            {
                // The same hotkey with another count: only the ids past the smaller count are
                // registered or released, as the others are held already.
                if (count > m_count)
                {
                    // Example: going from 9 to 12 keys on the same start registers only ids
                    // startId+9 to startId+11, each paired with the virtual key that many places
                    // past the first.
                    RegisterHotKeys(startId + m_count, count - m_count, modifiers, virtualKeyCode + m_count);
                }
                else
                {
                    UnregisterHotKeys(startId + count, m_count - count);
                }

                m_count = count;
            }
            else
            {
                Log.Verbose("No need to register the hotkeys again because we have already registered this set of hotkeys.");
            }
        }

        /// <summary>
        /// Registers count consecutive ids, pairing each with the next virtual key. A failure at
        /// some id releases the ids already registered in this call, startId up to id minus one,
        /// before the exception is rethrown, so the call leaves none of its ids behind.
        /// </summary>
        private void RegisterHotKeys(int startId, int count, int modifiers, int virtualKey)
        {
            int id = 0;
            try
            {
                for (id = startId; id < startId + count; ++id, ++virtualKey)
                {
                    Log.Verbose("Register hotkey id:{0}, modifiers:{1}, virtual key:{2}.", id, modifiers, virtualKey);
                    if (!NativeMethods.RegisterHotKey(m_window.Handle, id, modifiers, virtualKey))
                    {
                        throw ZalmevikException.CreateWin32Exception("RegisterHotKey");
                    }
                }
            }
            catch (Exception)
            {
                UnregisterHotKeys(startId, id - startId);
                throw;
            }
        }

        private void UnregisterHotKeys(int startId, int count)
        {
            for (int i = startId; i < startId + count; ++i)
            {
                Log.Verbose("Unregister hotkey id:{0}.", i);
                // A failure is logged and skipped so the remaining ids are still released;
                // GetLastWin32Error has a value here because the import sets SetLastError.
                if (!NativeMethods.UnregisterHotKey(m_window.Handle, i))
                {
                    Log.Error("Failed to unregister hotkey id:{0}, error:{1}", i, Marshal.GetLastWin32Error());
                }
            }
        }

        /// <summary>
        /// Runs inside WndProc for the private register message. The outcome is reported through
        /// e.Result rather than thrown, so it can go back to the SendMessage caller as a plain
        /// code, with 0 meaning success.
        /// </summary>
        private void HotKeyRegister(object sender, HotKeyRegisterEventArgs e)
        {
            try
            {
                RegisterHotKeys(e.Keys, e.Count);
                e.Result = SUCCEED;
            }
            catch (Win32Exception ex)
            {
                e.Result = ex.NativeErrorCode;
            }
        }

        private void HotKeyPressed(object sender, HotKeyPressedEventArgs e)
        {
            Log.Verbose("HotKey pressed:{0}", e.Id);

            // Ids are assigned from m_startId in desktop order, so the offset is the desktop's
            // position in the list. For example, id 0x2033 with m_startId 0x2031 picks index 2,
            // the third name; keys past the number of desktops do nothing.
            int desktopIndex = e.Id - m_startId;
            List<string> desktopNames = Desktops.GetDesktopNames();
            if (desktopIndex < desktopNames.Count)
            {
                string toDesktopName = desktopNames[desktopIndex];
                string fromDesktopName = Desktop.GetActiveDesktopName();
                // The switch is skipped when the target is already the active desktop, compared
                // without regard to case.
                if (!String.Equals(toDesktopName, fromDesktopName, StringComparison.OrdinalIgnoreCase))
                {
                    DesktopHelper.SwitchDesktop(fromDesktopName, toDesktopName);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The ids are released while the window handle still exists, since they were
                // registered against it, and only then is the window destroyed.
                UnregisterHotKeys(m_startId, m_count);

                m_window.DestroyHandle();
            }

            base.Dispose(disposing);
        }

        private class NativeMethods
        {
            internal enum Modifiers
            {
                MOD_ALT = 1,
                MOD_CONTROL = 2,
                MOD_SHIFT = 4,
                MOD_WIN = 8,
            }

            internal const int WM_HOTKEY = 0x0312;
            internal const int WM_USER = 0x0400;

            /// <summary>
            /// A private message in the range above WM_USER that carries a registration request;
            /// wParam holds the Keys value and lParam the count.
            /// </summary>
            internal const int WM_USER_REGISTER_HOTKEY = WM_USER + 1;

            [DllImport("user32.dll", SetLastError = true)]
            internal static extern bool RegisterHotKey(IntPtr hWnd, int id, int modifiers, int virtualKey);
            [DllImport("user32.dll", SetLastError = true)]
            internal static extern bool UnregisterHotKey(IntPtr hWnd, int id);
            [DllImport("user32.dll", SetLastError = true)]
            internal static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        }

        private class HotKeyPressedEventArgs : EventArgs
        {
            public int Id { get; private set; }

            public HotKeyPressedEventArgs(int id)
            {
                this.Id = id;
            }
        }

        private class HotKeyRegisterEventArgs : EventArgs
        {
            public Keys Keys { get; private set; }
            public int Count { get; private set; }
            public int Result { get; set; }

            public HotKeyRegisterEventArgs(Keys keys, int count)
            {
                this.Keys = keys;
                this.Count = count;
            }
        }

        private class HotKeyWindow : NativeWindow
        {
            public HotKeyWindow()
            {
                // The handle is created here so HotKeyContext can read it right after construction
                // and register hotkeys against it.
                CreateParams cp = new CreateParams { Caption = string.Empty };
                this.CreateHandle(cp);
            }

            internal event EventHandler<HotKeyPressedEventArgs> HotKeyPressed;

            internal event EventHandler<HotKeyRegisterEventArgs> HotKeyRegister;

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == NativeMethods.WM_HOTKEY)
                {
                    // For WM_HOTKEY, the system puts the registered id in wParam.
                    int id = m.WParam.ToInt32();
                    if (this.HotKeyPressed != null)
                    {
                        this.HotKeyPressed(this, new HotKeyPressedEventArgs(id));
                    }
                }
                else if (m.Msg == NativeMethods.WM_USER_REGISTER_HOTKEY)
                {
                    int keyCode = m.WParam.ToInt32();
                    int count = m.LParam.ToInt32();
                    HotKeyRegisterEventArgs e = new HotKeyRegisterEventArgs((Keys)keyCode, count);

                    if (this.HotKeyRegister != null)
                    {
                        this.HotKeyRegister(this, e);
                    }

                    // The handler's result, 0 or a Win32 error code, becomes the SendMessage
                    // return value; with no handler attached it stays 0.
                    m.Result = new IntPtr(e.Result);
                }
                else
                {
                    base.WndProc(ref m);
                }
            }
        }

        /// <summary>
        /// Offsets that separate the id blocks of different modifier combinations; RegisterHotKeys
        /// adds them together and then adds the virtual key code.
        /// </summary>
        private const int MODIFIER_ID_UNIT = 0x1000;
        private const int ALT_MODIFIER_ID = 0x1000;
        private const int CONTROL_MODIFIER_ID = 0x2000;
        private const int SHIFT_MODIFIER_ID = 0x3000;

        /// <summary>
        /// Win32 error code that ConfigureHotKeys and the constructor treat as the key already
        /// being taken.
        /// </summary>
        private const int ERROR_HOTKEY_ALREADY_REGISTERED = 1409;
        private const int SUCCEED = 0;

        /// <summary>
        /// The handle is static so the static ConfigureHotKeys can reach the window, and the lock
        /// serializes reads and writes made from different threads.
        /// </summary>
        private static IntPtr g_handle;
        private static readonly object g_handleLock = new object();

        private static IntPtr Handle
        {
            get
            {
                lock (g_handleLock)
                {
                   return g_handle;
                }
            }

            set
            {
                lock (g_handleLock)
                {
                    g_handle = value;
                }
            }
        }
        private HotKeyWindow m_window;
        /// <summary>
        /// The first id and the number of ids currently registered. Both start at 0, meaning
        /// nothing is registered, and both change only after registration or release has completed.
        /// </summary>
        private int m_startId;
        private int m_count;
    }
}
