/*
 * Manages the named desktops of the current Windows session and answers the session messages
 * passed to ProcessMessage, turning each request into a reply or a SessionErrorReply. All desktop
 * state lives in m_desktops, keyed by desktop name and guarded by locking the dictionary itself.
 * Each entry is a DesktopData holding an optional desktop handle, a reusable thread-lookup helper
 * and two registry watchers. Work that must happen on a particular desktop, such as checking
 * explorer threads, closing processes or repainting the background, is handed to DesktopThread
 * with a state object that the worker fills in. The constructor first registers the desktops it
 * finds and then subscribes background watchers for exactly those entries, so the two steps must
 * run in that order. Deleting a desktop closes its processes first and drops the entry only when
 * that succeeded.
 */
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.Cfw;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Zalmevik.DirectAuthorize.Session.Common;
using System.Diagnostics;
using System.Security.Principal;
using System.IO;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace Zalmevik.DirectAuthorize.Session.Process
{
    using Process = System.Diagnostics.Process;

    /// <summary>
    /// Holds the desktop table for one session until Dispose, which releases every DesktopData
    /// still registered.
    /// </summary>
    class SessionCore : IDisposable
    {
        #region Interop

        /// <summary>
        /// Values of the Subsystem field of a PE optional header; IsConsoleApplication compares
        /// only against IMAGE_SUBSYSTEM_WINDOWS_CUI.
        /// </summary>
        private enum SubSystemType : ushort
        {
            IMAGE_SUBSYSTEM_UNKNOWN = 0,
            IMAGE_SUBSYSTEM_NATIVE = 1,
            IMAGE_SUBSYSTEM_WINDOWS_GUI = 2,
            IMAGE_SUBSYSTEM_WINDOWS_CUI = 3,
            IMAGE_SUBSYSTEM_OS2_CUI = 5,
            IMAGE_SUBSYSTEM_POSIX_CUI = 7,
            IMAGE_SUBSYSTEM_WINDOWS_CE_GUI = 9,
            IMAGE_SUBSYSTEM_EFI_APPLICATION = 10,
            IMAGE_SUBSYSTEM_EFI_BOOT_SERVICE_DRIVER = 11,
            IMAGE_SUBSYSTEM_EFI_RUNTIME_DRIVER = 12,
            IMAGE_SUBSYSTEM_EFI_ROM = 13,
            IMAGE_SUBSYSTEM_XBOX = 14,
            IMAGE_SUBSYSTEM_WINDOWS_BOOT_APPLICATION = 16
        }

        /// <summary>
        /// Sequential layout of the 64-byte DOS header that opens a PE file. It is made of fourteen
        /// 16-bit fields (28 bytes), e_res1 (8), two more fields (4), e_res2 (20) and e_lfanew (4).
        /// e_lfanew gives the file offset of the NT signature.
        /// </summary>
        private struct IMAGE_DOS_HEADER
        {
            public UInt16 e_magic;
            public UInt16 e_cblp;
            public UInt16 e_cp;
            public UInt16 e_crlc;
            public UInt16 e_cparhdr;
            public UInt16 e_minalloc;
            public UInt16 e_maxalloc;
            public UInt16 e_ss;
            public UInt16 e_sp;
            public UInt16 e_csum;
            public UInt16 e_ip;
            public UInt16 e_cs;
            public UInt16 e_lfarlc;
            public UInt16 e_ovno;
            /// <summary>
            /// ByValArray makes Marshal.PtrToStructure fill these arrays inline from the raw bytes.
            /// Without it the struct would hold a reference, and the marshaled size would no longer
            /// be 64 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public UInt16[] e_res1;
            public UInt16 e_oemid;
            public UInt16 e_oeminfo;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public UInt16[] e_res2;
            public Int32 e_lfanew;
        }

        /// <summary>
        /// 20-byte COFF file header that follows the 4-byte NT signature; IsConsoleApplication
        /// reads it only to move the stream on to the optional header.
        /// </summary>
        private struct IMAGE_FILE_HEADER
        {
            public UInt16 Machine;
            public UInt16 NumberOfSections;
            public UInt32 TimeDateStamp;
            public UInt32 PointerToSymbolTable;
            public UInt32 NumberOfSymbols;
            public UInt16 SizeOfOptionalHeader;
            public UInt16 Characteristics;
        }

        private struct IMAGE_DATA_DIRECTORY
        {
            public UInt32 VirtualAddress;
            public UInt32 Size;
        }

        /// <summary>
        /// PE32 layout of the optional header: 96 bytes of fields plus 16 eight-byte data
        /// directories, 224 bytes in all. PE32+ images drop BaseOfData and widen ImageBase to 8
        /// bytes, so every field up to and including Subsystem sits at the same offset in both
        /// formats. Only the fields after Subsystem differ.
        /// </summary>
        private struct IMAGE_OPTIONAL_HEADER
        {
            public UInt16 Magic;
            public Byte MajorLinkerVersion;
            public Byte MinorLinkerVersion;
            public UInt32 SizeOfCode;
            public UInt32 SizeOfInitializedData;
            public UInt32 SizeOfUninitializedData;
            public UInt32 AddressOfEntryPoint;
            public UInt32 BaseOfCode;
            public UInt32 BaseOfData;
            public UInt32 ImageBase;
            public UInt32 SectionAlignment;
            public UInt32 FileAlignment;
            public UInt16 MajorOperatingSystemVersion;
            public UInt16 MinorOperatingSystemVersion;
            public UInt16 MajorImageVersion;
            public UInt16 MinorImageVersion;
            public UInt16 MajorSubsystemVersion;
            public UInt16 MinorSubsystemVersion;
            public UInt32 Win32VersionValue;
            public UInt32 SizeOfImage;
            public UInt32 SizeOfHeaders;
            public UInt32 CheckSum;
            /// <summary>
            /// Read as a 16-bit value because the enum's underlying type is ushort, which keeps the
            /// struct layout matching the file byte for byte.
            /// </summary>
            public SubSystemType Subsystem;
            public UInt16 DllCharacteristics;
            public UInt32 SizeOfStackReserve;
            public UInt32 SizeOfStackCommit;
            public UInt32 SizeOfHeapReserve;
            public UInt32 SizeOfHeapCommit;
            public UInt32 LoaderFlags;
            public UInt32 NumberOfRvaAndSizes;

            public IMAGE_DATA_DIRECTORY ExportTable;
            public IMAGE_DATA_DIRECTORY ImportTable;
            public IMAGE_DATA_DIRECTORY ResourceTable;
            public IMAGE_DATA_DIRECTORY ExceptionTable;
            public IMAGE_DATA_DIRECTORY CertificateTable;
            public IMAGE_DATA_DIRECTORY BaseRelocationTable;
            public IMAGE_DATA_DIRECTORY Debug;
            public IMAGE_DATA_DIRECTORY Architecture;
            public IMAGE_DATA_DIRECTORY GlobalPtr;
            public IMAGE_DATA_DIRECTORY TLSTable;
            public IMAGE_DATA_DIRECTORY LoadConfigTable;
            public IMAGE_DATA_DIRECTORY BoundImport;
            public IMAGE_DATA_DIRECTORY IAT;
            public IMAGE_DATA_DIRECTORY DelayImportDescriptor;
            public IMAGE_DATA_DIRECTORY CLRRuntimeHeader;
            public IMAGE_DATA_DIRECTORY Reserved;
        }

        /// <summary>
        /// Compared with e_magic and with the 32-bit value found at e_lfanew; a mismatch makes
        /// IsConsoleApplication throw internally and then return false.
        /// </summary>
        private const UInt16 IMAGE_DOS_SIGNATURE = 0x5A4D;
        private const UInt32 IMAGE_NT_SIGNATURE = 0x00004550;
        /// <summary>
        /// GWL_STYLE is the GetWindowLong index of the window style. WS_VISIBLE is the style bit
        /// CloseProcesses tests to decide whether a window may still be waiting on the user.
        /// </summary>
        private const int GWL_STYLE = (-16);
        private const int WS_VISIBLE = 0x10000000;

        /// <summary>
        /// Terminates the specified process and all of its threads.
        /// </summary>
        /// <param name="hProcess">A handle to the process to be terminated. The handle must have the PROCESS_TERMINATE access right.</param>
        /// <param name="uExitCode">The exit code to be used by the process and threads terminated as a result of this call.</param>
        /// <returns>If the function succeeds, the return value is nonzero.</returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

        /// <summary>
        /// Retrieves information about the specified window. The function also retrieves the 32-bit (long) value at the specified offset into the extra window memory.
        /// </summary>
        /// <param name="hWnd">Handle to the window.</param>
        /// <param name="nIndex">The zero-based offset to the value to be retrieved. Valid values are in the range zero through the number of bytes of extra window memory, minus four; for example, if you specified 12 or more bytes of extra memory, a value of 8 would be an index to the third 32-bit integer.</param>
        [DllImport("user32.dll", SetLastError=true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// Attaches this process to the console of another process; only CloseConsoleProcess uses
        /// it, and always pairs it with FreeConsole in a finally block.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AttachConsole(uint dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FreeConsole();

        /// <summary>
        /// With a process group of 0, the event goes to every process sharing the attached console,
        /// this one included.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent, uint dwProcessGroupId);

        /// <summary>
        /// Signature of a console control handler; returning true reports the event as handled.
        /// </summary>
        private delegate Boolean ConsoleCtrlDelegate(uint dwCtrlEvent);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetConsoleCtrlHandler(ConsoleCtrlDelegate handler, bool add);

        /// <summary>
        /// CTRL_BREAK_EVENT is the event CloseConsoleProcess raises. EXIT_CODE is the exit code
        /// KillProcess passes to TerminateProcess.
        /// </summary>
        private const int CTRL_BREAK_EVENT = 1;
        private const int EXIT_CODE = 1;

        /// <summary>
        /// Native error codes that CloseProcesses treats as an expected reason to skip a process.
        /// Such skips are logged at verbose level; any other code is logged as a warning.
        /// </summary>
        private const int ERROR_FILE_NOT_FOUND = 0x00000002;
        private const int ERROR_ACCESS_DENIED = 0x00000005;
        private const int ERROR_INSUFFICIENT_BUFFER = 0x0000007a;
        private const int ERROR_INVALID_PARAMETER = 0x00000057;

        #endregion

        #region Consts
        /// <summary>
        /// Name of the logon desktop. It is never registered and never gets a background refresh;
        /// both checks compare it without regard to case.
        /// </summary>
        private const string WINLOGON_DESKTOP = "WinLogon";
        #endregion

        /// <summary>
        /// Registered desktops by name. Entries found at start-up hold a null handle, and only
        /// CreateDesktop stores a real handle. Every access through the helper methods below locks
        /// the dictionary itself.
        /// </summary>
        private Dictionary<string, DesktopData> m_desktops = new Dictionary<string, DesktopData>();
        private bool m_disposed = false;
        /// <summary>
        /// Serializes the desktop-name probes in GetDesktopName. Each desktop has a single
        /// GetDesktopNameData, and only one request at a time may use its ThreadId and DesktopName.
        /// </summary>
        private object m_lockGetDesktopName = new object();

        /// <summary>
        /// GetProcessesByName takes the name without its extension, while the path comparison in
        /// CloseProcesses needs the full file name.
        /// </summary>
        private const string EXPLORER_PROCESS = "explorer";
        private const string EXPLORER_PROCESS_WITH_EXT = "explorer.exe";

        /// <summary>
        /// Milliseconds CloseProcesses waits after asking a window to close: 5000 normally, 1000
        /// when the delete is forced.
        /// </summary>
        private const int EXIT_TIME_OUT = 5000;
        private const int FORCE_EXIT_TIME_OUT = 1000;

        /// <summary>
        /// InitializeDesktops must run first, because InitializeDesktopBackground subscribes
        /// watchers only for desktops already in m_desktops.
        /// </summary>
        public SessionCore()
        {
            InitializeDesktops();
            InitializeDesktopBackground();
        }

        /// <summary>
        /// Passing null makes RefreshDesktopBackground look up the active desktop. A colour or
        /// wallpaper change therefore repaints whichever desktop is shown, whichever watcher fired.
        /// </summary>
        void DesktopSettingsRegistryChanged(object sender, EventArgs e)
        {
            Log.Verbose("DesktopSettingsRegistryChanged detected");
            RefreshDesktopBackground(null);
        }

        /// <summary>
        /// Opens or creates the subkey and closes it at once, so only the key's existence is left
        /// behind.
        /// </summary>
        private void CreateKey(RegistryKey baseKey, string keyName)
        {
            using (baseKey.CreateSubKey(keyName))
            {
            }
        }

        /// <summary>
        /// Builds a registry path with Path.Combine, which joins parts with backslashes on Windows.
        /// Example: subKey Foo, a user SID and isPolicy true give the SID, the SOFTWARE constant,
        /// Policies, the COMPANY_NAME constant and Foo, joined in that order. With no SID the path
        /// starts at the SOFTWARE constant, because combining an empty string with another part
        /// returns that part unchanged.
        /// </summary>
        private string GetKeyName(string subKey, string userSid = null, bool isPolicy = false)
        {
            string keyName = !string.IsNullOrEmpty(userSid) ? userSid : string.Empty;
            keyName = Path.Combine(keyName, ZalmevikCommonSettings.SOFTWARE);
            if (isPolicy)
            {
                keyName = Path.Combine(keyName, "Policies");
            }
            keyName = Path.Combine(keyName, ZalmevikCommonSettings.COMPANY_NAME);

            keyName = Path.Combine(keyName, subKey);
            return keyName;
        }

        /// <summary>
        /// Returns a copy of the keys taken under the lock. Callers can then loop over the names,
        /// even deleting desktops as they go, without holding the lock and without the collection
        /// changing under them.
        /// </summary>
        private List<string> GetDesktops()
        {
            List<string> list = null;

            lock (m_desktops)
            {
                list = new List<string>(m_desktops.Keys);
            }

            return list;
        }

        /// <summary>
        /// Removing a name that is not present does nothing.
        /// </summary>
        private void RemoveDesktop(string desktopName)
        {
            lock (m_desktops)
            {
                m_desktops.Remove(desktopName);
            }
        }

        private bool DesktopExists(string desktopName)
        {
            lock (m_desktops)
            {
                return m_desktops.ContainsKey(desktopName);
            }
        }

        private bool TryGetDesktop(string desktopName, out DesktopData desktop)
        {
            lock (m_desktops)
            {
                return m_desktops.TryGetValue(desktopName, out desktop);
            }
        }

        /// <summary>
        /// Index assignment adds a new entry or replaces the one already stored under the same
        /// name.
        /// </summary>
        private void StoreDesktop(string desktop, SafeDesktopHandle desktopHandle)
        {
            lock (m_desktops)
            {
                m_desktops[desktop] = new DesktopData(desktopHandle);
            }
        }

        /// <summary>
        /// Registers the default desktop unconditionally. Every other enumerated desktop except
        /// WinLogon is registered only if ValidateDesktop, run on a thread of that desktop, finds
        /// an explorer of this session there. Desktops without a shell from this session are
        /// ignored.
        /// </summary>
        private void InitializeDesktops()
        {
            StoreDesktop(Desktop.DefaultDesktopName, null);

            List<string> list = Desktop.GetDesktops();
            foreach (string desktopName in list)
            {
                if (desktopName.Equals(WINLOGON_DESKTOP, StringComparison.OrdinalIgnoreCase) ||
                    desktopName.Equals(Desktop.DefaultDesktopName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // StartAndWait blocks until ValidateDesktop has finished on that desktop, so
                // IsValid is final when it is read on the next lines.
                DesktopThread desktopThread = new DesktopThread(desktopName, this.ValidateDesktop);
                DesktopState state = new DesktopState(desktopName);
                desktopThread.StartAndWait(state);
                if (state.IsValid)
                {
                    StoreDesktop(desktopName, null);
                }
            }
        }

        /// <summary>
        /// Creates, but does not start, two watchers for a registered desktop. Both sit under
        /// HKEY_USERS at the user's SID, on Control Panel\Colors and Control Panel\Desktop. Each
        /// watcher is created only while its slot is null, so repeated calls add no second handler.
        /// StartControlPanelRegistryWatcher starts them on the next background refresh. An
        /// unregistered name is ignored.
        /// </summary>
        private void SubscribeControlPanelRegistryChange(string desktopName, string userSid)
        {
            DesktopData data;
            if (TryGetDesktop(desktopName, out data))
            {
                string keyName;
                RegistryWatcher watcher;

                if (data.ColorRegWatcher == null)
                {
                    keyName = Path.Combine(Path.Combine(userSid, "Control Panel"), "Colors");
                    Log.Verbose("Subscribe control panel color registry watcher for desktop {0} (keyName: {1})", desktopName, keyName);
                    watcher = new RegistryWatcher(RegistryHive.Users, keyName);
                    watcher.Changed += this.DesktopSettingsRegistryChanged;
                    data.ColorRegWatcher = watcher;
                }

                if (data.WallpaperRegWatcher == null)
                {
                    keyName = Path.Combine(Path.Combine(userSid, "Control Panel"), "Desktop");
                    Log.Verbose("Subscribe control panel wallpaper registry watcher for desktop {0} (keyName: {1})", desktopName, keyName);
                    watcher = new RegistryWatcher(RegistryHive.Users, keyName);
                    watcher.Changed += this.DesktopSettingsRegistryChanged;
                    data.WallpaperRegWatcher = watcher;
                }
            }
        }

        /// <summary>
        /// Starts whichever watchers exist and are not yet watching. A start failure is logged and
        /// does not stop the other watcher or the refresh that called this.
        /// </summary>
        private void StartControlPanelRegistryWatcher(string desktopName)
        {
            DesktopData data;
            if (TryGetDesktop(desktopName, out data))
            {
                if (data.ColorRegWatcher != null && !data.ColorRegWatcher.IsWatching)
                {
                    try
                    {
                        Log.Verbose("Start control panel color registry watcher for desktop {0}", desktopName);
                        data.ColorRegWatcher.Start();
                    }
                    catch (Exception e)
                    {
                        Log.Error("Failed to start control panel color registry watcher for desktop {0}: {1}", desktopName, e.Message);
                    }
                }

                if (data.WallpaperRegWatcher != null && !data.WallpaperRegWatcher.IsWatching)
                {
                    try 
                    {
                        Log.Verbose("Start control panel wallpaper registry watcher for desktop {0}", desktopName);
                        data.WallpaperRegWatcher.Start();
                    }
                    catch (Exception e)
                    {
                        Log.Error("Failed to start control panel wallpaper registry watcher for desktop {0}: {1}", desktopName, e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the SID of the user logged on to this process's session through TsAPI, then
        /// subscribes watchers for all desktops registered so far. Any failure, including the
        /// identity lookup, is logged and swallowed, so construction still completes. Where
        /// IsPrivilegeDesktopSupported is false, nothing is subscribed.
        /// </summary>
        private void InitializeDesktopBackground()
        {
            try
            {
                if (Desktop.IsPrivilegeDesktopSupported())
                {
                    int sessionId = Process.GetCurrentProcess().SessionId;
                    string userSid = string.Empty;
                    // The identity is disposed as soon as its SID string has been copied out.
                    using (WindowsIdentity identity = TsAPI.GetWindowsIdentity((uint)sessionId))
                    {
                        userSid = identity.User.Value;
                    }
                    foreach (string desktopName in GetDesktops())
                    {
                        SubscribeControlPanelRegistryChange(desktopName, userSid);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to initialize desktop background: {0}", e.Message);
            }
        }

        /// <summary>
        /// Runs on a thread attached to the desktop being tested. It sets state.IsValid when an
        /// explorer of this session has a thread on that desktop. Only the first thread of each
        /// explorer is examined, since the inner loop breaks after one pass whether or not it
        /// matched. A process that cannot be inspected raises Win32Exception, which is logged
        /// before the next process is tried.
        /// </summary>
        private void ValidateDesktop(object data)
        {
            DesktopState state = data as DesktopState;
            int currentSessionId = Process.GetCurrentProcess().SessionId;

            Process[] explorerProcesses = Process.GetProcessesByName(EXPLORER_PROCESS);
            foreach (Process theProcess in explorerProcesses)
            {
                try
                {
                    if (theProcess.SessionId != currentSessionId || theProcess.HasExited)
                    {
                        continue;
                    }

                    foreach (ProcessThread thread in theProcess.Threads)
                    {
                        string desktopName = Desktop.GetDesktopName((uint)thread.Id);
                        if (desktopName.Equals(state.DesktopName, StringComparison.OrdinalIgnoreCase))
                        {
                            state.IsValid = true;
                        }
                        break;
                    }

                    // Stops at the first match. IsValid is never reset to false, so later
                    // explorers cannot clear it.
                    if (state.IsValid)
                    {
                        break;
                    }
                }
                catch (Win32Exception e)
                {
                    Log.Information("Failed to retrieve process information. '{0}'", e.Message);
                }
            }
        }

        /// <summary>
        /// Only acknowledges the request; no desktop state is changed or released here.
        /// </summary>
        private ExitReply Exit(ExitRequest request)
        {
            return new ExitReply();
        }

        private GetDesktopsReply GetDesktops(GetDesktopsRequest request)
        {
            var reply = new GetDesktopsReply()
                {
                    Desktops = GetDesktops()
                };

            return reply;
        }

        /// <summary>
        /// Rejects empty names and names already registered, then creates the desktop and stores
        /// its handle. If subscribing the background watchers fails, the failure is only logged and
        /// the desktop stays created. One such case is a null ElevatedUserSid, which makes
        /// Path.Combine throw.
        /// </summary>
        private CreateDesktopReply CreateDesktop(CreateDesktopRequest request)
        {
            if (String.IsNullOrEmpty(request.DesktopName))
            {
                throw new ArgumentException("The desktop name may not be null or empty", "request.DesktopName");
            }

            if (DesktopExists(request.DesktopName))
            {
                throw new AlreadyExistsException(
                    SafeFormat.Format("Desktop '{0}' already exists.", request.DesktopName));
            }

            try
            {
                SafeDesktopHandle desktopHandle = Desktop.CreateDesktopHandle(request.DesktopName);
                StoreDesktop(request.DesktopName, desktopHandle);

                try
                {
                    SubscribeControlPanelRegistryChange(request.DesktopName, request.ElevatedUserSid);
                }
                catch (Exception e)
                {
                    Log.Error("Failed to initialize desktop background on {0}: {1}", request.DesktopName, e.Message);
                }
            }
            catch (Win32Exception e)
            {
                // A Win32 error that translates to NotEnoughMemoryException is reported with the
                // maximum-desktops message. Any other Win32 error is rethrown unchanged, and
                // ProcessMessage turns it into an error reply.
                var exception = ExceptionHandler.TranslateWin32Exception(e);
                if (exception is NotEnoughMemoryException)
                {
                    throw new Exception(Properties.Resources.ErrorMaxDesktopsReached);
                }

                throw;
            }

            return new CreateDesktopReply();
        }

        /// <summary>
        /// Validates the name and delegates to the private overload. ClientProcessId 0 removes the
        /// entry without closing any process.
        /// </summary>
        private DeleteDesktopReply DeleteDesktop(DeleteDesktopRequest request)
        {
            if (String.IsNullOrEmpty(request.DesktopName))
            {
                throw new ArgumentException("The desktop name may not be null or empty", "request.DesktopName");
            }

            bool succeeded = DeleteDesktop(request.DesktopName, request.ClientProcessId, request.Force);
            return new DeleteDesktopReply() { Succeeded = succeeded };
        }

        /// <summary>
        /// Deletes every registered desktop with force set, including the default desktop
        /// registered at construction. The id -1 is nonzero, so CloseProcesses runs for each
        /// desktop; it also matches no real process, so no process is spared. The per-desktop
        /// results are ignored.
        /// </summary>
        private DeleteAllDesktopsReply DeleteAllDesktops(DeleteAllDesktopsRequest request)
        {
            List<string> desktops = GetDesktops();
            foreach (string desktopName in desktops)
            {
                DeleteDesktop(desktopName, -1, true);
            }

            return new DeleteAllDesktopsReply();
        }

        /// <summary>
        /// Finds which registered desktop the thread request.ThreadId belongs to by asking each
        /// desktop in turn. Each desktop gets one helper thread, started on first use and kept
        /// afterwards. Later requests reset the helper's answer, set the new thread id and wake it.
        /// The caller then blocks on WaitHandle until the helper has tried once. The first
        /// non-empty answer wins; if none comes back, the reply holds null.
        /// </summary>
        private GetDesktopNameReply GetDesktopName(GetDesktopNameRequest request)
        {
            string desktopName = null;

            List<string> desktops = new List<string>(m_desktops.Keys);
            foreach (string name in desktops)
            {
                // The lock is held across the whole hand-off. A second request therefore cannot
                // change ThreadId or clear DesktopName while the helper is still answering the
                // first.
                lock (m_lockGetDesktopName)
                {
                    try
                    {
                        DesktopData data = null;

                        if (TryGetDesktop(name, out data))
                        {
                            GetDesktopNameData getNameData = data.GetNameData;
                            if (getNameData == null)
                            {
                                Log.Verbose("Create get desktop name thread: {0}", name);
                                getNameData = new GetDesktopNameData();
                                getNameData.ThreadId = request.ThreadId;
                                var thread = new DesktopThread(name, InternalGetDesktopName);
                                thread.Start(getNameData);
                                data.GetNameData = getNameData;
                            }
                            else
                            {
                                // DesktopName is cleared before waking the helper, so a failed
                                // lookup yields null rather than the previous request's answer.
                                getNameData.DesktopName = null;
                                getNameData.ThreadId = request.ThreadId;
                                getNameData.WakeupHandle.Set();
                            }

                            // No timeout. This returns only after the helper sets WaitHandle, or
                            // throws ObjectDisposedException if the desktop is deleted and its
                            // events are closed.
                            getNameData.WaitHandle.WaitOne();
                            if (!String.IsNullOrEmpty(getNameData.DesktopName))
                            {
                                desktopName = getNameData.DesktopName;
                                break;
                            }
                        }
                    }
                    catch (ObjectDisposedException e)
                    {
                        // A desktop deleted in the meantime is logged and skipped, and the search
                        // continues with the next name.
                        Log.Verbose(
                            "Desktop {0} is deleted while attemping to check the desktop name of thread {1}: {2}",
                            name, request.ThreadId, e.Message);
                    }
                }
            }

            var reply = new GetDesktopNameReply() { DesktopName = desktopName };
            return reply;
        }

        /// <summary>
        /// Body of the per-desktop helper thread. Each pass looks up the desktop name of
        /// data.ThreadId, signals WaitHandle, then sleeps on WakeupHandle until the next request. A
        /// lookup error is logged and leaves DesktopName as the caller set it. The loop ends when
        /// GetDesktopNameData.Dispose sets Cancel and wakes it, or when closed events raise
        /// ObjectDisposedException.
        /// </summary>
        private void InternalGetDesktopName(object dataObj)
        {
            if (!(dataObj is GetDesktopNameData))
            {
                throw new ArgumentException("Invalid argument");
            }

            GetDesktopNameData data = (GetDesktopNameData) dataObj;
            try
            {
                while (!data.Cancel)
                {
                    try
                    {
                        data.DesktopName = Desktop.GetDesktopName((uint)data.ThreadId);
                    }
                    catch (Exception e)
                    {
                        Log.Verbose("Unable to get name of desktop associated with thread {0}: {1}", data.ThreadId, e);
                    }

                    data.WaitHandle.Set();
                    data.WakeupHandle.WaitOne();
                }
            }
            catch (ObjectDisposedException e)
            {
                Log.Verbose("Desktop is deleted while attemping to check the desktop name of a thread: {0}", e.Message);
            }
        }

        /// <summary>
        /// Throws NotFoundException for an unknown name. A nonzero clientProcessId first closes the
        /// processes on the desktop, running CloseProcesses synchronously on a thread of that
        /// desktop and sparing the client process. Only if that succeeds is the DesktopData
        /// disposed and the entry removed; disposal closes the handle and stops the helper thread
        /// and watchers. Otherwise the desktop stays registered and false is returned.
        /// </summary>
        private bool DeleteDesktop(string desktopName, int clientProcessId, bool force)
        {
            Log.Verbose("DeleteDesktop desktopName: {0}, clientProcessId:{1}, force:{2}", desktopName, clientProcessId, force);

            DesktopData data;
            if (!TryGetDesktop(desktopName, out data))
            {
                throw new NotFoundException(SafeFormat.Format("Desktop '{0}' does not exists.", desktopName));
            }

            bool succeeded = true;

            if (clientProcessId != 0)
            {
                var desktopThread = new DesktopThread(desktopName, CloseProcesses);
                var info = new CloseProcessesData(desktopName, force, clientProcessId);
                desktopThread.StartAndWait(info);
                succeeded = info.Succeeded;
            }

            if (succeeded)
            {
                if(data != null)
                {
                    data.Dispose();
                }
                RemoveDesktop(desktopName);
            }
            Log.Verbose("DeleteDesktop desktopName: {0}, succeeded: {1}", desktopName, succeeded);
            return succeeded;
        }

        /// <summary>
        /// Switches input to the named desktop, then repaints its background. The name is not
        /// checked against the registered desktops.
        /// </summary>
        private SwitchToDesktopReply SwitchToDesktop(SwitchToDesktopRequest request)
        {
            if (String.IsNullOrEmpty(request.DesktopName))
            {
                throw new ArgumentException("The desktop name may not be null or empty", "request.DesktopName");
            }

            Desktop.SwitchDesktop(request.DesktopName);
            RefreshDesktopBackground(request.DesktopName);
            return new SwitchToDesktopReply();
        }

        /// <summary>
        /// Runs on a thread of the desktop being closed. First it collects each process in this
        /// session that has any thread on the target desktop, apart from this process and the
        /// client. Explorer from the Windows directory is kept in a separate list. The other
        /// processes are then closed one by one. The explorers are killed last, and only if every
        /// other process went away, so the shell survives when deletion is abandoned. The result is
        /// returned through info.Succeeded.
        /// </summary>
        private void CloseProcesses(object dataObj)
        {
            if (!(dataObj is CloseProcessesData))
            {
                throw new ArgumentException("Invalid argument");
            }

            CloseProcessesData info = (CloseProcessesData)dataObj;
            if (String.IsNullOrEmpty(info.DesktopName))
            {
                throw new ArgumentException("The desktop name may not be null or empty", "info.DesktopName");
            }
            Log.Verbose("CloseProcesses DesktopName={0}, ClientProcessId={1}, Force={2}", info.DesktopName,
                info.ClientProcessId, info.Force);

            var currentProcessId = Process.GetCurrentProcess().Id;
            var currentSessionId = Process.GetCurrentProcess().SessionId;

            // Explorer is recognised by its full path, so a same-named executable elsewhere is
            // handled as an ordinary process.
            string windir = Environment.GetEnvironmentVariable("windir");
            string explorerExePath = Path.Combine(windir, EXPLORER_PROCESS_WITH_EXT);

            List<Process> processes = new List<Process>();
            List<Process> explorerProcesses = new List<Process>();

            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    // Processes in other sessions, this process, the requesting client and
                    // processes that have already exited are never touched.
                    if (process.SessionId != currentSessionId || process.Id == currentProcessId || process.Id == info.ClientProcessId ||
                        process.HasExited)
                    {
                        continue;
                    }

                    // Stops at the first thread found on the target desktop, so each process lands
                    // in at most one list.
                    foreach (ProcessThread thread in process.Threads)
                    {
                        string desktopName = Desktop.GetDesktopName((uint)thread.Id);
                        if (desktopName.Equals(info.DesktopName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Reading MainModule of a process this account cannot open throws
                            // Win32Exception. Such a process is caught below and placed in neither
                            // list.
                            if (process.MainModule != null && process.MainModule.FileName.Equals(explorerExePath, StringComparison.OrdinalIgnoreCase))
                            {
                                explorerProcesses.Add(process);
                            }
                            else
                            {
                                processes.Add(process);
                            }
                            break;
                        }
                    }
                }
                catch (Win32Exception e)
                {
                    // These four codes are logged verbosely as expected cases; any other Win32
                    // error is logged as a warning. Either way the process is skipped and
                    // collection goes on.
                    if (e.NativeErrorCode == ERROR_ACCESS_DENIED
                        || e.NativeErrorCode == ERROR_FILE_NOT_FOUND
                        || e.NativeErrorCode == ERROR_INSUFFICIENT_BUFFER
                        || e.NativeErrorCode == ERROR_INVALID_PARAMETER)
                    {
                        Log.Verbose("Skipping process that maybe assicated to another desktop or not assoiated to any interactive desktop. Process {0} (PID: {1}) '{2}'.", process.ProcessName,
                            process.Id , e.Message);
                    }
                    else
                    {
                        Log.Warning("Failed to retrieve process information of {0} (PID: {1}). '{2}'", process.ProcessName,
                            process.Id, e.Message);
                    }
                }
            }

            // Stays true unless, without force, a process with a visible window refuses to exit.
            // Win32 errors while closing a process do not change it.
            bool succeeded = true;

            // Close processes attached to this desktop
            foreach (Process process in processes)
            {
                try
                {
                    Log.Verbose("Close process '{0}' (PID: {1})", process.ProcessName, process.Id);
                    if (process.HasExited)
                    {
                        continue;
                    }

                    // A process with a main window is first asked to close. A process without one
                    // is terminated at once.
                    if (process.MainWindowHandle != IntPtr.Zero)
                    {
                        try
                        {
                            Log.Verbose("Close process '{0}' (PID: {1}) by sending close message", process.ProcessName,
                                process.Id);
                            process.CloseMainWindow();
                        }
                        catch (InvalidOperationException e)
                        {
                            Log.Verbose("Failed to send close window message to the process '{0}' (PID: {1}). {2}",
                                process.ProcessName, process.Id, e.Message);
                        }

                        // Example: with Force false a process gets 5000 ms to exit after the close
                        // message; with Force true it gets 1000 ms.
                        int timeout = info.Force ? FORCE_EXIT_TIME_OUT : EXIT_TIME_OUT;
                        bool processExited = process.WaitForExit(timeout);

                        if (!processExited)
                        {
                            // Read after the wait. A main window that is no longer visible leaves
                            // nothing for the user to answer, so the process is killed even
                            // without force.
                            int windowStyle = GetWindowLong(process.MainWindowHandle, GWL_STYLE);
                            bool hasVisibleWindow = ((windowStyle & WS_VISIBLE) == WS_VISIBLE);

                            if (info.Force || !hasVisibleWindow)
                            {
                                KillProcess(process);
                            }
                            else
                            {
                                Log.Verbose("Process '{0}' (PID: {1}) has not exited, it is waiting a response from user",
                                    process.ProcessName,
                                    process.Id);
                                // Without force, a still-visible window such as a save prompt
                                // aborts the whole close. The loop stops, later processes and the
                                // explorers keep running, and DeleteDesktop keeps the desktop.
                                succeeded = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        KillProcess(process);
                    }

                }
                catch (Win32Exception e)
                {
                    // A Win32 failure while reading one process's state is logged, and the loop
                    // continues with the next process.
                    Log.Warning("Failed to kill the process '{0}' (PID: {1}). {2}", process.ProcessName,
                        process.Id, e.Message);
                }
            }

            if (succeeded)
            {
                // Kill all explorer processes if all other processes closed successfully
                foreach (Process process in explorerProcesses)
                {
                    KillProcess(process);
                }
            }

            info.Succeeded = succeeded;
        }

        /// <summary>
        /// Reports whether a file is a console program by reading its PE headers in turn. It reads
        /// the DOS header, the NT signature at e_lfanew, the file header and the optional header,
        /// then checks Subsystem. Example: Subsystem 3 yields true, while a windowed program's 2
        /// yields false. Any failure, such as a missing file or a bad signature, is logged and
        /// yields false.
        /// </summary>
        private bool IsConsoleApplication(string fileName)
        {
            bool isConsoleApplication = false;

            try
            {
                Log.Verbose("Check the application type of {0}", fileName);

                using (BinaryReader reader = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    // Read in the DOS header and perform validation checks
                    IMAGE_DOS_HEADER dosHeader = Read<IMAGE_DOS_HEADER>(reader);

                    // e_magic = "MZ" header signature
                    if (dosHeader.e_magic != IMAGE_DOS_SIGNATURE)
                    {
                        throw new InvalidDataException("Invalid DOS signature.");
                    }

                    // Seek to the NT headers
                    reader.BaseStream.Seek(dosHeader.e_lfanew, SeekOrigin.Begin);

                    // Read in the NT Signature, which should be "PE\0\0"
                    UInt32 ntHeaders = reader.ReadUInt32();
                    if (ntHeaders != IMAGE_NT_SIGNATURE)
                    {
                        throw new InvalidDataException("Invalid NT signature.");
                    }

                    // Read only to advance the stream by its 20 bytes to the optional header.
                    IMAGE_FILE_HEADER fileHeader = Read<IMAGE_FILE_HEADER>(reader);
                    IMAGE_OPTIONAL_HEADER optionalHeader = Read<IMAGE_OPTIONAL_HEADER>(reader);

                    Log.Verbose("Image subsystem: {0}", optionalHeader.Subsystem);

                    if (optionalHeader.Subsystem == SubSystemType.IMAGE_SUBSYSTEM_WINDOWS_CUI)
                    {
                        // This is a console application
                        isConsoleApplication = true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Error occurred when checking the application type of {0}. {1}", fileName, e.Message);
            }

            return isConsoleApplication;
        }

        /// <summary>
        /// Reads Marshal.SizeOf(T) bytes, for example 64 for IMAGE_DOS_HEADER or 224 for
        /// IMAGE_OPTIONAL_HEADER. The bytes are marshaled into a T through a temporary unmanaged
        /// buffer that is freed even if marshaling throws. The count returned by reader.Read is not
        /// checked, so bytes past the end of the stream stay zero.
        /// </summary>
        private T Read<T>(BinaryReader reader)
        {
            // Read in a byte array
            int size = Marshal.SizeOf(typeof(T));
            byte[] bytes = new byte[size];
            reader.Read(bytes, 0, size);

            // Copy the data into unmanaged memory and marshal it into the structure
            object theStructure = null;
            IntPtr handle = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(bytes, 0, handle, size);
                theStructure = Marshal.PtrToStructure(handle, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(handle);
            }

            return (T)theStructure;
        }

        /// <summary>
        /// Sends Ctrl+Break to the console of processId. It attaches this process to that console,
        /// installs a handler so this process ignores its own event, raises the event for the whole
        /// console, and detaches in finally whether or not a step threw. Errors from the first
        /// three steps propagate to the caller; a FreeConsole failure is only logged.
        /// </summary>
        private void CloseConsoleProcess(UInt32 processId)
        {
            Log.Verbose("Close console process (PID: {0}) by sending console signal", processId);
            int error;

            try
            {
                if (!AttachConsole(processId))
                {
                    throw ZalmevikException.CreateWin32Exception("AttachConsole failed");
                }

                if (!SetConsoleCtrlHandler(ConsoleCtrlHandler, true))
                {
                    throw ZalmevikException.CreateWin32Exception("SetConsoleCtrlHandler failed");
                }

                if (!GenerateConsoleCtrlEvent(CTRL_BREAK_EVENT, 0))
                {
                    throw ZalmevikException.CreateWin32Exception("GenerateConsoleCtrlEvent failed");
                }

            }
            finally
            {
                if (!FreeConsole())
                {
                    error = Marshal.GetLastWin32Error();
                    Log.Warning("FreeConsole failed: {0}", error);
                }
            }
        }

        /// <summary>
        /// Returns true for every control event, so the event counts as handled and this process
        /// keeps running while attached.
        /// </summary>
        Boolean ConsoleCtrlHandler(uint dwCtrlEvent)
        {
            return true;
        }

        /// <summary>
        /// Terminates the process with EXIT_CODE, giving it no chance to clean up. Reading Handle
        /// of a process that has exited or cannot be opened throws. Those failures, like a failed
        /// TerminateProcess, are logged and swallowed so the callers' loops continue.
        /// </summary>
        private void KillProcess(Process process)
        {
            try
            {
                Log.Verbose("Terminate process '{0}' (PID: {1})", process.ProcessName, process.Id);
                if (!TerminateProcess(process.Handle, EXIT_CODE))
                {
                    throw ZalmevikException.CreateWin32Exception("TerminateProcess");
                }
            }
            catch (InvalidOperationException e)
            {
                Log.Verbose("Failed to kill the process '{0}' (PID: {1}). {2}", process.ProcessName,
                    process.Id, e.Message);
            }
            catch (Win32Exception e)
            {
                Log.Verbose("Failed to terminate the process '{0}' (PID: {1}). {2}", process.ProcessName,
                    process.Id, e.Message);
            }
        }

        /// <summary>
        /// Repaints the background of one desktop, or of the active desktop when no name is given;
        /// WinLogon is skipped. The desktop's watchers are started first, so later colour or
        /// wallpaper changes trigger another refresh. DesktopBackground.RefreshBackground then runs
        /// on a thread of that desktop and is awaited. All failures are logged, never thrown.
        /// </summary>
        private void RefreshDesktopBackground(string desktopName = null)
        {
            try
            {
                if (Desktop.IsPrivilegeDesktopSupported())
                {
                    if (String.IsNullOrEmpty(desktopName))
                    {
                        desktopName = Desktop.GetActiveDesktopName();
                    }

                    if (desktopName.Equals(WINLOGON_DESKTOP, StringComparison.OrdinalIgnoreCase))
                    {
                        // Do not refresh wallpaper when on winlogon desktop
                        Log.Verbose("No need to refresh background for winlogon desktop");
                    }
                    else
                    {
                        //make sure the color/wallpaper registry watcher is running
                        this.StartControlPanelRegistryWatcher(desktopName);

                        // The lambda ignores the desktopName argument passed to StartAndWait.
                        DesktopThread t = new DesktopThread(desktopName, obj => { DesktopBackground.RefreshBackground(); });
                        t.StartAndWait(desktopName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to refresh desktop background on {0}: {1}", Utilities.NoneIfNullOrEmpty(desktopName), ex.Message);
            }
        }

        /// <summary>
        /// Dispatches on the runtime type of request to the handler of that message; the first
        /// matching type wins. Any exception, including an unknown request type, becomes a
        /// SessionErrorReply carrying the message and the full exception text, so this method does
        /// not throw. A null request ends there too, because the unknown-type branch calls GetType
        /// on it.
        /// </summary>
        public SessionMessage ProcessMessage(SessionMessage request)
        {
            SessionMessage reply;

            try
            {
                if (request is ExitRequest)
                {
                    reply = Exit((ExitRequest)request);
                }
                else if (request is GetDesktopsRequest)
                {
                    reply = GetDesktops((GetDesktopsRequest)request);
                }
                else if (request is CreateDesktopRequest)
                {
                    reply = CreateDesktop((CreateDesktopRequest)request);
                }
                else if (request is DeleteDesktopRequest)
                {
                    reply = DeleteDesktop((DeleteDesktopRequest)request);
                }
                else if (request is DeleteAllDesktopsRequest)
                {
                    reply = DeleteAllDesktops((DeleteAllDesktopsRequest)request);
                }
                else if (request is GetDesktopNameRequest)
                {
                    reply = GetDesktopName((GetDesktopNameRequest)request);
                }
                else if (request is SwitchToDesktopRequest)
                {
                    reply = SwitchToDesktop((SwitchToDesktopRequest)request);
                }
                else
                {
                    throw new Exception(SafeFormat.Format("Don't know about request type request type {0}",
                        request.GetType()));
                }
            }
            catch (Exception e)
            {
                reply = new SessionErrorReply() { ShortMessage = e.Message, Detail = e.ToString() };
            }

            return reply;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~SessionCore()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the explicit Dispose path releases the DesktopData entries and clears the table.
        /// The finalizer path just marks the object disposed, leaving each DesktopData to its own
        /// finalizer. A second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    foreach (DesktopData data in m_desktops.Values)
                    {
                        if (data != null)
                        {
                            data.Dispose();
                        }
                    }
                    m_desktops.Clear();
                }

                m_disposed = true;
            }
        }

        /// <summary>
        /// Per-desktop resources. Every public property throws ObjectDisposedException once the
        /// object is disposed, which is how GetDesktopName notices a desktop deleted under it. Each
        /// field access is locked because several threads use the same entry.
        /// </summary>
        private class DesktopData : IDisposable
        {
            /// <summary>
            /// Null for desktops found at start-up; only desktops made by CreateDesktop own a
            /// handle here.
            /// </summary>
            private readonly SafeDesktopHandle m_handle;
            /// <summary>
            /// Created by the first GetDesktopName probe of this desktop and reused by every later
            /// probe.
            /// </summary>
            private GetDesktopNameData m_getNameData;
            /// <summary>
            /// Both watchers are created by SubscribeControlPanelRegistryChange and started by
            /// StartControlPanelRegistryWatcher.
            /// </summary>
            private RegistryWatcher m_colorRegWatcher;
            private RegistryWatcher m_wallpaperRegWatcher;
            private readonly object m_lockObj = new Object();
            private bool m_disposed = false;

            public DesktopData(SafeDesktopHandle handle)
            {
                m_handle = handle;
            }

            public GetDesktopNameData GetNameData
            {
                get
                {
                    ThrowIfDisposed();
                    lock (m_lockObj)
                    {
                        return m_getNameData;
                    }
                }
                set
                {
                    ThrowIfDisposed();
                    lock (m_lockObj)
                    {
                        m_getNameData = value;
                    }
                }
            }

            public RegistryWatcher ColorRegWatcher
            {
                get
                {
                    ThrowIfDisposed();
                    lock (m_lockObj)
                    {
                        return m_colorRegWatcher;
                    }
                }
                set
                {
                    ThrowIfDisposed();
                    lock (m_lockObj)
                    {
                        m_colorRegWatcher = value;
                    }
                }
            }

            public RegistryWatcher WallpaperRegWatcher
            {
                get
                {
                    ThrowIfDisposed();
                    lock (m_lockObj)
                    {
                        return m_wallpaperRegWatcher;
                    }
                }
                set
                {
                    ThrowIfDisposed();
                    lock (m_lockObj)
                    {
                        m_wallpaperRegWatcher = value;
                    }
                }
            }

            public SafeDesktopHandle Handle
            {
                get
                {
                    ThrowIfDisposed();
                    lock (m_lockObj)
                    {
                        return m_handle;
                    }
                }
            }

            /// <summary>
            /// Has no disposed check, so Dispose and ThrowIfDisposed can consult it at any time.
            /// </summary>
            private bool IsDisposed
            {
                get
                {
                    lock (m_lockObj)
                    {
                        return m_disposed;
                    }
                }
                set
                {
                    lock (m_lockObj)
                    {
                        m_disposed = value;
                    }
                }
            }

            private void ThrowIfDisposed()
            {
                if (IsDisposed) throw new ObjectDisposedException("DesktopData");
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            ~DesktopData()
            {
                Dispose(false);
            }

            /// <summary>
            /// Releases the handle, stops the name helper, then stops and disposes both watchers.
            /// It reaches them through the public properties, so IsDisposed must stay false until
            /// the end; set first, it would make each getter throw.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!IsDisposed)
                {
                    if (disposing)
                    {
                        if (Handle != null)
                        {
                            Handle.Dispose();
                        }

                        if (GetNameData != null)
                        {
                            GetNameData.Dispose();
                        }

                        if (ColorRegWatcher != null)
                        {
                            ColorRegWatcher.Stop();
                            ColorRegWatcher.Dispose();
                        }

                        if (WallpaperRegWatcher != null)
                        {
                            WallpaperRegWatcher.Stop();
                            WallpaperRegWatcher.Dispose();
                        }
                    }

                    IsDisposed = true;
                }
            }
        }

        /// <summary>
        /// Filled in by ValidateDesktop on a desktop thread and read by InitializeDesktops after
        /// StartAndWait returns. IsValid is locked because two threads touch it.
        /// </summary>
        private class DesktopState
        {
            private readonly string m_desktopName;
            private bool m_isValid;
            private readonly object m_lockObj = new Object();

            public DesktopState(string desktopName)
            {
                m_desktopName = desktopName;
            }

            public string DesktopName
            {
                get { return m_desktopName; }
            }

            public bool IsValid
            {
                get
                {
                    lock (m_lockObj)
                    {
                        return m_isValid;
                    }
                }
                set
                {
                    lock (m_lockObj)
                    {
                        m_isValid = value;
                    }
                }
            }
        }

        /// <summary>
        /// Carries the inputs for CloseProcesses to its desktop thread and the result back. Only
        /// Succeeded changes after construction, so only it is locked.
        /// </summary>
        private class CloseProcessesData
        {
            private readonly string m_desktopName;
            private readonly int m_clientProcessId;
            private bool m_succeeded;
            private readonly bool m_force;
            private readonly object m_lockObj = new Object();

            public CloseProcessesData(string desktopName, bool force, int clientProcessId)
            {
                m_desktopName = desktopName;
                m_clientProcessId = clientProcessId;
                m_force = force;
            }

            public string DesktopName
            {
                get { return m_desktopName; }
            }

            public int ClientProcessId
            {
                get { return m_clientProcessId; }
            }

            public bool Force
            {
                get { return m_force; }
            }

            public bool Succeeded
            {
                get
                {
                    lock (m_lockObj)
                    {
                        return m_succeeded;
                    }
                }
                set
                {
                    lock (m_lockObj)
                    {
                        m_succeeded = value;
                    }
                }
            }
        }

        /// <summary>
        /// Shared between GetDesktopName and one helper thread per desktop. WakeupHandle carries a
        /// request from the caller to the helper, and WaitHandle carries the answer back. Both are
        /// auto-reset events, so each Set releases exactly one wait.
        /// </summary>
        private class GetDesktopNameData : IDisposable
        {
            private string m_desktopName;
            private int m_threadId;
            private bool m_cancel;
            private readonly object m_lockObj = new Object();
            /// <summary>
            /// Both start unsignalled. The caller blocks until the helper's first pass sets
            /// WaitHandle, and the helper then blocks until the next request sets WakeupHandle.
            /// </summary>
            private readonly EventWaitHandle m_wakeupHandle = new AutoResetEvent(false);
            private readonly EventWaitHandle m_waitHandle = new AutoResetEvent(false);
            private bool m_disposed = false;

            public GetDesktopNameData()
            {
            }

            public int ThreadId
            {
                get
                {
                    ThrowIfDisposed();
                    lock (m_lockObj)
                    {
                        return m_threadId;
                    }
                }
                set
                {
                    ThrowIfDisposed();
                    lock (m_lockObj)
                    {
                        m_threadId = value;
                    }
                }
            }

            public string DesktopName
            {
                get
                {
                    ThrowIfDisposed();
                    lock (m_lockObj)
                    {
                        return m_desktopName;
                    }
                }
                set
                {
                    ThrowIfDisposed();
                    lock (m_lockObj)
                    {
                        m_desktopName = value;
                    }
                }
            }

            public EventWaitHandle WaitHandle
            {
                get
                {
                    ThrowIfDisposed();
                    lock (m_lockObj)
                    {
                        return m_waitHandle;
                    }
                }
            }

            public EventWaitHandle WakeupHandle
            {
                get
                {
                    ThrowIfDisposed();
                    lock (m_lockObj)
                    {
                        return m_wakeupHandle;
                    }
                }
            }

            /// <summary>
            /// Set only by Dispose. It has no disposed check, so the helper loop can still read it
            /// after disposal.
            /// </summary>
            public bool Cancel
            {
                get
                {
                    lock (m_lockObj)
                    {
                        return m_cancel;
                    }
                }
                private set
                {
                    lock (m_lockObj)
                    {
                        m_cancel = value;
                    }
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            ~GetDesktopNameData()
            {
                Dispose(false);
            }

            private bool IsDisposed
            {
                get
                {
                    lock (m_lockObj)
                    {
                        return m_disposed;
                    }
                }
                set
                {
                    lock (m_lockObj)
                    {
                        m_disposed = value;
                    }
                }
            }

            private void ThrowIfDisposed()
            {
                if (IsDisposed) throw new ObjectDisposedException("GetDesktopNameData");
            }

            /// <summary>
            /// Sets Cancel and wakes the helper before closing the events, so a helper blocked on
            /// WakeupHandle leaves its loop. If the helper touches a closed event first, the
            /// resulting ObjectDisposedException ends its loop as well. WakeupHandle is read before
            /// IsDisposed is set; otherwise its getter would throw.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!IsDisposed)
                {
                    if (disposing)
                    {
                        Cancel = true;
                        WakeupHandle.Set();

                        if (m_waitHandle != null)
                            m_waitHandle.Close();

                        if (m_wakeupHandle != null)
                            m_wakeupHandle.Close();
                    }

                    IsDisposed = true;
                }
            }
        }
    }
}
