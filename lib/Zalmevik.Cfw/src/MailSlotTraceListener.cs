using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// Sends each message, prefixed with the program's name, to the mailslot \\.\mailslot\{slot}
    /// where the product's log service collects it. Where the mailslot cannot be reached (no
    /// service, or no Windows), the message is dropped.
    /// </summary>
    public class MailSlotTraceListener : TraceListener
    {
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint FILE_SHARE_READ = 0x1;
        private const uint OPEN_EXISTING = 3;

        private readonly string m_source;
        private readonly string m_slotPath;

        public MailSlotTraceListener(string source, string slotName)
        {
            m_source = source;
            // The slot is on the local machine: "zlog" gives \\.\mailslot\zlog.
            m_slotPath = @"\\.\mailslot\" + slotName;
        }

        public override void Write(string message)
        {
            // Write is not buffered, so each call becomes a message of its own.
            WriteLine(message);
        }

        public override void WriteLine(string message)
        {
            // The whole text goes out as UTF-16 in a single write, so the service receives it as
            // one mailslot message.
            byte[] data = Encoding.Unicode.GetBytes(m_source + ": " + message);
            try
            {
                // The slot is opened for every message. No handle is held, and a service that
                // starts later is reached.
                using (SafeFileHandle slot = CreateFile(m_slotPath, GENERIC_WRITE, FILE_SHARE_READ, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
                {
                    // The handle is invalid when no process has created the slot. The message is
                    // then dropped.
                    if (slot.IsInvalid)
                    {
                        return;
                    }
                    uint written;
                    WriteFile(slot, data, (uint)data.Length, out written, IntPtr.Zero);
                }
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(SafeFileHandle file, byte[] buffer, uint count, out uint written, IntPtr overlapped);
    }
}
