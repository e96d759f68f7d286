using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// Writes a mini dump of this process (MiniDumpWriteDump of dbghelp) to the temporary folder
    /// when it crashes.
    /// </summary>
    public static class MiniDumpWriter
    {
        public static void WriteMiniDumpAtCrash(string name)
        {
            // The name is stamped with local time to the second. A second dump within the same
            // second overwrites the first.
            var path = Path.Combine(Path.GetTempPath(), SafeFormat.Format("{0}_{1:yyyyMMddHHmmss}.dmp", name, DateTime.Now));
            try
            {
                using (var process = Process.GetCurrentProcess())
                using (var file = new FileStream(path, FileMode.Create))
                {
                    // Type 0 is MiniDumpNormal: thread stacks and the module list, without heap.
                    // No exception information is passed.
                    if (!MiniDumpWriteDump(process.Handle, (uint)process.Id, file.SafeFileHandle.DangerousGetHandle(), 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                Log.Error("Wrote mini dump {0}", path);
            }
            catch (Exception e)
            {
                // Every failure is only logged, because this runs while the process is already
                // crashing.
                Log.Error("Unable to write mini dump {0}: {1}", path, e.Message);
            }
        }

        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr process, uint processId, IntPtr file, int dumpType, IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);
    }
}
