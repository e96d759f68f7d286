using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Collections;
using System.Diagnostics;
using System.Windows.Forms;
using System.Web;
using Microsoft.Win32;

using Zalmevik.SolraFen.Util.Threading;

using Res = Zalmevik.SolraFen.Util.Properties.Resources;

namespace Zalmevik.SolraFen.Util
{
    /// <summary>
    /// facility provides a single method through which all the assemblies can log trace message.
    /// It establishes a log file in the per-user log folder which contains the diagnostic information.
    /// </summary>
    public class Trace
    {
        private const string REG_TRACE_LEVEL = "TraceLevel";

        internal const string CRITICAL = "Critical   ";
        internal const string ERROR = "Error      ";
        internal const string WARNING = "Warning    ";
        internal const string INFORMATION = "Information";
        internal const string ACCESS_INFO = "Verbose    ";  // for system trace, level:5

        static private TraceSwitch m_traceSwitch;
        private static Hashtable m_listeners;
        private static Hashtable m_unexpectedListeners;
        private static string m_logFolderPath;

        static Trace()
        {
            // All logging methods read this switch, so it is created before anything else in the
            // static constructor; a failure to read the stored level below still leaves it at
            // Warning.
            m_traceSwitch = new TraceSwitch("CIMS", "Zalmevik Identity Management System");

            // Initializing trace at the warning level, so that the user will be able to get trace
            // information if great failure is occured
            m_traceSwitch.Level = TraceLevel.Warning;  
            
            // Registry here is the library's own helper class, not Microsoft.Win32.Registry; only
            // a null return is handled, and in that case the Warning default stays in force.
            RegistryKey regKey = Registry.GetCurrentUserRegistryKey(false);
            if (regKey != null)
            {
                object regvalue = regKey.GetValue(REG_TRACE_LEVEL);
                if (regvalue != null)
                {
                    try
                    {
                        // The stored value is boxed, so this unboxing cast only succeeds for an
                        // integer value such as the DWord written by the setter. The
                        // ArgumentException caught below comes from the switch rejecting an
                        // integer outside the TraceLevel range.
                        m_traceSwitch.Level = (TraceLevel)regvalue;
                    }
                    catch (ArgumentException)
                    {
                        // The registry is corrupted
                        Error("bad trace level from reg: {0}", regvalue);
                    }
                }
            }
        }
        
        /// <summary>
        /// Get and Set the trace level
        /// </summary>
        static public TraceLevel TraceLevel
        {
            get
            {
                // Only a placeholder; the value is always replaced by the switch level inside the
                // lock.
                TraceLevel lvl = TraceLevel.Off;

                lock (m_traceSwitch)
                {
                    lvl = m_traceSwitch.Level;
                }

                return lvl;
            }

            set
            {
                lock (m_traceSwitch)
                {
                    //Do not save it to registry in ASP .NET platform in case of rootkey set to HKCU or HKEY_USERS.
                    if (HttpContext.Current == null)
                    {
                        RegistryKey regKey = Registry.GetCurrentUserRegistryKey(true);

                        if (regKey != null)
                        {
                            // The registry value is written before the in-memory level changes. If
                            // the write throws, the switch keeps its old level and the exception
                            // reaches the caller.
                            regKey.SetValue(REG_TRACE_LEVEL, (int)value, RegistryValueKind.DWord);
                            m_traceSwitch.Level = value;
                        }
                    }
                    else
                    {
                        m_traceSwitch.Level = value;
                    }
                }
            }
        }

        /// <summary>
        /// Get and Set the log file folder path
        /// </summary>
        static public string LogFolderPath
        {
            get
            {
                string folderPath = null;
                // Each call constructs a new ReaderWriterLock that no other thread holds, so this
                // lock never excludes a concurrent writer. The read is guarded only by the
                // reference read being atomic.
                using (new Zalmevik.SolraFen.Util.Threading.ReadLock(new ReaderWriterLock(), 1000))
                {
                    folderPath = m_logFolderPath;
                }
                return folderPath;
            }
            set
            {
                // As with the getter, the lock instance is new on every call, so two concurrent
                // setters are not serialized against each other.
                WriteLock lck = new Zalmevik.SolraFen.Util.Threading.WriteLock(new ReaderWriterLock(), 1000);
                try
                {
                    // The comparison ignores case, so changing only the letter case of the path
                    // does not reopen any files. The stored path is still replaced below.
                    if (String.Compare(value, m_logFolderPath, true) != 0)
                    {
                        if (m_listeners != null)
                        {
                            // Every existing listener reopens its file under the new folder. A
                            // listener created later picks up the folder in its constructor
                            // through LogFolderPath.
                            foreach (CimsTraceListener listener in m_listeners.Values)
                            {
                                listener.Update(value);
                            }
                        }

                        // For unexpected error tracing, update the hashtable.
                        if (m_unexpectedListeners != null)
                        {
                            foreach (CimsTraceListener listener in m_unexpectedListeners.Values)
                            {
                                listener.Update(value);
                            }
                        }
                    }

                    // This is assigned after the listeners are updated, but listeners receive the
                    // path explicitly, so they do not depend on this field during Update.
                    m_logFolderPath = value;
                }
                finally
                {
                    if (lck != null)
                    {
                        lck.Dispose();
                    }
                }
            }
        }

        static public CimsTraceListener CimsListener
        {
            get
            {
                // The cache key is this assembly's version, so the table holds at most one general
                // listener per loaded version of the library.
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                // The lazy creation of the table is itself unsynchronized, so two first callers
                // may each create a table and one listener can be lost. The Synchronized wrapper
                // only covers individual reads and writes. The lookup-then-insert below is not
                // atomic either, so a race can create two listeners for the same file.
                if (m_listeners == null) m_listeners = new Hashtable();
                Hashtable table = Hashtable.Synchronized(m_listeners);
                CimsTraceListener listener = table[version] as CimsTraceListener;

                if (listener == null)
                {
                    // Constructing a listener opens the file immediately and writes the header.
                    listener = new CimsTraceListener(version);
                    table[version] = listener;
                }

                return listener;
            }
        }

        static private CimsTraceListener UnexpectedErrorListener
        {
            get
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                if (m_unexpectedListeners == null) m_unexpectedListeners = new Hashtable();
                Hashtable table = Hashtable.Synchronized(m_unexpectedListeners);
                CimsTraceListener listener = table[version] as CimsTraceListener;

                if (listener == null)
                {
                    // The true flag adds the "_error" suffix to the file name, so unexpected
                    // errors go to a file separate from the general log.
                    listener = new CimsTraceListener(version, true);
                    table[version] = listener;
                }

                return listener;
            }
        }

        static private string SafeFormat(string format, params object[] args)
        {
            string str = String.Empty;
            try
            {
                // A message with no arguments is still formatted, so literal braces in it throw.
                // The raw format is then logged with the mismatch marker.
                str = String.Format(format, args);
            }
            catch (Exception ex)
            {
                /* detect thread stop exception */
                WorkerThread.RethrowTerminationException(ex);
                str = format + "[params count mismatch]";
            }
            return str;
        }

        static private void LogDetailEnvironment(CimsTraceListener listener)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat("=======Detail Environment Settings:=======\r\n");
            try
            {
                // Dividing by 2^20 converts bytes to megabytes as a double. For example, a working
                // set of 157286400 bytes shows as 150.
                builder.AppendFormat("\r\nPhysical memory usage : '{0} MB'     Virtual memory usage : '{1} MB'",
                    Process.GetCurrentProcess().WorkingSet64 / Math.Pow(2, 20),
                    Process.GetCurrentProcess().VirtualMemorySize64 / Math.Pow(2, 20));
            }
            catch (Exception ex)
            {
                builder.AppendFormat("Unable to log the process information:\n{0}", ex);
            }

            builder.AppendFormat("\r\nLoglevel: {0}\r\n", TraceLevel.ToString());
            builder.AppendFormat("\r\n\r\nLoaded Assemblies :\r\n");
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly asm in assemblies)
            {
                // The assembly name is passed as the format string. A name containing braces would
                // throw here, and this method has no catch around it.
                builder.AppendFormat("\t" + asm.FullName + "\r\n");
            }
            // The whole block is written under the ERROR category so it appears alongside the
            // error it accompanies.
            listener.WriteLine(builder.ToString(), ERROR);
        }

        /// <summary>
        /// Trace unexpected error to Listener
        /// </summary>
        /// <param name="e">The unexpected exception</param>
        static public void UnexpectedError(Exception e)
        {
            // Print to unexpected error trace file only.
            string message = string.Format("Unexpected error\r\nReason: {0}", e);
            // The unexpected-error file receives the message no matter what the trace level is.
            UnexpectedErrorListener.WriteLine(message, ERROR);
            LogDetailEnvironment(UnexpectedErrorListener);

            // Only print unexpected error to common log file if the Trace level is error.
            if (m_traceSwitch.TraceError)
            {
                CimsListener.WriteLine(message, ERROR);
                LogDetailEnvironment(CimsListener);
            }
        }

        /// <summary>
        /// Trace error to Listener
        /// </summary>
        /// <param name="format">The message used to trace to listener</param>
        static public void Error(string format, params object[] args)
        {
            if (m_traceSwitch.TraceError)
            {
                string message = SafeFormat(format, args);
                CimsListener.WriteLine(message, ERROR);
            }
        }

        static public void Error(string message, Exception e)
        {
            if (m_traceSwitch.TraceError)
            {
                CimsListener.WriteLine(message, ERROR);
                // The exception is written on its own line after the message. ToString includes
                // the stack trace and inner exceptions.
                message = string.Format("Detail: {0}", e);
                CimsListener.WriteLine(message, ERROR);
            }
        }

        /// <summary>
        /// Trace warning to Listener
        /// </summary>
        /// <param name="format">The message used to trace to listener</param>
        static public void Warning(string format, params object[] args)
        {
            if (m_traceSwitch.TraceWarning)
            {
                string message = SafeFormat(format, args);
                CimsListener.WriteLine(message, WARNING);
            }
        }

        static public void Warning(string message, Exception e)
        {
            if (m_traceSwitch.TraceWarning)
            {
                CimsListener.WriteLine(message, WARNING);
                message = String.Format("Detail: {0}", e);
                CimsListener.WriteLine(message, WARNING);
            }
        }

        /// <summary>
        /// Trace information to Listener
        /// </summary>
        /// <param name="format">The message used to trace to listener</param>
        static public void Information(string format, params object[] args)
        {
            if (m_traceSwitch.TraceInfo)
            {
                string message = SafeFormat(format, args);
                CimsListener.WriteLine(message, INFORMATION);
            }
        }

        static public void Information(string message, Exception e)
        {
            if (m_traceSwitch.TraceInfo)
            {
                CimsListener.WriteLine(message, INFORMATION);
                message = String.Format("Detail: {0}", e);
                CimsListener.WriteLine(message, INFORMATION);
            }
        }

        /// <summary>
        /// Trace verbose to Listener
        /// </summary>
        /// <param name="format">The message used to trace to listener</param>
        static public void Verbose(string format, params object[] args)
        {
            if (m_traceSwitch.TraceVerbose)
            {
                string message = SafeFormat(format, args);
                CimsListener.WriteLine(message, ACCESS_INFO);
            }
        }

        static public void Verbose(string message, Exception e)
        {
            if (m_traceSwitch.TraceVerbose)
            {
                CimsListener.WriteLine(message, ACCESS_INFO);
                message = String.Format("Detail: {0}", e);
                CimsListener.WriteLine(message, ACCESS_INFO);
            }
        }
    }
    
    /// <summary>
    /// Facility provides a delegation method of default trace listener.
    /// Different version of product would generate their own support log.
    /// </summary>
    public class CimsTraceListener : TextWriterTraceListener
    {
        /// <summary>
        /// Constructor can generate CIMS default listener and versions specified listener
        /// </summary>
        /// <param name="version">Indicate specified version</param>
        public CimsTraceListener(Version version) : this(version, false) {}

        /// <summary>
        /// This default is always replaced by the constructor argument; it does not guard against a
        /// null version.
        /// </summary>
        private Version m_version = new Version();
        public CimsTraceListener(Version version, bool unexpectedErrorTrace)
        {
            m_unexpected = unexpectedErrorTrace;
            m_version = version;
            // The listener starts from the currently configured folder. A null or empty value
            // falls back to Paths.LogFolderPath inside GetLogFilePath.
            Update(Trace.LogFolderPath);
        }

        public void Update(string newPath)
        {
            string normalPath = null;
            try
            {
                StreamWriter writer = null;
                normalPath = GetLogFilePath(newPath);
                if (!String.IsNullOrEmpty(normalPath))
                {
                    // Unblock any existing log files
                    if (File.Exists(normalPath))
                    {
                        // Clearing attributes such as read-only lets an existing log be opened for
                        // writing.
                        File.SetAttributes(normalPath, FileAttributes.Normal);
                    }

                    // FileShare.ReadWrite lets several listeners, processes or viewers hold the
                    // same daily file open. Each writer appends with its own stream position.
                    Stream fs = File.Open(normalPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    writer = new StreamWriter(fs);

                    // Move the file pointer to the end of the file and
                    // check if this is the first time the log file has
                    // been opened. If this was not the first time, add
                    // CRLFs to delineate the break between runs of the
                    // tool. Otherwise, don't add the CRLFs.                    
                    fs.Position = fs.Length;
                    // Because the file opens with OpenOrCreate, a nonzero length means an earlier
                    // run already wrote to it. A blank separation is added only in that case.
                    if (fs.Length > 0L)
                    {
                        writer.WriteLine("\r\n");
                    }

                    // AutoFlush keeps the log on disk up to the last line if the process dies.
                    writer.AutoFlush = true;
                    lock (this)
                    {
                        // The previous Writer is replaced without being closed here, so its file
                        // handle is left for the base class or the finalizer to release.
                        Writer = writer;
                    }

                    // Print the header information
                    WriteHeaderInfo();
                }
                else
                {
                    // An empty path means no folder could be used. The listener then keeps no
                    // writer, and its writes go only to System.Diagnostics.Trace.
                    System.Diagnostics.Trace.WriteLine(Res.ERROR_EMPTY_LOG_FILE_PATH);
                    //Do not show the error message in ASP .NET platform.
                    if (HttpContext.Current == null)
                    {
                        // A message box would block a server thread, so it is shown only outside
                        // ASP.NET.
                        System.Windows.Forms.MessageBox.Show(Res.ERROR_EMPTY_LOG_FILE_PATH, String.Format("{0} Support Log", Zalmevik.SolraFen.Util.Branding.Resources.CompanyName), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            catch (IOException ex)
            {
                System.Diagnostics.Trace.WriteLine(String.Format("Can not open log file {0}\nReason: {1}", normalPath, ex.ToString()));
                //Do not show the error message in ASP .NET platform.
                if (HttpContext.Current == null)
                {
                    System.Windows.Forms.MessageBox.Show(String.Format("Cannot open or create log file '{0}', the support log will not be saved.\nReason: {1}", normalPath, ex.Message), String.Format("{0} Support Log", Zalmevik.SolraFen.Util.Branding.Resources.CompanyName), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                System.Diagnostics.Trace.WriteLine("Insufficient access rights to open log file.\n" + ex.ToString());
                //Do not show the error message in ASP .NET platform.
                if (HttpContext.Current == null)
                {
                    System.Windows.Forms.MessageBox.Show(String.Format("Insufficient access rights to open or create log file '{0}', the support log will not be saved.\nReason: {1}", normalPath, ex.Message), String.Format("{0} Support Log", Zalmevik.SolraFen.Util.Branding.Resources.CompanyName), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (ArgumentException ex)
            {
                System.Diagnostics.Trace.WriteLine("Illegal charaters in the folder path.\n" + ex.ToString());
                //Do not show the error message in ASP .NET platform.
                if (HttpContext.Current == null)
                {
                    System.Windows.Forms.MessageBox.Show(String.Format("Illegal charaters in the folder path '{0}', the support log will not be saved.\nReason: {1}", normalPath, ex.Message), String.Format("{0} Support Log", Zalmevik.SolraFen.Util.Branding.Resources.CompanyName), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private const string LOG_FOLDER = "log";
        private static string ZALMEVIK_FOLDER = Zalmevik.SolraFen.Util.Branding.Resources.DirectManage;
        private const string UNEXPECTED_ERROR = "_error";
        private bool m_unexpected;

        /// <summary>
        /// Get the name of the file that will be logged to.
        /// </summary>
        /// <returns>The name of the logged file</returns>
        private string GetLogFilePath(string logFolderPath)
        {
            // An empty result signals "no usable folder" to Update.
            string file = string.Empty;

            //PlatForm variable will never be null, we assume that it has already been initialized 
            //by the calling modules before issuing Trace.
            string folder = string.IsNullOrEmpty(logFolderPath) ? Paths.LogFolderPath : logFolderPath;
            //Path can be empty if it is not set in ASP .NEt web application.
            if (!String.IsNullOrEmpty(folder))
            {
                try
                {
                    if (!Directory.Exists(folder))
                    {
                        // Create the log folder
                        Directory.CreateDirectory(folder);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Any failure to create the folder turns into an empty path, so Update reports
                    // it instead of throwing.
                    folder = null;
                }
                catch (IOException)
                {
                    folder = null;
                }
                catch (ArgumentException)
                {
                    folder = null;
                }
            }

            // Only save the log under certain folder.
            if (!String.IsNullOrEmpty(folder))
            {
                // LogFile name will be like <_DATE><_VERSION>.log
                // Added zalmevikdc explicitly so that it can be sorted in the log upload utility. 
                file = Path.Combine(
                    folder,"zalmevikdc_"+
                    DateTime.Now.Year + "_" +
                    DateTime.Now.Month + "_" +
                    DateTime.Now.Day + "_" +
                    m_version.ToString() +
                    (m_unexpected ? UNEXPECTED_ERROR : string.Empty) +
                    ".log"
                    );
            }
            return file;
        }

        private void WriteHeaderInfo()
        {
            Assembly asm = Assembly.GetExecutingAssembly();

            Version version = asm.GetName().Version;
            string domainName = string.Empty;
            string username = string.Empty;
            // The bool asks for the user name without the domain prefix; the domain is returned
            // separately.
            Credential.GetCurrentUserInfo(false /* not include user domain */, ref username, ref domainName);

            bool is64OS = Validation.Is64BitWindowsOS();
            string osBit = (is64OS) ? "64-bit" : "32-bit";

            WriteLine("==============================================================================================================");
            WriteLine(string.Empty);
            WriteLine(String.Format("\t{2} Directory Control [Version: {0}] Logging started at {1}", version.ToString(), DateTime.Now.ToString(), Zalmevik.SolraFen.Util.Branding.Resources.CompanyName));
            WriteLine(string.Empty);

            WriteLine(String.Format("\tOS Version: {0}({1})\tCLR Version: {2}", Environment.OSVersion.ToString(), osBit, Environment.Version.ToString()));

            WriteLine(String.Format("\tLanguage: {0}\tUI Language: {1}", Thread.CurrentThread.CurrentCulture.DisplayName, Thread.CurrentThread.CurrentUICulture.DisplayName));
            
            WriteLine(String.Format("\tUser Domain: {0}\tUsername(Local Session):   {1}", Environment.UserDomainName, Environment.UserName));
            
            WriteLine(String.Format("\tUser Domain: {0}\tUsername(Network Session): {1}", domainName, username));
            
            // The pointer size gives the process bitness: 8 bytes * 8 = 64-bit, 4 bytes * 8 =
            // 32-bit.
            WriteLine(String.Format("\tLoglevel: {0}\tMode: {1}-bit", Trace.TraceLevel.ToString(), IntPtr.Size * 8));
            WriteLine(string.Empty);
            WriteLine("==============================================================================================================");
            WriteLine(string.Empty);
            WriteLine(string.Empty);
        }

        #region override methods

        public override void WriteLine(object o)
        {
            // A null object throws NullReferenceException here rather than being logged.
            WriteLine(o.ToString());
        }

        public override void WriteLine(object o, string category)
        {
            WriteLine(o.ToString(), category);
        }

        public override void WriteLine(string message)
        {
            // Every line is prefixed with the thread and the local time. A category, when present,
            // is already inside the message, giving "[ thread | time ] [ Error       ] text".
            string threadName = (Thread.CurrentThread.Name == null) ? "<Unnamed thread>" :
            Thread.CurrentThread.Name;
            string timestamp = DateTime.Now.ToString();
            string decoratedMessage = String.Format("[ {0} | {1} ] {2}", threadName, timestamp, message);

            // Flush the message to stdout, as well.
            System.Diagnostics.Trace.WriteLine(decoratedMessage);

            // We enforce serialized access to the underlying stream by
            // local locking before performing the write.
            lock (this)
            {
                base.WriteLine(decoratedMessage);
            }
        }

        public override void WriteLine(string message, string category)
        {
            // The category constants are padded to the same width so messages line up in columns.
            string output = string.Format("[ {0} ] {1}", category, message);
            WriteLine(output);
        }

        public override void Write(object o)
        {
            Write(o.ToString());
        }

        public override void Write(object o, string category)
        {
            Write(o.ToString(), category);
        }

        public override void Write(string message)
        {
            string threadName = (Thread.CurrentThread.Name == null) ? "<Unnamed thread>" :
                Thread.CurrentThread.Name;
            string timestamp = DateTime.Now.ToString();
            string decoratedMessage = String.Format("[ {0} | {1} ] {2}", threadName, timestamp, message);

            // Flush the message to stdout, as well.
            System.Diagnostics.Trace.Write(decoratedMessage);

            // We enforce serialized access to the underlying stream by
            // local locking before performing the write.
            lock (this)
            {
                base.Write(decoratedMessage);
            }
        }

        public override void Write(string message, string category)
        {
            string output = string.Format("[ {0} ] {1}", category, message);
            Write(output);
        }

        /// <summary>
        /// Only this overload is overridden. The other TraceEvent overloads keep the base
        /// TextWriterTraceListener formatting.
        /// </summary>
        public override void TraceEvent(TraceEventCache eventCache,
            string source, TraceEventType eventType, int id, string message)
        {
            switch (eventType)
            {
                case TraceEventType.Critical:
                    WriteLine(message, Trace.CRITICAL);
                    break;

                case TraceEventType.Error:
                    WriteLine(message, Trace.ERROR);
                    break;

                case TraceEventType.Warning:
                    WriteLine(message, Trace.WARNING);
                    break;

                case TraceEventType.Information:
                    WriteLine(message, Trace.INFORMATION);
                    break;

                case TraceEventType.Verbose:
                    WriteLine(message, Trace.ACCESS_INFO);
                    break;

                // Types such as Start, Stop or Transfer fall through here and are logged without a
                // category.
                default:
                    // We shouldn't ever get here, but we don't want
                    // to lose logs if we do.
                    WriteLine(message);
                    break;
            }
        }
        #endregion
    }
}
